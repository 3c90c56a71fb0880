/*
 * Turns one raw command line into an exit code. It parses the arguments, settles the interface
 * language, works out which single mode was asked for (help, version, about, register, cmdlines,
 * settings window, printer query, settings export or printing) and runs that mode. For printing,
 * the sources go to RunEngine with a reporter chosen by the silent and output options; the exit
 * code may then be translated to the legacy codes and the result written as JSON. RunCmdLines
 * feeds each line of a text file back through Run with allowCmdLines false, and Worst folds the
 * per-line codes into one. LastResult and the OpenSettingsWindow delegate are public static state
 * shared with the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Config;
using Cmd4Printer.Jobs;
using Cmd4Printer.Licensing;
using Cmd4Printer.Printing;
using Cmd4Printer.Reporting;

namespace Cmd4Printer.App
{
    public static class CommandApp
    {
        private static readonly ConsoleWriter Out = new ConsoleWriter();

        /// <summary>配置窗口的打开委托</summary>
        public static Func<Settings, int> OpenSettingsWindow;

        /// <summary>最近一次运行的结果</summary>
        public static RunResult LastResult { get; private set; }

        /// <summary>
        /// Help, version, about, register and cmdlines are all handled before the settings are
        /// resolved for the run, so settings errors never block them. Every other path either
        /// returns ExitCodes.Usage on errors or goes through exactly one mode.
        /// </summary>
        public static int Run(string rawArgs, CancellationToken ct, bool allowCmdLines = true, bool openGuiIfEmpty = false)
        {
            // Warn and Fail capture silent by reference, so once the silent option is read below
            // they stay quiet.
            var silent = false;
            void Warn(string w) { if (!silent) Out.Error(Messages.Get("warn.prefix") + w, ConsoleColor.Yellow); }
            void Fail(string e) { if (!silent) Out.Error(Messages.Get("err.prefix") + e, ConsoleColor.Red); }

            // 先解析一次以确定语言；语言变化时重新解析，使警告译成对应语言
            Messages.SetLanguageFromArgs(rawArgs);
            var cmd = CommandLineParser.Parse(rawArgs);
            // Settings.Resolve can change the language through the lang key. The language is
            // recorded here so a change can be detected and the arguments parsed again.
            var languageBefore = Messages.English;
            // This first resolution is also what the settings window receives when an empty
            // command line opens it.
            var resolvedOnce = Settings.Resolve(cmd, true);
            Messages.SetLanguage(resolvedOnce.Get("options", "lang"));
            if (Messages.English != languageBefore)
                cmd = CommandLineParser.Parse(rawArgs);
            silent = cmd.Get("options", "silent") == "yes";
            // Both json and jsonl count as JSON output; they differ only in how the printing
            // result is written at the end.
            var jsonOut = cmd.Get("options", "output") == "json" || cmd.Get("options", "output") == "jsonl";

            // An empty command line opens the settings window where the host set one and the
            // session is interactive, as -ini requires.
            if (openGuiIfEmpty && cmd.IsEmpty && OpenSettingsWindow != null && Environment.UserInteractive)
                return OpenSettingsWindow(resolvedOnce);
            // Help is only shown when there are no sources; -help together with -src falls through
            // to the normal run. Parse warnings are printed here, but parse errors are not.
            if (cmd.IsEmpty || (cmd.Has("help") && cmd.Sources.Count == 0))
            {
                foreach (var w in cmd.Warnings) Warn(w);
                Out.Line(string.IsNullOrEmpty(cmd.HelpTopic) ? HelpText.General() : HelpText.Topic(cmd.HelpTopic));
                return ExitCodes.Ok;
            }
            if (cmd.Has("version")) { Out.Line(HelpText.Version); return ExitCodes.Ok; }
            if (cmd.Has("about")) { Out.Line(HelpText.About()); return ExitCodes.Ok; }
            if (cmd.Has("register")) return Register(rawArgs, cmd);
            if (cmd.Has("cmdlines"))
            {
                // A -cmdlines switch inside a cmdlines file is rejected, so the files cannot
                // recurse.
                if (!allowCmdLines) { Fail("-cmdlines"); return ExitCodes.Usage; }
                return RunCmdLines(cmd.CmdLinesPath, ct, jsonOut);
            }

            // Settings are resolved again from the possibly re-parsed command, so their warnings
            // and errors come out in the final language.
            var settings = Settings.Resolve(cmd, true);
            var warnings = cmd.Warnings.Concat(settings.Warnings).ToList();
            var errors = cmd.Errors.Concat(settings.Errors).ToList();

            var showPrnList2 = cmd.Get("options", "showprnlist2");
            // Any of the four flags set to yes counts as a query, as does showprnlist2 with any
            // value other than no.
            var isQuery = new[] { "showprnlist", "showtraylist", "showpapersizelist", "getprinterstatus" }
                .Any(k => cmd.Get("options", k) == "yes") || (showPrnList2 != null && showPrnList2 != "no");

            // Query, -ini and sources are mutually exclusive. For example, -src plus
            // showprnlist:yes gives modes = 2 and adds the err.modes error.
            var modes = (isQuery ? 1 : 0) + (cmd.Has("ini") ? 1 : 0) + (cmd.Sources.Count > 0 ? 1 : 0);
            if (modes > 1) errors.Add(Messages.Get("err.modes"));
            if (errors.Count > 0)
            {
                foreach (var w in warnings) Warn(w);
                foreach (var e in errors) Fail(e);
                // In JSON mode the errors are also written as a RunResult with Mode "error" and
                // exit code Usage, so a script reading stdout still gets a document.
                if (jsonOut) ConsoleWriter.WriteJson(new RunResult { RunId = RunResult.NewRunId(), Mode = "error", Warnings = warnings, Errors = errors, ExitCode = ExitCodes.Usage });
                return ExitCodes.Usage;
            }

            if (cmd.Has("ini"))
            {
                foreach (var w in warnings) Warn(w);
                // The settings window needs both a delegate from the host and an interactive
                // session; otherwise the run fails with the Environment code.
                if (OpenSettingsWindow == null || !Environment.UserInteractive)
                {
                    Fail(Messages.Get("err.ini_window")); return ExitCodes.Environment;
                }
                return OpenSettingsWindow(settings);
            }

            if (isQuery)
            {
                foreach (var w in warnings) Warn(w);
                return RunQuery(cmd);
            }

            // Export runs only when there are no sources, the resolved export_path is non-empty,
            // and export_path was given on the command line itself, so a value coming only from
            // settings does not trigger it.
            if (cmd.Sources.Count == 0 && !string.IsNullOrEmpty(settings.PathValue("options", "export_path")) && cmd.Get("options", "export_path") != null)
            {
                foreach (var w in warnings) Warn(w);
                var logPath = settings.PathValue("options", "logpath");
                // When no log path is set, the system temp folder is passed instead.
                var exported = Exporter.Export(settings.PathValue("options", "export_path"), string.IsNullOrEmpty(logPath) ? Path.GetTempPath() : logPath, settings);
                Out.Line(Messages.Format("con.exported", exported));
                return ExitCodes.Ok;
            }
            if (cmd.Sources.Count == 0) { foreach (var w in warnings) Warn(w); Fail(Messages.Get("err.no_source")); return ExitCodes.Usage; }

            // Silent gives QuietReporter(false), plain output gives ConsoleReporter with the
            // summary option, and JSON output gives QuietReporter(true).
            IReporter reporter = silent ? new QuietReporter(false)
                                        : !jsonOut ? (IReporter)new ConsoleReporter(settings.Bool("options", "summary"))
                                        : new QuietReporter(true);
            // From here on, warnings go through the reporter rather than Warn, so they follow the
            // chosen output mode.
            foreach (var w in warnings) reporter.Warning(w);

            var engine = new RunEngine(settings, reporter, ct);
            var result = engine.Run(cmd.Sources, cmd.Printer, rawArgs);
            // exit_codes:2printer 时把通用退出码译成 2Printer 的特有码
            if (settings.Get("options", "exit_codes") == "2printer")
                result.ExitCode = TwoPrinterExitCode(result);
            // The command and settings warnings are put in front of the engine's own warnings,
            // after any exit-code translation.
            result.Warnings.InsertRange(0, warnings);
            // LastResult is only updated on the printing path; queries, help and other modes leave
            // the previous value.
            LastResult = result;
            if (jsonOut)
            {
                if (cmd.Get("options", "output") == "jsonl")
                {
                    // With jsonl, each item is written as its own line tagged item, followed by
                    // one summary line holding the run id, the counts and the exit code.
                    foreach (var it in result.Items) Out.Line(Newtonsoft.Json.JsonConvert.SerializeObject(new { type = "item", it }));
                    Out.Line(Newtonsoft.Json.JsonConvert.SerializeObject(new { type = "summary", result.RunId, result.Counts, result.ExitCode }));
                }
                else ConsoleWriter.WriteJson(result);
            }
            return result.ExitCode;
        }

        /// <summary>
        /// Reads the words after -register from the raw tokens up to the next bare-dash switch. No
        /// words, or request, prints the request code; remove unregisters; anything else is taken
        /// as a key with an optional second part. A failed registration prints the problem and
        /// returns Usage.
        /// </summary>
        private static int Register(string rawArgs, ParsedCommand cmd)
        {
            // -register 之后的参数从原始命令行里取
            var tokens = CommandLineParser.Tokenize(rawArgs);
            var start = tokens.FindIndex(t => t.BareDash && t.Text.Equals("-register", StringComparison.OrdinalIgnoreCase));
            var keyParts = tokens.Skip(start + 1).TakeWhile(t => !t.BareDash).Select(t => t.Text).ToList();

            if (keyParts.Count == 0 || keyParts[0].Equals("request", StringComparison.OrdinalIgnoreCase))
            {
                Out.Line(Messages.Format("lic.request", LicenseManager.RequestCode()));
                return ExitCodes.Ok;
            }
            if (keyParts[0].Equals("remove", StringComparison.OrdinalIgnoreCase))
            {
                LicenseManager.Unregister(); Out.Line(Messages.Get("lic.removed")); return ExitCodes.Ok;
            }
            var st = LicenseManager.Register(keyParts[0], keyParts.Count > 1 ? keyParts[1] : null);
            if (!st.IsLicensed) { Out.Error(Messages.Get("err.prefix") + st.Problem, ConsoleColor.Red); return ExitCodes.Usage; }
            Out.Line(Messages.Format("lic.ok", st.Summary));
            return ExitCodes.Ok;
        }

        /// <summary>把通用退出码译成 2Printer 旧版的特有码</summary>
        public static int TwoPrinterExitCode(RunResult r)
        {
            // The two Fatal values take precedence over the exit code. FilesFailed is split by
            // whether any item reached Submitted, and all other codes pass through unchanged.
            if (r.Fatal == "printer_not_found") return 1229999713;
            if (r.Fatal == "no_files") return 1229344105;
            if (r.ExitCode == ExitCodes.FilesFailed) return r.Items.Any(i => i.State == ItemState.Submitted) ? 1399091269 : 1097101381;
            return r.ExitCode;
        }

        private static int RunCmdLines(string path, CancellationToken ct, bool json)
        {
            // A missing or empty path is a usage error, not an environment error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Out.Error(Messages.Get("err.prefix") + Messages.Format("err.cmdlines_not_found", path), ConsoleColor.Red);
                return ExitCodes.Usage;
            }
            // Line endings are normalized and each line is trimmed. Blank lines and lines starting
            // with ;, #, :: or rem followed by a space are skipped.
            var lines = TextDecoder.ReadAllText(path).Replace("\r\n", "\n").Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith(";") && !l.StartsWith("#") && !l.StartsWith("::") && !l.StartsWith("rem ", StringComparison.OrdinalIgnoreCase)).ToList();
            var codes = new List<int>();
            foreach (var line in lines)
            {
                // If cancellation is seen before a line starts, Cancelled is recorded and no
                // further lines run.
                if (ct.IsCancellationRequested) { codes.Add(ExitCodes.Cancelled); break; }
                // A line holding only the program name strips to an empty string, which prints the
                // help and yields Ok.
                var code = Run(StripExecutable(line), ct, allowCmdLines: false);   // -cmdlines 不可嵌套
                codes.Add(code);
                // Usage, Internal and Environment stop the batch. FilesFailed, Unconfirmed and Ok
                // let the following lines run.
                if (code == ExitCodes.Usage || code == ExitCodes.Internal) break;
                if (code == ExitCodes.Environment) break;
            }
            // A file with no runnable lines yields an empty list and therefore Ok.
            return Worst(codes);     // 取最严重的
        }

        /// <summary>cmdlines 里可照搬完整命令行，允许包含可执行文件名，如「cmd4printer2026/cmd4printer.exe -src ... -prn ...」；去掉前导程序名后交给解析器</summary>
        public static string StripExecutable(string line)
        {
            // A quoted first word runs to the closing quote, and an unquoted one runs to the first
            // space or tab. For example, "C:\x\cmd4printer.exe" -src a returns " -src a" with its
            // leading space.
            var trimmed = line.TrimStart();
            string exe;
            int end;
            if (trimmed.StartsWith("\""))
            {
                end = trimmed.IndexOf('"', 1);
                exe = end < 0 ? trimmed : trimmed.Substring(1, end - 1);
                end = end < 0 ? trimmed.Length : end + 1;
            }
            else
            {
                end = trimmed.IndexOfAny(new[] { ' ', '\t' });
                if (end < 0) end = trimmed.Length;
                exe = trimmed.Substring(0, end);
            }
            // The match is on the file name only, ignoring case, so any folder in front of it is
            // accepted.
            var name = Path.GetFileName(exe).ToLowerInvariant();
            if (name == "cmd4printer" || name == "cmd4printer.exe" || name == "2printer" || name == "2printer.exe")
                return trimmed.Substring(end);    // 去掉前导程序名，保留其余参数
            return trimmed;                       // 普通路径保持原样
        }

        public static int Worst(IEnumerable<int> codes)
        {
            // Returns the first code of this fixed list that occurs in the input. For example, {0,
            // 4, 2} gives 4 and {0, 5, 1} gives 5. An empty input, or one with only codes outside
            // the list, gives Ok.
            var order = new[] { ExitCodes.Unconfirmed, ExitCodes.Cancelled, ExitCodes.FilesFailed, ExitCodes.Environment, ExitCodes.Usage, ExitCodes.Internal };
            var set = new HashSet<int>(codes);
            foreach (var c in order) if (set.Contains(c)) return c;
            return ExitCodes.Ok;
        }

        // ------------------------------------------------------------------- 查询

        private static int RunQuery(ParsedCommand cmd)
        {
            // Queries need the print spooler; when it is stopped, nothing is listed and the
            // Environment code is returned.
            if (!PrinterCatalog.SpoolerRunning()) { Out.Error(Messages.Get("err.prefix") + Messages.Get("err.spooler_stopped"), ConsoleColor.Red); return ExitCodes.Environment; }
            var printers = PrinterCatalog.List();
            var only = cmd.Printer;
            // An unknown -prn name fails the whole query before anything is printed.
            if (!string.IsNullOrEmpty(only) && PrinterCatalog.Find(only) == null)
            { Out.Error(Messages.Get("err.prefix") + Messages.Format("err.printer_not_found", only), ConsoleColor.Red); return ExitCodes.Environment; }

            if (cmd.Get("options", "showprnlist") == "yes")
            {
                Out.Line(Messages.Get("con.printers"));
                foreach (var p in printers) Out.Line($"  \"{p.Name}\"{(p.IsDefault ? Messages.Get("con.default_mark") : "")}");
            }
            var showPrnList2 = cmd.Get("options", "showprnlist2");
            if (showPrnList2 != null && showPrnList2 != "no")
            {
                // The value network shows only network printers and local shows only local ones;
                // any other value shows both groups.
                if (showPrnList2 != "network")
                {
                    Out.Line(Messages.Get("con.local_printers"));
                    foreach (var p in printers.Where(p => !p.IsNetwork)) Out.Line($"  \"{p.Name}\"{(p.IsDefault ? Messages.Get("con.default_mark") : "")}");
                }
                if (showPrnList2 != "local")
                {
                    Out.Line(Messages.Get("con.network_printers"));
                    foreach (var p in printers.Where(p => p.IsNetwork)) Out.Line($"  \"{p.Name}\"{(p.IsDefault ? Messages.Get("con.default_mark") : "")}");
                }
            }
            if (cmd.Get("options", "showtraylist") == "yes")
                foreach (var p in Targets(only, printers))
                {
                    Out.Line(Messages.Format("con.trays_of", p.Name));
                    foreach (var t in PrinterCatalog.Trays(p.Name)) Out.Line($"  {t.Id,5}  {t.Name}");
                }
            if (cmd.Get("options", "showpapersizelist") == "yes")
                foreach (var p in Targets(only, printers))
                {
                    Out.Line(Messages.Format("con.papers_of", p.Name));
                    foreach (var s in PrinterCatalog.Papers(p.Name))
                        Out.Line($"  {s.Id,5}  {s.Name,-28}  {Math.Round(s.Width * 0.254)} x {Math.Round(s.Height * 0.254)} mm");
                }
            if (cmd.Get("options", "getprinterstatus") == "yes")
            {
                // Without -prn the default printer is used; if there is none, the name stays null
                // and the printer-not-found error is returned.
                var name = string.IsNullOrEmpty(only) ? PrinterCatalog.DefaultPrinterName() : only;
                var entry = name == null ? null : PrinterCatalog.Find(name);
                if (entry == null) { Out.Error(Messages.Get("err.prefix") + Messages.Format("err.printer_not_found", name), ConsoleColor.Red); return ExitCodes.Environment; }
                // The queue count is only appended when the printer has jobs waiting.
                Out.Line(Messages.Format("con.status", entry.Name, entry.StatusText) + (entry.Jobs > 0 ? Messages.Format("con.queue", entry.Jobs) : ""));
            }
            return ExitCodes.Ok;
        }
        /// <summary>
        /// With no -prn, every printer is returned. Otherwise the match is by name, ignoring case,
        /// and falls back to the single entry PrinterCatalog.Find returns when the list has no
        /// exact match.
        /// </summary>
        private static IEnumerable<PrinterEntry> Targets(string only, List<PrinterEntry> all)
            => string.IsNullOrEmpty(only) ? all : all.Where(p => string.Equals(p.Name, only, StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(PrinterCatalog.Find(only));
    }
}
