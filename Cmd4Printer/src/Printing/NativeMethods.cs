/*
 * Declares the Win32 entry points that the printing code calls through P/Invoke. Spooler calls
 * list printers, read their settings and send raw data to them. GDI calls run print jobs on a
 * printer device context, and also save, restore and clip DC state. Kernel32 calls lock and free
 * global memory handles. Declarations with SetLastError let callers read the failure code through
 * Marshal.GetLastWin32Error right after a failed call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Cmd4Printer.Printing
{
    /// <summary>Spooler (winspool.drv), GDI (gdi32.dll) and global memory (kernel32.dll) calls.</summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Sequential layout in native field order: GetPrinter at level 2 fills a buffer of this
        /// shape, so reordering or dropping a field misreads every later one. Strings marshal as
        /// pointers to UTF-16 text.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Goes with StartDocPrinter at level 1, so the level argument and this struct must agree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        /// <summary>
        /// cbSize must hold Marshal.SizeOf of this struct before StartDoc is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DOCINFO
        {
            public int cbSize;
            public string lpszDocName;
            public string lpszOutput;
            public string lpszDatatype;
            public int fwType;
        }

        /// <summary>
        /// Fills a caller-allocated unmanaged buffer; when the buffer is too small the call fails
        /// and pcbNeeded reports the byte count it needs.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);
        /// <summary>
        /// pcchBuffer counts characters, including the terminator; on a short buffer the call fails
        /// and sets it to the length needed.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int pcchBuffer);
        /// <summary>
        /// The returned handle must be released with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);
        /// <summary>
        /// Returns the job id, or 0 on failure; raw WritePrinter data goes between StartPagePrinter
        /// and EndPagePrinter, and EndDocPrinter or AbortPrinter ends the job.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 pDocInfo);
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool AbortPrinter(IntPtr hPrinter);

        /// <summary>
        /// lpInitData points to a DEVMODE, or is zero for driver defaults; the DC must be released
        /// with DeleteDC.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr ResetDC(IntPtr hdc, IntPtr lpInitData);
        /// <summary>
        /// Returns a job id above zero, or zero or less on failure; StartPage and EndPage bracket
        /// each page, and EndDoc or AbortDoc closes the job.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDoc(IntPtr hdc, ref DOCINFO lpdi);
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int StartPage(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int EndPage(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int EndDoc(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int AbortDoc(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        /// <summary>
        /// Returns a level number for RestoreDC; Gdi.Clipped uses this pair to undo its
        /// IntersectClipRect after drawing.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int SaveDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern bool RestoreDC(IntPtr hdc, int nSavedDC);
        /// <summary>
        /// Coordinates are logical units with right and bottom excluded; the call narrows the
        /// current clip rather than replacing it.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int IntersectClipRect(IntPtr hdc, int left, int top, int right, int bottom);

        /// <summary>
        /// The pointer stays valid until the matching GlobalUnlock; GlobalFree returns zero on
        /// success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalFree(IntPtr hMem);
    }
}
