/*
 * Writes one statistics file per run into folder, named from the run id with the format as
 * extension, and returns its path. A null or empty format becomes "xml". "json" is written through
 * Newtonsoft.Json and "csv" as a quoted text table; any other value is written as XML but keeps
 * its own extension. All three formats use the same per-file fields. JSON and XML also include
 * byType and totals in which missing color and gray counts count as zero.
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
    /// <summary>
    /// Writes per-run statistics in xml | json | csv.
    /// </summary>
    public static class StatsReport
    {
        /// <summary>
        /// UTF-8 without a byte order mark, used for JSON and XML; CSV is written with one.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static string Write(string folder, string format, RunResult r)
        {
            Directory.CreateDirectory(folder);
            format = string.IsNullOrEmpty(format) ? "xml" : format;
            var path = Path.Combine(folder, "Cmd4Printer_" + r.RunId + "." + format);

            // Groups items by lower-case extension without the dot; sources with no extension
            // group under "". For example, a.PDF, b.pdf and c give {"pdf":2, "":1}.
            var byType = r.Items.GroupBy(i =>
                (Path.GetExtension(i.Source) ?? "").TrimStart('.').ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Count());

            switch (format)
            {
                case "json":
                    // Missing nullable fields such as colorPages, jobId and error are written here
                    // as JSON null, and state is the enum name in lower case.
                    File.WriteAllText(path, JsonConvert.SerializeObject(new
                    {
                        runId = r.RunId,
                        printer = r.Printer,
                        started = r.StartedAt,
                        durationMs = r.DurationMs,
                        mode = r.Mode,
                        counts = r.Counts,
                        documentTypes = byType,
                        totals = new
                        {
                            pages = r.Items.Sum(i => i.Pages),
                            sheets = r.Items.Sum(i => i.Sheets),
                            colorPages = r.Items.Sum(i => i.ColorPages ?? 0),
                            grayPages = r.Items.Sum(i => i.GrayPages ?? 0),
                            jobs = r.Jobs.Count
                        },
                        files = r.Items.Select(i => new
                        {
                            index = i.Index,
                            path = i.Source,
                            format = i.Format,
                            engine = i.Engine,
                            pages = i.Pages,
                            sheets = i.Sheets,
                            colorPages = i.ColorPages,
                            grayPages = i.GrayPages,
                            state = i.State.ToString().ToLowerInvariant(),
                            jobId = i.JobId,
                            error = i.Error?.Code
                        })
                    }, Newtonsoft.Json.Formatting.Indented), Utf8);
                    break;

                case "csv":
                    // Only source and engine go through Csv quoting; null counts, job id or error
                    // code produce empty fields between the commas.
                    var sb = new StringBuilder("index,source,format,engine,pages,sheets,colorPages,grayPages,state,jobId,error\r\n");
                    foreach (var i in r.Items)
                        sb.Append(i.Index).Append(',').Append(Csv(i.Source)).Append(',')
                          .Append(i.Format).Append(',').Append(Csv(i.Engine)).Append(',')
                          .Append(i.Pages).Append(',').Append(i.Sheets).Append(',')
                          .Append(i.ColorPages).Append(',').Append(i.GrayPages).Append(',')
                          .Append(i.State.ToString().ToLowerInvariant()).Append(',')
                          .Append(i.JobId).Append(',').Append(i.Error?.Code).Append("\r\n");
                    // Written with a byte order mark, unlike the JSON and XML output.
                    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                    break;

                default: // xml
                    // The declaration written by XmlWriter names UTF-8 to match this encoding.
                    var settings = new XmlWriterSettings { Indent = true, Encoding = Utf8 };
                    using (var x = XmlWriter.Create(path, settings))
                    {
                        x.WriteStartElement("Cmd4PrinterStatistics");
                        x.WriteAttributeString("runId", r.RunId);
                        x.WriteAttributeString("printer", r.Printer ?? "");
                        x.WriteAttributeString("started", r.StartedAt.ToString("o"));
                        x.WriteAttributeString("durationMs", r.DurationMs.ToString());

                        x.WriteStartElement("Totals");
                        x.WriteAttributeString("files", r.Items.Count.ToString());
                        // Each Counts key becomes an attribute name, so keys must be valid XML
                        // names and must differ from the other Totals attributes.
                        foreach (var kv in r.Counts)
                            x.WriteAttributeString(kv.Key, kv.Value.ToString());
                        x.WriteAttributeString("pages", r.Items.Sum(i => i.Pages).ToString());
                        x.WriteAttributeString("sheets", r.Items.Sum(i => i.Sheets).ToString());
                        x.WriteAttributeString("colorPages", r.Items.Sum(i => i.ColorPages ?? 0).ToString());
                        x.WriteAttributeString("grayPages", r.Items.Sum(i => i.GrayPages ?? 0).ToString());
                        x.WriteAttributeString("jobs", r.Jobs.Count.ToString());
                        x.WriteEndElement();

                        x.WriteStartElement("DocumentTypes");
                        foreach (var kv in byType)
                        {
                            x.WriteStartElement("Type");
                            // Sources without an extension appear as ext="".
                            x.WriteAttributeString("ext", kv.Key);
                            x.WriteAttributeString("count", kv.Value.ToString());
                            x.WriteEndElement();
                        }
                        x.WriteEndElement();

                        x.WriteStartElement("Files");
                        foreach (var i in r.Items)
                        {
                            x.WriteStartElement("File");
                            x.WriteAttributeString("index", i.Index.ToString());
                            x.WriteAttributeString("path", i.Source);
                            x.WriteAttributeString("format", i.Format ?? "");
                            x.WriteAttributeString("engine", i.Engine ?? "");
                            x.WriteAttributeString("pages", i.Pages.ToString());
                            x.WriteAttributeString("sheets", i.Sheets.ToString());
                            // Null values leave their attribute out, unlike JSON, which writes
                            // null, and CSV, which writes an empty field.
                            if (i.ColorPages.HasValue) x.WriteAttributeString("colorPages", i.ColorPages.Value.ToString());
                            if (i.GrayPages.HasValue) x.WriteAttributeString("grayPages", i.GrayPages.Value.ToString());
                            x.WriteAttributeString("state", i.State.ToString().ToLowerInvariant());
                            if (i.JobId.HasValue) x.WriteAttributeString("jobId", i.JobId.Value.ToString());
                            if (i.Error != null) x.WriteAttributeString("error", i.Error.Code);
                            x.WriteEndElement();
                        }
                        x.WriteEndElement();

                        x.WriteEndElement();
                    }
                    break;
            }
            return path;
        }

        /// <summary>
        /// Null or empty gives an empty unquoted field; otherwise the value is quoted and inner
        /// quotes are doubled, so a "b".pdf becomes "a ""b"".pdf".
        /// </summary>
        private static string Csv(string s) => string.IsNullOrEmpty(s) ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
