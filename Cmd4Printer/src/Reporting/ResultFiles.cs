/*
 * Writes the lasting outputs of a finished run: a list of sources to retry, a tab-separated state
 * list, an XML log, and an indented JSON text of the whole result. Each file writer reads only the
 * RunResult and its items, creates the target folder first, and replaces any existing file of the
 * same name using UTF-8 without a byte-order mark. Command lines and event texts pass through
 * MaskSecrets before reaching the XML log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Cmd4Printer.Jobs;
using Newtonsoft.Json;

namespace Cmd4Printer.Reporting
{
    public static class ResultFiles
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static void WriteUnprinted(string path, RunResult r)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // Sources of failed, skipped and cancelled items are written one per line. The file is
            // rewritten even when this list is empty.
            var unprinted = r.Items.Where(i => i.State == ItemState.Failed || i.State == ItemState.Skipped || i.State == ItemState.Cancelled)
                                .Select(i => i.Source);
            File.WriteAllLines(path, unprinted, Utf8);
            // unconfirmed items are NOT "unprinted" -- they may have printed; keep them out so nobody reprints them.
            var unknown = r.Items.Where(i => i.State == ItemState.Unknown).Select(i => i.Source).ToList();
            // Only the last extension is dropped: out\list.txt gives out\list.unknown.txt. A
            // companion file left by an earlier run is deleted when this run has no unconfirmed
            // items.
            var unknownPath = Path.ChangeExtension(path, null) + ".unknown.txt";
            if (unknown.Count > 0)
                File.WriteAllLines(unknownPath, unknown, Utf8);
            else if (File.Exists(unknownPath))
                File.Delete(unknownPath);
        }

        /// <summary>PRES: planned print results, one "state \t source \t error" line per item.</summary>
        public static void WritePres(string path, RunResult r)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            foreach (var i in r.Items)
            {
                // Any state other than submitted, planned or unknown, including skipped and
                // cancelled, is labelled Failed. The error-code column is added only when Error is
                // set, so a line has two or three tab-separated fields.
                sb.Append(i.State == ItemState.Submitted ? "Printed"
                        : i.State == ItemState.Planned ? "Planned"
                        : i.State == ItemState.Unknown ? "Unknown"
                        : "Failed");
                sb.Append('\t').Append(i.Source);
                if (i.Error != null) sb.Append('\t').Append(i.Error.Code);
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString(), Utf8);
        }

        public static string WriteXmlLog(string folder, RunResult r, string verbosity, string commandLine)
        {
            Directory.CreateDirectory(folder);
            // There is one file per run id; writing the same run id again replaces the earlier
            // log.
            var path = Path.Combine(folder, "Cmd4Printer_" + r.RunId + ".xml");
            var settings = new XmlWriterSettings { Indent = true, Encoding = Utf8 };
            using (var w = XmlWriter.Create(path, settings))
            {
                w.WriteStartElement("Cmd4PrinterLog");
                w.WriteAttributeString("runId", r.RunId);
                w.WriteAttributeString("version", r.Version);
                w.WriteAttributeString("verbosity", verbosity);
                w.WriteStartElement("System");
                w.WriteElementString("OS", Environment.OSVersion.VersionString);
                w.WriteElementString("Is64BitOS", Environment.Is64BitOperatingSystem.ToString());
                w.WriteElementString("Is64BitProcess", Environment.Is64BitProcess.ToString());
                w.WriteElementString("User", Environment.UserName);
                w.WriteElementString("Machine", Environment.MachineName);
                w.WriteElementString("CommandLine", MaskSecrets(commandLine));
                w.WriteEndElement();
                w.WriteStartElement("Events");
                // Events are grouped by kind, with warnings first, then errors, then files, rather
                // than in the order they occurred.
                foreach (var x in r.Warnings) Event(w, "Warning", MaskSecrets(x));
                foreach (var x in r.Errors) Event(w, "Error", MaskSecrets(x));
                foreach (var i in r.Items)
                {
                    w.WriteStartElement("File");
                    w.WriteAttributeString("index", i.Index.ToString());
                    w.WriteAttributeString("state", i.State.ToString());
                    if (i.JobId.HasValue) w.WriteAttributeString("jobId", i.JobId.Value.ToString());
                    w.WriteAttributeString("pages", i.Pages.ToString());
                    w.WriteAttributeString("engine", i.Engine ?? "");
                    if (i.Error != null) w.WriteAttributeString("error", i.Error.Code);
                    w.WriteString(i.Source);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteElementString("ExitCode", r.ExitCode.ToString());
                w.WriteEndElement();
            }
            return path;
        }

        private static void Event(XmlWriter w, string type, string text)
        {
            w.WriteStartElement("Event");
            w.WriteAttributeString("type", type);
            // The timestamp is taken when the log is written, in round-trip local format, not when
            // the event happened.
            w.WriteAttributeString("time", DateTime.Now.ToString("o"));
            w.WriteString(text);
            w.WriteEndElement();
        }

        public static string MaskSecrets(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Replaces the value after srcpwd or password, case-insensitively and with optional
            // spaces around the colon, while keeping the key's own spelling. For example, "srcpwd
            // : \"a b\"" becomes "srcpwd:****" and "PASSWORD:abc" becomes "PASSWORD:****". Null or
            // empty input is returned as is.
            return System.Text.RegularExpressions.Regex.Replace(s, @"(?i)(srcpwd|password)\s*:\s*(""[^""]*""|\S+)", "$1:****");
        }

        public static string ToJson(RunResult r)
        {
            return JsonConvert.SerializeObject(r, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
