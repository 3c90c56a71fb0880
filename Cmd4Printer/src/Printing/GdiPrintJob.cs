/*
 * Runs one GDI print document from opening to teardown. The constructor checks the printer and
 * copies the per-file DeviceSettings into PrinterSettings. Start builds a DEVMODE from those
 * settings plus the first sheet's settings, creates the device context and opens the document;
 * each BeginSheet/EndSheet pair then wraps one page. BuildDevMode is shared by Start and
 * BeginSheet, and _current holds the last sheet settings applied, so the context is reset only
 * when a sheet asks for something else. Calls must go Start, then BeginSheet/EndSheet pairs, then
 * End or Abort; Dispose aborts a started job that has not ended and deletes the context.
 */
using System;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;

namespace Cmd4Printer.Printing
{
    /// <summary>Per-file device settings.</summary>
    public sealed class DeviceSettings
    {
        /// <summary>
        /// BuildDevMode uses this only when the sheet itself names no tray.
        /// </summary>
        public PaperSource Tray;       // null = printer default
        /// <summary>
        /// Copied into PrinterSettings.Copies by the constructor.
        /// </summary>
        public short DriverCopies = 1;
        /// <summary>
        /// Null leaves the printer's own collate setting in place.
        /// </summary>
        public bool? Collate = true;
        /// <summary>
        /// "default" or any string other than the three named leaves the printer's duplex setting
        /// unchanged.
        /// </summary>
        public string Duplex = "default"; // default|simplex|vertical|horizontal
        /// <summary>
        /// Read only when the sheet's Color is null; "asinprinter" and unknown strings keep the
        /// printer's default.
        /// </summary>
        public string Color = "asinprinter"; // asinprinter|color|grayscale
        /// <summary>
        /// Any value except "asinprinter", empty, "draft", "low" or "medium" is treated as "high".
        /// </summary>
        public string PrinterRes = "asinprinter"; // asinprinter|draft|low|medium|high
    }

    /// <summary>Sticky, sheet-begin-able settings.</summary>
    public struct SheetSettings
    {
        /// <summary>
        /// Null fields defer to DeviceSettings and then to the printer default, in BuildDevMode.
        /// </summary>
        public bool? Landscape;
        public PaperSize Paper;   // null = none
        public bool? Color;
        public PaperSource Tray;  // null = device

        /// <summary>
        /// Compares trays and paper by kind, name and size rather than by object reference, so two
        /// separate PaperSize objects for the same size count as equal and no ResetDC is triggered;
        /// two null trays or papers also count as equal.
        /// </summary>
        public bool SameAs(SheetSettings o)
        {
            return Landscape == o.Landscape && Color == o.Color
                && Equals(Tray?.RawKind, o.Tray?.RawKind) && Equals(Tray?.SourceName, o.Tray?.SourceName)
                && Equals(Paper?.RawKind, o.Paper?.RawKind) && Paper?.Width == o.Paper?.Width && Paper?.Height == o.Paper?.Height;
        }
    }

    /// <summary>Device metrics of the current page, in device units.</summary>
    public sealed class DeviceMetrics
    {
        /// <summary>
        /// Printable area in device pixels (HORZRES/VERTRES), which is smaller than the physical
        /// page.
        /// </summary>
        public int PrintableWidth;
        public int PrintableHeight;
        public int DpiX;
        public int DpiY;
        /// <summary>
        /// Whole sheet in device pixels; for example, a 8.5 inch wide page at 600 dpi gives 5100.
        /// </summary>
        public int PhysicalWidth;
        public int PhysicalHeight;
        /// <summary>
        /// Distance from the physical paper edge to the start of the printable area, in device
        /// pixels.
        /// </summary>
        public int OffsetX;
        public int OffsetY;
    }

