/*
 * Turns run events into console text through two IReporter implementations. The full reporter
 * writes a banner, a line per file, a coloured result line, a progress bar and a closing summary.
 * The quiet reporter discards everything except warnings and errors. Both write through
 * ConsoleWriter, so ordinary lines go to standard output and diagnostics to standard error, with
 * all wording taken from Messages in the language already chosen.
 */
using System;
using Cmd4Printer.Jobs;

namespace Cmd4Printer.Reporting
{
    public sealed class ConsoleReporter : IReporter
    {
        /// <summary>
        /// When false, Finish still reports the count of skipped unsupported files but omits the
        /// summary block.
        /// </summary>
        private readonly bool _summary;
        /// <summary>
        /// Percentage last drawn by Progress. The value -1 means no bar has been drawn yet, which
        /// triggers the one-time stage line. It is never reset, so each instance writes that line
        /// at most once.
        /// </summary>
        private int _lastPct = -1;
        private readonly ConsoleWriter _w = new ConsoleWriter();

        public ConsoleReporter(bool summary)
        {
            _summary = summary;
        }

        public void Banner()
        {
            // Only Major.Minor.Build is shown; the revision part of the assembly version is left
            // out.
            var v = typeof(ConsoleReporter).Assembly.GetName().Version;
            string line = new string('-', 68);
            _w.Line(line);
            _w.Line("");
            _w.Line("        CMD4PRINTER, " + (Messages.English ? "Version " : "版本 ") + v.Major + "." + v.Minor + "." + v.Build + ", (c) Cmd4Printer 2026");
            _w.Line("");
            _w.Line(line);
        }

        public void RunStart(string printer, int total, bool singleJob, bool dryRun)
        {
            _w.Line(Messages.Format("con.print_on", printer));
            _w.Line("");
        }

        public void ItemStart(ItemResult item, int total, bool dryRun)
        {
            // one clean, parseable line per file (no progress artifacts in pipes)
            _w.Line(Messages.Format(dryRun ? "con.plan_line" : "con.file_line", item.Index, total, item.Source));
        }

        public void ItemDone(ItemResult item, bool dryRun)
        {
            // States without a case here produce no result line. For a failed item, a null Error
            // makes both message and code render as empty text inside the template.
            switch (item.State)
            {
                case ItemState.Submitted:
                    _w.Line(Messages.Get("con.ok"), ConsoleColor.Green);
                    break;
                case ItemState.Planned:
                    _w.Line(Messages.Format("con.planned", item.Pages), ConsoleColor.Green);
                    break;
                case ItemState.Failed:
                    _w.Line(Messages.Format("con.failed", item.Error?.Message, item.Error?.Code), ConsoleColor.Red);
                    break;
                case ItemState.Skipped:
                    _w.Line(Messages.Get("con.skipped"), ConsoleColor.Yellow);
                    break;
                case ItemState.Cancelled:
                    _w.Line(Messages.Get("con.cancelled"), ConsoleColor.Yellow);
                    break;
                case ItemState.Unknown:
                    _w.Line(Messages.Format("con.unknown", item.JobId), ConsoleColor.Yellow);
                    break;
            }
        }

        public void SingleJobStart(string name)
        {
            _w.Line(Messages.Format("con.spjob", name));
        }

        public void SingleJobDone(JobRecord job)
        {
            _w.Line(Messages.Format("con.spjob_ok", job.JobId), ConsoleColor.Green);
        }

        public void Progress(int done, int total)
        {
            // Nothing is drawn when standard output is not a console, so redirected output never
            // contains carriage-return bar updates. The check on total also avoids division by
            // zero when total is zero or negative.
            if (!_w.IsTty || total <= 0) return;
            // Integer division truncates: 7 of 20 gives 35 and 1 of 3 gives 33. Calls that land on
            // the same percentage as the last draw return early.
            int pct = done * 100 / total;
            if (pct == _lastPct) return;
            if (_lastPct < 0)
                _w.Line(Messages.Format("con.stage", 1, 1));
            _lastPct = pct;
            // The bar is 30 characters wide; at 35% it has 10 '#' and 20 spaces. The leading
            // carriage return redraws over the previous bar on the same line. A newline is added
            // only when done equals total, so the next line starts clean.
            int filled = pct * 30 / 100;
            _w.Raw("\r[" + new string('#', filled) + new string(' ', 30 - filled) + "]  " + pct + "%" + (done == total ? Environment.NewLine : ""));
        }

        /// <summary>
        /// Warnings and errors go to standard error with a localized prefix, keeping them out of
        /// piped standard output.
        /// </summary>
        public void Warning(string text) { _w.Error(Messages.Get("warn.prefix") + text, ConsoleColor.Yellow); }
        public void Error(string text) { _w.Error(Messages.Get("err.prefix") + text, ConsoleColor.Red); }
        public void Info(string text) { _w.Line(text); }

        public void Finish(RunResult r, bool dryRun, double seconds, int jobs, int pages, int sheets)
        {
            // Printed even when the summary is switched off or no items were processed.
            if (r.SkippedUnsupported > 0)
                _w.Line(Messages.Format("con.skipped_count", r.SkippedUnsupported));
            if (!_summary || r.Items.Count == 0) return;
            string line = new string('-', 68);
            _w.Line(line);
            var c = r.Counts;
            // Dry runs report the job, page and sheet totals passed in by the caller. Real runs
            // instead add skipped and cancelled counts into one skipped figure and show the exit
            // code.
            if (dryRun)
                _w.Line(Messages.Format("con.dry_summary", r.Items.Count, c["failed"], jobs, pages, sheets));
            else
                _w.Line(Messages.Format("con.summary", c["submitted"], c["failed"], c["skipped"] + c["cancelled"], c["unknown"], seconds, r.ExitCode));
        }
    }

    /// <summary>quiet mode: only warnings/errors (to stderr), silence on success.</summary>
    public sealed class QuietReporter : IReporter
    {
        private readonly ConsoleWriter _w = new ConsoleWriter();
        private readonly bool _stderr;
        public QuietReporter(bool diagnosticsToStderr) { _stderr = diagnosticsToStderr; }

        public void Banner() { }
        public void RunStart(string printer, int total, bool singleJob, bool dryRun) { }
        public void ItemStart(ItemResult item, int total, bool dryRun) { }
        public void ItemDone(ItemResult item, bool dryRun) { }
        public void SingleJobStart(string name) { }
        public void SingleJobDone(JobRecord job) { }
        public void Progress(int done, int total) { }
        /// <summary>
        /// Diagnostics reach standard error only when the constructor flag is set, and always
        /// without colour; every other event is discarded, so a successful run prints nothing.
        /// </summary>
        public void Warning(string text) { if (_stderr) _w.Error(Messages.Get("warn.prefix") + text, null); }
        public void Error(string text) { if (_stderr) _w.Error(Messages.Get("err.prefix") + text, null); }
        public void Info(string text) { }
        public void Finish(RunResult result, bool dryRun, double seconds, int jobs, int pages, int sheets) { }
    }
}
