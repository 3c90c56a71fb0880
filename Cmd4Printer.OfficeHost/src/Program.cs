/*
 * Converts one document to PDF, or the first sheet of a workbook to CSV, by driving an installed
 * Office application through late-bound COM, and reports the outcome as prefixed lines on standard
 * output plus an exit code. Main validates arguments, starts the application, and notes any newly
 * spawned process IDs. It then dispatches to one per-application routine that opens the source
 * read-only, exports it and closes it. A failure still counts as success when a complete PDF was
 * written. The shared Step field tags errors with the last stage reached, and the finally block
 * quits and releases the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Cmd4Printer.OfficeHost
{
    internal static class Program
    {
        /// <summary>
        /// Maps each command word to a COM ProgID and the process name used to spot the instance it
        /// spawns; xls2csv reuses Excel with a different output path.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> Apps = new Dictionary<string, (string, string)>
        {
            ["word"] = ("Word.Application", "WINWORD"),
            ["excel"] = ("Excel.Application", "EXCEL"),
            ["xls2csv"] = ("Excel.Application", "EXCEL"),
            ["powerpoint"] = ("PowerPoint.Application", "POWERPNT"),
            ["visio"] = ("Visio.InvisibleApp", "VISIO"),
            ["publisher"] = ("Publisher.Application", "MSPUB"),
        };

        /// <summary>
        /// Last stage reached, appended to error lines in brackets; only the Word routine changes
        /// it, so other failures report "start".
        /// </summary>
        private static string Step = "start";

        [STAThread]
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            // Exit codes: 0 success, 2 usage or conversion failure, 3 password-related failure, 4
            // application not installed.
            if (args.Length < 3 || !Apps.ContainsKey(args[0].ToLowerInvariant()))
            {
                Console.WriteLine("error:usage: cmd4printer.officehost <word|excel|powerpoint|visio|publisher|xls2csv> <src> <dst> [passwordFile]");
                return 2;
            }
            var app = args[0].ToLowerInvariant();
            var src = Path.GetFullPath(args[1]);
            var dst = Path.GetFullPath(args[2]);
            // The password file is read whole as UTF-8 text; a fourth argument that is not an
            // existing file leaves pw null.
            var pw = args.Length > 3 && File.Exists(args[3]) ? File.ReadAllText(args[3], Encoding.UTF8) : null;
            // Any argument from the fourth on equal to "nomarkup" disables markup, e.g. "word
            // a.docx a.pdf nomarkup" gives pw null and markup false.
            var markup = !args.Skip(3).Any(a => a.Equals("nomarkup", StringComparison.OrdinalIgnoreCase));
            var (progId, procName) = Apps[app];
            var type = Type.GetTypeFromProgID(progId, throwOnError: false);
            if (type == null)
            {
                Console.WriteLine("error:" + progId + " is not installed");
                return 4;
            }
            // Snapshot of process IDs taken before creation, so the loop below can tell which
            // processes the COM activation started.
            var preexisting = new HashSet<int>(Process.GetProcessesByName(procName).Select(p => p.Id));
            dynamic officeApp = null;
            var createdApp = false;
            try
            {
                officeApp = Activator.CreateInstance(type);
                // Only processes absent from the snapshot are reported; if the application was
                // already running, none may appear and createdApp stays false.
                foreach (var p in Process.GetProcessesByName(procName))
                {
                    if (!preexisting.Contains(p.Id))
                    {
                        Console.WriteLine("officepid:" + p.Id);
                        createdApp = true;
                    }
                }

                // Flushed so the officepid lines reach a reader before the conversion, which may
                // take long or hang.
                Console.Out.Flush();
                var version = "";
                try
                {
                    version = Convert.ToString(officeApp.Version);
                }
                catch (Exception)
                {
                }

                // An old output file is removed first so the existence check after dispatch and
                // IsCompletePdf cannot mistake it for new output.
                if (File.Exists(dst))
                {
                    File.Delete(dst);
                }
                switch (app)
                {
                    case "word":
                        Word(officeApp, src, dst, pw, markup);
                        break;
                    case "excel":
                        Excel(officeApp, src, dst, pw, csv: false);
                        break;
                    case "xls2csv":
                        Excel(officeApp, src, dst, pw, csv: true);
                        break;
                    case "powerpoint":
                        PowerPoint(officeApp, src, dst, pw);
                        break;
                    case "visio":
                        Visio(officeApp, src, dst);
                        break;
                    case "publisher":
                        Publisher(officeApp, src, dst);
                        break;
                }
                if (!File.Exists(dst))
                {
                    Console.WriteLine("error:no output produced");
                    return 2;
                }
                Console.WriteLine("version:" + version);
                return 0;
            }
            catch (Exception) when (app != "xls2csv" && IsCompletePdf(dst))
            {
                Console.WriteLine("version:" + SafeVersion(officeApp));
                return 0;
            }
            catch (Exception ex)
            {
                // COM exceptions and exceptions without an inner exception give their own message,
                // others give the inner message; line breaks become spaces to keep the output on
                // one line.
                var msg = (ex is COMException || ex.InnerException == null ? ex.Message : ex.InnerException.Message).Replace("\r", " ").Replace("\n", " ");
                Console.WriteLine("error:" + msg + " [" + Step + "]");
                // Classed as a password failure when the message mentions "password" in English or
                // the Chinese word for it.
                return msg.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("密码", StringComparison.Ordinal) >= 0 ? 3 : 2;
            }
            finally
            {
                if (officeApp != null)
                {
                    try
                    {
                        switch (app)
                        {
                            case "powerpoint":
                                // PowerPoint is quit only when this run started it and no
                                // presentations remain open, so a running instance with other work
                                // stays up.
                                if (createdApp && officeApp.Presentations.Count == 0)
                                {
                                    officeApp.Quit();
                                }
                                break;
                            case "word":
                                officeApp.Quit(0);
                                break;
                            default:
                                officeApp.Quit();
                                break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        Marshal.FinalReleaseComObject(officeApp);
                    }
                    catch (Exception)
                    {
                    }
                }
                // Collecting and waiting for finalizers releases any runtime callable wrappers
                // still held for intermediate COM objects before the process exits.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Opens the document hidden and read-only, passing an empty string when no password is
        /// given. It exports to PDF with markup chosen by the markup flag, then closes without
        /// saving.
        /// </summary>
        private static void Word(dynamic app, string src, string dst, string pw, bool markup)
        {
            Step = "Visible";
            app.Visible = false;
            Step = "DisplayAlerts";
            app.DisplayAlerts = 0;
            try
            {
                app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
            }
            catch (Exception)
            {
            }
            dynamic doc;
            Step = "Documents.Open";
            doc = app.Documents.Open(FileName: src, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, PasswordDocument: pw ?? "", Visible: false, NoEncodingDialog: true);
            try
            {
                Step = "ExportAsFixedFormat";
                try
                {
                    // If this call throws but the file already ends with a PDF trailer, the export
                    // is kept; otherwise SaveAs2 writes the PDF again.
                    doc.ExportAsFixedFormat(OutputFileName: dst, ExportFormat: 17, OpenAfterExport: false, OptimizeFor: 0, Range: 0, Item: markup ? 7 : 0, IncludeDocProps: false, KeepIRM: true, CreateBookmarks: 0, DocStructureTags: false, BitmapMissingFonts: true, UseISO19005_1: false); // wdExportFormatPDF
                }
                catch (Exception) when (IsCompletePdf(dst))
                {
                }
                catch (Exception)
                {
                    Step = "SaveAs2";
                    doc.SaveAs2(FileName: dst, FileFormat: 17, AddToRecentFiles: false); // wdFormatPDF
                }
            }
            finally
            {
                try
                {
                    doc.Close(SaveChanges: 0);
                }
                catch (Exception)
                {
                }
                try
                {
                    Marshal.FinalReleaseComObject(doc);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reads the version for the success line, returning an empty string when the property
        /// cannot be read.
        /// </summary>
        private static string SafeVersion(dynamic app)
        {
            try
            {
                return Convert.ToString(app.Version);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static bool IsCompletePdf(string path)
        {
            // Polls up to 20 times with a 250 ms pause, so a file that never completes costs about
            // five seconds before false is returned.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    if (File.Exists(path) && new FileInfo(path).Length > 0)
                    {
                        // 导出引擎未关闭文档时有时会在写到一半后通信中断；文件完整的判据是 %%EOF
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Reads at most the last 1024 bytes: a 5000-byte file is read from
                            // offset 3976, a 300-byte file from offset 0 with read equal to 300.
                            stream.Seek(-Math.Min(1024, stream.Length), SeekOrigin.End);
                            var tail = new byte[1024];
                            var read = stream.Read(tail, 0, tail.Length);
                            if (Encoding.ASCII.GetString(tail, 0, read).Contains("%%EOF"))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Opens the workbook read-only without updating links, supplying Password only when one
        /// was given. It then either saves the first sheet as CSV or exports the whole workbook to
        /// PDF, and always closes without saving.
        /// </summary>
        private static void Excel(dynamic app, string src, string dst, string pw, bool csv)
        {
            app.Visible = false;
            app.DisplayAlerts = false;
            app.ScreenUpdating = false;
            try
            {
                app.AskToUpdateLinks = false;
            }
            catch (Exception)
            {
            }
            try
            {
                app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
            }
            catch (Exception)
            {
            }
            dynamic book;
            if (pw != null)
            {
                book = app.Workbooks.Open(Filename: src, UpdateLinks: 0, ReadOnly: true, Password: pw, IgnoreReadOnlyRecommended: true, AddToMru: false, Notify: false);
            }
            else
            {
                book = app.Workbooks.Open(Filename: src, UpdateLinks: 0, ReadOnly: true, IgnoreReadOnlyRecommended: true, AddToMru: false, Notify: false);
            }

            try
            {
                if (csv)
                {
                    // CSV saving writes only the active sheet, so the first worksheet is activated
                    // before SaveAs.
                    dynamic sheet = book.Worksheets[1];
                    sheet.Activate();
                    try
                    {
                        book.SaveAs(Filename: dst, FileFormat: 62); // xlCSVUTF8
                    }
                    catch (Exception)
                    {
                        // Reached when the UTF-8 CSV format is rejected, falling back to plain
                        // CSV.
                        book.SaveAs(Filename: dst, FileFormat: 6); // xlCSV
                    }
                    return;
                }
                book.ExportAsFixedFormat(Type: 0, Filename: dst, Quality: 0, IncludeDocProperties: false, IgnorePrintAreas: false, OpenAfterPublish: false); // xlTypePDF
            }
            finally
            {
                try
                {
                    book.Close(SaveChanges: false);
                }
                catch (Exception)
                {
                }
                try
                {
                    Marshal.FinalReleaseComObject(book);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void PowerPoint(dynamic app, string src, string dst, string pw)
        {
            try
            {
                app.DisplayAlerts = 1;
            }
            catch (Exception)
            {
            }
            try
            {
                app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
            }
            catch (Exception)
            {
            }
            // The password is combined into the FileName as src::pw; without one the path is
            // passed unchanged.
            var spec = pw == null ? src : src + "::" + pw;
            // Opened without a window; the finally block closes it even if SaveAs throws.
            var pres = app.Presentations.Open(FileName: spec, ReadOnly: -1, Untitled: 0, WithWindow: 0);
            try
            {
                pres.SaveAs(FileName: dst, FileFormat: 32); // ppSaveAsPDF
            }
            finally
            {
                try
                {
                    pres.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    Marshal.FinalReleaseComObject(pres);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Visio(dynamic app, string src, string dst)
        {
            try
            {
                app.AlertResponse = 7;
            }
            catch (Exception)
            {
            }
            // Read-only with macros disabled as the trailing comment states; the document is
            // closed and released even if export throws.
            dynamic doc = app.Documents.OpenEx(src, (short)130); // read-only + RunMacrosDisabled
            try
            {
                doc.ExportAsFixedFormat(1, dst, 1, 0); // visFixedFormatPDF, visDocExIntentPrint
            }
            finally
            {
                doc.Close();
                Marshal.FinalReleaseComObject(doc);
            }
        }

        private static void Publisher(dynamic app, string src, string dst)
        {
            // Close and release in the finally block run whether or not the export succeeds.
            var pub = app.Open(src, true, false);
            try
            {
                pub.ExportAsFixedFormat(2, dst);
            }
            finally
            {
                pub.Close();
                Marshal.FinalReleaseComObject(pub);
            }
        }
    }
}
