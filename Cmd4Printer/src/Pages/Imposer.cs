using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Cmd4Printer.Printing;

namespace Cmd4Printer.Pages
{
    /// <summary>
    /// One output sheet, carrying its own slot array laid out as a grid.
    /// </summary>
    public sealed class Sheet
    {
        /// <summary>Null slot = empty cell.</summary>
        public PageBase[] Slots;
        /// <summary>
        /// The per-sheet fields are copied from GridOptions when the sheet is built, so later
        /// option changes do not affect built sheets.
        /// </summary>
        public bool Frame;
        public float GapXPct, GapYPct;
        public bool Booklet;
        /// <summary>
        /// A 1×1 sheet is rendered as a single page with layout options; anything larger is tiled
        /// into cells.
        /// </summary>
        public bool IsGrid => Cols * Rows > 1;
        public IEnumerable<PageBase> Pages => Slots.Where(s => s != null);
        public PageBase First => Slots.FirstOrDefault(s => s != null);
        public int Cols = 1, Rows = 1;
        public string Order = "zh";
    }

    public sealed class GridOptions
    {
        public int Cols = 1, Rows = 1;
        public string Order = "zh";
        public bool Booklet;
        public bool Frame = true;
        public float GapX = 0.5f, GapY = 0.5f;   // % of the corresponding area axis
        public bool NewSheetPerDocument = true;
        public string Binding = "left";          // top | left | right
    }

    public static class Imposer
    {
        // ------------------------------------------------------------------ Build
        /// <summary>Without imposition every page is its own 1×1 sheet.</summary>
        public static List<Sheet> Single(IEnumerable<PageBase> pages)
            => pages.Select(p => new Sheet { Slots = new[] { p } }).ToList();

        public static List<Sheet> Grid(IList<PageBase> pages, GridOptions o)
        {
            var sheets = new List<Sheet>();
            int n = o.Cols * o.Rows;
            Sheet cur = null;
            int fill = 0;
            // Pages are grouped by reference equality of their Owner.
            object prev = null;
            Sheet New() => new Sheet
            {
                Slots = new PageBase[n], Cols = o.Cols, Rows = o.Rows,
                Frame = o.Frame, GapXPct = o.GapX, GapYPct = o.GapY, Order = o.Order,
            };
            void Flush() { if (cur != null && fill > 0) sheets.Add(cur); cur = null; fill = 0; }
            foreach (var p in pages)
            {
                // A service page always gets its own 1×1 sheet and resets grouping, so the next
                // document starts fresh.
                if (p.IsService) { Flush(); sheets.Add(new Sheet { Slots = new[] { p } }); prev = null; continue; }
                if (o.NewSheetPerDocument && prev != null && !ReferenceEquals(prev, p.Owner)) Flush();
                prev = p.Owner;
                if (cur == null) cur = New();
                cur.Slots[fill++] = p;
                // A partially filled last sheet is kept with null slots; empty sheets are never
                // emitted.
                if (fill == n) Flush();
            }
            Flush();
            return sheets;
        }

        /// <summary>
        /// Saddle booklet: content pages are padded to a multiple of four and placed two
        /// per sheet side; service pages come first, each on its own sheet.
        /// </summary>
        public static List<Sheet> Booklet(IList<PageBase> pages, GridOptions o)
        {
            var content = pages.Where(p => !p.IsService).ToList();
            var service = pages.Where(p => p.IsService).ToList();
            PageBase At(int s) => s < content.Count ? content[s] : null;

            // Rounded up to a multiple of four, for example 5 pages become 8 with 3 blank slots.
            int total = ((content.Count + 3) / 4) * 4;
            var sheets = new List<Sheet>();
            foreach (var sp in service) sheets.Add(new Sheet { Slots = new[] { sp } });

            // Top binding stacks the pair vertically (1×2); left and right place it side by side.
            bool topBinding = o.Binding == "top";
            bool rtl = o.Binding == "right";
            for (int s = 0; s < total / 4; s++)
            {
                // Front: first = total−1−2s, second = 2s ; back: first = 2s+1, second = total−2−2s.
                var front = new[] { At(total - 1 - 2 * s), At(2 * s) };
                var back = new[] { At(2 * s + 1), At(total - 2 - 2 * s) };
                // Right binding mirrors each side so the reading order runs right to left.
                if (rtl) { Array.Reverse(front); Array.Reverse(back); }
                foreach (var side in new[] { front, back })
                    sheets.Add(new Sheet
                    {
                        Slots = side, Cols = topBinding ? 1 : 2, Rows = topBinding ? 2 : 1,
                        Frame = o.Frame, GapXPct = o.GapX, GapYPct = o.GapY, Booklet = true,
                    });
            }
            return sheets;
        }