    /// <summary>One GDI print job: StartDoc/StartPage/draw/EndPage/EndDoc.</summary>
    public sealed class GdiPrintJob : IDisposable
    {
        /// <summary>
        /// Holds printer-wide options; per-sheet changes go only into a cloned PageSettings inside
        /// BuildDevMode.
        /// </summary>
        private readonly PrinterSettings _ps;
        private readonly DeviceSettings _dev;
        /// <summary>
        /// Zero until Start's CreateDC succeeds; Dispose deletes the context and sets this back to
        /// zero.
        /// </summary>
        private IntPtr _hdc;
        /// <summary>
        /// Settings last applied to _hdc, compared in BeginSheet to decide whether ResetDC is
        /// needed.
        /// </summary>
        private SheetSettings _current;
        /// <summary>
        /// _started is set only after StartDoc succeeds, _pageOpen spans StartPage to EndPage, and
        /// _ended stops End and Abort from running twice.
        /// </summary>
        private bool _started, _pageOpen, _ended;
        public int JobId { get; private set; }
        /// <summary>
        /// Counts only pages closed by a successful EndSheet; the EndPage that End calls for a
        /// still-open page is not counted.
        /// </summary>
        public int Sheets { get; private set; }

        public GdiPrintJob(string printer, DeviceSettings dev)
        {
            _ps = new PrinterSettings { PrinterName = printer };
            // Throws before any device state exists when the name does not match a usable printer.
            if (!_ps.IsValid) throw new Win32Exception("Invalid printer " + printer);
            _dev = dev;
            _ps.Copies = dev.DriverCopies;
            if (dev.Collate.HasValue) _ps.Collate = dev.Collate.Value;
            switch (dev.Duplex)
            {
                case "simplex": _ps.Duplex = Duplex.Simplex; break;
                case "vertical": _ps.Duplex = Duplex.Vertical; break;
                case "horizontal": _ps.Duplex = Duplex.Horizontal; break;
            }
        }

        /// <summary>
        /// Clones the default page settings so changes never build up in _ps. For each value the
        /// sheet's setting wins, then DeviceSettings, then the printer default; for example, sheet
        /// Color=false with _dev.Color "color" prints grayscale. Returns a global memory handle
        /// from GetHdevmode, which the caller must lock and free; both callers free it in a finally
        /// block.
        /// </summary>
        private IntPtr BuildDevMode(SheetSettings s)
        {
            var pageSettings = (PageSettings)_ps.DefaultPageSettings.Clone();
            if (s.Color.HasValue) pageSettings.Color = s.Color.Value;
            else switch (_dev.Color)
            {
                case "color": pageSettings.Color = true; break;
                case "grayscale": pageSettings.Color = false; break;
            }
            if (s.Landscape.HasValue) pageSettings.Landscape = s.Landscape.Value;
            if (s.Paper != null) pageSettings.PaperSize = s.Paper;
            if (s.Tray != null) pageSettings.PaperSource = s.Tray;
            else if (_dev.Tray != null) pageSettings.PaperSource = _dev.Tray;
            if (_dev.PrinterRes != "asinprinter" && !string.IsNullOrEmpty(_dev.PrinterRes))
            {
                var kind = _dev.PrinterRes == "draft" ? PrinterResolutionKind.Draft
                    : _dev.PrinterRes == "low" ? PrinterResolutionKind.Low
                    : _dev.PrinterRes == "medium" ? PrinterResolutionKind.Medium : PrinterResolutionKind.High;
                // Takes the first resolution of the chosen kind the printer lists; if the printer
                // lists none, the default resolution stays.
                var r = _ps.PrinterResolutions.Cast<PrinterResolution>().FirstOrDefault(x => x.Kind == kind);
                if (r != null) pageSettings.PrinterResolution = r;
            }
            return _ps.GetHdevmode(pageSettings);
        }

