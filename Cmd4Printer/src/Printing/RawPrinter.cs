/*
 * Sends a byte buffer unchanged to a printer's spooler as a single RAW document of one page and
 * returns the spooler job id. Every failed step throws a Win32Exception; a failed page or write
 * step aborts the job first, and the printer handle is closed in the finally block on every path.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cmd4Printer.Printing
{
    /// <summary>RAW spooled print: OpenPrinter/StartDocPrinter("RAW")/WritePrinter.</summary>
    public static class RawPrinter
    {
        /// <summary>
        /// A non-empty outputFile sends the spooled data to that file; null or empty sends it to
        /// the printer.
        /// </summary>
        public static int Send(string printer, string docName, byte[] data, string outputFile)
        {
            if (!NativeMethods.OpenPrinter(printer, out var h, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenPrinter failed");
            try
            {
                var di = new NativeMethods.DOC_INFO_1
                {
                    pDocName = docName,
                    pOutputFile = string.IsNullOrEmpty(outputFile) ? null : outputFile,
                    pDatatype = "RAW"
                };
                int jobId = NativeMethods.StartDocPrinter(h, 1, ref di);
                if (jobId <= 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter failed");
                // A short write counts as failure; for example, 1000 bytes with 600 written aborts
                // the job.
                if (!NativeMethods.StartPagePrinter(h)
                    || !NativeMethods.WritePrinter(h, data, data.Length, out var written)
                    || written != data.Length || !NativeMethods.EndPagePrinter(h))
                {
                    NativeMethods.AbortPrinter(h);
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "WritePrinter failed");
                }
                if (!NativeMethods.EndDocPrinter(h))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "EndDocPrinter failed");
                return jobId;
            }
            finally { NativeMethods.ClosePrinter(h); }
        }
    }
}
