/*
 * Presents several documents as one continuous page sequence. The constructor flattens each part's
 * pages, in part order, into a list of (part, local page) pairs. Page size, rendering and Resolve
 * look up a global index in that list and pass it to the owning part. The composite owns its parts
 * and a list of temporary file or directory paths, and releases both in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Cmd4Printer.Documents;

/// <summary>Several documents behind one page list.</summary>
public sealed class CompositeDocument : IDocument
{
    private readonly List<IDocument> _parts;
    /// <summary>
    /// Example: parts A with 2 pages and B with 3 give (A,0),(A,1),(B,0),(B,1),(B,2), so global
    /// page 3 maps to B's page 1.
    /// </summary>
    private readonly List<(IDocument Doc, int Index)> _map = new();
    private readonly List<string> _cleanup;

    public List<string> PartErrors { get; } = new();

    public string Engine { get; }
    public IReadOnlyList<IDocument> Parts => _parts;

    public CompositeDocument(string engine, List<IDocument> parts,
        List<string> cleanup = null)
    {
        Engine = engine;
        _parts = parts;
        _cleanup = cleanup ?? new List<string>();
        foreach (var p in parts)
        {
            for (int i = 0; i < p.PageCount; i++)
            {
                _map.Add((p, i));
            }
        }

        // A composite with no pages is rejected, so callers can rely on PageCount being at least
        // 1; the parts and paths it took over are released first.
        if (_map.Count == 0)
        {
            Dispose();
            throw new DocumentException("PAGE_RANGE_EMPTY", "no printable parts");
        }
    }

    public int PageCount => _map.Count;

    public bool IsRaw => false;

    public byte[] RawData => null;

    public SizeF GetPageSize(int index) => _map[index].Doc.GetPageSize(_map[index].Index);

    public void Render(int index, IntPtr hdc, RectangleF target) => _map[index].Doc.Render(_map[index].Index, hdc, target);

    public (IDocument Doc, int Index) Resolve(int index) => _map[index];

    public void Dispose()
    {
        foreach (var p in _parts)
        {
            p.Dispose();
        }

        foreach (var t in _cleanup)
        {
            // A failure on one path is swallowed so the loop still tries the remaining paths.
            try
            {
                if (Directory.Exists(t))
                {
                    Directory.Delete(t, true);
                }
                else if (File.Exists(t))
                {
                    File.Delete(t);
                }
            }
            catch
            {
            }
        }
    }
}
