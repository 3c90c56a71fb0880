/*
 * Reads list files into raw planning input: tables become rows of string cells, and flist files
 * become path candidates with line numbers. ReadTable picks the reader by extension. CSV text goes
 * to ReadCsv and xlsx/xlsm go to ReadXlsx. Any other extension goes through an external xls2csv
 * conversion to a temporary CSV, which is deleted afterwards. Both table readers drop rows whose
 * cells are all empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Cmd4Printer.Config;
using Cmd4Printer.Documents;

namespace Cmd4Printer.Planning
{
    public sealed class PlanItem
    {
        public int Index;
        public string Path;
        public string Origin;
        public string PresetError;
        public string PresetSkip;
        public int Copies;
        public string Pages;
        public string Printer;
    }

    public sealed class ExpandOptions
    {
        public IDictionary<string, string> Aliases;
        public int MinAgeSeconds;
        public OpenOptions Open;
        public TextReader Stdin;
    }

    public sealed class ExpansionResult
    {
        public List<PlanItem> Items { get; } = new List<PlanItem>();
        public List<string> Warnings { get; } = new List<string>();
        public int SkippedUnsupported;
    }

    public static class ListReaders
    {
        /// <summary>First table of a list file as rows of cells.</summary>
        public static List<List<string>> ReadTable(string path, OpenOptions o)
        {
            // Any extension other than csv, xlsx and xlsm takes the conversion path, not only .xls
            // and .ods.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".csv") return ReadCsv(TextDecoder.ReadAllText(path));
            if (ext == ".xlsx" || ext == ".xlsm") return ReadXlsx(path);
            // .xls / .ods
            var csv = o.NewTempFile(".csv");
            // If deleting the temporary CSV fails, that failure is swallowed, so it cannot replace
            // the result or the conversion's exception.
            try
            {
                OfficeConverter.RunHost("xls2csv", path, csv, null, o, null);
                return ReadCsv(TextDecoder.ReadAllText(csv));
            }
            finally { try { File.Delete(csv); } catch { } }
        }

        public static List<List<string>> ReadCsv(string text)
        {
            var rows = new List<List<string>>();
            var firstLine = text.Split('\n')[0];
            // The delimiter is whichever of comma, semicolon or tab appears most often in the
            // first line. The sort is stable, so ties and lines with none of them fall to comma;
            // for example, 'a;b;c,d' picks ';'.
            var delim = new[] { ',', ';', '\t' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();
            var cell = new StringBuilder();
            var row = new List<string>();
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (inQuotes)
                {
                    // Inside quotes a doubled quote gives one literal quote, and delimiters and
                    // line breaks stay as cell text.
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (ch == '"') inQuotes = false;
                    else cell.Append(ch);
                    continue;
                }
                // A quote opens quoted mode even in the middle of a cell, and the quote itself is
                // never stored.
                if (ch == '"') { inQuotes = true; continue; }
                if (ch == delim) { row.Add(cell.ToString()); cell.Clear(); continue; }
                if (ch == '\n' || ch == '\r')
                {
                    // CRLF counts as one break, and a lone CR also ends a row.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    if (row.Any(x => x.Length > 0)) rows.Add(row);
                    row = new List<string>();
                    continue;
                }
                cell.Append(ch);
            }
            // This flushes a last row that has no trailing newline; empty text yields an empty
            // list.
            row.Add(cell.ToString());
            if (row.Any(x => x.Length > 0)) rows.Add(row);
            return rows;
        }

        /// <summary>First worksheet of an xlsx, rows of cells. Namespaced reader + shared strings + inline strings.</summary>
        public static List<List<string>> ReadXlsx(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XNamespace rns = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                var shared = new List<string>();
                var ssEntry = zip.GetEntry("xl/sharedStrings.xml");
                // Each shared string joins all of its t runs, so rich text comes out as plain
                // text.
                if (ssEntry != null)
                    using (var s = ssEntry.Open())
                        shared = XDocument.Load(s).Root.Elements(ns + "si")
                            .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();
                // Resolve the real first worksheet via workbook rels (name order != sheet1.xml)
                string target = "xl/worksheets/sheet1.xml";
                var wbEntry = zip.GetEntry("xl/workbook.xml");
                var relEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
                if (wbEntry != null && relEntry != null)
                {
                    XDocument wb, rels;
                    using (var s = wbEntry.Open()) wb = XDocument.Load(s);
                    using (var s = relEntry.Open()) rels = XDocument.Load(s);
                    var sheet = wb.Descendants(ns + "sheet").FirstOrDefault();
                    var rid = (string)sheet?.Attribute(rns + "id");
                    var tgt = rels.Root.Elements().FirstOrDefault(e => (string)e.Attribute("Id") == rid)?.Attribute("Target")?.Value;
                    // A target starting with '/' is package-absolute; other targets are relative
                    // to xl/, so 'worksheets/sheet3.xml' becomes 'xl/worksheets/sheet3.xml'. If no
                    // relationship matches, sheet1.xml stays.
                    if (tgt != null) target = tgt.StartsWith("/") ? tgt.TrimStart('/') : "xl/" + tgt;
                }
                var sheetEntry = zip.GetEntry(target);
                if (sheetEntry == null) throw new DocumentException("CORRUPTED_FILE", target);
                var rows = new List<List<string>>();
                using (var s = sheetEntry.Open())
                {
                    var sheetDoc = XDocument.Load(s);
                    foreach (var rowElement in sheetDoc.Descendants(ns + "row"))
                    {
                        var cells = new List<string>();
                        foreach (var c in rowElement.Elements(ns + "c"))
                        {
                            // Blank cells that are absent are padded so columns stay aligned: A1
                            // and C1 give ['a', '', 'c']. A cell without a reference gets index 0
                            // and is simply appended.
                            int col = ColumnIndex((string)c.Attribute("r"));
                            while (cells.Count < col) cells.Add("");
                            var type = (string)c.Attribute("t");
                            var raw = c.Element(ns + "v")?.Value;
                            string val;
                            // A shared-string index that doesn't parse or is out of range falls
                            // back to the raw v text, as numbers and booleans do.
                            if (type == "s" && int.TryParse(raw, out int idx) && idx < shared.Count) val = shared[idx];
                            else if (type == "inlineStr") val = string.Concat(c.Descendants(ns + "t").Select(t => t.Value));
                            else val = raw ?? "";
                            cells.Add(val);
                        }
                        // Because empty rows are dropped, positions in the result don't match
                        // sheet row numbers.
                        if (cells.Any(x => x.Length > 0)) rows.Add(cells);
                    }
                }
                return rows;
            }
        }

        /// <summary>
        /// Letters are read as base-26 digits with A=1, then made 0-based: 'C5' gives 2 and 'AA10'
        /// gives 26. Reading stops at the first non-letter, and empty references give 0.
        /// </summary>
        static int ColumnIndex(string cellRef)
        {
            if (string.IsNullOrEmpty(cellRef)) return 0;
            int n = 0;
            foreach (var ch in cellRef)
            {
                if (!char.IsLetter(ch)) break;
                n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            }
            return Math.Max(0, n - 1);
        }

        /// <summary>
        /// .flist file → (path candidate, 1-based line). Cleanup strips the quotes.
        /// </summary>
        public static IEnumerable<(string path, int line)> ReadFlist(string path)
        {
            // As an iterator, this method reads nothing until enumeration starts, so file errors
            // surface at the caller's first MoveNext.
            var raw = TextDecoder.ReadAllText(path);
            // XML variant: attribute values and leaf element text that look like paths
            var looksLikePath = new Regex(@"^([A-Za-z]:\\|\\\\|https?://).+", RegexOptions.Compiled);
            if (raw.TrimStart().StartsWith("<"))
            {
                XDocument doc = null;
                // Text starting with '<' that fails to parse falls through to line mode. Parsed
                // XML never does, even when it has no matches.
                try { doc = XDocument.Parse(raw, LoadOptions.SetLineInfo); } catch { }
                if (doc != null)
                {
                    foreach (var el in doc.Descendants())
                    {
                        // Attribute matches report the start line of their element.
                        var line = ((IXmlLineInfo)el).LineNumber;
                        foreach (var a in el.Attributes())
                            if (looksLikePath.IsMatch(a.Value.Trim()))
                                yield return (a.Value.Trim(), line);
                        // Only leaf elements are tested, since a parent's Value joins the text of
                        // all its children.
                        if (!el.HasElements && looksLikePath.IsMatch(el.Value.Trim()))
                            yield return (el.Value.Trim(), line);
                    }
                    yield break;
                }
            }
            var lines = raw.Replace("\r\n", "\n").Split('\n');
            int lineNo = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                // Every line is counted, including comments and blanks, so the numbers match the
                // file's lines.
                lineNo++;
                var t = lines[i].Trim().Trim('"');
                int bar = t.IndexOf('|');
                // Text after '|' is cut, so 'C:\a.pdf | 2' yields 'C:\a.pdf'. A bar at position 0
                // is kept.
                if (bar > 0) t = t.Substring(0, bar).Trim();
                if (t.Length > 0 && !t.StartsWith(";") && !t.StartsWith("#")) yield return (t, lineNo);
            }
        }
    }
}
