/*
 * Integration tests that run the command line against the CUPS queues C4P_Office, C4P_Labels and
 * C4P_Network. They check exit codes, the text and JSON on stdout, the messages on stderr, and the
 * files a run writes. StandInPrinters is an xUnit class fixture, built once before the
 * PrintingTests run; it creates the queues through a setup script when lpstat does not find all
 * three. Each test works in its own temp folder and passes it as the working directory, so
 * relative -src paths resolve there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cmd4Printer.Tests
{
    /// <summary>The stand-in printers of stubs/printers.sh, created once when a queue is missing.</summary>
    public sealed class StandInPrinters
    {
        public StandInPrinters()
        {
            // lpstat exits non-zero if any of the listed queues is unknown, which is what triggers
            // the setup script.
            if (Sh("lpstat", "-p C4P_Office C4P_Labels C4P_Network").Exit != 0)
                Sh(Path.Combine(Cli.RepoRoot, "stubs", "printers.sh"), "");
        }

        public static Cli.Result Sh(string exe, string args)
        {
            // The process starts without a shell, so exe must be a program or an executable
            // script, and args are passed through as given.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Stdout is read to the end before stderr, and both are read before WaitForExit.
                var o = p.StandardOutput.ReadToEnd();
                var e = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return new Cli.Result { Exit = p.ExitCode, Out = o, Err = e };
            }
        }
    }

    /// <summary>Printer queries, dry runs, RAW printing, post-processing and result files, on the stand-in printers.</summary>
    public class PrintingTests : IClassFixture<StandInPrinters>
    {
        /// <summary>
        /// English messages are always forced, because the assertions match message text.
        /// </summary>
        static Cli.Result Run(string args, string dir, string stdin = null, string home = null) =>
            Cli.Run(args + " -options lang:en-us", dir, stdin, home);

        static JObject Json(Cli.Result r) => JObject.Parse(r.Out);

        /// <summary>
        /// Keeps only the file names of the items' sources, in output order, so the assertions do
        /// not depend on the temp folder path.
        /// </summary>
        static string[] Sources(JObject j) => j["items"].Select(i => Path.GetFileName((string)i["source"])).ToArray();

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>A PDF of empty A4 pages.</summary>
        static void Pdf(string path, int pages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, PagesTests.Pdf(Enumerable.Repeat("", pages).ToArray()));
        }

        [Fact]
        public void PrinterQueriesAnswerFromTheQueues()
        {
            var dir = Cli.TempDir();
            var list = Run("-options showprnlist", dir);
            Assert.Equal(0, list.Exit);
            Assert.Contains("\"C4P_Office\" (default)", list.Out);
            Assert.Contains("\"C4P_Labels\"", list.Out);

            var network = Run("-options showprnlist2:network", dir);
            // Carriage returns are removed so that the two-line match holds for either line
            // ending.
            Assert.Contains("Network printers:\n  \"C4P_Network\"", network.Out.Replace("\r", ""));
            Assert.DoesNotContain("C4P_Office", network.Out);

            var trays = Run("-options showtraylist -prn C4P_Labels", dir);
            Assert.Contains("Trays of \"C4P_Labels\"", trays.Out);
            Assert.Matches(@"\d+  Tray 1\s+\d+  Tray 2", trays.Out);
            var papers = Run("-options showpapersizelist -prn C4P_Labels", dir);
            Assert.Matches(@"A5\s+148 x 210 mm", papers.Out);
            Assert.Matches(@"Letter\s+216 x 279 mm", papers.Out);

            // The stopped queue shows paused, with the job that waits in it.
            Write(Path.Combine(dir, "job.txt"), "queued");
            // Queues a raw job on C4P_Network, whose queue is paused, so the status check sees a
            // waiting job.
            var lp = StandInPrinters.Sh("lp", "-d C4P_Network -o raw " + Path.Combine(dir, "job.txt"));
            // The printer is named in lower case, yet the reply uses "C4P_Network", which shows
            // the name is matched without regard to case.
            var status = Run("-options getprinterstatus -prn c4p_network", dir);
            // lp prints "request id is <queue>-<n> (...)", so field 3 is the job id. The job is
            // cancelled as soon as the status has been read.
            StandInPrinters.Sh("cancel", lp.Out.Split(' ')[3]);
            Assert.Contains("Printer \"C4P_Network\" status: paused; ", status.Out);
            Assert.Contains("job(s) waiting in the queue", status.Out);
            Assert.Contains("Printer \"C4P_Office\" status: online", Run("-options getprinterstatus", dir).Out);

            var unknown = Run("-options showtraylist -prn NoSuchPrinter", dir);
            // Exit code 3 is used for an unknown printer, and exit code 2 for options that cannot
            // be used together.
            Assert.Equal(3, unknown.Exit);
            Assert.Contains("Printer \"NoSuchPrinter\" not found", unknown.Err);
            var both = Run("-options showprnlist -src a.pdf", dir);
            Assert.Equal(2, both.Exit);
            Assert.Contains("cannot be combined", both.Err);
        }

        [Fact]
        public void ADryRunPlansTheFolderInTextJsonAndJsonl()
        {
            var dir = Cli.TempDir();
            Pdf(Path.Combine(dir, "in", "b10.pdf"), 3);
            Pdf(Path.Combine(dir, "in", "b2.pdf"), 3);
            Pdf(Path.Combine(dir, "in", "sub", "a.pdf"), 3);
            Write(Path.Combine(dir, "in", "notes.xyz"), "unsupported");
            // The pattern covers the in/ subfolder through scansf, and notes.xyz is counted as
            // skipped. Sorting by name puts b2 before b10. Pages "1,last" of 3 gives 2 pages, and
            // copies:2 doubles that to 4 sheets per file.
            const string src = "-src \"in/*.*\" -prn C4P_Labels -props copies:2 collation:bypages pages:1,last revpo:reverse -options dryrun:yes sort:name scansf:yes";

            var json = Run(src + " output:json", dir);
            Assert.Equal(0, json.Exit);
            var j = Json(json);
            Assert.Equal("dryrun", (string)j["mode"]);
            Assert.Equal("C4P_Labels", (string)j["printer"]);
            Assert.Equal(new[] { "a.pdf", "b2.pdf", "b10.pdf" }, Sources(j));
            Assert.Equal(1, (int)j["skippedUnsupported"]);
            Assert.All(j["items"], i => { Assert.Equal("planned", (string)i["state"]); Assert.Equal(2, (int)i["pages"]); Assert.Equal(4, (int)i["sheets"]); });

            // JSONL gives one object per line, so empty splits are dropped before each line is
            // parsed.
            var lines = Run(src + " output:jsonl", dir).Out.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "item", "item", "item", "summary" }, lines.Select(l => (string)l["type"]));
            // The summary line counts items by state, and all three files are planned.
            Assert.Equal(3, (int)lines[3]["Counts"]["planned"]);

            var text = Run(src, dir);
            Assert.Equal(0, text.Exit);
            // Three files of 2 pages each give 6 pages, and two copies give 12 sheets.
            Assert.Contains("Dry run: files 3   failed 0   jobs 3   pages 6   sheets 12", text.Out);
            Assert.Contains("1 unsupported file(s) skipped", text.Out);
        }

        [Fact]
        public void JobsAreCutBySplitCopiesAndSingleJob()
        {
            var dir = Cli.TempDir();
            Pdf(Path.Combine(dir, "a.pdf"), 3);
            Pdf(Path.Combine(dir, "b.pdf"), 3);
            // split_every:2 cuts 3 pages into jobs of 2 and 1. A cap of one copy per job turns 3
            // copies into 3 jobs and 9 sheets. spjob merges both files into one job of 6 pages.
            Assert.Contains("jobs 2   pages 3   sheets 3", Run("-src a.pdf -prn C4P_Office -props split_every:2 -options dryrun:yes", dir).Out);
            Assert.Contains("jobs 3   pages 3   sheets 9", Run("-src a.pdf -prn C4P_Office -props copies:3 max_copies_per_job:1 -options dryrun:yes", dir).Out);
            Assert.Contains("jobs 1   pages 6   sheets 6", Run("-src a.pdf b.pdf -prn C4P_Office -props spjob:yes -options dryrun:yes", dir).Out);
        }

        [Fact]
        public void BreakOnErrorSkipsTheRestOfASingleJob()
        {
            var dir = Cli.TempDir();
            Pdf(Path.Combine(dir, "ok.pdf"), 1);
            // missing.pdf fails first, and break_on_error then stops ok.pdf in the same single
            // job.
            Run("-src missing.pdf -src ok.pdf -prn C4P_Labels -props spjob:yes -options break_on_error:yes pres:p.txt unprinted_files_log:u.txt", dir);
            // Each result line is tab-separated as state, path and error code.
            Assert.Contains("Failed\t" + Path.Combine(dir, "ok.pdf") + "\tBREAK_ON_ERROR", File.ReadAllText(Path.Combine(dir, "p.txt")));
            Assert.Contains(Path.Combine(dir, "ok.pdf"), File.ReadAllLines(Path.Combine(dir, "u.txt")));
        }

        [Fact]
        public void DeviceOptionsAreCheckedAgainstThePrinter()
        {
            var dir = Cli.TempDir();
            Pdf(Path.Combine(dir, "a.pdf"), 2);
            const string src = "-src a.pdf -prn C4P_Office -options dryrun:yes -props ";
            // Trays, paper sizes and per-page tray and colour ranges that the printer knows are
            // accepted in a dry run.
            Assert.Equal(0, Run(src + "tray:\"Tray 2\" papersize:A5 pssp:\"1=Tray 1;2-last=Tray 2\" color_pages:\"1=color;2-last=grayscale\"", dir).Exit);

            var tray = Run(src + "tray:Drawer", dir);
            Assert.Equal(3, tray.Exit);
            Assert.Matches("has no tray \"Drawer\"\\. Available: \\d+=Tray 1, \\d+=Tray 2", tray.Err);
            var paper = Run(src + "papersize:A3", dir);
            Assert.Equal(3, paper.Exit);
            Assert.Contains("does not support paper size \"A3\"", paper.Err);
            // An unknown colour mode is an argument error (exit 2), while a tray or paper the
            // printer lacks is a printer error (exit 3).
            Assert.Equal(2, Run(src + "color_pages:\"1=blue\"", dir).Exit);
        }

        [Fact]
        public void SourcesComeFromListsStdinAndFlist()
        {
            var dir = Cli.TempDir();
            Pdf(Path.Combine(dir, "docs", "p.pdf"), 3);
            Write(Path.Combine(dir, "docs", "l1.zpl"), "^XA^XZ");
            Write(Path.Combine(dir, "docs", "l2.zpl"), "^XA^XZ");
            // Lines starting with # and blank lines are skipped, and the surrounding quotes are
            // removed from "l2.zpl".
            Write(Path.Combine(dir, "docs", "list.txt"), "# labels\nl1.zpl\n\n\"l2.zpl\"\n");
            // The header names the columns, and each row can override copies, pages and the
            // printer. Pages 2-3 with 2 copies gives 2 pages and 4 sheets on C4P_Labels. The
            // second row's unknown printer fails that item only.
            Write(Path.Combine(dir, "docs", "list.csv"), "#file;#copies;#pages;#printer\np.pdf;2;2-3;C4P_Labels\nl1.zpl;3;;NoSuchPrinter\n");
            // The workbook holds only sheet1.xml, with inline-string cells, and this is enough for
            // the list reader.
            using (var zip = ZipFile.Open(Path.Combine(dir, "docs", "list.xlsx"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                w.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + string.Concat(new[] { new[] { "#file", "#copies", "#pages", "#printer" }, new[] { "p.pdf", "2", "2-3", "C4P_Labels" } }.Select(row =>
                        "<row>" + string.Concat(row.Select(c => "<c t=\"inlineStr\"><is><t>" + c + "</t></is></c>")) + "</row>"))
                    + "</sheetData></worksheet>");
            // The ";" line is a comment, and the text after "|" is not part of the file name.
            // Items keep the file's order: l2, then l1.
            Write(Path.Combine(dir, "docs", "files.flist"), "\"l2.zpl\"\n; comment\nl1.zpl|label\n");
            const string opts = " -prn C4P_Office -options dryrun:yes output:json";

            var txt = Json(Run("-src @docs/list.txt" + opts, dir));
            Assert.Equal(new[] { "l1.zpl", "l2.zpl" }, Sources(txt));

            foreach (var table in new[] { "list.csv", "list.xlsx" })
            {
                var t = Json(Run("-src @docs/" + table + opts, dir));
                var p = t["items"][0];
                Assert.Equal("C4P_Labels", (string)p["printer"]);
                Assert.Equal(2, (int)p["pages"]);
                Assert.Equal(4, (int)p["sheets"]);
                if (table == "list.csv") Assert.Equal("PRINTER_NOT_FOUND", (string)t["items"][1]["error"]["code"]);
            }

            // "@-" reads the source list from standard input, with paths relative to the working
            // folder.
            var stdin = Run("-src @-" + opts, dir, "docs/l1.zpl\ndocs/l2.zpl\n");
            Assert.Equal(new[] { "l1.zpl", "l2.zpl" }, Sources(Json(stdin)));
            Assert.Equal(new[] { "l2.zpl", "l1.zpl" }, Sources(Json(Run("-src @docs/files.flist" + opts, dir))));

            var missing = Run("-src @docs/none.txt" + opts, dir);
            // A missing list file gives exit code 4 and a FILE_NOT_FOUND item, rather than an
            // argument error.
            Assert.Equal(4, missing.Exit);
            Assert.Equal("FILE_NOT_FOUND", (string)Json(missing)["items"][0]["error"]["code"]);

            // The files were just written, so a minimum age of 3600 s rejects them all as TOO_NEW.
            var young = Json(Run("-src \"docs/*.zpl\" -prn C4P_Office -options dryrun:yes output:json min_age:3600", dir));
            Assert.All(young["items"], i => Assert.Equal("TOO_NEW", (string)i["error"]["code"]));

            var broken = Json(Run("-src docs/none.zpl docs/l1.zpl -prn C4P_Office -options dryrun:yes output:json break_on_error:yes", dir));
            Assert.Equal("FILE_NOT_FOUND", (string)broken["items"][0]["error"]["code"]);
            Assert.Equal("skipped", (string)broken["items"][1]["state"]);
            Assert.Equal("BREAK_ON_ERROR", (string)broken["items"][1]["error"]["code"]);
        }

        [Fact]
        public void RawDataGoesToTheOutputFileOrTheSpooler()
        {
            var dir = Cli.TempDir();
            var home = Cli.TempDir();
            Write(Path.Combine(dir, "label.zpl"), "^XA^FDHello^FS^XZ");

            // {SrcFileName} expands without its extension, and the second copy gets a "_2" suffix
            // instead of overwriting the first.
            var toFile = Run("-src label.zpl -prn C4P_Labels -props copies:2 -options outputfile:out/{SrcFileName}.prn", dir);
            Assert.Equal(0, toFile.Exit);
            Assert.Equal("^XA^FDHello^FS^XZ", File.ReadAllText(Path.Combine(dir, "out", "label.prn")));
            Assert.Equal("^XA^FDHello^FS^XZ", File.ReadAllText(Path.Combine(dir, "out", "label_2.prn")));

            // HOME points at a fresh folder, so the spooled file is looked for under that home.
            var spooled = Run("-src label.zpl -prn C4P_Labels -options output:json", dir, home: home);
            Assert.Equal(0, spooled.Exit);
            var j = Json(spooled);
            int id = (int)j["items"][0]["jobId"];
            Assert.Equal("submitted", (string)j["items"][0]["state"]);
            Assert.Equal("^XA^FDHello^FS^XZ", File.ReadAllText(Path.Combine(home, "tmp", "cmd4printer-spool", "C4P_Labels", id + ".prn")));
            // The trial report page is a GDI job, which stops at Mono's GetHdevmode here.
            Assert.Contains(j["warnings"], w => ((string)w).StartsWith("Cmd4Printer trial report: "));
        }

        [Fact]
        public void ARunScriptPostProcessingAndResultFiles()
        {
            var dir = Cli.TempDir();
            Write(Path.Combine(dir, "in", "sub", "good.zpl"), "^XA^XZ");
            Write(Path.Combine(dir, "in", "bad.zpl"), "^XA^XZ");
            var script = Path.Combine(dir, "check.sh");
            // The script gets the source path in C4P_SRC, appends it to seen.txt, and exits 1 for
            // the bad file, which fails that item as SCRIPT_FAILED.
            Write(script, "#!/bin/sh\necho \"$C4P_SRC\" >> \"" + Path.Combine(dir, "seen.txt") + "\"\ncase \"$C4P_SRC\" in *bad*) exit 1;; esac\n");
            StandInPrinters.Sh("chmod", "+x " + script);

            var r = Run("-src \"in/*.*\" -prn C4P_Office -postproc passed:move passed_dir:done passed_delsf:yes failed:copy failed_dir:kept"
                + " -stat report_folder:stats format:csv -options scansf:yes runscript:check.sh pres:res.txt unprinted_files_log:left.txt logpath:logs", dir);
            // Exit code 4 reports that at least one item failed. Both files reach the script, so
            // seen.txt gets two lines.
            Assert.Equal(4, r.Exit);
            Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, "seen.txt")).Length);
            // A moved file lands directly in done/, and passed_delsf removes the in/sub folder
            // that the move left empty. A failed file is copied to kept/ and stays in place.
            Assert.True(File.Exists(Path.Combine(dir, "done", "good.zpl")));
            Assert.False(Directory.Exists(Path.Combine(dir, "in", "sub")));
            Assert.True(File.Exists(Path.Combine(dir, "kept", "bad.zpl")));
            Assert.True(File.Exists(Path.Combine(dir, "in", "bad.zpl")));

            var res = File.ReadAllText(Path.Combine(dir, "res.txt"));
            Assert.Contains("Printed\t" + Path.Combine(dir, "in", "sub", "good.zpl"), res);
            Assert.Contains("Failed\t" + Path.Combine(dir, "in", "bad.zpl") + "\tSCRIPT_FAILED", res);
            Assert.Equal(new[] { Path.Combine(dir, "in", "bad.zpl") }, File.ReadAllLines(Path.Combine(dir, "left.txt")));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "logs"), "Cmd4Printer_*.xml"));
            var csv = File.ReadAllLines(Directory.GetFiles(Path.Combine(dir, "stats"), "*.csv").Single());
            // The CSV may begin with a byte-order mark, which is stripped before the header is
            // compared.
            Assert.StartsWith("index,source,format", csv[0].TrimStart('\uFEFF'));
            Assert.Contains(csv, l => l.Contains("good.zpl") && l.Contains(",raw,") && l.Contains(",submitted,"));

            foreach (var format in new[] { "xml", "json" })
            {
                Run("-src in/bad.zpl -prn C4P_Office -options dryrun:yes -stat report_folder:stats format:" + format, dir);
                // Single() requires exactly one report of each format in the stats folder.
                var report = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "stats"), "*." + format).Single());
                Assert.Contains(format == "xml" ? "<Cmd4PrinterStatistics" : "\"documentTypes\"", report);
            }

            // An export-only run exits 0 and packs the settings, logs and system information into
            // one zip file.
            var export = Run("-options export_path:exp logpath:logs", dir);
            Assert.Equal(0, export.Exit);
            using (var zip = ZipFile.OpenRead(Directory.GetFiles(Path.Combine(dir, "exp"), "*.zip").Single()))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "effective-settings.txt");
                Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/Cmd4Printer_"));
                using (var s = new StreamReader(zip.GetEntry("system.txt").Open()))
                    Assert.Contains("C4P_Network | driver Cmd4Printer Stand-in Printer | port ipp://127.0.0.1:8631/ipp/print | paused", s.ReadToEnd());
            }
        }

        [Fact]
        public void PrintingAPdfStopsAtGetHdevmodeAndAMissingPrinterHasItsCodes()
        {
            // Mono's PrinterSettings.GetHdevmode, called by GdiPrintJob.BuildDevMode, is not implemented.
            var dir = Cli.TempDir();
            Pdf(Path.Combine(dir, "a.pdf"), 1);
            // A PDF goes through GDI printing, which fails here with an internal error and exit
            // code 1, and the stack trace names the failing method.
            var pdf = Run("-src a.pdf -prn C4P_Office", dir);
            Assert.Equal(1, pdf.Exit);
            Assert.Contains("Internal error: System.NotImplementedException", pdf.Err);
            Assert.Contains("GdiPrintJob.BuildDevMode", pdf.Err);

            var missing = Run("-src a.pdf -prn NoSuchPrinter", dir);
            Assert.Equal(3, missing.Exit);
            Assert.Contains("Printer \"NoSuchPrinter\" not found", missing.Err);
            // exit_codes:2printer switches to another exit code scheme, whose code for a missing
            // printer is reported in the JSON exitCode together with the fatal error name.
            var legacy = Json(Run("-src a.pdf -prn NoSuchPrinter -options exit_codes:2printer output:json", dir));
            Assert.Equal(1229999713, (int)legacy["exitCode"]);
            Assert.Equal("printer_not_found", (string)legacy["fatal"]);
        }
    }
}
