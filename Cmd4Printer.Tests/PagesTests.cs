/*
 * Tests the page pipeline in two ways: whole command lines in dry-run mode, checked by their
 * summary counts, and the page model, layout, unit and colour helpers called directly. PDFs and
 * PNGs are built in memory, so no fixture files are needed. Most page tests rasterize a page at a
 * chosen dpi and read single pixels, so each expected coordinate is points × dpi / 72. The lazily
 * built Data folder is shared by every Job case; the other tests write their own temp files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Documents;
using Cmd4Printer.Pages;
using Xunit;

namespace Cmd4Printer.Tests
{
    public class PagesTests
    {
        // ------------------------------------------------------------------ test data
        /// <summary>A minimal PDF of A4 pages (595 x 842 pt), one content stream each.</summary>
        internal static byte[] Pdf(params string[] contents)
        {
            // The page tree lists every page object by number and gives their count. The catalog
            // points at object 2.
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", contents.Select((c, i) => (3 + 2 * i) + " 0 R")) + "] /Count " + contents.Length + " >>" };
            for (int i = 0; i < contents.Length; i++)
            {
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents " + (4 + 2 * i) + " 0 R >>");
                // /Length uses the string length, which equals the byte count only because the
                // whole file is encoded as ASCII at the end.
                objs.Add("<< /Length " + contents[i].Length + " >>\nstream\n" + contents[i] + "\nendstream");
            }
            var sb = new StringBuilder("%PDF-1.4\n");
            var offs = new List<int>();
            // Each offset is taken from sb.Length before its object is appended. Since every
            // character is one ASCII byte, that is the byte offset the xref table needs.
            for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = sb.Length;
            // The table has Count + 1 entries because entry 0 is the free-list head. Each entry,
            // including the trailing space before the newline, is exactly 20 bytes long, as the
            // cross-reference format requires.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offs) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            // startxref must give the byte offset of the "xref" keyword, which was captured before
            // the table was written.
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>A blue box from (100,100) to (400,600) in PDF space, i.e. x 100..400, y 242..742 from the top.</summary>
        const string BlueBox = "0 0 1 rg 100 100 300 500 re f";

        /// <summary>
        /// Returns the PNG bytes of a bitmap filled with one colour. Its resolution is the Bitmap
        /// default, which the rotate test relies on as 96 dpi.
        /// </summary>
        static byte[] Png(int w, int h, Color c)
        {
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(c);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>A white page of the given size in points with a coloured box on it.</summary>
        sealed class Box : PageBase
        {
            /// <summary>
            /// The fields hold the page size in points, the box in page points, and the box colour.
            /// </summary>
            readonly SizeF _s; readonly RectangleF _box; readonly Color _c;
            public Box(SizeF s, RectangleF box, Color c) { _s = s; _box = box; _c = c; }
            public override SizeF Size => _s;
            /// <summary>
            /// Paints the target rectangle white, then scales the box by k = target width / page
            /// width. Only the width is used, so this assumes the target keeps the page's aspect
            /// ratio. At 72 dpi k is 1; at 144 dpi a box at x 50 pt starts at x 100 px from the
            /// target's left edge.
            /// </summary>
            public override void Draw(IntPtr hdc, RectangleF t)
            {
                using (var g = Graphics.FromHdc(hdc))
                using (var b = new SolidBrush(_c))
                {
                    g.PageUnit = GraphicsUnit.Pixel;
                    g.FillRectangle(Brushes.White, t);
                    float k = t.Width / _s.Width;
                    g.FillRectangle(b, t.X + _box.X * k, t.Y + _box.Y * k, _box.Width * k, _box.Height * k);
                }
            }
        }

        /// <summary>
        /// The page is 200 x 100 pt with a black box at x 50..100 and y 20..60. The crop and
        /// overlay tests derive their pixel positions from these numbers.
        /// </summary>
        static Box BlackBox() => new Box(new SizeF(200, 100), new RectangleF(50, 20, 50, 40), Color.Black);

        /// <summary>
        /// Splits the parameters on spaces and each token at its first ':' only, so
        /// "color:r:0,g:0,b:0" becomes key "color" with value "r:0,g:0,b:0". A token with no ':'
        /// becomes both the key and the value, because IndexOf returns -1 and Substring(0) keeps
        /// the whole token.
        /// </summary>
        static OperSpec Op(string name, string pars)
        {
            var op = new OperSpec { Name = name };
            foreach (var kv in pars.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) op.Params[kv.Split(':')[0]] = kv.Substring(kv.IndexOf(':') + 1);
            return op;
        }

        /// <summary>
        /// Masks off alpha so that colours compare by RGB alone. For example, Color.Blue.ToArgb()
        /// is 0xFF0000FF, which becomes 0x0000FF.
        /// </summary>
        static int Rgb(Color c) => c.ToArgb() & 0xFFFFFF;

        // ------------------------------------------------------------------ jobs (end to end)
        static readonly Lazy<string> Data = new Lazy<string>(() =>
        {
            // The temp folder is built once per test run and the paths are relative to it.
            // five.pdf has five boxed pages and blank.pdf has an empty middle page. The a/ and b/
            // subfolders hold one page each, for the folder-cover case. The two templates print
            // the source file name.
            string d = Cli.TempDir();
            File.WriteAllBytes(Path.Combine(d, "five.pdf"), Pdf(BlueBox, BlueBox, BlueBox, BlueBox, BlueBox));
            File.WriteAllBytes(Path.Combine(d, "blank.pdf"), Pdf(BlueBox, "", BlueBox));
            File.WriteAllBytes(Path.Combine(d, "img.png"), Png(60, 40, Color.Green));
            File.WriteAllBytes(Path.Combine(d, "logo.png"), Png(10, 10, Color.Red));
            File.WriteAllText(Path.Combine(d, "x.cover"), "{\"elements\":[{\"type\":\"text\",\"text\":\"{SrcFileName}\"}]}");
            File.WriteAllText(Path.Combine(d, "cover.html"), "<html><head></head><body><h1>{SrcFileName}</h1></body></html>");
            foreach (var sub in new[] { "a", "b" })
            {
                Directory.CreateDirectory(Path.Combine(d, sub));
                File.WriteAllBytes(Path.Combine(d, sub, sub + ".pdf"), Pdf(BlueBox));
            }
            return d;
        });

        /// <summary>Dry runs on the CUPS stand-in printer; the summary gives "failed jobs pages sheets".</summary>
        [Theory]
        [InlineData("-src five.pdf -oper rotate angle:90", "0 1 5 5")]
        [InlineData("-src img.png -oper rotate angle:90", "0 1 1 1")]
        [InlineData("-src five.pdf -oper crop method:margins left:10 units:percents", "0 1 5 5")]
        [InlineData("-src five.pdf -oper resize size:\"100 100\" units:mm", "0 1 5 5")]
        [InlineData("-src five.pdf -oper rasterize res:100 quality:50", "0 1 5 5")]
        [InlineData("-src five.pdf -oper watermark image:logo.png", "0 1 5 5")]
        [InlineData("-src five.pdf -oper textwatermark text:\"{SrcFileName} {SrcFilePageNo}/{SrcFilePageCount}\"", "0 1 5 5")]
        [InlineData("-src five.pdf -oper barcode contents:{FileIndex} format:qr_code", "0 1 5 5")]
        [InlineData("-src five.pdf -oper barcode contents:ABC format:ean_13", "1 0 0 0", "BARCODE_FAILED")]
        [InlineData("-src five.pdf -multipps enabled:yes hor_pages:2 ver_pages:2", "0 1 5 2")]
        [InlineData("-src five.pdf -props scale:booklet", "0 1 5 4")]
        [InlineData("-src five.pdf -props orient:landscape auto_rotation:cw", "0 1 5 5")]
        [InlineData("-src five.pdf -spops cover:yes template:FileInfo", "0 2 5 6")]
        [InlineData("-src a/a.pdf -src b/b.pdf -spops folder_cover:yes", "0 4 2 4")]
        [InlineData("-src five.pdf -spops cover:yes template:@x.cover", "0 2 5 6")]
        [InlineData("-src five.pdf -spops cover:yes template:@cover.html", "0 2 5 6")]
        [InlineData("-src blank.pdf -props skip_empty:yes", "0 1 2 2")]
        public void Job(string args, string expected, string code = null)
        {
            // Every case adds the C4P_Office queue, a dry run, English messages and
            // print_with_check, so only the case's own options vary between cases.
            var r = Cli.Run(args + " -prn C4P_Office -options dryrun:yes lang:en-US -props print_with_check:yes", Data.Value);
            // The four groups capture the failed, jobs, pages and sheets counts, in the order in
            // which they are printed.
            var m = Regex.Match(r.Out, @"failed (\d+)\s+jobs (\d+)\s+pages (\d+)\s+sheets (\d+)");
            Assert.True(m.Success, r.All);
            // Skip(1) drops group 0, which is the whole match. For the 2 x 2 multipps case, 5
            // pages at 4 per sheet need 2 sheets, so the result is "0 1 5 2".
            Assert.Equal(expected, string.Join(" ", m.Groups.Cast<Group>().Skip(1).Select(g => g.Value)));
            if (code != null) Assert.Contains(code, r.All);
        }

        // ------------------------------------------------------------------ page model
        [Fact]
        public void RotateTurnsPdfPagesAsVectorAndImagesAsRaster()
        {
            // The PDF page is 595 x 842 pt, and its box lies at x 100..400 and y 242..742 from the
            // top.
            using (var pdf = new PdfDocument(Pdf(BlueBox), null, "pdfium"))
            using (var img = new ImageDocument(Png(60, 40, Color.Green)))
            {
                var dp = new DocPage(pdf, 0, null);
                // A PDF page is rotated as vectors: the same DocPage instance comes back with one
                // more quarter turn and with its width and height swapped.
                Assert.Same(dp, RotateOp.Apply(dp, Op("rotate", "angle:90"), 72));
                Assert.Equal(1, dp.QuarterTurns);
                Assert.Equal(new SizeF(842, 595), dp.Size);
                // Turned clockwise, the box lies at x 100..600, y 100..400 (pt); 36 dpi halves that.
                using (var bmp = dp.RasterizeAtDpi(36, false))
                {
                    // At 36 dpi the turned box covers x 50..300 and y 50..200 px. (175,125) falls
                    // inside it and (350,125) falls to its right. Before the turn, x' = 842 − y
                    // and y' = x, which maps y 242..742 to x' 100..600.
                    Assert.Equal(Rgb(Color.Blue), Rgb(bmp.GetPixel(175, 125)));
                    Assert.Equal(Rgb(Color.White), Rgb(bmp.GetPixel(350, 125)));
                }
                // An image page (60 x 40 px at 96 dpi = 45 x 30 pt) becomes a raster page.
                var ip = RotateOp.Apply(new DocPage(img, 0, null), Op("rotate", "angle:90"), 72);
                // An image page cannot be turned as vectors, so Apply returns a new RasterPage
                // rather than the DocPage it was given.
                Assert.IsType<RasterPage>(ip);
                Assert.Equal(96, new DocPage(img, 0, null).NativeDpi, 1);
                // The image is 45 x 30 pt; after a quarter turn it becomes 30 x 45 pt.
                Assert.Equal(30, ip.Size.Width, 1);
                Assert.Equal(45, ip.Size.Height, 1);
            }
        }

        /// <summary>
        /// Records the pt2px factor it receives and fills the whole page rectangle red. Background
        /// decides whether it is drawn under or over the page.
        /// </summary>
        class Fill : Overlay
        {
            public float Pt2Px;
            public Fill(bool background) { Background = background; }
            public override void Draw(Graphics g, RectangleF page, float pt2px, PageBase p)
            { Pt2Px = pt2px; g.FillRectangle(Brushes.Red, page); }
        }

        [Theory]
        [InlineData(true, 0xFFFFFF)]   // background overlays go under the (opaque) page
        [InlineData(false, 0xFF0000)]  // the others on top
        public void OverlaysDrawBehindOrOverThePage(bool background, int rgb)
        {
            // BlackBox paints its whole area white, so an overlay drawn underneath it cannot show.
            // (10,10) px at 144 dpi is (5,5) pt, which lies outside the black box.
            var ov = new OverlayPage(BlackBox());
            var f = new Fill(background);
            ov.Overlays.Add(f);
            using (var bmp = ov.RasterizeAtDpi(144, false))
                Assert.Equal(rgb, Rgb(bmp.GetPixel(10, 10)));
            // At 144 dpi one point is 144 / 72 = 2 pixels, and that is the factor the overlay must
            // have been given.
            Assert.Equal(2, f.Pt2Px, 2);
        }

        [Fact]
        public void BackgroundOverlaysShowAroundAPdfPagesContent()
        {
            using (var pdf = new PdfDocument(Pdf(BlueBox), null, "pdfium"))
            {
                // Unlike Box, a PDF page leaves its paper transparent, so a background overlay
                // shows wherever the page has no content.
                var ov = new OverlayPage(new DocPage(pdf, 0, null));
                ov.Overlays.Add(new Fill(true));
                using (var bmp = ov.RasterizeAtDpi(36, false))
                {
                    // At 36 dpi, (125,250) px is (250,500) pt, which lies inside the blue box.
                    // (25,25) px is (50,50) pt, on blank paper where the red background shows.
                    Assert.Equal(Rgb(Color.Blue), Rgb(bmp.GetPixel(125, 250)));
                    Assert.Equal(Rgb(Color.Red), Rgb(bmp.GetPixel(25, 25)));
                }
            }
        }

        [Theory]
        [InlineData("size:-1 halign:right valign:bottom", 95, 95, 0xFF0000)]    // own size: 10 pt in the corner
        [InlineData("size:-1 halign:right valign:bottom", 85, 95, 0xFFFFFF)]
        [InlineData("size:50 halign:center valign:center", 30, 30, 0xFF0000)]   // 50 % of the page: 25..75
        [InlineData("size:50 halign:center valign:center offx:40", 30, 30, 0xFFFFFF)]
        [InlineData("size:50 opacity:50", 10, 10, 0xFF7F7F)]
        public void WatermarkImageIsSizedPlacedAndBlended(string pars, int x, int y, int rgb)
        {
            // Each case writes a fresh 10 x 10 red logo into its own temp folder, so the cases
            // never share a file.
            string dir = Cli.TempDir(), logo = Path.Combine(dir, "logo.png");
            var png = new Bitmap(10, 10);
            using (var g = Graphics.FromImage(png)) g.Clear(Color.Red);
            // At 72 dpi the 10 px logo measures 10 pt, which "size:-1" keeps as the logo's own
            // size.
            png.SetResolution(72, 72);
            png.Save(logo, ImageFormat.Png);
            // With an empty box rectangle the page is all white. It is 100 x 100 pt, and at 72 dpi
            // one point is one pixel.
            var ov = new OverlayPage(new Box(new SizeF(100, 100), RectangleF.Empty, Color.White));
            using (var im = new ImageOverlay(Op("watermark", "image:" + logo + " " + pars)))
            {
                ov.Overlays.Add(im);
                using (var bmp = ov.RasterizeAtDpi(72, false))
                {
                    // For the first row, a bottom-right 10 pt logo covers 90..100, so (95,95) is
                    // red and (85,95) is white. With offx:40 the centred 25..75 square moves to
                    // 65..115, which leaves (30,30) white. At opacity 50, red over white gives
                    // about FF7F7F.
                    var c = bmp.GetPixel(x, y);
                    // The summed channel error must stay under 8, which allows for rounding in
                    // blending and scaling.
                    Assert.True(Math.Abs(c.R - (rgb >> 16)) + Math.Abs(c.G - (rgb >> 8 & 255)) + Math.Abs(c.B - (rgb & 255)) < 8, c.ToString());
                }
            }
        }

        /// <summary>The first page of a PDF: alpha blending lets the page show through its white paper, overdraw does not.</summary>
        [Theory]
        [InlineData("alphablend", 0x000000)]
        [InlineData("overdraw", 0xFFFFFF)]
        public void WatermarkPdfFirstPage(string method, int outside)
        {
            string pdf = Path.Combine(Cli.TempDir(), "wm.pdf");
            File.WriteAllBytes(pdf, Pdf(BlueBox));
            // The base page is solid black, so any white that appears at a pixel must come from
            // the watermark's own paper.
            var ov = new OverlayPage(new Box(new SizeF(595, 842), new RectangleF(0, 0, 595, 842), Color.Black));
            using (var im = new ImageOverlay(Op("watermark", "image:" + pdf + " method:" + method)))
            {
                ov.Overlays.Add(im);
                using (var bmp = ov.RasterizeAtDpi(36, false))
                {
                    // At 36 dpi, (125,250) px is (250,500) pt, inside the watermark's blue box.
                    // (25,25) px is (50,50) pt, outside it, where the method decides whether black
                    // or white shows.
                    Assert.Equal(Rgb(Color.Blue), Rgb(bmp.GetPixel(125, 250)));
                    Assert.Equal(outside, Rgb(bmp.GetPixel(25, 25)));
                }
            }
        }

        [Fact]
        public void RasterizeSizesAtTheDpiAndGreys()
        {
            // 72 x 36 pt at 100 dpi gives 72 / 72 × 100 = 100 by 50 px. The second argument asks
            // for greyscale output.
            using (var bmp = new Box(new SizeF(72, 36), new RectangleF(0, 0, 72, 36), Color.Red).RasterizeAtDpi(100, true))
            {
                Assert.Equal(new Size(100, 50), bmp.Size);
                var c = bmp.GetPixel(50, 25);
                // Pure red must come out as a dark grey, with all three channels equal.
                Assert.True(c.R == c.G && c.G == c.B && c.R < 128, c.ToString());
            }
        }

        [Fact]
        public void BarcodeEncodesOrFailsTheFile()
        {
            // A QR version 1 symbol is 21 modules wide, and the 8 extra are four quiet-zone
            // modules on each side.
            Assert.Equal(21 + 8, BarcodeOverlay.Encode("qr_code", "1", false).Width);   // version 1 and its quiet zone
            // Both content that EAN-13 cannot hold and an unsupported format must surface as
            // DocumentException with BARCODE_FAILED, the same code the Job test finds in the
            // command output.
            foreach (var bad in new[] { new[] { "ean_13", "ABC" }, new[] { "maxicode", "1" } })
                Assert.Equal("BARCODE_FAILED", Assert.Throws<DocumentException>(() => BarcodeOverlay.Encode(bad[0], bad[1], false)).Code);
            // Drawn into 20 % of a 500 pt page at the top left, nothing elsewhere.
            var ov = new OverlayPage(new Box(new SizeF(500, 500), RectangleF.Empty, Color.White));
            // The macro context is empty, so the literal "HELLO" is encoded as it stands.
            ov.Overlays.Add(new BarcodeOverlay(Op("barcode", "contents:HELLO format:qr_code"), new Macros.MacroContext()));
            using (var bmp = ov.RasterizeAtDpi(72, false))
            {
                // Tells whether any pixel in the 100 x 100 block starting at (x0,y0) is dark. At
                // 72 dpi, 20 % of 500 pt is 100 px, so the code must fill only the block at (0,0).
                Func<int, int, bool> dark = (x0, y0) => Enumerable.Range(x0, 100).Any(x => Enumerable.Range(y0, 100).Any(y => bmp.GetPixel(x, y).R < 128));
                // White quiet zone, then the dark ring of the top-left finder pattern (modules of about 3.4 pt).
                Assert.True(bmp.GetPixel(5, 5).R > 128 && bmp.GetPixel(15, 15).R < 128);
                Assert.False(dark(100, 0) || dark(0, 100));
            }
        }

        // ------------------------------------------------------------------ crop
        [Theory]
        [InlineData("method:margins left:10 units:percents", 20, 0, 180, 100)]
        [InlineData("method:margins top:0.25 right:0.5 bottom:0.25 units:inch", 0, 18, 164, 64)]
        [InlineData("method:rect2p left:10 top:10 right:110 bottom:60 units:pixels", 10, 10, 100, 50)]
        [InlineData("method:rect_pwh left:2.54 top:0 width:2.54 height:1.27 units:cm", 72, 0, 72, 36)]
        [InlineData("method:rect_pwh left:150 top:50 width:100 height:100 units:pixels", 150, 50, 50, 50)]  // cut at the page edge
        [InlineData("method:autocrop", 50, 20, 50, 40)]
        [InlineData("method:autocrop color:r:0,g:0,b:0", 0, 0, 200, 100)]
        [InlineData("method:autocrop tolerance:100", -1, 0, 0, 0)]               // nothing differs: page unchanged
        [InlineData("method:margins left:60 right:60 units:percents", -1, 0, 0, 0)]
        public void CropKeepsTheRectangle(string pars, int x, int y, int w, int h)
        {
            // BlackBox is 200 x 100 pt. In the margins case, 10 % of 200 pt removes 20 pt on the
            // left, leaving 180 x 100 from x 20. The inch case removes 18 pt top and bottom and 36
            // pt on the right, leaving 164 x 64. 2.54 cm is 72 pt. A crop with the black
            // background colour keeps the whole page, and the other unchanged cases find nothing
            // to crop or an empty remainder.
            var page = BlackBox();
            var c = CropPage.Apply(page, Op("crop", pars));
            // An x of −1 marks the cases where Apply must return the very same page instance
            // unchanged.
            if (x < 0) { Assert.Same(page, c); return; }
            // Sizes are rounded to two decimals so that float error in the unit conversions does
            // not fail the comparison.
            Assert.Equal(new SizeF(w, h), new SizeF((float)Math.Round(c.Size.Width, 2), (float)Math.Round(c.Size.Height, 2)));
            // At 72 dpi one point is one pixel, so crop pixel (i,j) must equal source pixel (x+i,
            // y+j). Sampling every third pixel keeps the loop short.
            using (var src = page.RasterizeAtDpi(72, false))
            using (var dst = c.RasterizeAtDpi(72, false))
                for (int j = 0; j < h; j += 3)
                    for (int i = 0; i < w; i += 3)
                        Assert.Equal(Rgb(src.GetPixel(x + i, y + j)), Rgb(dst.GetPixel(i, j)));
        }

        // ------------------------------------------------------------------ layout
        /// <summary>A 2 x 1 inch page at 100 dpi (200 x 100 px) in a 400 x 400 px area.</summary>
        [Theory]
        [InlineData("shrink", 400, "center", "center", 0, 0, 100, 150, 200, 100)]   // smaller page: own size
        [InlineData("shrink", 100, "center", "center", 0, 0, 0, 25, 100, 50)]       // larger page: shrunk
        [InlineData("fit", 400, "center", "center", 0, 0, 0, 100, 400, 200)]
        [InlineData("original", 400, "left", "top", 0, 0, 0, 0, 200, 100)]
        [InlineData("fill", 400, "center", "center", 0, 0, -200, 0, 800, 400)]
        [InlineData("zoom", 400, "right", "bottom", 0, 0, 300, 350, 100, 50)]
        [InlineData("original", 400, "center", "center", 50, -20, 150, 130, 200, 100)]
        public void PlaceScalesAlignsAndOffsets(string scale, int area, string ha, string va, float ho, float vo, float x, float y, float w, float h)
        {
            // The page is 144 x 72 pt, which is 200 x 100 px at 100 dpi. Shrink in 400 px keeps
            // that size centred at (100,150); in 100 px it halves to 100 x 50 at y 25. Fit gives
            // 400 x 200 at y 100. Fill covers the full 400 px height, giving 800 x 400 at x −200.
            // Zoom 50 % at the bottom right gives 100 x 50 at (300,350). The offsets move
            // (100,150) by +50 and −20 to (150,130).
            var o = new LayoutOptions { Scale = scale, ZoomPercent = 50, HorAlign = ha, VerAlign = va, HorOffset = ho, VerOffset = vo };
            Assert.Equal(new RectangleF(x, y, w, h), PageLayout.Place(new SizeF(144, 72), area, area, 100, 100, o));
        }

        [Fact]
        public void MatchPaperTakesTheClosestSizeInEitherOrientation()
        {
            // PaperSize is in hundredths of an inch. 842 x 595 pt is 1169 x 826 once turned, which
            // is A4. 612 x 792 pt is 850 x 1100, which is Letter. 400 x 600 pt is 556 x 833, which
            // is nearest to A5.
            var papers = new List<PaperSize> { new PaperSize("Letter", 850, 1100), new PaperSize("A4", 827, 1169), new PaperSize("A5", 583, 827) };
            Assert.Equal("A4", PageLayout.MatchPaper(new SizeF(842, 595), papers).PaperName);
            Assert.Equal("Letter", PageLayout.MatchPaper(new SizeF(612, 792), papers).PaperName);
            Assert.Equal("A5", PageLayout.MatchPaper(new SizeF(400, 600), papers).PaperName);
        }

        // ------------------------------------------------------------------ units and colours
        [Theory]
        [InlineData("1.5", 1.5f)]
        [InlineData(" -2 ", -2f)]
        [InlineData("abc", 7f)]
        [InlineData(null, 7f)]
        public void NumParsesOrFallsBack(string text, float v) => Assert.Equal(v, Units.Num(text, 7));

        [Theory]
        [InlineData("50", 50f)]
        [InlineData("25.4mm", 100f)]
        [InlineData("", 0f)]
        public void HundredthsInchTakesMillimetres(string text, float v) => Assert.Equal(v, Units.HundredthsInch(text), 3);

        [Theory]
        [InlineData("pixels", 144f, 72f)]     // at the page's 144 dpi
        [InlineData("mm", 25.4f, 72f)]
        [InlineData("cm", 2.54f, 72f)]
        [InlineData("inch", 1f, 72f)]
        [InlineData("percents", 10f, 50f)]    // of a 500 pt side
        public void ToPointsConvertsEachUnit(string units, float value, float pt) => Assert.Equal(pt, Units.ToPoints(value, units, 500, 144), 3);

        [Theory]
        [InlineData("r:255,g:0,b:0,a:128", 128, 255, 0, 0)]
        [InlineData("r:255,g:255,b:255", 255, 255, 255, 255)]
        [InlineData("b:9", 255, 0, 0, 9)]
        [InlineData("#FF8000", 255, 255, 128, 0)]
        [InlineData("#ff800040", 64, 255, 128, 0)]
        [InlineData("", 1, 2, 3, 4)]
        [InlineData("r:256", 1, 2, 3, 4)]
        [InlineData("x:1", 1, 2, 3, 4)]
        [InlineData("r=1", 1, 2, 3, 4)]
        [InlineData("#12345", 1, 2, 3, 4)]
        [InlineData("#GG0000", 1, 2, 3, 4)]
        public void ColorParserReadsBothForms(string text, int a, int r, int g, int b)
            => Assert.Equal(Color.FromArgb(a, r, g, b), ColorParser.Parse(text, Color.FromArgb(1, 2, 3, 4)));
    }
}
