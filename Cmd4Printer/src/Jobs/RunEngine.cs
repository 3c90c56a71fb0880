/*
 * Runs one print batch from start to finish. Prepare reads the settings into run fields, checks
 * the printer, trays, paper and page rules, and expands the sources into ItemResult entries. The
 * batch then either sends one or more jobs per file or merges every file into a single job, and
 * ends with closing pages, post-processing and result files. Each file is opened into a Prepared
 * holder, built into PageBase pages with geometry and overlay operations, imposed onto sheets and
 * repeated for emulated copies before GdiPrintJob or RawPrinter sends it. Dry runs stop before any
 * sending and only add up the planned jobs, pages and sheets. Item outcomes are stored as
 * ItemResult states and codes, the result object collects them over the whole call, and nothing
 * here clears that state between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Config;
using Cmd4Printer.Documents;
using Cmd4Printer.Macros;
using Cmd4Printer.Pages;
using Cmd4Printer.Planning;
using Cmd4Printer.Printing;
using Cmd4Printer.Reporting;

namespace Cmd4Printer.Jobs
{
    /// <summary>
    /// Cancellation is polled, not pushed. The token is checked between items in per-file mode,
    /// before each sheet, and in the printer wait loop. It is also handed to document opening
    /// through OpenOptions.
    /// </summary>
    public sealed class RunEngine
    {
        private readonly Settings _s;
        private readonly IReporter _rep;
        private readonly CancellationToken _ct;
        /// <summary>
        /// The one result that Run and Result return. Items, jobs, warnings and errors build up
        /// here across every phase, and the exit code is computed from it at the end.
        /// </summary>
        private readonly RunResult _r = new RunResult();
        /// <summary>
        /// Holds every non-empty srcpwd value plus each non-empty line of srcpwd_file. The same
        /// list object goes into OpenOptions, so every later document open sees all of them.
        /// </summary>
        private readonly List<string> _passwords = new List<string>();
        private readonly List<IDisposable> _runDisposables = new List<IDisposable>();
        /// <summary>
        /// Built from color_pages. Each entry pairs a page-range spec with true for color or false
        /// for grayscale, and SheetFor ORs the matches of a sheet's visible pages.
        /// </summary>
        private List<(string Pages, bool Color)> _colorRules = new List<(string, bool)>();
        /// <summary>
        /// Built from pssp as page range to tray pairs. SheetFor tests each rule against a sheet's
        /// first visible page, so the last matching rule decides the tray.
        /// </summary>
        private List<(string Pages, PaperSource Tray)> _psspRules = new List<(string, PaperSource)>();
        /// <summary>
        /// Stays 1 if reading the driver's MaximumCopies throws. With 1, any copy count above 1 is
        /// emulated by repeating sheets.
        /// </summary>
        private int _maxDriverCopies = 1;
        /// <summary>
        /// Every output path handed out in this run, compared without case. OutputFileFor and
        /// ServiceOutputFile share it, so a job file and a closing-page file never get the same
        /// name.
        /// </summary>
        private readonly HashSet<string> _usedOutputFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Expansion's PlanItem for each item index. It supplies a per-file printer, page spec and
        /// copy count that take precedence over the run-wide values.
        /// </summary>
        private readonly Dictionary<int, PlanItem> _plan = new Dictionary<int, PlanItem>();
        /// <summary>
        /// Items whose pages were already added to _plannedPages in a dry run. An item split over
        /// several plans is counted only once.
        /// </summary>
        private readonly HashSet<ItemResult> _plannedCounted = new HashSet<ItemResult>();

        // run-scoped options
        private string _printer, _outputFile, _pagesSpec, _orient, _paperSpec, _scale, _collation, _revpo, _autoRotation;
        private int _copies, _res, _splitEvery, _maxCopiesPerJob, _timeout;
        private bool _spjob, _dry, _breakOnError, _skipRepeated, _skipEmpty, _printAsImage, _ignorePa, _printWithCheck, _statsEnabled;
        private bool _cover, _coverSameJob, _folderCover, _ending, _trial;
        private string _coverTemplate, _runscript, _scriptParams, _tempDir;
        private LayoutOptions _layout;
        private GridOptions _grid;
        private DeviceSettings _dev;
        private PaperSize _fixedPaper;
        private List<PaperSize> _papers;
        private List<PaperSource> _trays;
        /// <summary>
        /// Set once in Prepare. When true, the run copy count is reached by repeating sheets and
        /// the driver is always sent 1.
        /// </summary>
        private bool _emulateCopies;
        private OpenOptions _open;
        /// <summary>
        /// Dry-run totals. They change only on the dry paths and are handed to the reporter's
        /// Finish.
        /// </summary>
        private int _plannedJobs, _plannedPages, _plannedSheets;
        /// <summary>
        /// Folder of the previous file seen by ServicePagesBefore. It starts null, so the first
        /// file with folder_cover normally gets a folder cover.
        /// </summary>
        private string _lastFolder;

        /// <summary>
        /// Only stores its arguments. Settings are read and checked later, when Run is called.
        /// </summary>
        public RunEngine(Settings settings, IReporter reporter, CancellationToken ct)
        {
            _s = settings;
            _rep = reporter;
            _ct = ct;
        }

        /// <summary>
        /// The same object that Run returns, so it can be read after Run, including after a failed
        /// preparation.
        /// </summary>
        public RunResult Result => _r;

        public RunResult Run(IList<string> sources, string printerArg, string rawCommandLine)
        {
            // One stopwatch spans preparation, printing and post-processing. Finish reads it for
            // both the stored duration and the reported time.
            var sw = Stopwatch.StartNew();
            // The run ID is set first because the temp folder path, macro contexts, journals and
            // script environment variables all use it.
            _r.RunId = RunResult.NewRunId();
            // The dry flag is read before Prepare because Prepare skips the prompt-port and
            // printer-ready checks in dry runs.
            _dry = _s.Bool("options", "dryrun");
            _r.Mode = _dry ? "dryrun" : "submit";
            // Each run gets its own temp folder, named by run ID under the system temp path. The
            // finally block below deletes it.
            _tempDir = Path.Combine(Path.GetTempPath(), "Cmd4Printer", _r.RunId);
            try
            {
                // Prepare returns ExitCodes.Ok or the code of the first check that failed.
                // Everything after this relies on the fields it fills.
                int prep = Prepare(sources, printerArg);
                if (prep != ExitCodes.Ok)
                {
                    _r.ExitCode = prep;
                    // Finish also runs on preparation failure, so logs and result files are still
                    // written.
                    return Finish(sw, rawCommandLine);
                }
                _rep.Banner();
                _rep.RunStart(_printer, _r.Items.Count, _spjob, _dry);
                // Single-job mode merges all files into one job. Otherwise each file is opened,
                // planned and sent before the next one.
                if (_spjob) RunSingleJob();
                else RunPerFile();
                // In a dry run nothing is printed and no post-processing happens, so these two
                // steps are skipped.
                if (!_dry) PrintClosingPages();
                if (!_dry) RunPostProcessing(sources);
                // The exit code comes from the result only when every phase finished. The catch
                // below overrides it with Internal.
                _r.ExitCode = _r.ComputeExitCode();
            }
            catch (Exception ex)
            {
                // The result keeps only the short message. The reporter gets the full exception
                // text with its stack trace.
                _r.Errors.Add(Messages.Format("err.internal", ex.Message));
                _rep.Error(Messages.Format("err.internal", ex.ToString()));
                _r.ExitCode = ExitCodes.Internal;
            }
            finally
            {
                // Run-scoped disposables and the per-run temp folder are cleaned up even after a
                // failure. A dispose error is swallowed so cleanup goes on.
                foreach (var d in _runDisposables) try { d.Dispose(); } catch (Exception) { }
                BrowserConverter.TryDeleteDir(_tempDir);
            }
            // On the normal and exception paths Finish runs here, after the finally block has
            // disposed run resources and removed the temp folder. The early return in the try
            // calls Finish before that cleanup.
            return Finish(sw, rawCommandLine);
        }

        private RunResult Finish(Stopwatch sw, string rawCommandLine)
        {
            // The duration is stored before the result files are written, while the reporter gets
            // the elapsed time after. The two figures can differ by the time spent writing.
            _r.DurationMs = sw.ElapsedMilliseconds;
            WriteResultFiles(rawCommandLine);
            _rep.Finish(_r, _dry, sw.Elapsed.TotalSeconds, _plannedJobs, _plannedPages, _plannedSheets);
            return _r;
        }

        /// <summary>
        /// Records the message in the errors and the reporter, then hands back the code, so checks
        /// can be written as return Fatal(...).
        /// </summary>
        private int Fatal(int code, string message) { _r.Errors.Add(message); _rep.Error(message); return code; }
        /// <summary>
        /// Sends the warning both to the result and to the live reporter. Some warnings elsewhere
        /// go straight into _r.Warnings and so are not reported live.
        /// </summary>
        private void Warn(string w) { _r.Warnings.Add(w); _rep.Warning(w); }

        // ---------- Prepare ----------
        private int Prepare(IList<string> sources, string printerArg)
        {
            // The checks run from general to specific: sources, spooler, printer name, printer
            // entry. Each failure returns at once and leaves every later field unset.
            if (sources.Count == 0) return Fatal(ExitCodes.Usage, Messages.Get("err.no_source"));
            if (!PrinterCatalog.SpoolerRunning()) { _r.Fatal = "spooler"; return Fatal(ExitCodes.Environment, Messages.Get("err.spooler_stopped")); }
            // A blank printer argument falls back to the system default printer. An empty default
            // is fatal on the next line.
            _printer = string.IsNullOrWhiteSpace(printerArg) ? PrinterCatalog.DefaultPrinterName() : printerArg.Trim();
            if (string.IsNullOrEmpty(_printer)) return Fatal(ExitCodes.Environment, Messages.Get("err.no_default_printer"));
            var pe = PrinterCatalog.Find(_printer);
            if (pe == null) { _r.Fatal = "printer_not_found"; return Fatal(ExitCodes.Environment, Messages.Format("err.printer_not_found", _printer)); }
            // The catalog's spelling replaces the typed name, so jobs and later case-insensitive
            // comparisons use the printer's exact name.
            _printer = pe.Name;
            _r.Printer = _printer;

            _outputFile = _s.PathValue("options", "outputfile");
            // Prompts count as silent when the silent option is set, alerts are off, or the
            // process is not interactive.
            bool silent = _s.Bool("options", "silent") || !_s.Bool("options", "alerts") || !Environment.UserInteractive;
            // A prompting port with no output file would show a dialog. That is fatal when no one
            // can answer it.
            if (!_dry && pe.IsPromptPort && string.IsNullOrEmpty(_outputFile) && silent)
                return Fatal(ExitCodes.Environment, Messages.Format("err.prompt_port", _printer));

            // A timeout of zero or less skips the wait, and dry runs never wait. WaitForPrinter
            // polls about once per second until the printer is ready or the time runs out.
            int wait = _s.Int("options", "printer_response_timeout");
            if (!_dry && wait > 0 && !WaitForPrinter(wait))
                return Fatal(ExitCodes.Environment, Messages.Format("err.printer_not_ready", _printer, wait));

            _copies = _s.Int("props", "copies");
            _collation = _s.Collation();
            _spjob = _s.Bool("props", "spjob");
            _pagesSpec = _s.Get("props", "pages");
            if (!PageRange.IsValidSyntax(_pagesSpec))
                return Fatal(ExitCodes.Usage, Messages.Format("err.invalid_value", "-props pages", _pagesSpec,
                    "all | 1,3-5 | last | lastN", "cmd4printer.exe -src \"C:\\In\\*.pdf\" -prn \"Printer\" -props pages:1,3-5,last"));
            _orient = _s.Get("props", "orient");
            _revpo = _s.Get("props", "revpo");
            _scale = _s.Get("props", "scale");
            _autoRotation = _s.Get("props", "auto_rotation");
            _skipRepeated = _s.Bool("props", "skip_repeated");
            _skipEmpty = _s.Bool("props", "skip_empty");
            // print_via_cnv is treated the same as print_as_image. Either one rasterizes every
            // page before the operations run.
            _printAsImage = _s.Bool("props", "print_as_image") || _s.Bool("props", "print_via_cnv");
            _printWithCheck = _s.Bool("props", "print_with_check");
            _res = _s.Int("props", "res");
            _ignorePa = _s.Bool("props", "ignore_pa");
            _breakOnError = _s.Bool("options", "break_on_error");
            _splitEvery = _s.Int("props", "split_every");
            _maxCopiesPerJob = _s.Int("props", "max_copies_per_job");
            _timeout = _s.Int("options", "timeout");
            _runscript = _s.PathValue("options", "runscript");
            _scriptParams = _s.Get("options", "script_params");
            // Per-page color statistics are gathered during printing only when a report folder is
            // set.
            _statsEnabled = !string.IsNullOrEmpty(_s.PathValue("stat", "report_folder"));

            string disabled = _s.Get("props", "disabled_helpers");
            // This warning goes into the result without being reported live.
            if (!string.IsNullOrEmpty(disabled)) _r.Warnings.Add(Messages.Format("warn.no_effect", "-props disabled_helpers"));

            // Offsets are converted to hundredths of an inch. The zoom and alignment values are
            // passed as read, for imposition to apply.
            _layout = new LayoutOptions
            {
                Scale = _scale == "booklet" ? "fit" : _scale,
                ZoomPercent = _s.Int("props", "zoom_percent"),
                HorAlign = _s.Get("props", "hor_align"),
                VerAlign = _s.Get("props", "ver_align"),
                HorOffset = Units.HundredthsInch(_s.Get("props", "hor_offset")),
                VerOffset = Units.HundredthsInch(_s.Get("props", "ver_offset"))
            };

            // A booklet is always a 2x1 grid. Its layout scale is forced to "fit", because
            // "booklet" is not a scale mode.
            bool booklet = _scale == "booklet" || (_s.Bool("multipps", "enabled") && _s.Bool("multipps", "booklet"));
            // A grid is used for booklets, or when multipps is enabled with more than one slot.
            // For example, 2 by 2 gives four pages per sheet, while 1 by 1 with multipps enabled
            // gives no grid, so pages print one per sheet.
            int gx = _s.Int("multipps", "hor_pages"), gy = _s.Int("multipps", "ver_pages");
            if (booklet || (_s.Bool("multipps", "enabled") && gx * gy > 1))
            {
                // Booklets never get frames. The gaps are read through Units.Num with 0.5 as its
                // fallback value.
                _grid = new GridOptions
                {
                    Booklet = booklet,
                    Binding = _s.Get("multipps", "booklet_binding"),
                    Cols = booklet ? 2 : gx,
                    Rows = booklet ? 1 : gy,
                    Order = _s.Get("multipps", "order"),
                    Frame = _s.Bool("multipps", "draw_frame") && !booklet,
                    GapX = Units.Num(_s.Get("multipps", "gap_x"), 0.5f),
                    GapY = Units.Num(_s.Get("multipps", "gap_y"), 0.5f),
                    NewSheetPerDocument = _s.Bool("multipps", "start_next_doc_on_new_sheet")
                };
            }

            _cover = _s.Bool("spops", "cover");
            _coverTemplate = _s.Get("spops", "template");
            _coverSameJob = _s.Bool("spops", "same_job");
            _folderCover = _s.Bool("spops", "folder_cover");
            _ending = _s.Bool("spops", "ending");
            // Trial mode adds a trial report at the end of the run unless the license is valid or
            // the page is suppressed.
            _trial = !Licensing.LicenseManager.Current.IsLicensed && !Licensing.LicenseManager.TrialPageSuppressed;

            // An "@file" cover template is checked here, so a missing template stops the run
            // before any file is opened.
            if (_cover && _coverTemplate.StartsWith("@"))
            {
                var cf = Environment.ExpandEnvironmentVariables(_coverTemplate.Substring(1).Trim('"'));
                if (!File.Exists(cf)) return Fatal(ExitCodes.Usage, Messages.Format("err.template_not_found", cf));
            }

            // The printer's paper sizes and trays are read once. Every later paper and tray lookup
            // searches these lists.
            var ps = new PrinterSettings { PrinterName = _printer };
            _papers = ps.PaperSizes.Cast<PaperSize>().ToList();
            _trays = ps.PaperSources.Cast<PaperSource>().ToList();

            string colorSpec = _s.Get("props", "color");
            // Color values "default" and "asinprinter" both become "asinprinter", which leaves the
            // choice to the printer. Other values such as "asindocument" pass through for
            // SheetFor.
            _dev = new DeviceSettings
            {
                Duplex = _s.Get("props", "duplex"),
                Color = colorSpec == "default" || colorSpec == "asinprinter" ? "asinprinter" : colorSpec,
                PrinterRes = _s.Get("props", "printer_res")
            };
            // A booklet defaults to duplex flipped on the binding edge: top binding flips
            // vertically, any other binding flips horizontally.
            if (_grid != null && _grid.Booklet && _dev.Duplex == "default") _dev.Duplex = _grid.Binding == "top" ? "vertical" : "horizontal";

            // A fixed tray is looked up by number (RawKind) or by name. An unknown tray is fatal,
            // and the error lists the trays the printer offers.
            string trayName = _s.Get("props", "tray");
            if (!string.IsNullOrWhiteSpace(trayName))
            {
                var t = FindTray(trayName);
                if (t == null) return Fatal(ExitCodes.Environment, TrayError(trayName));
                _dev.Tray = t;
            }

            // For example, "1=Drawer 1;2-last=Drawer 2" gives two rules. The tray is looked up
            // before the page syntax is checked, so a bad tray is reported first.
            foreach (var rule in SplitRules(_s.Get("props", "pssp")))
            {
                var t = FindTray(rule.value);
                if (t == null) return Fatal(ExitCodes.Environment, TrayError(rule.value));
                if (!PageRange.IsValidSyntax(rule.pages))
                    return Fatal(ExitCodes.Usage, Messages.Format("err.invalid_value", "-props pssp", rule.pages, "\"2,5-9=Drawer 1\"", "-props pssp:\"1=Drawer 1;2-last=Drawer 2\""));
                _psspRules.Add((rule.pages, t));
            }
            foreach (var rule in SplitRules(_s.Get("props", "color_pages")))
            {
                // The value is compared without case, so "Color" and "GRAYSCALE" are accepted.
                // Anything else, or bad page syntax, is fatal.
                string v = rule.value.Trim().ToLowerInvariant();
                if ((v != "color" && v != "grayscale") || !PageRange.IsValidSyntax(rule.pages))
                    return Fatal(ExitCodes.Usage, Messages.Format("err.invalid_value", "-props color_pages", rule.pages + "=" + rule.value, "<pages>=color|grayscale", "-props color_pages:\"1=color;2-last=grayscale\""));
                _colorRules.Add((rule.pages, v == "color"));
            }

            // "-1" and "-2" are sentinels. -2 matches paper to each sheet's first page in
            // SheetFor. A number is taken as RawKind, otherwise as a name compared without case.
            _paperSpec = (_s.Get("props", "papersize") ?? "-1").Trim();
            // An empty value is treated like "-1": no fixed paper is chosen and SheetFor sets no
            // paper.
            if (_paperSpec != "-1" && _paperSpec != "-2" && _paperSpec.Length > 0)
            {
                int pid;
                _fixedPaper = int.TryParse(_paperSpec, out pid)
                    ? _papers.FirstOrDefault(x => x.RawKind == pid)
                    : _papers.FirstOrDefault(x => string.Equals(x.PaperName, _paperSpec, StringComparison.OrdinalIgnoreCase));
                if (_fixedPaper == null) return Fatal(ExitCodes.Environment, Messages.Format("err.paper_not_found", _printer, _paperSpec));
            }

            // If reading MaximumCopies throws, the field keeps 1, which makes emulation certain
            // for any copy count above 1.
            try { _maxDriverCopies = ps.MaximumCopies; } catch (Exception) { }
            // Driver copies are replaced by repeating sheets when the driver cannot reach the
            // count, when pages are imposed or covers are added, or when page-wise collation is
            // asked of a driver that reports at most one copy. For example, copies 5 with
            // MaximumCopies 3 gives emulation, and the driver is then sent 1.
            _emulateCopies = _copies > 1 && (_maxDriverCopies < _copies || _grid != null || _cover || (_collation == "bypages" && _maxDriverCopies <= 1));
            // The driver count is never below 1, even when the copies setting is 0 or negative.
            _dev.DriverCopies = (short)(_emulateCopies ? 1 : Math.Max(1, _copies));
            // "asinprinter" leaves collation to the printer (null). "bydocuments" asks the driver
            // to collate, and every other value, including "bypages", asks it not to.
            _dev.Collate = _collation == "asinprinter" ? (bool?)null : _collation == "bydocuments";

            // ---- document open options ----
            _passwords.AddRange(_s.GetAll("options", "srcpwd").Where(p => !string.IsNullOrEmpty(p)));
            // A password file that is not set or does not exist is ignored. CRLF endings are
            // normalized and blank lines dropped, so each remaining line is one password.
            string pwdFile = _s.PathValue("options", "srcpwd_file");
            if (!string.IsNullOrEmpty(pwdFile) && File.Exists(pwdFile))
                _passwords.AddRange(TextDecoder.ReadAllText(pwdFile).Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0));
            // This one OpenOptions object is used for source expansion, every document open and
            // the HTML cover, so passwords, temp folder, timeout and cancellation apply to all of
            // them.
            _open = new OpenOptions
            {
                Passwords = _passwords,
                Engines = _s.Engines,
                Aliases = _s.Aliases,
                TempDir = _tempDir,
                TimeoutSeconds = _timeout,
                Attachments = _s.Get("props", "attachments"),
                UrlUser = _s.Get("options", "user"),
                UrlPassword = _s.Get("options", "password"),
                HtmlWidthPt = HtmlLength("html_width"),
                HtmlHeightPt = HtmlLength("html_height"),
                TextFont = _s.Get("fls", "txt_font"),
                TextFontSize = _s.Int("fls", "txt_fontsize"),
                Cancel = _ct,
                WordMarkup = _s.Bool("fls", "word_markup")
            };

            // Operations are checked before any file is opened. A watermark image that does not
            // exist, or any bad pages value, stops the run.
            foreach (var op in _s.Operations)
            {
                if (op.Name == "watermark")
                {
                    string bg = Environment.ExpandEnvironmentVariables(op.Get("image") ?? "").Trim('"');
                    if (!File.Exists(bg)) return Fatal(ExitCodes.Usage, Messages.Format("err.watermark_image", bg));
                }
                if (!PageRange.IsValidSyntax(op.Get("pages")))
                    return Fatal(ExitCodes.Usage, Messages.Format("err.invalid_value", "-oper " + op.Name + " pages", op.Get("pages"), "all | 1,3-5 | last", "-oper " + op.Name + " pages:1,3-5"));
            }

            // ---------- expansion ----------
            var er = SourceExpander.Expand(sources, _s.Bool("options", "scansf"), _s.Get("options", "sort"), null,
                new ExpandOptions { Aliases = _s.Aliases, MinAgeSeconds = _s.Int("options", "min_age"), Open = _open });
            // Expansion warnings are reported live and stored, and its count of skipped
            // unsupported files is copied into the result.
            foreach (var w in er.Warnings) Warn(w);
            _r.SkippedUnsupported = er.SkippedUnsupported;
            // Each planned entry becomes an ItemResult with the same index, which is how _plan is
            // looked up later. A preset skip records its reason through Fail and then sets the
            // state to Skipped.
            foreach (var pli in er.Items)
            {
                var it = new ItemResult { Index = pli.Index, Source = pli.Path, Origin = pli.Origin, Format = DocumentFactory.KindOf(pli.Path, _s.Aliases) };
                _r.Items.Add(it);
                _plan[pli.Index] = pli;
                if (pli.PresetError != null) it.Fail(pli.PresetError);
                if (pli.PresetSkip != null) { it.Fail(pli.PresetSkip); it.State = ItemState.Skipped; }
            }
            // Only an empty item list is fatal. Items that expansion already failed still go on,
            // so they are reported and logged.
            if (_r.Items.Count == 0) { _r.Fatal = "no_files"; return Fatal(ExitCodes.Environment, Messages.Get("err.no_files")); }
            // A per-file printer column is ignored with a warning in single-job mode. An unknown
            // printer fails only that item. A printer equal to the run printer leaves Printer
            // null, so the run printer and its tray are used.
            foreach (var it in _r.Items)
            {
                PlanItem pl;
                if (!_plan.TryGetValue(it.Index, out pl)) continue;
                if (string.IsNullOrEmpty(pl.Printer)) continue;
                if (_spjob) { Warn(Messages.Format("warn.printer_column_spjob", pl.Printer)); continue; }
                var itemPrinter = PrinterCatalog.Find(pl.Printer);
                if (itemPrinter == null) it.Fail("PRINTER_NOT_FOUND", pl.Printer);
                else if (!string.Equals(itemPrinter.Name, _printer, StringComparison.OrdinalIgnoreCase)) it.Printer = itemPrinter.Name;
            }
            return ExitCodes.Ok;
        }

        private float HtmlLength(string key)
        {
            // Values of zero or less, including any text Units.Num falls back to 0 for, return 0
            // without converting.
            float v = Units.Num(_s.Get("fls", key), 0);
            if (v <= 0) return 0;
            switch (_s.Get("fls", "html_units"))
            {
                // Lengths become points at 72 per inch. For example, 210 mm gives 210 / 25.4 × 72,
                // about 595 pt.
                case "mm": return v / 25.4f * 72f;
                // For example, 21 cm gives 21 / 2.54 × 72, about 595 pt.
                case "cm": return v / 2.54f * 72f;
                // For example, 8.5 inches gives 612 pt.
                default: return v * 72f; // inch
            }
        }

        private PaperSource FindTray(string tray)
        {
            // Surrounding spaces and quotes are removed. Text that parses as an integer is matched
            // only against RawKind, never against a tray name.
            tray = tray.Trim().Trim('"');
            int id;
            return int.TryParse(tray, out id) ? _trays.FirstOrDefault(t => t.RawKind == id)
                                              : _trays.FirstOrDefault(t => string.Equals((t.SourceName ?? "").Trim(), tray, StringComparison.OrdinalIgnoreCase));
        }
        private string TrayError(string tray)
        {
            // The available trays are listed as RawKind=name pairs separated by commas, so the
            // user can pick a valid number or name.
            return Messages.Format("err.tray_not_found", _printer, tray, string.Join(", ", _trays.Select(t => t.RawKind + "=" + (t.SourceName ?? "").Trim())));
        }
        private static IEnumerable<(string pages, string value)> SplitRules(string spec)
        {
            // Rules are separated by semicolons after outer quotes are removed, and they are
            // yielded lazily. For example, "1=Drawer 1;2-last=Drawer 2" gives ("1", "Drawer 1")
            // and ("2-last", "Drawer 2"). An entry with no '=' at all is also dropped.
            if (string.IsNullOrWhiteSpace(spec)) yield break;
            foreach (string r in spec.Trim('"').Split(';'))
            {
                // The split is on the last '=', so a tray name stays whole after the page part.
                // Entries with no page part are ignored, for example "=Tray".
                int i = r.LastIndexOf('=');
                if (i <= 0) continue;
                yield return (r.Substring(0, i).Trim(), r.Substring(i + 1).Trim());
            }
        }
        private bool WaitForPrinter(int seconds)
        {
            // The catalog is queried again on each pass. A printer that is missing counts as not
            // ready, so the loop keeps going until the timeout. With 5 seconds there are about six
            // checks, the last one at around the fifth second.
            var sw = Stopwatch.StartNew();
            while (true)
            {
                var e = PrinterCatalog.Find(_printer);
                if (e != null && e.IsReady) return true;
                if (sw.Elapsed.TotalSeconds >= seconds || _ct.IsCancellationRequested) return false;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Owns an opened document together with extra disposables such as image overlays and cover
        /// documents. Dispose releases the extras first, each one's error ignored, and then the
        /// document.
        /// </summary>
        private sealed class Prepared : IDisposable
        {
            public ItemResult Item;
            public IDocument Doc;
            public List<int> Pages;
            public void Dispose()
            {
                foreach (var d in Extra) { try { d.Dispose(); } catch (Exception) { } }
                if (Doc != null) Doc.Dispose();
            }
            /// <summary>
            /// The per-file copy count from the plan, used together with the run copies. It stays 1
            /// when the plan gives none.
            /// </summary>
            public int Copies = 1;
            public readonly List<IDisposable> Extra = new List<IDisposable>();
            /// <summary>
            /// Open replaces this clock with one started just before the document was opened.
            /// Submit measures the timeout against it.
            /// </summary>
            public Stopwatch Clock = Stopwatch.StartNew();
        }

        /// <summary>
        /// One spooler job to send. Its sheets already contain any emulated copies, Items lists the
        /// results it updates, and a null Printer means the run printer.
        /// </summary>
        private sealed class JobPlan
        {
            public string Name;
            public ItemResult NamingItem;
            public string Printer;
            public List<Sheet> Sheets = new List<Sheet>();
            public List<ItemResult> Items = new List<ItemResult>();
            public short DriverCopies = 1;
        }

        private MacroContext Ctx(ItemResult item)
        {
            // A null item gives no file path and index 0, for service jobs that belong to no file.
            return new MacroContext { FilePath = item != null ? item.Source : null, FileIndex = item != null ? item.Index : 0, FileCount = _r.Items.Count,
                PrinterName = _printer, RunId = _r.RunId };
        }

        private Prepared Open(ItemResult item)
        {
            // Items that expansion already failed or skipped are never opened again.
            if (item.State == ItemState.Failed || item.State == ItemState.Skipped) return null;
            // URLs skip the file-existence check. The checks run cheapest first, so a missing file
            // never runs the script or opens an engine.
            if (!DocumentFactory.IsUrl(item.Source) && !File.Exists(item.Source)) { item.Fail("FILE_NOT_FOUND"); return null; }
            if (DocumentFactory.KindOf(item.Source, _s.Aliases) == null) { item.Fail("UNSUPPORTED_FORMAT"); return null; }
            // The per-file script runs before opening. A failed script fails the item, and the
            // document is never opened.
            if (!RunScript(item)) return null;
            var sw = Stopwatch.StartNew();
            IDocument doc = null;
            try
            {
                doc = DocumentFactory.Open(item.Source, _open);
                item.Engine = doc.Engine;
                var c = doc as CompositeDocument;
                if (c != null) foreach (var w in c.PartErrors) Warn(Path.GetFileName(item.Source) + ": " + w);
                // With no plan entry, pl stays null, so the run-wide page spec and one copy are
                // used.
                PlanItem pl; _plan.TryGetValue(item.Index, out pl);
                string pagesSpec = string.IsNullOrEmpty(pl != null ? pl.Pages : null) ? _pagesSpec : pl.Pages;
                // A raw document is a single pass-through unit, shown as the index 0.
                var pages = doc.IsRaw ? new List<int> { 0 } : PageRange.Resolve(pagesSpec, doc.PageCount);
                // Distinct runs before reversing and blank filtering, so "1,1" prints page 1 once.
                if (_skipRepeated) pages = pages.Distinct().ToList();
                // Reversal happens after duplicates are removed, so a spec of "1-3" in reverse
                // order prints 3, 2, 1.
                if (_revpo == "reverse") pages.Reverse();
                // The blank check comes after reversal, so it removes pages but keeps their order.
                // Raw documents have no pages to test.
                if (_skipEmpty && !doc.IsRaw) pages = pages.Where(i => !PageAnalysis.IsBlank(new DocPage(doc, i, item))).ToList();
                // The document is disposed here because no Prepared object exists yet to own it.
                if (pages.Count == 0) { doc.Dispose(); item.Fail("PAGE_RANGE_EMPTY"); return null; }
                // Each selected page is rendered at 24 dpi and thrown away. A page that cannot
                // render throws here, is caught below and fails the item before any job starts.
                if (_printWithCheck && !doc.IsRaw)
                    foreach (int i in pages) using (new DocPage(doc, i, item).RasterizeAtDpi(24, false)) { }
                item.Pages = pages.Count;
                // The document passes to the Prepared object here, and the caller must dispose it.
                // The stopwatch started before opening becomes its clock.
                return new Prepared { Item = item, Doc = doc, Pages = pages, Copies = pl != null && pl.Copies > 0 ? pl.Copies : 1, Clock = sw };
            }
            catch (DocumentException e) { item.Fail(e.Code, e.Message == e.Code ? null : e.Message); }
            catch (OperationCanceledException) { item.Fail("CANCELLED"); item.State = ItemState.Cancelled; }
            catch (DllNotFoundException e) { item.Fail("ENGINE_FAILED", e.Message); }
            catch (Exception e) { item.Fail("ENGINE_FAILED", e.Message); }
            // A document that opened but then failed a check is released here.
            if (doc != null) doc.Dispose();
            // A null return always comes with the item's state and error already set, so callers
            // only skip the file.
            return null;
        }

        private bool RunScript(ItemResult item)
        {
            // There is no script in dry runs or when none is configured, and both count as
            // success.
            if (string.IsNullOrEmpty(_runscript) || _dry) return true;
            if (!File.Exists(_runscript)) { item.Fail("SCRIPT_FAILED", _runscript + ": " + Messages.Fail("FILE_NOT_FOUND")); return false; }
            // Parameters are macro-expanded for each file and any expansion warnings go into the
            // result. The expanded text is appended to the command line as given.
            string args = MacroEngine.Expand(_scriptParams ?? "", Ctx(item), _r.Warnings);
            string ext = Path.GetExtension(_runscript).ToLowerInvariant();
            string exe, cmdArgs;
            // Script types get their host: PowerShell, cmd /c with outer quotes around the whole
            // command, or cscript. Anything else runs as an executable.
            if (ext == ".ps1") { exe = "powershell.exe"; cmdArgs = "-NoProfile -ExecutionPolicy Bypass -File \"" + _runscript + "\" " + args; }
            else if (ext == ".bat" || ext == ".cmd") { exe = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe"; cmdArgs = "/c \"\"" + _runscript + "\" " + args + "\""; }
            else if (ext == ".vbs" || ext == ".js") { exe = "cscript.exe"; cmdArgs = "//nologo \"" + _runscript + "\" " + args; }
            else { exe = _runscript; cmdArgs = args; }
            // UseShellExecute must be false for the output redirection and the environment
            // variables set below to take effect.
            var psi = new ProcessStartInfo(exe, cmdArgs) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The script can read the source path, run printer, run ID and item index from these
            // variables, whatever its parameters say.
            psi.EnvironmentVariables["C4P_SRC"] = item.Source;
            psi.EnvironmentVariables["C4P_PRINTER"] = _printer;
            psi.EnvironmentVariables["C4P_RUNID"] = _r.RunId;
            psi.EnvironmentVariables["C4P_INDEX"] = item.Index.ToString();
            try
            {
                using (var p = Process.Start(psi))
                {
                    // Both streams are read and discarded, so a chatty script cannot block on a
                    // full pipe before the 60-second wait ends.
                    p.OutputDataReceived += (s, e) => { };
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // After 60 seconds the process is killed, with any kill error ignored, and the
                    // item fails. A nonzero exit code also fails the item.
                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch (Exception) { } item.Fail("SCRIPT_FAILED", "timeout 60s"); return false; }
                    if (p.ExitCode != 0) { item.Fail("SCRIPT_FAILED", "exit code " + p.ExitCode); return false; }
                }
            }
            catch (Exception e) { item.Fail("SCRIPT_FAILED", e.Message); return false; }
            return true;
        }

        private bool OpApplies(OperSpec op, int index, int count)
        {
            // The range is resolved again for each page. The index is 0-based, so page 1 of the
            // file is index 0.
            return PageRange.Resolve(op.Get("pages"), count).Contains(index);
        }

        private List<PageBase> BuildPages(Prepared p)
        {
            // Pages are built in a fixed chain. First the optional rasterization, then the
            // geometry operations, then the overlays, then auto-rotation, and last the owner and
            // page numbers.
            var result = new List<PageBase>();
            var dctx = Ctx(p.Item);
            dctx.PageCount = p.Doc.PageCount;
            // Overlay operations keep their command-line order, which is the order in which they
            // are added to each OverlayPage.
            var overlayOps = _s.Operations.Where(o => o.Name == "watermark" || o.Name == "textwatermark" || o.Name == "barcode").ToList();
            var imageOv = new Dictionary<OperSpec, ImageOverlay>();
            // Each watermark image overlay is created once per file and reused on every page.
            // Registering it in Extra ties its lifetime to the Prepared object.
            foreach (var o in overlayOps.Where(o => o.Name == "watermark"))
            {
                var ov = new ImageOverlay(o);
                imageOv[o] = ov;
                p.Extra.Add(ov);
            }
            foreach (var o in overlayOps.Where(o => o.Name == "barcode"))
            {
                var ctx = new MacroContext { FilePath = dctx.FilePath, FileIndex = dctx.FileIndex, FileCount = dctx.FileCount, PrinterName = _printer, RunId = _r.RunId, PageNo = 1, PageCount = p.Doc.PageCount };
                // Each barcode is encoded once per file with page 1 context. This makes a bad
                // format or contents fail before any page is built.
                BarcodeOverlay.Encode(o.Get("format"), MacroEngine.Expand(o.Get("contents"), ctx, null), o.Get("gs1") == "yes");
            }
            foreach (int i in p.Pages)
            {
                PageBase pg = new DocPage(p.Doc, i, p.Item);
                // With print_as_image, each page is rasterized at the run resolution, quality 100
                // and antialiasing on, before any operation runs.
                if (_printAsImage) pg = RasterizeOp.Apply(pg, _res, 100, true);
                // Geometry operations always run in GeometryOrder, whatever their command-line
                // order. Overlays come after, so they land on the final geometry.
                foreach (var name in GeometryOrder)
                    foreach (var op in _s.Operations.Where(o => o.Name == name && OpApplies(o, i, p.Doc.PageCount)))
                        switch (name)
                        {
                            case "rotate": pg = RotateOp.Apply(pg, op, _res); break;
                            case "crop": pg = CropPage.Apply(pg, op); break;
                            case "resize": pg = ResizePage.Apply(pg, op); break;
                            case "rasterize": pg = RasterizeOp.Apply(pg, int.Parse(op.Get("res")), int.Parse(op.Get("quality")), op.Get("antialiasing") == "yes"); break;
                        }
                {
                    var ops = overlayOps.Where(o => OpApplies(o, i, p.Doc.PageCount)).ToList();
                    if (ops.Count > 0)
                    {
                        // A single wrapper holds every overlay that applies to this page. Text and
                        // barcode overlays are made fresh for each page, while image overlays are
                        // shared.
                        var ov = new OverlayPage(pg);
                        foreach (var o in ops)
                            ov.Overlays.Add(o.Name == "watermark" ? (Overlay)imageOv[o]
                                : o.Name == "textwatermark" ? (Overlay)new TextOverlay(o, dctx)
                                : new BarcodeOverlay(o, dctx));
                        pg = ov;
                    }
                }
                // per-page orientation auto_rotation
                if (_autoRotation != "none" && _grid == null && (_orient == "portrait" || _orient == "landscape"))
                {
                    // This applies only without a grid and with a fixed orientation. For example,
                    // with "landscape", a 595 × 842 page is taller than wide, so it is turned 90°
                    // in the auto_rotation direction.
                    bool wantLandscape = _orient == "landscape";
                    if ((pg.Size.Width > pg.Size.Height) != wantLandscape)
                        pg = RotateOp.Apply(pg, new OperSpec { Name = "rotate", Params = { { "angle", "90" }, { "direction", _autoRotation } } }, _res);
                }
                // Owner and the 1-based page numbers are set last, on whatever wrapper pg now is,
                // because imposition, rules and statistics read them from the outermost page.
                pg.Owner = p.Item; pg.PageNo = i + 1; pg.PageCount = p.Doc.PageCount;
                result.Add(pg);
            }
            return result;
        }

        private List<PageBase> ServicePagesBefore(Prepared p)
        {
            // The result is an optional folder cover followed by the file cover. The file cover is
            // either a design file, an HTML template or a built-in template named by the setting.
            var svc = new List<PageBase>();
            var dctx = Ctx(p.Item); dctx.PageCount = p.Doc.PageCount;
            // URL sources have no folder, so they never get a folder cover and do not change
            // _lastFolder.
            if (_folderCover && !DocumentFactory.IsUrl(p.Item.Source))
            {
                string folder = Path.GetDirectoryName(p.Item.Source);
                // A folder cover goes out only when the folder changes from the previous file. The
                // files must be sorted by folder, or a folder gets several covers.
                if (!string.Equals(folder, _lastFolder, StringComparison.OrdinalIgnoreCase))
                    svc.Add(Tag(ServicePage.FolderCover(folder, dctx), p.Item));
                _lastFolder = folder;
            }
            // Without a file cover only the folder cover, if any, is returned.
            if (!_cover) return svc;
            string tpl = _coverTemplate ?? "Filename";
            if (tpl.StartsWith("@"))
            {
                string file = Environment.ExpandEnvironmentVariables(tpl.Substring(1).Trim('"'));
                // A ".cover" design file is loaded directly. Any other "@" file is treated as HTML
                // text.
                if (file.EndsWith(".cover", StringComparison.OrdinalIgnoreCase))
                {
                    svc.Add(Tag(ServicePage.FromDesign(CoverDesign.Load(file), dctx), p.Item));
                    return svc;
                }
                string html = MacroEngine.Expand(TextDecoder.ReadAllText(file), dctx, _r.Warnings);
                // A base href is injected so that relative images in the template resolve against
                // the template's folder. This only works when the template has a literal "<head>".
                html = html.Replace("<head>", "<head><base href=\"" + new Uri(Path.GetDirectoryName(Path.GetFullPath(file)) + Path.DirectorySeparatorChar).AbsoluteUri + "\">");
                // The expanded HTML is written to a temp file as UTF-8 with a byte order mark and
                // opened as a normal document. Every one of its pages becomes a service page.
                string tmp = _open.NewTempFile(".html");
                File.WriteAllText(tmp, html, new System.Text.UTF8Encoding(true));
                var cdoc = DocumentFactory.Open(tmp, _open);
                // The cover document is owned by the file's Prepared object, so it is disposed
                // with the file, after its pages have been printed.
                p.Extra.Add(cdoc);
                for (int i = 0; i < cdoc.PageCount; i++) svc.Add(Tag(new DocPage(cdoc, i, p.Item), p.Item));
                return svc;
            }
            // A built-in template receives the file's count of selected pages, so it can show how
            // many pages will follow.
            svc.Add(Tag(ServicePage.Cover(tpl, dctx, p.Item.Pages), p.Item));
            return svc;
        }

        private static PageBase Tag(PageBase pg, ItemResult owner)
        {
            // PageNo 0 keeps service pages out of page-range rules. IsService also keeps them out
            // of color statistics and tray matching.
            pg.IsService = true;
            pg.Owner = owner;
            pg.PageNo = 0;
            return pg;
        }

        /// <summary>
        /// Fixed order for geometry operations. Rasterize comes last, so it captures the already
        /// rotated, cropped and resized page.
        /// </summary>
        private static readonly string[] GeometryOrder = { "rotate", "crop", "resize", "rasterize" };

        private List<Sheet> Impose(IList<PageBase> pages)
        {
            // With no grid each page gets its own sheet. Booklets are imposed separately from
            // plain grids.
            if (_grid == null) return Imposer.Single(pages);
            if (!_grid.Booklet) return Imposer.Grid(pages, _grid);
            return Imposer.Booklet(pages, _grid);
        }

        private IEnumerable<Sheet> WithCopies(List<Sheet> sheets, int copies)
        {
            // With one copy or fewer the list is returned as is. Otherwise the sequence is lazy,
            // and callers call ToList before they count or store it.
            if (copies <= 1) return sheets;
            // Without page-wise collation, and always for booklets, the whole sheet set repeats,
            // giving 1,2,3,1,2,3. Page-wise collation repeats each sheet in place, giving
            // 1,1,2,2,3,3. Booklet sheets must stay together to fold correctly.
            if (_collation != "bypages" || (_grid != null && _grid.Booklet))
                return Enumerable.Range(0, copies).SelectMany(_ => sheets);
            return sheets.SelectMany(s => Enumerable.Repeat(s, copies));
        }

        /// <summary>
        /// Rules use 0-based page indices against PageNo, which is 1-based. Service pages have
        /// PageNo 0 and never match.
        /// </summary>
        private bool RuleMatches(string pages, PageBase p) { return p.PageNo > 0 && PageRange.Resolve(pages, p.PageCount).Contains(p.PageNo - 1); }

        private SheetSettings SheetFor(Sheet sheet)
        {
            // Each sheet gets settings of its own, so orientation, paper, color and tray can
            // change within one job.
            var s = new SheetSettings();
            var first = sheet.First;
            // Any other orientation value leaves Landscape at its default, so the printer decides.
            switch (_orient)
            {
                case "portrait": s.Landscape = false; break;
                case "landscape": s.Landscape = true; break;
                case "asindocument": s.Landscape = Imposer.PrefersLandscape(sheet); break;
            }
            // A fixed paper always wins. "-2" picks the paper that matches the first page's size,
            // but not for grid sheets, which hold several pages.
            if (_fixedPaper != null) s.Paper = _fixedPaper;
            else if (_paperSpec == "-2" && first != null && !sheet.IsGrid) s.Paper = PageLayout.MatchPaper(first.Size, _papers);

            var visible = sheet.Pages.Where(p => !p.IsService).ToList();
            // Any match for color makes the sheet color. For example, with
            // "1=color;2-last=grayscale", a 2-up sheet holding pages 1 and 2 is color, and a sheet
            // holding only page 2 is grayscale. When no rule matches, the value stays null.
            if (_colorRules.Count > 0 && visible.Count > 0)
            {
                bool? c = null;
                foreach (var p in visible)
                    foreach (var r in _colorRules)
                        if (RuleMatches(r.Pages, p)) c = (c ?? false) || r.Color;
                s.Color = c;
            }
            // For "asindocument", any color page on the sheet makes it color, and that includes
            // service pages.
            if (s.Color == null && _dev.Color == "asindocument") s.Color = sheet.Pages.Any(PageAnalysis.IsColor);

            // Tray rules look only at the first visible page. When several rules match it, the
            // last one sets the tray.
            if (_psspRules.Count > 0 && visible.Count > 0)
                foreach (var r in _psspRules)
                    if (RuleMatches(r.Pages, visible[0])) s.Tray = r.Tray;
            return s;
        }

        // ---------- per-file mode ----------
        private void RunPerFile()
        {
            // Each file is opened, planned, sent and disposed before the next one is opened, so
            // only one document is open at a time.
            int total = _r.Items.Count, done = 0;
            bool aborted = false;
            // No journal is kept in a dry run, and journal writes are null-conditional.
            using (var journal = _dry ? null : new RunJournal(_r.RunId))
            {
                foreach (var item in _r.Items)
                {
                    // After cancellation or an abort, the remaining files are never opened.
                    // Cancellation takes precedence over break_on_error, and items already failed
                    // or skipped keep their state.
                    if (aborted || _ct.IsCancellationRequested)
                    {
                        if (item.State != ItemState.Failed && item.State != ItemState.Skipped)
                        {
                            bool cancelled = _ct.IsCancellationRequested;
                            item.Fail(cancelled ? "CANCELLED" : "BREAK_ON_ERROR");
                            item.State = cancelled ? ItemState.Cancelled : ItemState.Skipped;
                        }
                        continue;
                    }
                    _rep.ItemStart(item, total, _dry);
                    // Open returns null for files that failed. A using on null simply skips
                    // Dispose, while a real Prepared is disposed even if sending throws.
                    using (var p = Open(item))
                    {
                        if (p != null)
                        {
                            try
                            {
                                // Raw data is sent unchanged through the raw path. Every other
                                // document is planned into one or more jobs.
                                if (p.Doc.IsRaw) PrintRaw(p, journal);
                                else
                                    foreach (var plan in PlanJobsForFile(p))
                                        Submit(plan, journal, p);
                            }
                            catch (DocumentException e) { item.Fail(e.Code, e.Message); }
                        }
                    }
                    // Every item that got past the abort check is reported as done, whether or not
                    // it opened.
                    _rep.ItemDone(item, _dry);
                    // Once break_on_error fires, the remaining items are marked Skipped, not
                    // Failed.
                    if (item.State == ItemState.Failed && _breakOnError) aborted = true;
                    done++;
                    _rep.Progress(done, total);
                }
            }
        }

        private IEnumerable<JobPlan> PlanJobsForFile(Prepared p)
        {
            // Covers are built before content pages, so the folder-cover check sees the files in
            // source order.
            var before = ServicePagesBefore(p);
            var pages = BuildPages(p);
            // The run copy count and the per-file plan count multiply. For example, 2 run copies
            // and a plan value of 3 give 6 copies of the file.
            int copies = Math.Max(1, _copies) * Math.Max(1, p.Copies);
            // Plans come out in order: the separate cover job, then for each copy chunk every
            // split part. For example, 5 pages with split_every 2 give parts of 2, 2 and 1, and
            // two copy chunks make six content jobs.
            var plans = new List<JobPlan>();
            // Unless same_job is set, covers become their own job, named after the file with
            // ".cover" before the extension.
            if (before.Count > 0 && !_coverSameJob)
            {
                // URLs take their name from "url.html", so the cover job is called
                // "url.cover.html". A file "report.pdf" gives "report.cover.pdf".
                string ext = Path.GetExtension(DocumentFactory.IsUrl(p.Item.Source) ? "url.html" : Path.GetFileName(p.Item.Source));
                plans.Add(new JobPlan { Name = Path.GetFileNameWithoutExtension(DocumentFactory.IsUrl(p.Item.Source) ? "url.html" : Path.GetFileName(p.Item.Source)) + ".cover" + ext,
                    Sheets = Imposer.Single(before), NamingItem = p.Item, Printer = p.Item.Printer });
                // The covers are emptied after becoming their own job, so they are not also put at
                // the front of the first part.
                before = new List<PageBase>();
            }
            // Pages are grouped by index / split_every. A value of 0 or less keeps the whole file
            // as one part.
            var parts = _splitEvery > 0
                ? pages.Select((pg, i) => new { pg, i }).GroupBy(x => x.i / _splitEvery).Select(g => g.Select(x => x.pg).ToList()).ToList()
                : new List<List<PageBase>> { pages };
            var copyJobs = new List<int>();
            // Copies are cut into jobs of at most max_copies_per_job. For example, 7 copies with a
            // limit of 3 give jobs of 3, 3 and 1.
            if (_maxCopiesPerJob > 0 && copies > _maxCopiesPerJob)
                for (int c = copies; c > 0; c -= _maxCopiesPerJob) copyJobs.Add(Math.Min(_maxCopiesPerJob, c));
            else copyJobs.Add(copies);
            // With same_job, covers go into part 0 of every copy chunk, so each chunk starts with
            // its own covers.
            foreach (int cj in copyJobs)
                for (int part = 0; part < parts.Count; part++)
                {
                    // Cover pages go only with the first split part.
                    var all = (part == 0 ? before : new List<PageBase>()).Concat(parts[part]).ToList();
                    var sheets = Impose(all);
                    // A job may still hand copies to the driver only if run-wide emulation is off,
                    // the plan row asks for no copies of its own, and this chunk fits the driver
                    // maximum. Otherwise the sheets are repeated and the driver gets 1.
                    bool emulate = cj > 1 && (_emulateCopies || p.Copies > 1 || cj > _maxDriverCopies);
                    // Part index and count feed the job-name macros, so split parts can get
                    // distinct names.
                    var ctx = Ctx(p.Item);
                    ctx.PartIndex = part + 1;
                    ctx.PartCount = parts.Count;
                    plans.Add(new JobPlan
                    {
                        Name = MacroEngine.Expand(_s.JobNameTemplate(), ctx, _r.Warnings),
                        Sheets = WithCopies(sheets, emulate ? cj : 1).ToList(),
                        Items = { p.Item },
                        DriverCopies = (short)(emulate ? 1 : cj),
                        NamingItem = p.Item,
                        Printer = p.Item.Printer
                    });
                }
            return plans;
        }

        private void PrintRaw(Prepared p, RunJournal journal)
        {
            var item = p.Item;
            // Run copies and per-file copies multiply here as well. For example, 2 and 3 give 6
            // sends.
            int copies = Math.Max(1, _copies) * Math.Max(1, p.Copies);
            if (_dry)
            {
                // A dry run counts a raw file as one job and one page, with one sheet per copy.
                item.Sheets = copies;
                item.State = ItemState.Planned;
                _plannedJobs++; _plannedPages++; _plannedSheets += copies;
                return;
            }
            var job = new JobRecord { Name = MacroEngine.Expand(_s.JobNameTemplate(), Ctx(item), _r.Warnings), Items = { item.Index } };
            try
            {
                journal?.Write("submitting", job.Name, job.Items);
                // Raw data has no driver copies, so each copy is sent again. Each copy goes
                // through OutputFileFor, so copies written to a file get distinct names.
                for (int c = 0; c < copies; c++)
                {
                    string dest = OutputFileFor(item);
                    // A null item printer means the run printer. The raw path sends the data
                    // without any sheet or device settings.
                    int jid = RawPrinter.Send(item.Printer ?? _printer, job.Name, p.Doc.RawData, dest);
                    // Only the first copy's job ID and output file are recorded, and later copies
                    // keep their own IDs nowhere.
                    if (c == 0) { job.JobId = jid; item.JobId = jid; job.OutputFile = dest; }
                }
                item.State = ItemState.Submitted;
                item.Sheets = copies;
                job.Sheets = copies;
                journal?.Write("submitted", job.JobId);
                // The job record is added only after every copy was sent. A failure in any copy
                // fails the item and adds no record.
                _r.Jobs.Add(job);
            }
            catch (Exception e) { item.Fail("SPOOLER_ERROR", e.Message); }
        }

        // ---------- single job ----------
        private void RunSingleJob()
        {
            // All files stay open until the end because their pages still refer to the open
            // documents. The finally block disposes every one that was prepared.
            int total = _r.Items.Count;
            var prepared = new List<Prepared>();
            try
            {
                var all = new List<PageBase>();
                foreach (var item in _r.Items)
                {
                    _rep.ItemStart(item, total, _dry);
                    // Open also runs the per-file script and fails the item on error, so items
                    // here never need opening again.
                    var p = Open(item);
                    // A file that fails to open is reported now and is not counted as prepared.
                    if (p == null)
                    {
                        _rep.ItemDone(item, _dry);
                        if (!_breakOnError) continue;
                        // As in per-file mode, the files after the failing one are skipped.
                        foreach (var rest in _r.Items.SkipWhile(i => i != item).Skip(1))
                            if (rest.State != ItemState.Failed && rest.State != ItemState.Skipped) { rest.Fail("BREAK_ON_ERROR"); rest.State = ItemState.Skipped; }
                        break;
                    }
                    // Raw data cannot be mixed with rendered pages, so it is released at once and
                    // the item fails. The merge goes on without it.
                    if (p.Doc.IsRaw)
                    {
                        p.Dispose();
                        item.Fail("UNSUPPORTED_FORMAT", "raw data cannot be merged into a single job");
                        _rep.ItemDone(item, _dry);
                        continue;
                    }
                    prepared.Add(p);
                    try
                    {
                        // Each file adds its service pages and then its content, repeated once per
                        // plan copy. Run copies are added later, by sheet repetition or by the
                        // driver.
                        var pages = ServicePagesBefore(p).Concat(BuildPages(p)).ToList();
                        for (int c = 0; c < Math.Max(1, p.Copies); c++) all.AddRange(pages);
                    }
                    catch (DocumentException e) { item.Fail(e.Code, e.Message); _rep.ItemDone(item, _dry); continue; }
                    if (_dry) { item.State = ItemState.Planned; _rep.ItemDone(item, _dry); }
                }
                // The whole merged list is imposed at once, so on grid sheets pages of different
                // files can share a sheet.
                var sheets = Impose(all);
                var emulatedSheets = WithCopies(sheets, _emulateCopies ? _copies : 1).ToList();
                // documents that failed while building pages are removed (and their pages)
                prepared.RemoveAll(p => { if (p.Item.State == ItemState.Failed) { p.Dispose(); return true; } return false; });
                // Pages were added before an item's later failure was known. If fewer items
                // survive than own pages, the failed items' pages are dropped and imposition and
                // copies are redone.
                if (prepared.Count < all.Select(pg => pg.Owner).Distinct().Count())
                {
                    // rebuild sheets without lost items
                    var keep = new HashSet<ItemResult>(prepared.Select(p => p.Item));
                    all.RemoveAll(pg => !keep.Contains(pg.Owner));
                    sheets = Impose(all);
                    emulatedSheets = WithCopies(sheets, _emulateCopies ? _copies : 1).ToList();
                }
                if (_dry)
                {
                    // A file's sheet count in a dry run is the number of sheets holding any of its
                    // pages, times the driver copies. A sheet shared by two files counts for both.
                    foreach (var p in prepared)
                        p.Item.Sheets = emulatedSheets.Count(s => s.Pages.Any(pg => pg.Owner == p.Item)) * Math.Max((short)1, _dev.DriverCopies);
                    if (prepared.Count > 0) _plannedJobs = 1;
                    _plannedPages = prepared.Sum(p => p.Item.Pages);
                    _plannedSheets = emulatedSheets.Count * Math.Max((short)1, _dev.DriverCopies);
                    return;
                }
                // Any failed item counts here, including items failed by expansion or Open, not
                // only those that failed while pages were built.
                bool failedAny = _r.Items.Any(i => i.State == ItemState.Failed);
                // With "abort", one failure cancels the whole merged job, and every surviving item
                // is marked BATCH_ABORTED.
                if (failedAny && _s.Get("props", "spjob_on_error") == "abort")
                {
                    foreach (var p in prepared.Where(p => p.Item.State != ItemState.Failed)) { p.Item.Fail("BATCH_ABORTED"); _rep.ItemDone(p.Item, false); }
                    foreach (var item in _r.Items.Where(i => i.State == ItemState.Planned)) item.Fail("BATCH_ABORTED");
                    return;
                }
                // When nothing survived there is no job, and nothing is sent.
                if (prepared.Count == 0) return;
                var first = prepared[0].Item;
                var plan = new JobPlan
                {
                    Name = MacroEngine.Expand(_s.Get("props", "spjob_name"), Ctx(first), _r.Warnings),
                    Sheets = emulatedSheets,
                    Items = prepared.Select(p => p.Item).ToList(),
                    DriverCopies = _dev.DriverCopies,
                    NamingItem = first
                };
                _rep.SingleJobStart(plan.Name);
                // A journal is opened only when something is really sent.
                using (var journal = new RunJournal(_r.RunId))
                {
                    // No timing object is passed, so the merged job has no timeout.
                    var jr = Submit(plan, journal, null);
                    if (jr != null && jr.JobId > 0) _rep.SingleJobDone(jr);
                }
                foreach (var p in prepared) _rep.ItemDone(p.Item, false);
            }
            finally { foreach (var p in prepared) p.Dispose(); }
        }

        // ---------- shared job submission ----------
        private string OutputFileFor(ItemResult item)
        {
            // With no output file, jobs go to the printer and this returns null. The path is
            // macro-expanded per item, so each file can get its own name.
            if (string.IsNullOrEmpty(_outputFile)) return null;
            string dest = MacroEngine.Expand(_outputFile, Ctx(item), _r.Warnings);
            dest = Path.GetFullPath(dest);
            string full = dest; int n = 1;
            // Output names stay unique for the whole run, compared without case. A second
            // "out.pdf" becomes "out_2.pdf", a third "out_3.pdf".
            while (!_usedOutputFiles.Add(full))
            {
                string dir = Path.GetDirectoryName(dest) ?? "";
                string nm = Path.GetFileNameWithoutExtension(dest) + "_" + (++n) + Path.GetExtension(dest);
                full = Path.Combine(dir, nm);
            }
            // The target folder is created when needed. Unlike ServiceOutputFile, this does not
            // skip a file that already exists on disk.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        private JobRecord Submit(JobPlan plan, RunJournal journal, Prepared timing)
        {
            // An empty plan is neither sent nor counted, even in a dry run.
            if (plan.Sheets.Count == 0) return null;
            var items = plan.Items;
            if (_dry)
            {
                _plannedJobs++;
                // Planned sheets are sheets times driver copies. For example, 3 sheets sent with 2
                // driver copies count as 6.
                _plannedSheets += plan.Sheets.Count * Math.Max((short)1, plan.DriverCopies);
                foreach (var it in items)
                {
                    it.State = ItemState.Planned;
                    // With one item the whole plan's sheets are its own. With several items only
                    // the sheets holding their pages count. Pages are added once per item through
                    // _plannedCounted, even when the item is split over several plans.
                    it.Sheets += items.Count == 1 ? plan.Sheets.Count * Math.Max((short)1, plan.DriverCopies) : plan.Sheets.Count(sh => sh.Pages.Any(pg => pg.Owner == it)) * Math.Max((short)1, plan.DriverCopies);
                    if (!_plannedCounted.Contains(it)) { _plannedCounted.Add(it); _plannedPages += it.Pages; }
                }
                return null;
            }
            // The output file is named after the plan's naming item. In single-job mode that is
            // the first file, so one name serves the whole merged job.
            var job = new JobRecord { Name = plan.Name, Items = items.Select(i => i.Index).ToList(), OutputFile = OutputFileFor(plan.NamingItem), Printer = plan.Printer };
            // Each job gets its own device settings so that it can carry its own driver copy
            // count. The tray was resolved against the run printer's trays, so it is dropped when
            // the job goes to another printer.
            var dev = new DeviceSettings
            {
                DriverCopies = plan.DriverCopies,
                Collate = _dev.Collate,
                Duplex = _dev.Duplex,
                Color = _dev.Color,
                Tray = plan.Printer == null ? _dev.Tray : null,
                PrinterRes = _dev.PrinterRes
            };
            GdiPrintJob gpj = null;
            try
            {
                gpj = new GdiPrintJob(plan.Printer ?? _printer, dev);
                journal?.Write("submitting", job.Name, job.Items);
                // The first sheet's settings start the job, and each sheet then sets its own.
                gpj.Start(job.Name, job.OutputFile, SheetFor(plan.Sheets[0]));
                job.JobId = gpj.JobId;
                foreach (var it in items) it.JobId = gpj.JobId;
                foreach (var sheet in plan.Sheets)
                {
                    // Cancellation is checked before each sheet, so a long job stops at the next
                    // sheet boundary and is aborted in the catch below.
                    if (_ct.IsCancellationRequested) throw new OperationCanceledException();
                    // The timeout is measured from when the document was opened, so opening and
                    // rendering share one budget. Single-job mode passes no timing, so it has no
                    // per-sheet timeout.
                    if (_timeout > 0 && timing != null && timing.Clock.Elapsed.TotalSeconds > _timeout) throw new ItemTimeoutException();
                    var ss = SheetFor(sheet);
                    var m = gpj.BeginSheet(ss);
                    // Each sheet is drawn on the job's device context with the run layout options,
                    // after BeginSheet has applied its settings.
                    Imposer.Render(sheet, gpj.Hdc, m, _layout, _ignorePa);
                    gpj.EndSheet();
                    // Statistics count each sheet as printed, so emulated copies raise the counts
                    // while driver copies do not.
                    if (_statsEnabled) CountColour(sheet, ss);
                }
                // When End returns false, the job was built but not confirmed. Items are then
                // marked Unknown with SUBMIT_UNCONFIRMED rather than failed, and the job is still
                // recorded.
                bool ok = gpj.End();
                job.Sheets = gpj.Sheets;
                // Item sheets count the sheets holding the item's pages, times the driver copies.
                // The total from the job object is stored separately.
                foreach (var it in items) it.Sheets += plan.Sheets.Count(s => s.Pages.Any(pg => pg.Owner == it)) * Math.Max((short)1, plan.DriverCopies);
                if (ok)
                {
                    foreach (var it in items)
                        if (it.State != ItemState.Failed && it.State != ItemState.Unknown) it.State = ItemState.Submitted;
                    journal?.Write("submitted", job.JobId);
                }
                else foreach (var it in items) { it.State = ItemState.Unknown; it.Error = new ItemError { Code = "SUBMIT_UNCONFIRMED", Message = Messages.Fail("SUBMIT_UNCONFIRMED") }; }
                _r.Jobs.Add(job);
                return job;
            }
            catch (OperationCanceledException)
            {
                // On cancellation the spooler job is aborted, and every item in the plan is
                // cancelled and loses its job ID.
                gpj?.Abort();
                foreach (var it in items) { it.Fail("CANCELLED"); it.State = ItemState.Cancelled; it.JobId = null; }
            }
            catch (ItemTimeoutException)
            {
                gpj?.Abort();
                // The timeout fails every item in the plan, with the limit in seconds as the
                // message.
                foreach (var it in items) { it.Fail("TIMEOUT", _timeout + "s"); it.JobId = null; }
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is DocumentException || e is ExternalException || e is InvalidOperationException || e is ArgumentException || e is OutOfMemoryException)
            {
                gpj?.Abort();
                // Document errors keep their own code. The other listed types all become
                // SPOOLER_ERROR.
                string code = (e is DocumentException) ? ((DocumentException)e).Code : "SPOOLER_ERROR";
                foreach (var it in items) { it.Fail(code, e.Message); it.JobId = null; }
            }
            finally
            {
                // The print job is always disposed, after Abort when an error occurred.
                gpj?.Dispose();
            }
            return null;
        }
        /// <summary>
        /// A private marker type, so the timeout catch cannot confuse a timeout with an exception
        /// thrown by another component.
        /// </summary>
        private sealed class ItemTimeoutException : Exception { }

        private string ServiceOutputFile(ItemResult naming, string fileBase)
        {
            if (string.IsNullOrEmpty(_outputFile)) return null;
            // Only the folder of the expanded output path and the template's extension are kept.
            // For example, with a folder of C:\Out and an extension of .pdf, "summary" gives
            // C:\Out\summary.pdf.
            string dir = Path.GetDirectoryName(Path.GetFullPath(MacroEngine.Expand(_outputFile, Ctx(naming), null)));
            string ext = Path.GetExtension(_outputFile);
            string dest = Path.Combine(dir, fileBase + ext);
            int n = 1;
            while (!_usedOutputFiles.Add(dest) || File.Exists(dest)) dest = Path.Combine(dir, fileBase + "_" + (++n) + ext);
            return dest;
        }

        private void CountColour(Sheet sheet, SheetSettings settings)
        {
            foreach (var page in sheet.Pages.Where(p => !p.IsService && p.Owner != null))
            {
                // A color setting fixed for the sheet decides. Otherwise grayscale printing counts
                // every page as gray, and any other setting analyses the page itself.
                bool c = settings.Color.HasValue ? settings.Color.Value : (_dev.Color == "grayscale" ? false : PageAnalysis.IsColor(page));
                // Counts are added per printed sheet, so a page that appears on three emulated
                // copies adds three.
                if (c) page.Owner.ColorPages = (page.Owner.ColorPages ?? 0) + 1;
                else page.Owner.GrayPages = (page.Owner.GrayPages ?? 0) + 1;
            }
        }

        private void PrintClosingPages()
        {
            // Closing pages print only if something was submitted. Their output name comes from
            // the last submitted item.
            if (!_r.Items.Any(i => i.State == ItemState.Submitted)) return;
            // The last submitted item names the output files of the closing pages, since it is the
            // most recent file with a real job.
            var lastJob = _r.Items.LastOrDefault(i => i.State == ItemState.Submitted);
            // The summary and the trial report each become a separate one-page job.
            if (_ending) SubmitService(Messages.Get("job.summary"), ServicePage.Report(_r, false), lastJob, "summary");
            if (_trial) SubmitService("Cmd4Printer trial report", ServicePage.Report(_r, true), lastJob, "report");
        }

        private void SubmitService(string name, PageBase page, ItemResult naming, string fileBase)
        {
            // The output name is built from the naming item's folder and the given base name. When
            // no output file is set it is null, and the job goes to the printer.
            var job = new JobRecord { Name = name, OutputFile = ServiceOutputFile(naming, fileBase) };
            try
            {
                // Service jobs always go to the run printer, printed one-sided, using the run tray
                // and no other device settings.
                using (var gpj = new GdiPrintJob(_printer, new DeviceSettings { Duplex = "simplex", Tray = _dev.Tray }))
                {
                    var sheet = new Sheet { Slots = new[] { page } };
                    gpj.Start(name, job.OutputFile, SheetFor(sheet));
                    job.JobId = gpj.JobId;
                    var m = gpj.BeginSheet(SheetFor(sheet));
                    // The report page is scaled to fit, and printable-area handling is not
                    // switched off for it.
                    Imposer.Render(sheet, gpj.Hdc, m, new LayoutOptions { Scale = "fit" }, false);
                    gpj.EndSheet();
                    gpj.End();
                    job.Sheets = 1;
                }
                _r.Jobs.Add(job);
            }
            catch (Exception e) { Warn(name + ": " + e.Message); }
        }

        private void WriteResultFiles(string rawCommandLine)
        {
            // All outputs share one try, so the first failure skips the outputs after it and
            // becomes a warning.
            try
            {
                string unprinted = _s.PathValue("options", "unprinted_files_log");
                // The list of unprinted files is not written for dry runs. Every other output is
                // written in both modes.
                if (!string.IsNullOrEmpty(unprinted) && !_dry) ResultFiles.WriteUnprinted(unprinted, _r);
                string pres = _s.PathValue("options", "pres");
                if (!string.IsNullOrEmpty(pres)) ResultFiles.WritePres(pres, _r);
                string logPath = _s.PathValue("options", "logpath");
                // Without a log path, the system temp folder is used. The exporter below receives
                // this same path.
                if (string.IsNullOrEmpty(logPath)) logPath = Path.GetTempPath();
                if (_s.Bool("options", "log")) ResultFiles.WriteXmlLog(logPath, _r, _s.Get("options", "logverbosity"), rawCommandLine);
                string stat = _s.PathValue("stat", "report_folder");
                if (!string.IsNullOrEmpty(stat)) _r.StatReport = StatsReport.Write(stat, _s.Get("stat", "format"), _r);
                string export = _s.PathValue("options", "export_path");
                if (!string.IsNullOrEmpty(export)) _r.ExportFile = Exporter.Export(export, logPath, _s);
            }
            catch (Exception e) { Warn(e.Message); }
        }

        private void RunPostProcessing(IList<string> sources)
        {
            var opts = new PostProcOptions
            {
                Passed = _s.Get("postproc", "passed"), PassedDir = _s.PathValue("postproc", "passed_dir"), PassedName = _s.Get("postproc", "passed_name"), PassedDelSf = _s.Bool("postproc", "passed_delsf"),
                Failed = _s.Get("postproc", "failed"), FailedDir = _s.PathValue("postproc", "failed_dir"), FailedName = _s.Get("postproc", "failed_name"), FailedDelSf = _s.Bool("postproc", "failed_delsf"),
                Conflict = _s.Get("postproc", "conflict")
            };
            // When both outcomes are "none", nothing is done. Otherwise each direct source gives a
            // folder: a directory as is, or the parent of a file or wildcard, so "C:\In\*.pdf"
            // gives C:\In.
            if (opts.Passed == "none" && opts.Failed == "none") return;
            // Post-processing scans the folders of direct sources only, not list files (@) or
            // URLs.
            var dirs = sources.Where(s => !s.StartsWith("@") && !DocumentFactory.IsUrl(s))
                .Select(s => { string p = SourceExpander.MakeFull(Environment.ExpandEnvironmentVariables(s.Trim()), Environment.CurrentDirectory); return Directory.Exists(p) ? p : Path.GetDirectoryName(p); })
                .Where(d => !string.IsNullOrEmpty(d)).ToList();
            var warnings = new List<string>();
            PostProcessor.Run(_r, opts, dirs, _r.RunId, warnings);
            // Post-processing warnings are collected first and then reported live and stored like
            // all other warnings.
            foreach (var w in warnings) Warn(w);
        }
    }
}
