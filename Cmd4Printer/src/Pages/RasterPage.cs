/*
 * Wraps a ready bitmap as a page: it reports the point size it was given, takes owner and page
 * numbers from the source page, and Draw stretches the whole bitmap over the target device
 * rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Cmd4Printer.Pages
{
    /// <summary>A page whose content is a bitmap, stretched over the page size.</summary>
    public sealed class RasterPage : PageBase
    {
        readonly Bitmap _bmp;
        readonly SizeF _size;
        /// <summary>Scale without smoothing (rasterize antialiasing:no).</summary>
        public bool NearestNeighbour;

        public RasterPage(Bitmap bitmap, SizeF size, PageBase source)
        {
            _bmp = bitmap; _size = size;
            CopyIdentity(source);
        }

        public override SizeF Size => _size;
        /// <summary>
        /// Bitmap pixels per point, times 72; e.g. 1275 pixels across a 612 pt wide page gives 150
        /// dpi.
        /// </summary>
        public override float NativeDpi => _bmp.Width / _size.Width * 72f;

        public override void Draw(IntPtr hdc, RectangleF target)
        {
            using (var g = Graphics.FromHdc(hdc))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                // Nearest-neighbour keeps hard pixel edges when scaling; bicubic smooths them.
                g.InterpolationMode = NearestNeighbour ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(_bmp, target);
            }
        }
    }
}
