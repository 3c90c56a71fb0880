/* Stand-in for the gdi32.dll calls of GdiPrintJob and Gdi, and the kernel32.dll global memory calls
   of GdiPrintJob (Mono maps gdi32.dll and kernel32.dll here through Cmd4Printer.dll.config).
   Under Mono a GDI print job already stops at PrinterSettings.GetHdevmode, so the printer DC calls
   fail: there is no printer DC here. A bitmap HDC under Mono holds no clip, so SaveDC, RestoreDC and
   IntersectClipRect answer success without clipping. Global memory is fixed memory from malloc,
   as Marshal.AllocHGlobal gives under Mono. */
#include <errno.h>
#include <stdlib.h>

#define ERROR_NOT_SUPPORTED 50

void *CreateDC(const void *driver, const void *device, const void *output, const void *devmode) { errno = ERROR_NOT_SUPPORTED; return NULL; }
void *ResetDC(void *hdc, const void *devmode) { errno = ERROR_NOT_SUPPORTED; return NULL; }
int StartDoc(void *hdc, const void *docinfo) { errno = ERROR_NOT_SUPPORTED; return -1; }
int StartPage(void *hdc) { errno = ERROR_NOT_SUPPORTED; return -1; }
int EndPage(void *hdc) { errno = ERROR_NOT_SUPPORTED; return -1; }
int EndDoc(void *hdc) { errno = ERROR_NOT_SUPPORTED; return -1; }
int AbortDoc(void *hdc) { errno = ERROR_NOT_SUPPORTED; return -1; }
int DeleteDC(void *hdc) { errno = ERROR_NOT_SUPPORTED; return 0; }
int GetDeviceCaps(void *hdc, int index) { return 0; }

int SaveDC(void *hdc) { return 1; }
int RestoreDC(void *hdc, int saved) { return 1; }
int IntersectClipRect(void *hdc, int left, int top, int right, int bottom) { return 2; /* SIMPLEREGION */ }

void *GlobalLock(void *mem) { return mem; }
int GlobalUnlock(void *mem) { return 0; /* no lock held any more */ }
void *GlobalFree(void *mem) { free(mem); return NULL; }
