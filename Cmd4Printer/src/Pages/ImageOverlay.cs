using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Documents;

namespace Cmd4Printer.Pages
{
    /// <summary>
    /// -oper watermark: an image file, or the first page of a PDF, loaded once per file and drawn
    /// on every page it applies to.
    /// </summary>
    public sealed class ImageOverlay : Overlay, IDisposable
    {
        private readonly OperSpec _op;
        private readonly Bitmap _img;
        /// <summary>The image's own size in points.</summary>
        private readonly SizeF _sizePt;

        public ImageOverlay(OperSpec op)
        {
            _op = op;
            Background = op.Get("zorder") == "background";
            string path = Environment.ExpandEnvironmentVariables(op.Get("image").Trim('"'));
            if (!File.Exists(path)) throw new DocumentException("FILE_NOT_FOUND", path);
            bool overdraw = op.Get("method") == "overdraw";
            byte[] data = File.ReadAllBytes(path);
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                using (var pdf = new PdfDocument(data, null, "pdfium"))
                {
                    var page = new DocPage(pdf, 0, null);
                    _sizePt = page.Size;
                    using (var rgb = page.RasterizeAtDpi(150, false)) _img = new Bitmap(rgb);
                }
                // Alpha blending lets the page show through the PDF's white paper.
                if (!overdraw) _img.MakeTransparent(Color.White);
                return;
            }
            try
            {
                using (var ms = new MemoryStream(data))
                using (var img = Image.FromStream(ms))
                {
                    float dx = img.HorizontalResolution > 1 ? img.HorizontalResolution : 96f, dy = img.VerticalResolution > 1 ? img.VerticalResolution : 96f;
                    _sizePt = new SizeF(img.Width / dx * 72f, img.Height / dy * 72f);
                    _img = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(_img))
                    {
                        // Overdraw paints the image opaque: transparent parts become white.
                        if (overdraw) g.Clear(Color.White);
                        g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
                    }
                }
            }
            catch (ArgumentException e) { throw new DocumentException("CORRUPTED_FILE", path + ": " + e.Message, e); }
        }

        public override void Draw(Graphics g, RectangleF page, float pt2px, PageBase p)
        {
            // size is a percentage of the page: the image keeps its aspect and fits into that
            // share of the page width and height; -1 keeps its own size.
            float pct = Units.Num(_op.Get("size"), -1);
            float k = pct <= 0 ? pt2px
                : Math.Min(page.Width * pct / 100f / _sizePt.Width, page.Height * pct / 100f / _sizePt.Height);
            var box = new SizeF(_sizePt.Width * k, _sizePt.Height * k);
            float opacity = Math.Max(0, Math.Min(100, Units.Num(_op.Get("opacity"), 100))) / 100f;
            using (var attr = new ImageAttributes())
            {
                attr.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                Place(g, page, box, _op, r => g.DrawImage(_img, Rectangle.Round(r), 0, 0, _img.Width, _img.Height, GraphicsUnit.Pixel, attr));
            }
        }

        public void Dispose() => _img?.Dispose();
    }
}