        public void Start(string docName, string outputFile, SheetSettings first)
        {
            var dm = BuildDevMode(first);
            try
            {
                // The DEVMODE is locked only for the CreateDC call, and the handle is freed in the
                // finally block even if a call throws.
                var p = NativeMethods.GlobalLock(dm);
                _hdc = NativeMethods.CreateDC(null, _ps.PrinterName, null, p);
                NativeMethods.GlobalUnlock(dm);
            }
            finally { NativeMethods.GlobalFree(dm); }
            if (_hdc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateDC failed");
            // Recording the first sheet here lets a first BeginSheet with the same settings skip
            // ResetDC.
            _current = first;
            // An empty document name falls back to "Cmd4Printer"; an empty output file becomes
            // null, so output goes to the printer's port instead of a file.
            var di = new NativeMethods.DOCINFO
            {
                cbSize = Marshal.SizeOf(typeof(NativeMethods.DOCINFO)),
                lpszDocName = string.IsNullOrEmpty(docName) ? "Cmd4Printer" : docName,
                lpszOutput = string.IsNullOrEmpty(outputFile) ? null : outputFile
            };
            int id = NativeMethods.StartDoc(_hdc, ref di);
            // StartDoc returns a print job identifier greater than zero on success; on failure
            // _started stays false, so End and Abort do nothing and Dispose only deletes the
            // context.
            if (id <= 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDoc failed");
            JobId = id;
            _started = true;
        }

        /// <summary>Begins a page with the given sticky settings; ResetDC only when they change.</summary>
        public DeviceMetrics BeginSheet(SheetSettings s)
        {
            // Example: a portrait A4 sheet followed by a landscape A4 sheet builds a new DEVMODE
            // and calls ResetDC before StartPage; a third landscape A4 sheet skips this block.
            if (!s.SameAs(_current))
            {
                var dm = BuildDevMode(s);
                try
                {
                    var p = NativeMethods.GlobalLock(dm);
                    if (NativeMethods.ResetDC(_hdc, p) == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "ResetDC failed");
                    NativeMethods.GlobalUnlock(dm);
                }
                finally { NativeMethods.GlobalFree(dm); }
                // Updated only after ResetDC succeeds, so after a failure the next BeginSheet
                // compares against the settings still in effect.
                _current = s;
            }
            // The page opens only once the context carries the sheet's settings, so the metrics
            // read next reflect them.
            if (NativeMethods.StartPage(_hdc) <= 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPage failed");
            _pageOpen = true;
            return Metrics();
        }

        /// <summary>
        /// Callers draw on this handle between BeginSheet and EndSheet.
        /// </summary>
        public IntPtr Hdc => _hdc;

        /// <summary>
        /// Queries GetDeviceCaps on every call, so values follow the latest ResetDC.
        /// </summary>
        public DeviceMetrics Metrics()
        {
            return new DeviceMetrics
            {
                PrintableWidth = NativeMethods.GetDeviceCaps(_hdc, 8),   // HORZRES
                PrintableHeight = NativeMethods.GetDeviceCaps(_hdc, 10), // VERTRES
                DpiX = NativeMethods.GetDeviceCaps(_hdc, 88),            // LOGPIXELSX
                DpiY = NativeMethods.GetDeviceCaps(_hdc, 90),            // LOGPIXELSY
                PhysicalWidth = NativeMethods.GetDeviceCaps(_hdc, 110),  // PHYSICALWIDTH
                PhysicalHeight = NativeMethods.GetDeviceCaps(_hdc, 111), // PHYSICALHEIGHT
                OffsetX = NativeMethods.GetDeviceCaps(_hdc, 112), // PHYSICALOFFSETX
                OffsetY = NativeMethods.GetDeviceCaps(_hdc, 113)  // PHYSICALOFFSETY
            };
        }

        public void EndSheet()
        {
            // Returns without doing anything when no page is open, so a second call is harmless.
            if (!_pageOpen) return;
            // Cleared before EndPage so that End does not try to end a page that already failed
            // here.
            _pageOpen = false;
            if (NativeMethods.EndPage(_hdc) <= 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "EndPage failed");
            Sheets++;
        }

        /// <summary>
        /// Returns true when nothing was started or the job has already ended. Otherwise it ends
        /// any open page, ignoring that result, and reports whether EndDoc succeeded.
        /// </summary>
        public bool End()
        {
            if (!_started || _ended) return true;
            _ended = true;
            if (_pageOpen) { NativeMethods.EndPage(_hdc); _pageOpen = false; }
            return NativeMethods.EndDoc(_hdc) > 0;
        }

        /// <summary>
        /// Marks the job as ended so End and Dispose do not act on the cancelled document
        /// afterwards.
        /// </summary>
        public void Abort()
        {
            if (!_started || _ended) return;
            _ended = true;
            NativeMethods.AbortDoc(_hdc);
        }

        public void Dispose()
        {
            // The device context is deleted whether the job ended, was aborted here, or failed in
            // StartDoc.
            if (_started && !_ended) Abort();
            if (_hdc != IntPtr.Zero) { NativeMethods.DeleteDC(_hdc); _hdc = IntPtr.Zero; }
        }
    }
}
