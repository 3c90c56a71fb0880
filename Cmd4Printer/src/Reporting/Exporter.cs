/*
 * Builds a zip for support requests that holds the global and user ini files that exist, with
 * password-like values masked, plus a list of non-default settings. It also adds the ten most
 * recently written logs, passed through ResultFiles.MaskSecrets, and a system summary. SystemInfo
 * lists the process and OS, the license, each printer with its state, and the engines that
 * EngineStatus reports. Each entry is written as UTF-8 with a byte order mark, and Export returns
 * the zip's path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Cmd4Printer.Config;
using Cmd4Printer.Printing;

namespace Cmd4Printer.Reporting
{
    /// <summary>Export — settings + recent logs + system info as zip for support requests; secrets masked.</summary>
    public static class Exporter
    {
        public static string Export(string folder, string logFolder, Settings s)
        {
            Directory.CreateDirectory(folder);
            // The name is precise to the second; a second export in the same second replaces the
            // first through FileMode.Create.
            var zip = Path.Combine(folder, "Cmd4Printer_export_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            using (var fs = new FileStream(zip, FileMode.Create))
            using (var a = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // settings files as written by the user; secrets masked
                foreach (var f in new[] { Settings.GlobalIniPath, Settings.UserIniPath }.Where(File.Exists))
                    Add(a, (f == Settings.GlobalIniPath ? "global" : "user") + "-Cmd4Printer.ini", Mask(TextDecoder.ReadAllText(f)));
                var eff = new StringBuilder();
                foreach (var (d, v) in s.NonDefault())
                    eff.AppendLine("[" + d.Switch + "] " + d.Key + "=" + (d.Key.Contains("pwd") || d.Key == "password" ? "***" : v));
                Add(a, "effective-settings.txt", eff.ToString());

                // last 10 logs
                if (Directory.Exists(logFolder))
                {
                    // Newest files first by last write time, at most ten; older logs are left out.
                    foreach (var f in new DirectoryInfo(logFolder).GetFiles("Cmd4Printer_*.xml").OrderByDescending(f => f.LastWriteTime).Take(10))
                        Add(a, "logs/" + f.Name, ResultFiles.MaskSecrets(File.ReadAllText(f.FullName)));
                }

                // system info: OS, x86/x64, printers with states, engine availability, license state
                Add(a, "system.txt", SystemInfo());
            }
            return zip;
        }

        private static string Mask(string ini)
        {
            // Case-insensitive and per line: it keeps the key, the spaces and "=", then replaces
            // the rest of the line. For example, "  SrcPwd = abc" becomes "  SrcPwd =***", and any
            // key containing "pwd" is matched.
            return System.Text.RegularExpressions.Regex.Replace(ini, @"(?im)^(\s*(srcpwd|password|[^=]*pwd[^=]*)\s*=).*$", "$1***");
        }

        private static void Add(ZipArchive a, string name, string text)
        {
            // UTF8Encoding(true) writes a byte order mark at the start of every entry.
            using (var w = new StreamWriter(a.CreateEntry(name).Open(), new UTF8Encoding(true))) w.Write(text);
        }

        public static string SystemInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Cmd4Printer " + App.HelpText.Version + " (" + (Environment.Is64BitProcess ? "x64" : "x86") + ")");
            sb.AppendLine("OS: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
            sb.AppendLine(".NET: " + Environment.Version);
            sb.AppendLine("License: " + Licensing.LicenseManager.Current.Summary);
            sb.AppendLine();
            sb.AppendLine("[Printers]");
            foreach (var p in PrinterCatalog.List())
                sb.AppendLine(p.Name + " | driver " + p.Driver + " | port " + p.Port + " | " + p.StatusText + (p.IsDefault ? " | default" : ""));
            sb.AppendLine();
            sb.AppendLine("[Engines]");
            foreach (var engine in EngineStatus.All())
                sb.AppendLine(engine.name + ": " + (engine.ok ? "available" : "missing") + (string.IsNullOrEmpty(engine.detail) ? "" : " (" + engine.detail + ")"));
            return sb.ToString();
        }
    }

    public static class EngineStatus
    {
        public static System.Collections.Generic.IEnumerable<(string name, bool ok, string detail)> All()
        {
            yield return ("pdf (pdfium)", true, "built-in");
            yield return ("image / text / xps / cad dxf,plt / raw", true, "built-in");
            // Edge counts as available if any candidate path exists, while Chrome's path must also
            // contain "chrome", case-insensitive. The detail shown is the path that was found, or
            // null.
            var edge = Documents.BrowserConverter.Candidates("edge").FirstOrDefault(File.Exists);
            var chrome = Documents.BrowserConverter.Candidates("chrome").FirstOrDefault(p => p.IndexOf("chrome", StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(p));
            yield return ("html, url, md, epub, svg, email (edge)", edge != null, edge);
            yield return ("html … (chrome)", chrome != null, chrome);
            // Availability comes from IsRegistered per application; the "officehost missing" note
            // depends only on HostPath and is shown even when the application is registered.
            foreach (var app in new[] { "word", "excel", "powerpoint", "visio", "publisher" })
                yield return ("office-" + app, Documents.OfficeConverter.IsRegistered(app),
                    Documents.OfficeConverter.HostPath() == null ? "officehost missing" : null);
            // DWG/DWF is always reported as missing, with a localized message.
            yield return ("dwg / dwf", false, Messages.Get("engine.dwg_missing"));
        }
    }
}
