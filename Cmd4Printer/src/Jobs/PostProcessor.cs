/*
 * Moves, copies or deletes source files after a run, depending on whether each item was submitted
 * or failed. Run walks the run's items and picks the passed or failed settings for each. For copy
 * or move it expands the name template through MacroEngine into a target inside the destination
 * folder, resolves name clashes by the conflict policy, and records the outcome on the item. An
 * exception for one item is stored on that item and added to warnings, so the remaining items are
 * still processed. After a move or delete, folders left empty can be removed up to, but not
 * including, the source root that contains them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cmd4Printer.Macros;
using Newtonsoft.Json;

namespace Cmd4Printer.Jobs;

/// <summary>Post-processing options for the source files after a run.</summary>
public sealed class PostProcOptions
{
    /// <summary>
    /// When set, folders left empty after a move or delete are removed up to the enclosing source
    /// root.
    /// </summary>
    public bool PassedDelSf, FailedDelSf;
    /// <summary>
    /// Run handles "none" and "delete" itself, copies for "copy", and moves for any other value.
    /// The default name template keeps the source file's name and extension.
    /// </summary>
    public string Passed = "none", PassedDir = "", PassedName = "{SrcFileName}.{SrcFileExt}";
    public string Failed = "none", FailedDir = "", FailedName = "{SrcFileName}.{SrcFileExt}";
    /// <summary>
    /// Any value other than "skip" or "overwrite" falls back to renaming.
    /// </summary>
    public string Conflict = "rename";   // rename | overwrite | skip
}

/// <summary>Per-file disposition after a run: submitted items use the passed settings, failed
/// items the failed ones; all other items are left alone.</summary>
public static class PostProcessor
{
    public static void Run(RunResult result, PostProcOptions o, IList<string> sourceRoots,
                           string runId, ICollection<string> warnings)
    {
        foreach (var r in result.Items)
        {
            string mode, destDir, nameTemplate;
            bool delSf;
            if (r.State == ItemState.Submitted) { mode = o.Passed; destDir = o.PassedDir; nameTemplate = o.PassedName; delSf = o.PassedDelSf; }
            else if (r.State == ItemState.Failed) { mode = o.Failed; destDir = o.FailedDir; nameTemplate = o.FailedName; delSf = o.FailedDelSf; }
            else continue;
            // A source that no longer exists is skipped silently, with no PostProc or error
            // recorded.
            if (mode == "none" || !File.Exists(r.Source)) continue;
            try
            {
                if (mode == "delete") { File.Delete(r.Source); r.PostProc = "deleted"; }
                else
                {
                    if (string.IsNullOrEmpty(destDir))
                        throw new InvalidOperationException((r.State == ItemState.Submitted ? "passed_dir" : "failed_dir") + " is required for " + mode);
                    Directory.CreateDirectory(destDir);
                    // The context is built for each item, so macros such as {FileIndex} and
                    // {SrcFileName} describe this source.
                    var ctx = new MacroContext { FilePath = r.Source, FileIndex = r.Index, FileCount = result.Items.Count, RunId = runId, PrinterName = result.Printer };
                    // SafeFileName replaces separators and other invalid characters but leaves
                    // '.', so a name such as ".." can still come through; the containment check
                    // below catches it.
                    var name = MacroEngine.SafeFileName(MacroEngine.Expand(nameTemplate, ctx, warnings));
                    var target = Path.GetFullPath(Path.Combine(destDir, name));
                    // The resolved target must lie strictly below destDir. Comparing against the
                    // trimmed folder plus a separator stops a sibling such as C:\out2 from
                    // matching C:\out.
                    if (!target.StartsWith(Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("target outside destination: " + target);
                    // If the file already sits at its target, there is nothing to do; this
                    // continue also skips folder cleanup and leaves PostProc unset.
                    if (string.Equals(target, Path.GetFullPath(r.Source), StringComparison.OrdinalIgnoreCase)) continue;
                    // On a clash, skip records the reason and leaves the source alone; overwrite
                    // deletes the existing file first; anything else picks a free "name (n)"
                    // variant.
                    if (File.Exists(target))
                    {
                        if (o.Conflict == "skip") { r.PostProc = "skipped (exists)"; continue; }
                        if (o.Conflict == "overwrite") File.Delete(target);
                        else target = UniqueName(target);
                    }
                    if (mode == "copy") File.Copy(r.Source, target);
                    else File.Move(r.Source, target);
                    r.PostProc = mode + " → " + target;
                }
                // Pruning runs only when the source was moved or deleted, because a copy leaves
                // the file in its folder.
                if (delSf && mode != "copy") DeleteEmptyParents(Path.GetDirectoryName(r.Source)!, sourceRoots);
            }
            catch (Exception ex)
            {
                r.PostProcError = ex.Message;
                warnings.Add(Messages.Fail("POSTPROC_FAILED") + ": " + r.Source + " — " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns the first "base (i).ext" path that does not exist, counting from 1; e.g. if
    /// report.pdf is taken, it tries report (1).pdf, then report (2).pdf. The existence check and
    /// the later copy or move are separate steps.
    /// </summary>
    static string UniqueName(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 1; ; i++)
        {
            var cand = Path.Combine(dir, baseName + " (" + i + ")" + ext);
            if (!File.Exists(cand)) return cand;
        }
    }

    static void DeleteEmptyParents(string dir, IList<string> roots)
    {
        // Picks the longest root that contains dir, so with nested roots C:\in and C:\in\a, a
        // folder under C:\in\a stops at C:\in\a. dir is not normalized here, so it only matches a
        // root if it is already a full path.
        var root = roots.Select(r => Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar)).Where(r => dir.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.Length).FirstOrDefault();
        if (root == null) return;
        // Climbs one parent per pass, deleting each empty folder. It stops at the root, at a
        // folder that has any entry, or once dir leaves the root.
        while (!string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)
               && dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               && !Directory.EnumerateFileSystemEntries(dir).Any())
        { Directory.Delete(dir); dir = Path.GetDirectoryName(dir)!; }   // never deletes a non-empty folder or a root itself
    }
}
