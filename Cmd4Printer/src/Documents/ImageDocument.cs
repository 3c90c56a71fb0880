/*
 * Turns images into one white-backed 32-bit bitmap per page and records each page size in points
 * from its DPI. A DPI of 1 or less counts as 96. One constructor takes already-decoded bitmaps and
 * disposes them after copying. The other decodes bytes with GDI+, walks multipage frames and
 * applies EXIF orientation. `_frames` and `_sizes` are filled together, so one index addresses
 * both. Render stretches the stored bitmap to the target, and Dispose frees every bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Cmd4Printer.Documents
{
    /// <summary>Raster documents and Windows metafiles (WMF/EMF), which GDI+ decodes natively. DPI comes
    /// from the image resolution and drives the page size.</summary>
    public sealed class ImageDocument : IDocument
    {
        readonly List<Bitmap> _frames = new List<Bitmap>();
        readonly List<SizeF> _sizes = new List<SizeF>();
        /// <summary>
        /// The byte-array constructor keeps this value, while the list constructor replaces it.
        /// </summary>
        readonly string _engine = "gdiplus";

        public string Engine => _engine;
        /// <summary>
        /// Each source bitmap is disposed after copying, so callers must not use it afterwards. An
        /// empty list throws CORRUPTED_FILE.
        /// </summary>
        public ImageDocument(List<Bitmap> frames, string engine)
        {
            _engine = engine;
            foreach (var src in frames)
            {
                // Example: a 960-px-wide image at 96 DPI gives 960 / 96 × 72 = 720 pt, which is 10
                // inches.
                float dpiX = src.HorizontalResolution > 1 ? src.HorizontalResolution : 96f;
                float dpiY = src.VerticalResolution > 1 ? src.VerticalResolution : 96f;
                // Flatten alpha over white: GDI prints black behind transparent pixels otherwise.
                var flat = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(flat))
                {
                    g.Clear(Color.White);
                    g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                }
                src.Dispose();
                _frames.Add(flat);
                _sizes.Add(new SizeF(flat.Width / dpiX * 72f, flat.Height / dpiY * 72f));
            }
            // This check runs after the loop, so it fires only when no frames were given.
            if (_frames.Count == 0) throw new DocumentException("CORRUPTED_FILE", "no image frames");
        }

        /// <summary>
        /// Returns the owned bitmap itself. Disposing it breaks later Render calls.
        /// </summary>
        public Bitmap Frame(int index) => _frames[index];

        public int PageCount => _frames.Count;
        public bool IsRaw => false;
        public byte[] RawData => null;

        public ImageDocument(byte[] data)
        {
            Image img;
            var ms = new MemoryStream(data);
            // GDI+ needs the stream open for the image's lifetime, so the stream is disposed
            // together with the image.
            try { img = Image.FromStream(ms, true, true); }
            catch (Exception e) { ms.Dispose(); throw new DocumentException("CORRUPTED_FILE", e.Message, e); }
            using (ms)
            using (img)
            {
                int frameCount = 1;
                // Only the Page dimension, as in multipage TIFF, gives extra pages. Other images
                // yield one frame.
                if (img.FrameDimensionsList.Any(g => g == FrameDimension.Page.Guid))
                    frameCount = Math.Max(1, img.GetFrameCount(FrameDimension.Page));
                for (int i = 0; i < frameCount; i++)
                {
                    if (frameCount > 1) img.SelectActiveFrame(FrameDimension.Page, i);
                    float dpiX = img.HorizontalResolution > 1 ? img.HorizontalResolution : 96f;
                    float dpiY = img.VerticalResolution > 1 ? img.VerticalResolution : 96f;
                    var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
                    }
                    // The rotation is applied after flattening, and the DPI values swap when the
                    // axes swap.
                    ApplyExifOrientation(img, bmp, ref dpiX, ref dpiY);
                    _frames.Add(bmp);
                    _sizes.Add(new SizeF(bmp.Width / dpiX * 72f, bmp.Height / dpiY * 72f));
                }
            }
        }

        // Phone JPEGs carry the rotation in EXIF (tag 274) rather than the pixel grid — honour it so
        // landscape photos come out upright. The bitmap is not read-only here (we created it).
        static void ApplyExifOrientation(Image src, Bitmap bmp, ref float dpiX, ref float dpiY)
        {
            // Images without the orientation property are left unchanged.
            if (!src.PropertyIdList.Contains(0x0112)) return;   // OrientationTag
            var item = src.GetPropertyItem(0x0112);
            if (item.Value == null || item.Value.Length < 1) return;
            // Only the first byte of the value is read.
            int orientation = item.Value[0];
            RotateFlipType t;
            // Values 5–8 rotate by 90° or 270°, which swaps width and height.
            switch (orientation)
            {
                case 2: t = RotateFlipType.RotateNoneFlipX; break;
                case 3: t = RotateFlipType.Rotate180FlipNone; break;
                case 4: t = RotateFlipType.Rotate180FlipX; break;
                case 5: t = RotateFlipType.Rotate90FlipX; break;
                case 6: t = RotateFlipType.Rotate90FlipNone; break;
                case 7: t = RotateFlipType.Rotate270FlipX; break;
                case 8: t = RotateFlipType.Rotate270FlipNone; break;
                default: return;   // 1 = normal
            }
            bmp.RotateFlip(t);
            // Example: a 300×200 DPI image turned 90° takes its page width from the former
            // vertical 200 DPI.
            if (orientation >= 5) { float f = dpiX; dpiX = dpiY; dpiY = f; }
        }

        public SizeF GetPageSize(int index) => _sizes[index];

        public void Render(int index, IntPtr hdc, RectangleF target)
        {
            using (var g = Graphics.FromHdc(hdc))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // The frame is stretched to fill the target. Keeping the aspect ratio depends on
                // the rectangle the caller passes.
                g.DrawImage(_frames[index], target);
            }
        }

        /// <summary>
        /// Clearing the list makes a second call do nothing.
        /// </summary>
        public void Dispose() { foreach (var b in _frames) b.Dispose(); _frames.Clear(); }
    }
}
