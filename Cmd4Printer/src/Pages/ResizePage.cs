/*
 * Puts a page onto a new page of a chosen size, scaling and aligning the original inside it and
 * filling the margins with a background colour. Apply turns the size, units, fmode, falign, nozoom
 * and color options into a target size in points plus a placement rectangle. The ResizePage it
 * returns draws the inner page into that rectangle at print time.
 */
using System.Drawing;
using Cmd4Printer.CommandLine;

namespace Cmd4Printer.Pages
{
    public sealed class ResizePage : PageBase
    {
        readonly PageBase _inner;
        readonly SizeF _size;
        /// <summary>
        /// Where the inner page sits, in points within the new page; in fill mode it can extend
        /// past the page edges.
        /// </summary>
        readonly RectangleF _place;
        readonly Color _fill;

        public ResizePage(PageBase inner, SizeF size, RectangleF place, Color fill)
        {
            _inner = inner; _size = size; _place = place; _fill = fill;
            CopyIdentity(inner);
        }

        public override SizeF Size => _size;
        public override float NativeDpi => _inner.NativeDpi;

        public override void Draw(System.IntPtr hdc, RectangleF t)
        {
            // Device units per point; for example, a 595 pt wide target drawn 2480 px wide gives
            // sx of about 4.17.
            float sx = t.Width / _size.Width, sy = t.Height / _size.Height;
            Gdi.Fill(hdc, t, _fill);
            var r = new RectangleF(t.X + _place.X * sx, t.Y + _place.Y * sy, _place.Width * sx, _place.Height * sy);
            // Clipping to the target cuts off any part of the scaled inner page that lies outside
            // the new page.
            Gdi.Clipped(hdc, t, () => _inner.Draw(hdc, r));
        }

        // fit = smaller ratio (thumbnail too), fill = larger, fit_width, fit_height, none = 100% (centred).
        public static PageBase Apply(PageBase p, OperSpec op)
        {
            SizeF s = p.Size;
            string[] wh = (op.Get("size") ?? "0 0").Trim('"').Split(new[] { ' ', ',', 'x', 'X' },
                                                                    System.StringSplitOptions.RemoveEmptyEntries);
            float wv = wh.Length > 0 ? Units.Num(wh[0]) : 0, hv = wh.Length > 1 ? Units.Num(wh[1]) : wv;
            string u = op.Get("units");
            float w = Units.ToPoints(wv, u, s.Width, p.NativeDpi);
            float h = Units.ToPoints(hv, u, s.Height, p.NativeDpi);
            if (w <= 0 && h <= 0) return p;
            // A missing dimension keeps the page's aspect ratio, so a 600×800 pt page given only h
            // = 400 gets w = 300.
            if (w <= 0) w = s.Width * h / s.Height;
            if (h <= 0) h = s.Height * w / s.Width;
            bool noZoom = op.Get("nozoom") == "yes";
            // For that page and a 300×300 target, fit is 0.375 and cover is 0.5.
            float fit = System.Math.Min(w / s.Width, h / s.Height), cover = System.Math.Max(w / s.Width, h / s.Height);
            float k; SizeF target = new SizeF(w, h);
            switch (op.Get("fmode"))
            {
                case "fill_in_size": k = cover; break;
                case "fit_width": k = w / s.Width; target = new SizeF(w, s.Height * k); break;
                case "fit_height": k = h / s.Height; target = new SizeF(s.Width * k, h); break;
                // Thumbnail shrinks the target to the scaled page itself, so no margin is filled.
                case "thumbnail": k = fit; if (noZoom) k = System.Math.Min(k, 1); target = new SizeF(s.Width * k, s.Height * k); break;
                case "none": k = 1; break;
                default: k = fit; break;
            }
            if (noZoom && k > 1) k = 1;
            float dw = s.Width * k, dh = s.Height * k;
            float ox, oy;
            switch (op.Get("falign"))
            {
                case "left_top": ox = 0; oy = 0; break;
                case "right_bottom": ox = target.Width - dw; oy = target.Height - dh; break;
                // The default centres the page: with fit, the 600×800 page becomes 225×300 and
                // sits 37.5 pt from the left of the 300 pt target.
                default: ox = (target.Width - dw) / 2; oy = (target.Height - dh) / 2; break;
            }
            return new ResizePage(p, target, new RectangleF(ox, oy, dw, dh), ColorParser.Parse(op.Get("color"), Color.White));
        }
    }
}
