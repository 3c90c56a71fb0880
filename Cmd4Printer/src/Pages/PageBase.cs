using System;
using System.Drawing;
using System.Drawing.Imaging;
using Cmd4Printer.Jobs;

namespace Cmd4Printer.Pages
{
    /// <summary>
    /// One output page: its size in points and how it draws itself into a device rectangle.
    /// Wrapping pages (rotate, crop, resize, overlays) take over the identity of the page they wrap.
    /// </summary>
    public abstract class PageBase
    {
        /// <summary>Page size in points (1/72 inch).</summary>
        public abstract SizeF Size { get; }
        /// <summary>Resolution of the page's own pixels; 72 for vector pages, so a pixel is a point.</summary>
        public virtual float NativeDpi => 72;
        /// <summary>Draws the page into <paramref name="target"/>, in device pixels.</summary>
        public abstract void Draw(IntPtr hdc, RectangleF target);

        public ItemResult Owner;
        /// <summary>1-based page number in the source file; 0 for service pages.</summary>
        public int PageNo;
        public int PageCount;
        public bool IsService;

        /// <summary>A white page of Size at <paramref name="dpi"/>, drawn through Draw on the bitmap's HDC.</summary>
        public Bitmap RasterizeAtDpi(int dpi, bool grayscale)
        {
            int w = Math.Max(1, (int)Math.Ceiling(Size.Width / 72f * dpi)), h = Math.Max(1, (int)Math.Ceiling(Size.Height / 72f * dpi));
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            bmp.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                IntPtr hdc = g.GetHdc();
                try { Draw(hdc, new RectangleF(0, 0, w, h)); }
                finally { g.ReleaseHdc(hdc); }
            }
            if (!grayscale) return bmp;
            // Luminance weights (0.3, 0.59, 0.11) in every colour channel turn the page grey.
            var gray = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            gray.SetResolution(dpi, dpi);
            using (bmp)
            using (var g = Graphics.FromImage(gray))
            using (var attr = new ImageAttributes())
            {
                attr.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { .3f, .3f, .3f, 0, 0 }, new[] { .59f, .59f, .59f, 0, 0 }, new[] { .11f, .11f, .11f, 0, 0 },
                    new[] { 0f, 0, 0, 1, 0 }, new[] { 0f, 0, 0, 0, 1 }
                }));
                g.DrawImage(bmp, new Rectangle(0, 0, w, h), 0, 0, w, h, GraphicsUnit.Pixel, attr);
            }
            return gray;
        }

        /// <summary>Takes over owner, page number, page count and the service flag of the wrapped page.</summary>
        protected void CopyIdentity(PageBase page)
        {
            Owner = page.Owner; PageNo = page.PageNo; PageCount = page.PageCount; IsService = page.IsService;
        }
    }
}