        // ------------------------------------------------------------------ Geometry
        /// <summary>Fill order: nz = columns first; otherwise rows first.</summary>
        public static (int c, int r) Cell(Sheet s, int i)
            => s.Order == "nz" ? (i / s.Rows, i % s.Rows) : (i % s.Cols, i / s.Cols);

        /// <summary>Rect (dev px) in which an n-up sheet's pages are tiled: inside the
        /// printable area by default, full page with -ignore_pa.</summary>
        public static RectangleF Area(DeviceMetrics m, bool ignorePa)
            => ignorePa
                ? new RectangleF(-m.OffsetX, -m.OffsetY, m.PhysicalWidth, m.PhysicalHeight)
                : new RectangleF(0, 0, m.PrintableWidth, m.PrintableHeight);

        /// <summary>Render one sheet onto the device context (device pixels).</summary>
        public static void Render(Sheet s, IntPtr hdc, DeviceMetrics m, LayoutOptions lo, bool ignorePa)
        {
            var area = Area(m, ignorePa);
            if (!s.IsGrid)
            {
                var p = s.First;
                if (p == null) return;
                var r = PageLayout.Place(p.Size, (int)area.Width, (int)area.Height, m.DpiX, m.DpiY, lo);
                r.Offset(area.X, area.Y);
                p.Draw(hdc, r);
                return;
            }
            // Gaps are percentages of the area. With 2 columns on 4000 px at 0.5%, the gap is 20
            // px and each cell is 1990 px wide.
            float gx = area.Width * s.GapXPct / 100f, gy = area.Height * s.GapYPct / 100f;
            float cw = (area.Width - gx * (s.Cols - 1)) / s.Cols, ch = (area.Height - gy * (s.Rows - 1)) / s.Rows;
            for (int i = 0; i < s.Slots.Length; i++)
            {
                var p = s.Slots[i];
                if (p == null) continue;
                var (c, r) = Cell(s, i);
                var cell = new RectangleF(area.X + c * (cw + gx), area.Y + r * (ch + gy), cw, ch);
                // Fit the page (pt) into the cell, keep aspect.
                float pw = p.Size.Width / 72f * m.DpiX, ph = p.Size.Height / 72f * m.DpiY;
                float scale = Math.Min(cell.Width / pw, cell.Height / ph);
                var box = new RectangleF(cell.X + (cell.Width - pw * scale) / 2,
                                         cell.Y + (cell.Height - ph * scale) / 2,
                                         pw * scale, ph * scale);
                // Clipped to the cell so page content cannot spill into neighbouring cells.
                Gdi.Clipped(hdc, cell, () => p.Draw(hdc, box));
                if (s.Frame)
                    using (var g = Graphics.FromHdc(hdc))
                    using (var pen = new Pen(Color.Black, Math.Max(1f, m.DpiX / 150f)))
                    { g.PageUnit = GraphicsUnit.Pixel; g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height); }
            }
        }

        public static bool PrefersLandscape(Sheet s)
        {
            var p = s.First;
            if (p == null) return false;
            if (!s.IsGrid) return p.Size.Width > p.Size.Height;
            // Compare the grid-as-a-whole: a 2×1 sheet of two portrait pages is wider.
            return s.Cols * p.Size.Width > s.Rows * p.Size.Height;
        }
    }
}
