using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Cmd4Printer.CommandLine;

namespace Cmd4Printer.Pages
{
    /// <summary>Wraps another page to show only a rectangle of it (in the inner page's points).</summary>
    public sealed class CropPage : PageBase
    {
        readonly PageBase _inner;
        readonly RectangleF _rect;

        CropPage(PageBase inner, RectangleF rect) { _inner = inner; _rect = rect; CopyIdentity(inner); }

        public override SizeF Size => _rect.Size;
        public override float NativeDpi => _inner.NativeDpi;

        public override void Draw(IntPtr hdc, RectangleF t)
        {
            // The whole inner page is drawn at the scale that makes the crop rectangle fill the
            // target, and clipped to the target.
            float sx = t.Width / _rect.Width, sy = t.Height / _rect.Height;
            var r = new RectangleF(t.X - _rect.X * sx, t.Y - _rect.Y * sy, _inner.Size.Width * sx, _inner.Size.Height * sy);
            Gdi.Clipped(hdc, t, () => _inner.Draw(hdc, r));
        }

        /// <summary>
        /// margins: left/top/right/bottom cut off; rect2p: the rectangle between (left, top) and
        /// (right, bottom); rect_pwh: (left, top) with width and height; autocrop: the content
        /// that differs from the colour by more than the tolerance. An empty result leaves the page as is.
        /// </summary>
        public static PageBase Apply(PageBase p, OperSpec op)
        {
            SizeF s = p.Size;
            string u = op.Get("units");
            float X(string key) => Units.ToPoints(Units.Num(op.Get(key)), u, s.Width, p.NativeDpi);
            float Y(string key) => Units.ToPoints(Units.Num(op.Get(key)), u, s.Height, p.NativeDpi);
            RectangleF r;
            switch (op.Get("method"))
            {
                case "rect2p": r = RectangleF.FromLTRB(X("left"), Y("top"), X("right"), Y("bottom")); break;
                case "rect_pwh": r = new RectangleF(X("left"), Y("top"), X("width"), Y("height")); break;
                case "autocrop": r = Content(p, ColorParser.Parse(op.Get("color"), Color.White), (int)Units.Num(op.Get("tolerance"))); break;
                default: r = RectangleF.FromLTRB(X("left"), Y("top"), s.Width - X("right"), s.Height - Y("bottom")); break;
            }
            r.Intersect(new RectangleF(PointF.Empty, s));
            if (r.Width <= 0 || r.Height <= 0) return p;
            return new CropPage(p, r);
        }

        /// <summary>Bounding box in points of the pixels (at 72 dpi) whose channels differ from
        /// <paramref name="bg"/> by more than <paramref name="tolerance"/> % of 255.</summary>
        static RectangleF Content(PageBase p, Color bg, int tolerance)
        {
            int tol = tolerance * 255 / 100;
            using (var bmp = p.RasterizeAtDpi(72, false))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                var row = new byte[bmp.Width * 4];
                int l = bmp.Width, t = bmp.Height, r = -1, b = -1;
                for (int y = 0; y < bmp.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < bmp.Width; x++)
                        if (Math.Abs(row[x * 4] - bg.B) > tol || Math.Abs(row[x * 4 + 1] - bg.G) > tol || Math.Abs(row[x * 4 + 2] - bg.R) > tol)
                        { l = Math.Min(l, x); t = Math.Min(t, y); r = Math.Max(r, x); b = Math.Max(b, y); }
                }
                bmp.UnlockBits(data);
                // At 72 dpi a pixel is a point.
                return r < 0 ? RectangleF.Empty : RectangleF.FromLTRB(l, t, r + 1, b + 1);
            }
        }
    }
}
