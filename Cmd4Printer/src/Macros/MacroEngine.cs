/*
 * Expands templates whose placeholders in braces are filled from a MacroContext describing the
 * current file, page and part. Expand scans the template once: it copies text, turns doubled
 * braces into literal ones, and passes each braced section to Evaluate. Evaluate splits a section
 * into a name, an optional argument in parentheses and an optional format after a colon. Resolve
 * maps the lower-cased name to a value, which is inserted without being scanned again. Unknown
 * names and malformed sections are kept as written and reported through the optional warnings
 * list. SafeFileName is a separate step that turns an expanded result into a file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Cmd4Printer.Macros;

/// <summary>Everything the macro engine needs to know about the item being printed.</summary>
public sealed class MacroContext
{
    public string? FilePath;
    public int FileIndex, FileCount;
    public string? PrinterName;
    public string? RunId;
    public int PageNo, PageCount;          // {SrcFilePageNo} evaluates to PageNo
    /// <summary>
    /// With these defaults, {SppGroup} expands to an empty string unless a caller sets more than
    /// one part.
    /// </summary>
    public int PartIndex = 1, PartCount = 1;
    /// <summary>
    /// Taken when the context is created, so every date and time macro that uses this context sees
    /// the same instant.
    /// </summary>
    public DateTime Now = DateTime.Now;
}

/// <summary>{Name[(funcArgs)][:formatArg]} template expansion. Unknown
/// names are returned verbatim and reported; substituted values are not re-scanned.</summary>
public static class MacroEngine
{
    public static string Expand(string template, MacroContext ctx, ICollection<string>? warnings = null)
    {
        // Null gives "" and an empty template is returned unchanged.
        if (string.IsNullOrEmpty(template)) return template ?? "";
        var sb = new StringBuilder();
        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            // Doubled braces are checked before any macro is parsed, so "{{x}}" produces the
            // literal "{x}".
            if (c == '{' && i + 1 < template.Length && template[i + 1] == '{') { sb.Append('{'); i++; continue; }
            if (c == '}' && i + 1 < template.Length && template[i + 1] == '}') { sb.Append('}'); i++; continue; }
            if (c == '{')
            {
                int close = FindClose(template, i);
                // An unclosed brace copies the rest of the template as written and ends the scan,
                // without a warning.
                if (close < 0) { sb.Append(template, i, template.Length - i); break; }
                var inner = template.Substring(i + 1, close - i - 1);
                // Evaluate returns null both for unknown names and for malformed sections, and
                // both produce the same warning.
                var value = Evaluate(inner, ctx);
                if (value == null)
                {
                    warnings?.Add("Unknown macro {" + inner + "}");
                    sb.Append('{').Append(inner).Append('}');
                }
                else sb.Append(value);
                // Resumes after the closing brace, since the loop's i++ steps past it.
                i = close;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    static int FindClose(string s, int open)
    {
        // Counts nested braces from the opening one and ignores braces inside double quotes, so
        // {SppGroup("{0}/{1}")} closes at its final brace, not at the first }.
        int depth = 0;
        bool inQuotes = false;
        for (int i = open; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"') inQuotes = !inQuotes;
            if (inQuotes) continue;
            if (c == '{') depth++;
            else if (c == '}') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>Parse Name[(funcArgs)][:formatArg]; the function argument "upper" or "lower"
    /// changes the case of the value. SppGroup is the exception: its ( … ) is the format
    /// for the part index and part count.</summary>
    static string? Evaluate(string inner, MacroContext ctx)
    {
        int i = 0;
        while (i < inner.Length && (char.IsLetterOrDigit(inner[i]) || inner[i] == '_')) i++;
        // The name is the leading run of letters, digits and underscores, lower-cased so names
        // match regardless of case; e.g. "Date:yyyy" gives name "date" and format "yyyy".
        string name = inner.Substring(0, i).ToLowerInvariant();
        string? funcArg = null, formatArg = null;
        if (i < inner.Length && inner[i] == '(')
        {
            int close = FindParen(inner, i);
            if (close < 0) return null;
            // The argument is trimmed but keeps any quotes; only SppGroup strips them.
            funcArg = inner.Substring(i + 1, close - i - 1).Trim();
            i = close + 1;
        }
        if (i < inner.Length && inner[i] == ':')
        {
            // Everything after this colon is the format, later colons included, so {Time:HH:mm}
            // formats with "HH:mm".
            formatArg = inner.Substring(i + 1);
            i = inner.Length;
        }
        // E.g. "Date x" stops the name at the space, so the whole section counts as unknown.
        if (i != inner.Length) return null;                      // trailing junk
        var val = Resolve(name, funcArg, formatArg, ctx);
        if (val == null) return null;
        // SppGroup is excluded because its argument is a format string; for other names, any
        // argument except upper or lower is ignored.
        if (funcArg != null && name != "sppgroup")
        {
            if (funcArg.Equals("upper", StringComparison.OrdinalIgnoreCase)) val = val.ToUpperInvariant();
            else if (funcArg.Equals("lower", StringComparison.OrdinalIgnoreCase)) val = val.ToLowerInvariant();
        }
        return val;
    }

    /// <summary>
    /// The same quote-aware depth matching as FindClose, applied to parentheses.
    /// </summary>
    static int FindParen(string s, int open)
    {
        bool inQuotes = false;
        int depth = 0;
        for (int i = open; i < s.Length; i++)
        {
            if (s[i] == '"') inQuotes = !inQuotes;
            if (inQuotes) continue;
            if (s[i] == '(') depth++;
            else if (s[i] == ')') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    static string? Resolve(string name, string? arg, string? format, MacroContext ctx)
    {
        // A missing path acts as an empty one, so the path macros yield "" for it.
        var path = ctx.FilePath ?? "";
        var inv = CultureInfo.InvariantCulture;
        switch (name)
        {
            case "srcfilename": return Path.GetFileNameWithoutExtension(path);
            case "srcfileext": return Path.GetExtension(path).TrimStart('.');
            case "srcfilepath": return path;
            // The folder name is the last segment of the containing folder; e.g. C:\in\a\x.pdf
            // gives "a".
            case "srcfilefoldername": return string.IsNullOrEmpty(path) ? "" : Path.GetFileName(Path.GetDirectoryName(path) ?? "");
            case "srcfilefolderpath": return string.IsNullOrEmpty(path) ? "" : (Path.GetDirectoryName(path) ?? "");
            // Size and date read the file system at expansion time and yield "" if the file does
            // not exist.
            case "srcfilesize": return File.Exists(path) ? new FileInfo(path).Length.ToString(inv) : "";
            // Formats use the invariant culture, so month and day names come out in English.
            case "srcfiledate": return File.Exists(path) ? File.GetLastWriteTime(path).ToString(format ?? "yyyy-MM-dd HH:mm:ss", inv) : "";
            case "srcfilepageno": return ctx.PageNo.ToString(inv);
            case "srcfilepagecount": return ctx.PageCount.ToString(inv);
            case "fileindex": return ctx.FileIndex.ToString(inv);
            case "filecount": return ctx.FileCount.ToString(inv);
            case "date": return ctx.Now.ToString(format ?? "yyyy-MM-dd", inv);
            case "time": return ctx.Now.ToString(format ?? "HH:mm:ss", inv);
            case "username": return Environment.UserName;
            case "computername": return Environment.MachineName;
            case "printername": return ctx.PrinterName ?? "";
            case "runid": return ctx.RunId ?? "";
            // Env uses the format part as the variable name, e.g. {Env:TEMP}; with no name, or for
            // an unset variable, it yields "".
            case "env": return format == null ? "" : (Environment.GetEnvironmentVariable(format) ?? "");
            case "sppgroup":
                // An item with a single part gets no suffix at all.
                if (ctx.PartCount <= 1) return "";
                var fmt = arg ?? " - part {0} of {1}";
                // Quotes around the argument are stripped, so it can contain braces and
                // parentheses. {0} is the part index and {1} the part count; e.g. the default
                // gives " - part 2 of 3".
                if (fmt.Length >= 2 && fmt[0] == '"' && fmt[fmt.Length - 1] == '"') fmt = fmt.Substring(1, fmt.Length - 2);
                // A format that string.Format rejects is returned unexpanded instead of failing
                // the whole template.
                try { return string.Format(inv, fmt, ctx.PartIndex, ctx.PartCount); } catch (FormatException) { return fmt; }
        }
        // Null tells Evaluate and Expand that the name is unknown.
        return null;
    }

    public static string SafeFileName(string name)
    {
        // Replaces each character invalid in a file name with '_', e.g. "a:b" becomes "a_b"; path
        // separators are among them, so the result is a single name.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
