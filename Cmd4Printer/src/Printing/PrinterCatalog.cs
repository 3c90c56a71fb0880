/*
 * Reads Windows printer information through the spooler API and System.Drawing.Printing. List
 * enumerates local and connected printers at level 2 and maps each record through ToEntry,
 * flagging the default printer by name. Find searches that list and otherwise opens the named
 * printer directly. Trays and Papers report one printer's bins and paper sizes, and SpoolerRunning
 * checks the Spooler service.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace Cmd4Printer.Printing
{
    public static class PrinterCatalog
    {
        public static string DefaultPrinterName()
        {
            int size = 0;
            // The first call, with no buffer, only reports the required size in characters; the
            // second call fills the buffer.
            NativeMethods.GetDefaultPrinter(null, ref size);
            if (size <= 0) return null;
            var sb = new StringBuilder(size);
            return NativeMethods.GetDefaultPrinter(sb, ref size) ? sb.ToString() : null;
        }

        public static bool SpoolerRunning()
        {
            try
            {
                using (var sc = new ServiceController("Spooler"))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return true; } // can't tell → assume ok
        }

        /// <summary>Level-2 enumeration: status, attributes, port, server, share.</summary>
        public static List<PrinterEntry> List()
        {
            var all = new List<PrinterEntry>();
            const uint FLAGS = 0x02 /*LOCAL*/ | 0x04 /*CONNECTIONS*/;
            // This uses the same two-call pattern: a zero-size probe learns the byte count, then
            // the buffer is filled.
            NativeMethods.EnumPrinters(FLAGS, null, 2, IntPtr.Zero, 0, out uint needed, out uint returned);
            if (needed == 0) return all;
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                // A failed second call returns an empty list instead of throwing.
                if (!NativeMethods.EnumPrinters(FLAGS, null, 2, buffer, needed, out needed, out returned)) return all;
                var sz = Marshal.SizeOf(typeof(NativeMethods.PRINTER_INFO_2));
                var def = DefaultPrinterName();
                // Records lie back to back, so record i starts at buffer plus i times the
                // marshaled structure size. Each record is converted before the finally block
                // frees the buffer.
                for (int i = 0; i < returned; i++)
                {
                    var pi = (NativeMethods.PRINTER_INFO_2)Marshal.PtrToStructure(buffer + i * sz,
                        typeof(NativeMethods.PRINTER_INFO_2));
                    all.Add(ToEntry(pi, def));
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return all;
        }

        /// <summary>
        /// Default matching ignores case. The network and offline flags each combine an attribute
        /// bit with another test, and the raw Status and Attributes are kept as well.
        /// </summary>
        static PrinterEntry ToEntry(NativeMethods.PRINTER_INFO_2 pi, string def) => new PrinterEntry
        {
            Name = pi.pPrinterName,
            Port = pi.pPortName,
            Driver = pi.pDriverName,
            Share = pi.pShareName,
            Server = pi.pServerName,
            IsDefault = string.Equals(pi.pPrinterName, def, StringComparison.OrdinalIgnoreCase),
            IsNetwork = (pi.Attributes & 0x00000010) != 0 || !string.IsNullOrEmpty(pi.pServerName),
            IsOffline = (pi.Attributes & 0x00000400) != 0 || (pi.Status & (0x00000080 | 0x00001000)) != 0,
            Status = pi.Status,
            Attributes = pi.Attributes,
            Jobs = (int)pi.cJobs,
        };

        /// <summary>
        /// Every call re-enumerates all printers, and OpenByName is tried only when no name matches
        /// case-insensitively.
        /// </summary>
        public static PrinterEntry Find(string name) =>
            List().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            // UNC or printers we couldn't enumerate at level 2
            ?? OpenByName(name);

        static PrinterEntry OpenByName(string name)
        {
            // Returns null when the printer can't be opened, sized or read. Once the printer is
            // opened, the handle is closed in every case.
            if (!NativeMethods.OpenPrinter(name, out var h, IntPtr.Zero)) return null;
            try
            {
                NativeMethods.GetPrinter(h, 2, IntPtr.Zero, 0, out uint n);
                if (n == 0) return null;
                var buf = Marshal.AllocHGlobal((int)n);
                try
                {
                    if (!NativeMethods.GetPrinter(h, 2, buf, n, out _)) return null;
                    return ToEntry((NativeMethods.PRINTER_INFO_2)Marshal.PtrToStructure(buf,
                        typeof(NativeMethods.PRINTER_INFO_2)), DefaultPrinterName());
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { NativeMethods.ClosePrinter(h); }
        }

        /// <summary>
        /// Input trays (bins) the driver exposes. Uses PaperSource.RawKind exactly as returned.
        /// </summary>
        public static List<TrayEntry> Trays(string printer)
        {
            // An invalid printer name gives an empty list. Source names are trimmed, and a null
            // name becomes empty.
            var ps = new PrinterSettings { PrinterName = printer };
            if (!ps.IsValid) return new List<TrayEntry>();
            return ps.PaperSources.Cast<PaperSource>()
                .Select(s => new TrayEntry { Id = s.RawKind, Name = (s.SourceName ?? "").Trim() })
                .ToList();
        }

        public static List<PaperEntry> Papers(string printer)
        {
            var ps = new PrinterSettings { PrinterName = printer };
            if (!ps.IsValid) return new List<PaperEntry>();
            return ps.PaperSizes.Cast<PaperSize>()
                .Select(s => new PaperEntry { Id = s.RawKind, Name = s.PaperName, Width = s.Width, Height = s.Height })
                .ToList();
        }
    }
}
