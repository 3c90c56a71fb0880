/*
 * Expands command-line sources into a flat, numbered list of plan items without opening any
 * document. After environment-variable expansion, each source takes one of four routes: the stdin
 * list, a list file, a URL, or a path that may be a file, folder or wildcard mask. List entries go
 * back through the same path expansion, so masks and folders inside lists behave like command-line
 * ones. Per-call options live in a thread-static field that Expand sets first and the helpers
 * read. The result is optionally sorted, then given 1-based indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Cmd4Printer.Documents;

namespace Cmd4Printer.Planning
{
    /// <summary>
    /// Turns the source arguments into a flat, ordered list of plan items: one per file
    /// found, or one per list row. No document is opened here. Recursion, name-mask
    /// expansion, @list parsing, sorting, and locked / too-new detection all happen here.
    /// </summary>
    public static class SourceExpander
    {
        /// <summary>
        /// Windows shell comparison that orders digit runs by numeric value; NaturalCompare wraps
        /// it.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        /// <summary>Per-plan options the expander needs from the global scope.</summary>
        [ThreadStatic] private static ExpandOptions _options;

        /// <summary>
        /// baseDir defaults to the current directory and anchors relative sources. A missing
        /// options argument becomes a fresh ExpandOptions, so the helpers never read a null
        /// _options.
        /// </summary>
        public static ExpansionResult Expand(IEnumerable<string> sources, bool scanSubfolders, string sort, string baseDir = null,
                                             ExpandOptions options = null)
        {
            baseDir = baseDir ?? Environment.CurrentDirectory;
            _options = options ?? new ExpandOptions();
            var r = new ExpansionResult();
            foreach (string raw in sources)
            {
                // Sources may reference environment variables; expand those now so the
                // rest of the pipeline sees concrete paths.
                string src = Environment.ExpandEnvironmentVariables(raw.Trim());
                // Entries that are blank after trimming are skipped.
                if (src.Length == 0) continue;
                // The @- test must come before the general @ prefix; otherwise stdin would be
                // treated as a list file named "-".
                if (src == "@-")
                    ExpandLines((_options.Stdin ?? Console.In).ReadToEnd(), baseDir, "stdin", r, scanSubfolders);
                else if (src.StartsWith("@"))
                    ExpandList(src.Substring(1), baseDir, r, scanSubfolders);
                else if (DocumentFactory.IsUrl(src))
                    r.Items.Add(new PlanItem { Path = src, Origin = src });
                else
                    ExpandPath(src, baseDir, src, r, scanSubfolders, explicitFile: true);
            }
            // Sorting runs once over items from all sources together, so it can interleave them.
            // An empty key or "unsorted" keeps input order.
            if (!string.IsNullOrEmpty(sort) && sort != "unsorted") Sort(r.Items, sort);
            // Indexes are assigned after sorting, so they follow the final order.
            for (int i = 0; i < r.Items.Count; i++) r.Items[i].Index = i + 1;
            return r;
        }

        /// <summary>
        /// A URL, or a non-mask path that is not an existing folder, becomes one item even when the
        /// file is absent. A folder is rewritten as the mask *.* inside it, so "docs" becomes
        /// docs\*.*, and masks are enumerated.
        /// </summary>
        private static void ExpandPath(string src, string baseDir, string origin, ExpansionResult r, bool recurse, bool explicitFile)
        {
            if (DocumentFactory.IsUrl(src)) { r.Items.Add(new PlanItem { Path = src, Origin = origin }); return; }
            string full = MakeFull(src, baseDir);
            bool mask = Path.GetFileName(full).IndexOfAny(new[] { '*', '?' }) >= 0;
            if (!mask && Directory.Exists(full)) { full = Path.Combine(full, "*.*"); mask = true; }
            // Direct file paths skip the format, age and lock checks that enumerated files get.
            if (!mask) { r.Items.Add(new PlanItem { Path = full, Origin = origin }); return; }

            string dir = Path.GetDirectoryName(full);
            string pat = Path.GetFileName(full);
            // A missing folder for a mask adds only a warning and yields no items.
            if (!Directory.Exists(dir))
            {
                r.Warnings.Add(Messages.Format("fail.FILE_NOT_FOUND") + ": " + dir);
                return;
            }
            // One visited set spans the whole recursion for this path, so each folder is listed at
            // most once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            EnumerateDir(dir, pat, origin, r, recurse, visited);
        }

        /// <summary>
        /// Lists matching files in one folder, then recurses into its subfolders. An access or IO
        /// error while listing files adds a warning and abandons that folder along with its
        /// subfolders.
        /// </summary>
        private static void EnumerateDir(string dir, string mask, string origin, ExpansionResult r, bool recurse, HashSet<string> visited)
        {
            // Folder loops via reparse points are the one place -r can go wrong badly.
            if (!visited.Add(Path.GetFullPath(dir))) return;
            try
            {
                foreach (string f in Directory.EnumerateFiles(dir, mask, SearchOption.TopDirectoryOnly))
                {
                    // Unsupported files are only counted, never added.
                    if (!DocumentFactory.IsSupported(f, _options.Aliases)) { r.SkippedUnsupported++; continue; }
                    var item = new PlanItem { Path = f, Origin = origin };
                    // A file that is too new or still locked is not dropped: it is kept
                    // with a preset skip reason.
                    if (_options.MinAgeSeconds > 0 && (DateTime.Now - File.GetLastWriteTime(f)).TotalSeconds < _options.MinAgeSeconds)
                        item.PresetSkip = "TOO_NEW";
                    else if (IsLocked(f))
                        item.PresetSkip = "LOCKED";
                    // Too-new and locked files are still added, carrying PresetSkip so later
                    // stages can report them. The age test wins over the lock test, and both
                    // timestamps are local time.
                    r.Items.Add(item);
                }
            }
            catch (UnauthorizedAccessException) { r.Warnings.Add(Messages.Fail("ACCESS_DENIED") + ": " + dir); return; }
            catch (IOException ex) { r.Warnings.Add(ex.Message + ": " + dir); return; }
            if (!recurse) return;
            List<string> subs;
            try { subs = Directory.EnumerateDirectories(dir).ToList(); }
            catch (UnauthorizedAccessException) { r.Warnings.Add(Messages.Fail("ACCESS_DENIED") + ": " + dir); return; }
            foreach (string d in subs)
            {
                // Subfolders that are reparse points, or whose attributes cannot be read, are
                // skipped. Together with the visited set, this stops folder loops.
                try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; } catch (Exception) { continue; }
                EnumerateDir(d, mask, origin, r, true, visited);
            }
        }

        /// <summary>
        /// Opens the file for reading while letting others read, write and delete. Only a sharing
        /// violation (0x20) or lock violation (0x21) in the low word of HResult counts as locked;
        /// any other failure counts as not locked.
        /// </summary>
        private static bool IsLocked(string f)
        {
            try
            {
                using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    return false;
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 0x20 || (ex.HResult & 0xFFFF) == 0x21) { return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Chooses a reader by extension: .csv and the Excel types are parsed as tables, .flist
        /// yields path and line pairs, and anything else is read as plain lines. Entries resolve
        /// against the list's own folder, not baseDir.
        /// </summary>
        private static void ExpandList(string listPath, string baseDir, ExpansionResult r, bool recurse)
        {
            string full = MakeFull(listPath, baseDir);
            string ext = Path.GetExtension(full).ToLowerInvariant();
            // A missing list becomes a single error item rather than a warning, so it is reported
            // alongside the documents.
            if (!File.Exists(full)) { r.Items.Add(new PlanItem { Path = full, Origin = "@" + listPath, PresetError = "FILE_NOT_FOUND" }); return; }
            string listDir = Path.GetDirectoryName(full);
            if (ext == ".csv" || ext == ".xlsx" || ext == ".xlsm" || ext == ".xls")
            {
                List<List<string>> rows;
                // A read failure becomes a single error item. Its code comes from a
                // DocumentException when one is thrown, otherwise CORRUPTED_FILE.
                try { rows = ListReaders.ReadTable(full, _options.Open ?? new OpenOptions()); }
                catch (Exception ex) { r.Items.Add(new PlanItem { Path = full, Origin = "@" + listPath, PresetError = (ex as DocumentException)?.Code ?? "CORRUPTED_FILE" }); return; }
                ExpandTable(rows, listDir, Path.GetFileName(full), r, recurse);
            }
            else if (ext == ".flist")
            {
                // The origin is the list name plus the line number reported by the reader.
                foreach (var (p, line) in ListReaders.ReadFlist(full))
                    ExpandPath(p, listDir, Path.GetFileName(full) + ":" + line, r, recurse, explicitFile: true);
            }
            else ExpandLines(Config.TextDecoder.ReadAllText(full), listDir, Path.GetFileName(full), r, recurse);
        }

        /// <summary>The header row names the #file, #copies, #pages and #printer columns;
        /// without #file the first column is used. Rows with a blank file cell are skipped.</summary>
        private static void ExpandTable(List<List<string>> rows, string listDir, string listName, ExpansionResult r, bool recurse)
        {
            if (rows.Count == 0) return;
            var header = rows[0].Select(h => (h ?? "").Trim().ToLowerInvariant()).ToList();
            int colFile = header.IndexOf("#file"), colCop = header.IndexOf("#copies"), colPg = header.IndexOf("#pages"), colLp = header.IndexOf("#printer");
            int start = 1;
            // Without a #file header, column 0 holds the file. The first row counts as a header
            // only if some cell starts with #. For example, "name,#copies" starts data at the
            // second row, while "a.pdf,2" starts at the first.
            if (colFile < 0) { colFile = 0; start = header.Any(h => h.StartsWith("#")) ? 1 : 0; }
            for (int ri = start; ri < rows.Count; ri++)
            {
                var row = rows[ri];
                // Missing or null cells read as empty, with surrounding spaces and quotes
                // stripped.
                string Cell(int c) => c < 0 || c >= row.Count ? "" : (row[c] ?? "").Trim().Trim('"');
                string file = Cell(colFile);
                if (file.Length == 0) continue;
                // A folder or mask can add several items, so every item from index before onward
                // takes this row's copies, printer and pages.
                int before = r.Items.Count;
                ExpandPath(file, listDir, listName + ":" + (ri + 1), r, recurse, explicitFile: true);
                // A copies value that does not parse, or is not positive, leaves Copies unset.
                int.TryParse(Cell(colCop), out int copies);
                string pages = Cell(colPg);
                string lp = Cell(colLp);
                for (int i = before; i < r.Items.Count; i++)
                {
                    if (copies > 0) r.Items[i].Copies = copies;
                    if (lp.Length > 0) r.Items[i].Printer = lp;
                    if (pages.Length > 0)
                    {
                        // An invalid range is not applied, and adds one warning for each item it
                        // would have applied to.
                        if (Pages.PageRange.IsValidSyntax(pages)) r.Items[i].Pages = pages;
                        else r.Warnings.Add(listName + ":" + (ri + 1) + " #pages \"" + pages + "\"");
                    }
                }
            }
        }

        /// <summary>
        /// Line numbers count every raw line, including blank and comment lines, so origins match
        /// the file. Lines starting with # or ; are comments.
        /// </summary>
        private static void ExpandLines(string text, string listDir, string listName, ExpansionResult r, bool recurse)
        {
            int line = 0;
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                line++;
                string l = raw.Trim().Trim('"').Trim();
                if (l.Length == 0 || l.StartsWith("#") || l.StartsWith(";")) continue;
                string origin = listName + ":" + line;
                // Nested @ references are not followed; they become error items.
                if (l.StartsWith("@")) r.Items.Add(new PlanItem { Path = l, Origin = origin, PresetError = "UNSUPPORTED_FORMAT" });
                else ExpandPath(l, listDir, origin, r, recurse, explicitFile: true);
            }
        }

        /// <summary>Absolute path relative to baseDir, without requiring existence.</summary>
        public static string MakeFull(string p, string baseDir)
        {
            try
            {
                string full = Path.IsPathRooted(p) ? p : Path.Combine(baseDir, p);
                string name = Path.GetFileName(full);
                // A wildcard name is kept verbatim and only its folder is made absolute. An empty
                // folder part falls back to baseDir.
                if (name.IndexOfAny(new[] { '*', '?' }) >= 0)
                {
                    string d = Path.GetDirectoryName(full);
                    return Path.Combine(string.IsNullOrEmpty(d) ? baseDir : Path.GetFullPath(d), name);
                }
                return Path.GetFullPath(full);
            }
            catch (Exception) { return p; }
        }

        /// <summary>
        /// Keys are name, date, type, size and path; a _d suffix means descending, and unknown keys
        /// leave the list as is. For example, "size_d" puts the largest file first.
        /// </summary>
        public static void Sort(List<PlanItem> items, string sort)
        {
            bool desc = sort.EndsWith("_d");
            string key = desc ? sort.Substring(0, sort.Length - 2) : sort;
            Func<PlanItem, object> sel;
            // Text keys use natural order; date and size swap in their own comparer.
            IComparer<object> cmp = Comparer<object>.Create((a, b) => NaturalCompare((string)a, (string)b));
            switch (key)
            {
                case "name": sel = i => Path.GetFileName(i.Path); break;
                case "date": sel = i => SafeDate(i.Path); cmp = Comparer<object>.Create((a, b) => ((IComparable)a).CompareTo(b)); break;
                // Type orders by extension, then by name, joined with | into one key.
                case "type": sel = i => Path.GetExtension(i.Path) + "|" + Path.GetFileName(i.Path); break;
                case "size": sel = i => SafeSize(i.Path); cmp = Comparer<object>.Create((a, b) => ((IComparable)a).CompareTo(b)); break;
                case "path": sel = i => i.Path; break;
                default: return;
            }
            // Ties fall back to the original position, so equal keys keep input order in both
            // directions.
            var sorted = (desc ? items.Select((it, idx) => (it, idx)).OrderByDescending(x => sel(x.it), cmp) :
                                 items.Select((it, idx) => (it, idx)).OrderBy(x => sel(x.it), cmp))
                         .ThenBy(x => x.idx).Select(x => x.it).ToList();
            // The list is refilled in place, so the caller's reference sees the new order.
            items.Clear(); items.AddRange(sorted);
        }

        /// <summary>
        /// Natural order over names, so page9 sorts before page10; falls back to a
        /// case-insensitive comparison.
        /// </summary>
        public static int NaturalCompare(string a, string b)
        {
            // Null becomes empty for the native call. The ordinal case-insensitive fallback runs
            // only if that call throws.
            try { return StrCmpLogicalW(a ?? "", b ?? ""); }
            catch (Exception) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// An unreadable date sorts as DateTime.MinValue and an unreadable size as -1, so both come
        /// first in ascending order.
        /// </summary>
        private static IComparable SafeDate(string p) { try { return File.GetLastWriteTimeUtc(p); } catch { return DateTime.MinValue; } }
        private static IComparable SafeSize(string p) { try { return new FileInfo(p).Length; } catch { return -1L; } }
    }
}
