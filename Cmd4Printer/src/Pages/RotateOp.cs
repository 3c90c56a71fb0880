/*
 * Rotates pages by any angle. Multiples of 90 degrees on a DocPage that allows vector rotation
 * only change its quarter-turn count. Other cases render the page to a bitmap and draw it rotated
 * onto a larger canvas. CapDpi limits bitmap sizes both here and in RasterizeOp.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Cmd4Printer.CommandLine;

namespace Cmd4Printer.Pages
{
    public static class RotateOp
    {
        /// <summary>0/90/180/270 rotate vector pages where possible; other angles rasterize.</summary>
        public static PageBase Apply(PageBase p, OperSpec op, int dpi)
        {
            // Angles are normalized to 0–360 clockwise, so ccw 90 becomes -90 and then 270.
            float angle = Units.Num(op.Get("angle")) % 360;
            if (op.Get("direction") == "ccw") angle = -angle;
            if (angle < 0) angle += 360;
            if (Math.Abs(angle) < 0.01f) return p;
            if (p is DocPage dp && dp.CanRotateVector && Math.Abs(angle % 90) < 0.01f)
            {
                // This mutates and returns the same DocPage, adding to any turns it already has,
                // modulo 4.
                dp.QuarterTurns = (dp.QuarterTurns + (int)Math.Round(angle / 90)) % 4;
                return dp;
            }
            return Raster(p, angle, ColorParser.Parse(op.Get("color"), Color.White), dpi);
        }

        public static PageBase Raster(PageBase p, float angleCw, Color bg, int dpi)
        {
            SizeF s = p.Size;
            double rad = angleCw * Math.PI / 180.0;
            float cos = (float)Math.Abs(Math.Cos(rad)), sin = (float)Math.Abs(Math.Sin(rad));
            // Bounding box of the rotated page; a 600×800 pt page at 45 degrees needs about
            // 990×990 pt.
            var rotatedSize = new SizeF(s.Width * cos + s.Height * sin, s.Width * sin + s.Height * cos);
            dpi = CapDpi(rotatedSize, dpi);
            using (var src = p.RasterizeAtDpi(dpi, grayscale: false))
            {
                int w = (int)Math.Ceiling(rotatedSize.Width / 72f * dpi), h = (int)Math.Ceiling(rotatedSize.Height / 72f * dpi);
                var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(bg);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.TranslateTransform(w / 2f, h / 2f);
                    g.RotateTransform(angleCw);
                    g.DrawImage(src, -src.Width / 2f, -src.Height / 2f, src.Width, src.Height);
                }
                return new RasterPage(bmp, rotatedSize, p);
            }
        }

        public static int CapDpi(SizeF pt, int dpi)
        {
            // ~60 MP safety cap per page.
            double pixels = (pt.Width / 72.0 * dpi) * (pt.Height / 72.0 * dpi);
            if (pixels <= 6.0e7) return dpi;
            // An A4 page at 1200 dpi is about 139 million pixels, so the result is 1200 × sqrt(6e7
            // / 1.39e8), about 787 dpi; 72 is the floor.
            return Math.Max(72, (int)(dpi * Math.Sqrt(6.0e7 / pixels)));
        }
    }
}
