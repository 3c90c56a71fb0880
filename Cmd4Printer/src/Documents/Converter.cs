/*
 * Converts documents to PDF by running external programs: a headless Edge or Chrome for HTML,
 * URLs, SVG and MHTML, and a separate office host executable for Office applications registered by
 * ProgID. OpenOptions carries the per-job settings, temp-path helpers and cancellation token, and
 * Child derives the settings for a nested document one level deeper. Both converters build a
 * command line and hand it to ProcessRunner.Run, which captures output, enforces the timeout or
 * cancellation and kills the process tree. On success a converter returns the engine name and
 * version, and on failure it throws a DocumentException with a short code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Cmd4Printer.Config;

namespace Cmd4Printer.Documents
{
    /// <summary>
    /// Mutable per-job settings; the collections are plain references, so copies made by Child
    /// share them with the parent.
    /// </summary>
    public sealed class OpenOptions
    {
        public IList<string> Passwords = new List<string>();
        public Dictionary<string, string> Engines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string TempDir;
        public int TimeoutSeconds;
        public string Attachments = "after";
        public bool WordMarkup = true;
        public string UrlUser;
        public string UrlPassword;
        public float HtmlWidthPt;
        public float HtmlHeightPt;
        public string TextFont;
        public float TextFontSize = 10f;
        public CancellationToken Cancel;
        /// <summary>
        /// Nesting level, incremented by Child; a fresh instance starts at zero.
        /// </summary>
        public int Depth;

        /// <summary>
        /// Copies every field, but Passwords, Engines and Aliases stay the same instances, so later
        /// additions are seen by both. "only" becomes "after" for the nested document, and Depth
        /// rises by one.
        /// </summary>
        public OpenOptions Child()
        {
            return new OpenOptions { Passwords = Passwords, Engines = Engines, Aliases = Aliases, TempDir = TempDir,
                TimeoutSeconds = TimeoutSeconds, Attachments = Attachments == "only" ? "after" : Attachments,
                UrlUser = UrlUser, UrlPassword = UrlPassword, HtmlWidthPt = HtmlWidthPt, HtmlHeightPt = HtmlHeightPt,
                TextFont = TextFont, TextFontSize = TextFontSize, Cancel = Cancel, Depth = Depth + 1, WordMarkup = WordMarkup };
        }
        /// <summary>
        /// Only the directory is created, not the file; the name is the first 12 hex digits of a
        /// GUID plus ext, so ext must include its dot, e.g. ".pdf" gives "3f2a9c0b7d1e.pdf".
        /// </summary>
        public string NewTempFile(string ext)
        {
            string dir = TempDir ?? Path.Combine(Path.GetTempPath(), "Cmd4Printer", "tmp");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N").Substring(0, 12) + ext);
        }
        /// <summary>
        /// Creates a uniquely named subdirectory of the temp root; the caller deletes it, as
        /// ConvertToPdf does through TryDeleteDir.
        /// </summary>
        public string NewTempDir()
        {
            string dir = Path.Combine(TempDir ?? Path.Combine(Path.GetTempPath(), "Cmd4Printer", "tmp"), Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    internal static class ProcessRunner
    {
        // Reads stdout and stderr into buffers; on timeout kills the process (and the extra pids) and throws TIMEOUT.
        public static int Run(string exe, string args, int timeoutSec, CancellationToken ct, out string stdout, out string stderr,
            Action<string> onLine = null, Func<IEnumerable<int>> extraPidsToKill = null, string workDir = null)
        {
            // UseShellExecute must be false for the output redirection to work; without workDir
            // the process runs in the user temp folder.
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = workDir ?? Path.GetTempPath()
            };
            var outSb = new StringBuilder(); var errSb = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // Handlers run on thread-pool threads, hence the locks; a null Data marks end of
                // stream. onLine sees each stdout line while the process is still running, which
                // RunHost uses to collect pids.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (outSb) outSb.AppendLine(e.Data); onLine?.Invoke(e.Data); } };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errSb) errSb.AppendLine(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                var sw = Stopwatch.StartNew();
                // Polls every 200 ms so cancellation and the timeout are noticed; a timeoutSec of
                // zero or less means only cancellation can stop the wait.
                while (!p.WaitForExit(200))
                {
                    if (ct.IsCancellationRequested || (timeoutSec > 0 && sw.Elapsed.TotalSeconds > timeoutSec))
                    {
                        KillTree(p.Id);
                        // Extra pids cover processes outside the child tree, such as those the
                        // office host reports.
                        if (extraPidsToKill != null) foreach (int pid in extraPidsToKill()) KillTree(pid);
                        p.WaitForExit(5000);
                        stdout = outSb.ToString(); stderr = errSb.ToString();
                        // Cancellation wins over the timeout when both hold; the captured output
                        // is still assigned first.
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        throw new DocumentException("TIMEOUT", exe + " > " + timeoutSec + "s");
                    }
                }
                // The parameterless wait also waits for the redirected streams to reach end of
                // file, so both buffers are complete before they are read.
                p.WaitForExit(); // drain (no timeout)
                stdout = outSb.ToString(); stderr = errSb.ToString();
                return p.ExitCode;
            }
        }
        /// <summary>
        /// taskkill /T /F ends the process and its children; if taskkill cannot be started, only
        /// the single process is killed, and any error, such as an already exited process, is
        /// ignored.
        /// </summary>
        public static void KillTree(int pid)
        {
            try
            {
                using (var tk = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + pid) { CreateNoWindow = true, UseShellExecute = false }))
                    tk?.WaitForExit(5000);
            }
            catch { try { Process.GetProcessById(pid).Kill(); } catch { } }
        }
    }

    public sealed class BrowserConverter : IDocumentConverter
    {
        readonly string _preferred; // "edge"|"chrome"|null
        public BrowserConverter(string preferred = null) { _preferred = preferred; }
        /// <summary>
        /// "chrome" when the resolved executable path contains chrome, otherwise "edge", including
        /// when no browser is found.
        /// </summary>
        public string Id { get { string e = Exe(); return e != null && e.IndexOf("chrome", StringComparison.OrdinalIgnoreCase) >= 0 ? "chrome" : "edge"; } }

        /// <summary>
        /// Up to three install roots, with empty ones dropped and duplicates removed, give up to
        /// six paths; Edge paths come first unless preferred is "chrome".
        /// </summary>
        public static IEnumerable<string> Candidates(string preferred)
        {
            var roots = new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
            var edge = roots.Select(d => Path.Combine(d, "Microsoft", "Edge", "Application", "msedge.exe"));
            var chrome = roots.Select(d => Path.Combine(d, "Google", "Chrome", "Application", "chrome.exe"));
            return preferred == "chrome" ? chrome.Concat(edge) : edge.Concat(chrome);
        }
        /// <summary>
        /// Probes the disk again on every call, so Id, IsAvailable and ConvertToPdf can each see a
        /// different result.
        /// </summary>
        string Exe() { return Candidates(_preferred).FirstOrDefault(File.Exists); }

        public bool IsAvailable(out string reason)
        {
            reason = Exe() == null ? Messages.Get("engine.browser_missing") : null;
            return reason == null;
        }

        public string ConvertToPdf(string src, string pdf, OpenOptions o)
        {
            string exe = Exe() ?? throw new DocumentException("ENGINE_MISSING", Messages.Get("engine.browser_missing"));
            // The target is wrapped in double quotes on the command line, so any quote inside it
            // is percent-encoded.
            string toLoad = PrepareSource(src, o).Replace("\"", "%22"); // URL/SVG/MHTML, or a temp HTML file when a page rule applies
            string userData = o.NewTempDir();
            try
            {
                // The profile directory is fresh for each conversion and removed in finally; the
                // virtual-time budget gives page scripts up to 8000 ms of virtual time before
                // printing.
                string args = "--headless --disable-gpu --no-first-run --no-default-browser-check --disable-extensions --disable-sync " +
                    "--run-all-compositor-stages-before-draw --virtual-time-budget=8000 --no-pdf-header-footer " +
                    "--user-data-dir=\"" + userData + "\" --print-to-pdf=\"" + pdf + "\" \"" + toLoad + "\"";
                int timeout = o.TimeoutSeconds > 0 ? o.TimeoutSeconds : 60;
                var sw = Stopwatch.StartNew();
                string so, se; int code = ProcessRunner.Run(exe, args, timeout, o.Cancel, out so, out se);
                // The PDF may be completed a little after the process has ended.
                WaitForCompletePdf(pdf, Math.Max(5, timeout - (int)sw.Elapsed.TotalSeconds), o.Cancel);
                // The exit code alone is not trusted; a missing or empty PDF is the failure test,
                // reported with the last stderr line.
                if (!File.Exists(pdf) || new FileInfo(pdf).Length == 0)
                    throw new DocumentException("ENGINE_FAILED", Path.GetFileName(exe) + " exit " + code + " " + Last(se));
                return Path.GetFileNameWithoutExtension(exe) + " " + FileVersionInfo.GetVersionInfo(exe).ProductVersion;
            }
            finally { TryDeleteDir(userData); }
        }

        /// <summary>
        /// Returns once the last 1024 bytes or fewer contain the PDF end marker, or silently when
        /// time runs out or on cancellation; the caller then checks the file itself. Files of 8
        /// bytes or less are never inspected.
        /// </summary>
        static void WaitForCompletePdf(string pdf, int seconds, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
            {
                try
                {
                    if (File.Exists(pdf))
                    {
                        using (var fs = new FileStream(pdf, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (fs.Length > 8)
                            {
                                // For a 500-byte file this seeks back 500 bytes to the start and
                                // reads n = 500.
                                fs.Seek(-Math.Min(1024, fs.Length), SeekOrigin.End);
                                byte[] b = new byte[1024];
                                int n = fs.Read(b, 0, b.Length);
                                if (Encoding.ASCII.GetString(b, 0, n).Contains("%%EOF")) return;
                            }
                        }
                    }
                }
                catch (IOException) { } // Chrome may still be writing the file
                Thread.Sleep(200);
            }
        }
        /// <summary>
        /// Returns the last line of trimmed text, e.g. "a\nb\n" gives "b"; null gives "".
        /// </summary>
        static string Last(string s) { var lines = (s ?? "").Trim().Split('\n'); return lines.Length > 0 ? lines[lines.Length - 1].Trim() : ""; }

        // With credentials or a page size, the HTML is fetched first and loaded from a temp file
        string PrepareSource(string src, OpenOptions o)
        {
            bool url = src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            string ext = url ? ".html" : Path.GetExtension(src).ToLowerInvariant();
            string pageRule = PageRule(o);
            // A URL is loaded directly only without credentials and without a page width; a height
            // alone does not force the fetch.
            if (url && string.IsNullOrEmpty(o.UrlUser) && o.HtmlWidthPt <= 0) return src;
            // Local SVG and MHTML files are loaded as file URIs with no page rule injected; every
            // other local file is rewritten into a temp HTML file.
            if (!url && (ext == ".svg" || ext == ".mht" || ext == ".mhtml")) return new Uri(Path.GetFullPath(src)).AbsoluteUri;
            string content, baseUrl;
            if (url)
            {
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    if (!string.IsNullOrEmpty(o.UrlUser)) wc.Credentials = new NetworkCredential(o.UrlUser, o.UrlPassword ?? "");
                    wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Cmd4Printer";
                    // Only WebException is turned into URL_FAILED; other errors propagate
                    // unchanged.
                    try { content = wc.DownloadString(src); } catch (WebException ex) { throw new DocumentException("URL_FAILED", ex.Message); }
                }
                baseUrl = src;
            }
            else
            {
                content = TextDecoder.ReadAllText(src);
                baseUrl = new Uri(Path.GetDirectoryName(Path.GetFullPath(src)) + Path.DirectorySeparatorChar).AbsoluteUri;
            }
            // A document that already has a base tag (the first one wins) keeps it.
            string inject = (Regex.IsMatch(content, "<base[\\s>]", RegexOptions.IgnoreCase) ? "" : "<base href=\"" + WebUtility.HtmlEncode(baseUrl) + "\">") + "<style>" + pageRule + "</style>";
            // The pattern needs whitespace or ">" after "head", so a header element is not taken
            // for the head.
            Match head = Regex.Match(content, "<head(\\s[^>]*)?>", RegexOptions.IgnoreCase);
            // Without a head tag the content is wrapped in a full page skeleton that already
            // declares UTF-8.
            content = head.Success ? content.Insert(head.Index + head.Length, inject)
                : "<!doctype html><html><head><meta charset=\"utf-8\">" + inject + "</head><body>" + content + "</body></html>";
            // Replace acts on every copy of the inject string, normally only the one just
            // inserted.
            if (!Regex.IsMatch(content, "<meta[^>]+charset", RegexOptions.IgnoreCase))
                content = content.Replace(inject, "<meta charset=\"utf-8\">" + inject);
            string tempHtml = o.NewTempFile(".html");
            // Written as UTF-8 with a byte-order mark, matching the declared charset.
            File.WriteAllText(tempHtml, content, new UTF8Encoding(true));
            return new Uri(tempHtml).AbsoluteUri;
        }

        public static string PageRule(OpenOptions o)
        {
            float w = o.HtmlWidthPt > 0 ? o.HtmlWidthPt : 595.28f, h = o.HtmlHeightPt > 0 ? o.HtmlHeightPt : 841.89f;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "@page{{size:{0:0.##}pt {1:0.##}pt;margin:12mm}}", w, h);
        }
        /// <summary>
        /// Tries up to three times with a 300 ms pause, since the browser may still hold files
        /// briefly; failures are finally ignored.
        /// </summary>
        internal static void TryDeleteDir(string d) { for (int i = 0; i < 3; i++) { try { if (Directory.Exists(d)) Directory.Delete(d, true); break; } catch { Thread.Sleep(300); } } }
    }

    public sealed class OfficeConverter : IDocumentConverter
    {
        /// <summary>
        /// Maps the app key to its COM ProgID; an unknown key counts as not registered.
        /// </summary>
        static readonly Dictionary<string, string> ProgIds = new Dictionary<string, string>
        { {"word","Word.Application"}, {"excel","Excel.Application"}, {"powerpoint","PowerPoint.Application"},
          {"visio","Visio.Application"}, {"publisher","Publisher.Application"} };
        public readonly string App;
        public OfficeConverter(string app) { App = app; }
        public string Id { get { return "office-" + App; } }

        public static string HostPath()
        {
            // Looks beside the assembly first, then in the application base directory; the first
            // hit wins.
            foreach (string d in new[] { Path.GetDirectoryName(typeof(OfficeConverter).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory })
            {
                if (string.IsNullOrEmpty(d)) continue;
                string p = Path.Combine(d, "cmd4printer.officehost.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }
        public static bool IsRegistered(string app)
        {
            string id; if (!ProgIds.TryGetValue(app, out id)) return false;
            // With false as the second argument an unknown ProgID yields null instead of an
            // exception.
            try { return Type.GetTypeFromProgID(id, false) != null; } catch { return false; }
        }
        public bool IsAvailable(out string reason)
        {
            reason = null;
            // Registration is checked first, so the reason names the first missing piece.
            if (!IsRegistered(App)) reason = Messages.Format("engine.office_missing", App);
            else if (HostPath() == null) reason = "cmd4printer.officehost.exe missing";
            return reason == null;
        }
        public string ConvertToPdf(string src, string pdf, OpenOptions o)
        {
            string why; if (!IsAvailable(out why)) throw new DocumentException("ENGINE_MISSING", why);
            // Only the first password is tried; the "nomarkup" flag is sent only for Word with
            // WordMarkup off.
            return RunHost(App, src, pdf, o.Passwords.FirstOrDefault(), o, App == "word" && !o.WordMarkup ? "nomarkup" : null);
        }

        /// <summary>
        /// Host arguments are positional: mode, source, destination, an optional password file
        /// path, then an optional flag.
        /// </summary>
        public static string RunHost(string mode, string src, string dst, string password, OpenOptions o, string flag = null)
        {
            string host = HostPath() ?? throw new DocumentException("ENGINE_MISSING", "cmd4printer.officehost.exe missing");
            var officePids = new List<int>();
            string args = mode + " \"" + src + "\" \"" + dst + "\"";
            string pwFile = null;
            // The password travels as a temp file path rather than in the command line, written
            // without a byte-order mark and deleted in finally.
            if (!string.IsNullOrEmpty(password))
            {
                pwFile = o.NewTempFile(".pw");
                File.WriteAllText(pwFile, password, new UTF8Encoding(false));
                args += " \"" + pwFile + "\"";
            }
            else if (flag != null)
            {
                // An empty placeholder keeps the flag in fifth position, e.g. word "a.docx"
                // "a.pdf" "" nomarkup.
                args += " \"\"";
            }
            if (flag != null) args += " " + flag;
            try
            {
                int timeout = o.TimeoutSeconds > 0 ? o.TimeoutSeconds : 120;
                string so, se;
                // The host prints lines like "officepid:1234"; collecting them during the run lets
                // a timeout also kill that Office process, and the kill list is a copy taken under
                // the lock.
                int code = ProcessRunner.Run(host, args, timeout, o.Cancel, out so, out se,
                    onLine: line => { int pid; if (line.StartsWith("officepid:") && int.TryParse(line.Substring(10), out pid)) lock (officePids) officePids.Add(pid); },
                    extraPidsToKill: () => { lock (officePids) return officePids.ToList(); });
                // The version is the text after the first "version:" line on stdout, or empty.
                string version = so.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("version:"))?.Substring(8) ?? "";
                if (code != 0 || !File.Exists(dst))
                {
                    string err = so.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("error:"))?.Substring(6) ?? se.Trim();
                    // Exit code 3 maps to PASSWORD_REQUIRED, 4 to ENGINE_MISSING, anything else,
                    // including 0 with no output file, to ENGINE_FAILED; the message prefers an
                    // "error:" line on stdout over stderr.
                    string errorCode = code == 3 ? "PASSWORD_REQUIRED" : code == 4 ? "ENGINE_MISSING" : "ENGINE_FAILED";
                    throw new DocumentException(errorCode, err);
                }
                return "Microsoft Office " + version;
            }
            finally { if (pwFile != null) try { File.Delete(pwFile); } catch { } }
        }
    }
}
