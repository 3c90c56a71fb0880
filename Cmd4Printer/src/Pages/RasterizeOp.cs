/*
 * Replaces a page with a bitmap of itself, rendered at a resolution limited by RotateOp.CapDpi,
 * optionally degraded by JPEG re-encoding, and wrapped in a RasterPage that keeps the source
 * page's size in points.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Cmd4Printer.CommandLine;

namespace Cmd4Printer.Pages
{
    public static class RasterizeOp
    {
        public static PageBase Apply(PageBase p, int dpi, int quality, bool antialias)
        {
            dpi = RotateOp.CapDpi(p.Size, dpi);
            Bitmap bmp = p.RasterizeAtDpi(dpi, false);
            // JPEG quality <100 routes through a JPEG byte round-trip so the effect is real.
            if (quality < 100)
            {
                ImageCodecInfo jpg = Array.Find(ImageCodecInfo.GetImageEncoders(),
                    c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var enc = new EncoderParameters(1))
                using (var ms = new System.IO.MemoryStream())
                {
                    enc.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                    bmp.Save(ms, jpg, enc);
                    bmp.Dispose();
                    ms.Position = 0;
                    // Copying into a new Bitmap detaches it from the memory stream, which GDI+
                    // needs to stay open for an image loaded from a stream.
                    using (Image img = Image.FromStream(ms)) bmp = new Bitmap(img);
                }
            }
            return new RasterPage(bmp, p.Size, p) { NearestNeighbour = !antialias };
        }
    }
}
