/*
 * Builds a folder of sample files once and checks how the program opens them, at two levels. Dry
 * runs of the executable print a JSON report, and each item gives its state, page count and
 * engine, or an error code and message. Other tests use the document classes directly, drawing a
 * page into a bitmap and counting dark pixels or sampling colors. The samples are made in code
 * with System.Drawing, MimeKit, OpenMcdf, ZipArchive and the qpdf tool, so qpdf must be on PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Cmd4Printer.Documents;
using MimeKit;
using Newtonsoft.Json.Linq;
using OpenMcdf;
using Xunit;

namespace Cmd4Printer.Tests
{
    /// <summary>Documents of every kind opened by the program's dry runs, and the document classes' own rules.</summary>
    public class DocumentsTests
    {
        // ------------------------------------------------------------------ test data
        const string Box = "0 0 0 rg 100 100 300 500 re f";

        /// <summary>
        /// Built on the first read of Data.Value and shared by every test in the class, so no test
        /// may change these files.
        /// </summary>
        static readonly Lazy<string> Data = new Lazy<string>(() =>
        {
            var d = Cli.TempDir();
            void Put(string name, byte[] b) => File.WriteAllBytes(Path.Combine(d, name), b);
            void Text(string name, string s) => File.WriteAllText(Path.Combine(d, name), s);
            // The middle page has an empty content stream. That blank page is why dry runs with
            // skip_empty:yes plan 2 pages, while PdfDocument counts 3.
            Put("three.pdf", PagesTests.Pdf(Box, "", Box));
            Put("one.pdf", PagesTests.Pdf(Box));
            // Encrypts three.pdf with user password "user" and owner password "owner" using
            // 256-bit keys. Tests open it with "user".
            Qpdf(d, "--encrypt user owner 256 -- three.pdf enc.pdf");
            // Embeds one.pdf in three.pdf. The dry run plans its 2 pages plus the attachment's 1.
            Qpdf(d, "--add-attachment one.pdf -- three.pdf att.pdf");
            // 150 numbered lines, more than one page of text.
            Text("t150.txt", string.Concat(Enumerable.Range(1, 150).Select(i => "Line " + i + "\n")));
            Text("m.md", "# Title\n\n| a | b |\n|---|---|\n| 1 | 2 |\n");
            Put("pic.png", Png(200, 200));
            Text("page.html", "<html><body><img src=\"pic.png\" alt=\"\"></body></html>");
            Text("pic.md", "![pic](pic.png)");
            // An SVG of 200 by 100 units holding one filled rectangle.
            Text("d.svg", "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\"><rect width=\"200\" height=\"100\"/></svg>");
            Put("book.epub", EpubBook());
            // A text body and one.pdf as an attachment, which the email engine plans as 2 pages.
            var mail = new BodyBuilder { TextBody = "Hello" };
            mail.Attachments.Add("one.pdf", File.ReadAllBytes(Path.Combine(d, "one.pdf")));
            var eml = new MimeMessage(new[] { new MailboxAddress("Alice", "alice@example.com") }, new[] { new MailboxAddress("Bob", "bob@example.com") }, "Report", mail.ToMessageBody());
            eml.WriteTo(Path.Combine(d, "mail.eml"));
            // The same body and attachment as a compound-file message.
            Msg(Path.Combine(d, "mail.msg"), File.ReadAllBytes(Path.Combine(d, "one.pdf")));
            // Three frames give three planned pages.
            Put("f3.tif", Tiff(3));
            // The orientation value 6 is what ImagesAndDrawingsOpen expects to turn the 200 x 100
            // picture upright.
            Put("rot.jpg", ExifJpeg(200, 100, 6));
            // Built byte by byte. The dry run must plan it as one page with the "tga" engine.
            Put("a.tga", new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 2, 0, 24, 0x20 }.Concat(new byte[4 * 2 * 3]).ToArray());
            // Built from the "8BPS" signature and fixed bytes, then zero bytes. The dry run plans
            // it as one "psd" page.
            Put("a.psd", Encoding.ASCII.GetBytes("8BPS").Concat(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, 2, 0, 0, 0, 4, 0, 8, 0, 3 })
                .Concat(new byte[12 + 2 + 3 * 8]).ToArray());
            // One LINE entity from (0,0) to (100,50), given by DXF group codes 10/20 and 11/21.
            Text("a.dxf", "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n11\n100\n21\n50\n0\nENDSEC\n0\nEOF\n");
            // HP-GL that selects pen 1 and draws one diagonal from (0,0) to (1000,1000).
            Text("a.plt", "IN;SP1;PU0,0;PD1000,1000;PU;");
            // A line from x 100 to 2000 at y 100 and a label "Hello" at (200,300), ended by \x03.
            // That makes the 1900 x 200 unit extent used in CadLabelsAndBlocksAreDrawnInPlace.
            Text("label.plt", "IN;SP1;PU100,100;PD2000,100;PU200,300;LBHello\x03;");
            // Block B's line starts at its base point (100,100); inserted at (50,50) inside a 200 x 200 frame.
            Text("block.dxf", "0\nSECTION\n2\nBLOCKS\n0\nBLOCK\n2\nB\n10\n100\n20\n100\n0\nLINE\n10\n100\n20\n100\n11\n150\n21\n100\n0\nENDBLK\n0\nENDSEC\n"
                + "0\nSECTION\n2\nENTITIES\n0\nLWPOLYLINE\n70\n1\n10\n0\n20\n0\n10\n200\n20\n0\n10\n200\n20\n200\n10\n0\n20\n200\n0\nINSERT\n2\nB\n10\n50\n20\n50\n0\nENDSEC\n0\nEOF\n");
            // Only the .docx name matters here: the test expects ENGINE_MISSING for Word.
            Text("a.docx", "not really a document");
            Text("a.dwg", "AC1015");
            return d;
        });

        /// <summary>
        /// The exit code is not checked. A failed qpdf shows up later as a missing enc.pdf or
        /// att.pdf, and if qpdf is not found Process.Start throws while Data is built.
        /// </summary>
        static void Qpdf(string dir, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("qpdf", args) { WorkingDirectory = dir, UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>
        /// A solid black bitmap that the caller disposes.
        /// </summary>
        static Bitmap Black(int w, int h)
        {
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
            return bmp;
        }

        static byte[] Png(int w, int h)
        {
            using (var bmp = Black(w, h))
            using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); return ms.ToArray(); }
        }

        /// <summary>Two chapters in Text/, the second holding only an image from Images/.</summary>
        static byte[] EpubBook()
        {
            // The spine lists two chapters, so the book plans 2 pages. The navigation document
            // links only chapter one.
            var files = new Dictionary<string, string>
            {
                ["META-INF/container.xml"] = "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>",
                ["OEBPS/content.opf"] = "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"id\">b1</dc:identifier><dc:title>Book</dc:title><dc:language>en</dc:language></metadata>" +
                    "<manifest><item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/><item id=\"c1\" href=\"Text/c1.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"c2\" href=\"Text/c2.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"p\" href=\"Images/pic.png\" media-type=\"image/png\"/></manifest>" +
                    "<spine><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>",
                ["OEBPS/nav.xhtml"] = Xhtml("<nav xmlns:epub=\"http://www.idpf.org/2007/ops\" epub:type=\"toc\"><ol><li><a href=\"Text/c1.xhtml\">One</a></li></ol></nav>"),
                ["OEBPS/Text/c1.xhtml"] = Xhtml("<h1>Chapter one</h1>"),
                ["OEBPS/Text/c2.xhtml"] = Xhtml("<img src=\"../Images/pic.png\" alt=\"\"/>"),
            };
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                {
                    // The mimetype entry is written first and uncompressed, as the EPUB container
                    // format requires.
                    using (var w = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())) w.Write("application/epub+zip");
                    foreach (var f in files)
                        using (var w = new StreamWriter(zip.CreateEntry(f.Key).Open())) w.Write(f.Value);
                    // Stored under OEBPS/Images, where ../Images/pic.png from OEBPS/Text/c2.xhtml
                    // points.
                    using (var s = zip.CreateEntry("OEBPS/Images/pic.png").Open()) { var png = Png(200, 200); s.Write(png, 0, png.Length); }
                }
                // The array is taken only after the ZipArchive is disposed, because disposing
                // writes the archive's central directory.
                return ms.ToArray();
            }
        }

        static string Xhtml(string body) => "<?xml version=\"1.0\"?><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>t</title></head><body>" + body + "</body></html>";

        /// <summary>An Outlook message (compound file) with sender, recipient, text body and one attachment.</summary>
        static void Msg(string path, byte[] attachment)
        {
            // Writes a UTF-16 string stream named "__substg1.0_" + id + "001F".
            void Str(Storage s, string id, string v) { using (var st = s.CreateStream("__substg1.0_" + id + "001F")) { var b = Encoding.Unicode.GetBytes(v); st.Write(b, 0, b.Length); } }
            // Writes a properties stream: the given header bytes, then one 16-byte entry made of
            // the tag, the int 6, and the value widened to 8 bytes.
            void Props(Storage s, byte[] header, uint tag, int value)
            {
                var b = header.Concat(BitConverter.GetBytes(tag)).Concat(BitConverter.GetBytes(6)).Concat(BitConverter.GetBytes((long)value)).ToArray();
                using (var st = s.CreateStream("__properties_version1.0")) st.Write(b, 0, b.Length);
            }
            using (var root = RootStorage.Create(path))
            {
                Str(root, "001A", "IPM.Note"); Str(root, "0037", "Report"); Str(root, "1000", "Hello"); Str(root, "0C1A", "Alice"); Str(root, "0C1F", "alice@example.com");
                // The root properties stream is a 32-byte header, with bytes 8, 12, 16 and 20 set
                // to 1.
                using (var st = root.CreateStream("__properties_version1.0")) { var h = new byte[32]; h[8] = h[12] = h[16] = h[20] = 1; st.Write(h, 0, h.Length); }
                // One recipient storage and one attachment storage, both with index #00000000. The
                // attachment carries the name one.pdf and the PDF bytes.
                var r = root.CreateStorage("__recip_version1.0_#00000000");
                Str(r, "3001", "Bob"); Str(r, "3003", "bob@example.com"); Props(r, new byte[8], 0x0C150003, 1);
                var a = root.CreateStorage("__attach_version1.0_#00000000");
                Str(a, "3707", "one.pdf");
                using (var st = a.CreateStream("__substg1.0_37010102")) st.Write(attachment, 0, attachment.Length);
                Props(a, new byte[8], 0x37050003, 1);
            }
        }

        /// <summary>A TIFF of 16 x 16 black bilevel frames, one IFD after each frame's pixels (GDI+ under Mono saves no multi-frame TIFF).</summary>
        static byte[] Tiff(int frames)
        {
            // BinaryWriter writes little-endian, and the bytes are taken back through BaseStream
            // at the end.
            var w = new BinaryWriter(new MemoryStream());
            // After the header comes the offset of the first directory: 40, which is the 8-byte
            // header plus the first frame's 32 pixel bytes.
            w.Write(0x002A4949); w.Write(8 + 32);
            for (int i = 0; i < frames; i++)
            {
                // data is where this frame's pixels start, and the entry tagged 273 stores it.
                int data = (int)w.BaseStream.Position;
                // 32 zero bytes per frame are the 16 x 16 one-bit pixels.
                w.Write(new byte[32]);
                w.Write((short)9);
                // Nine 12-byte entries, each made of tag, type (4 for tags 273 and 279, 3
                // otherwise), count 1 and value.
                foreach (var (tag, v) in new[] { (256, 16), (257, 16), (258, 1), (259, 1), (262, 1), (273, data), (277, 1), (278, 16), (279, 32) })
                { w.Write((short)tag); w.Write((short)(tag == 273 || tag == 279 ? 4 : 3)); w.Write(1); w.Write(v); }
                // A directory is 114 bytes: 2 for the count, 9 x 12 for the entries, and 4 for
                // this link. The next frame's pixels therefore start at data + 32 + 114, and its
                // directory 32 bytes after that. Example: frame 0 has data 8, so the link is 186,
                // and frame 1's pixels are at 154. The last frame writes 0, which ends the chain.
                w.Write(i < frames - 1 ? data + 32 + 114 + 32 : 0);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>A JPEG with an EXIF APP1 segment holding only the orientation tag (0x0112).</summary>
        static byte[] ExifJpeg(int w, int h, byte orientation)
        {
            byte[] jpg;
            using (var bmp = Black(w, h))
            using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Jpeg); jpg = ms.ToArray(); }
            var app1 = new byte[] { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, orientation, 0, 0, 0, 0, 0, 0, 0 };
            // The segment is spliced right after the 2-byte start-of-image marker, so it is the
            // first segment in the file.
            return jpg.Take(2).Concat(app1).Concat(jpg.Skip(2)).ToArray();
        }

        /// <summary>A dry run over the files (skip_empty renders every page); the items of its JSON report by file name.</summary>
        static Dictionary<string, JObject> Dry(string options, params string[] files)
        {
            // Each file is quoted after its own -src, a URL included. The run uses the C4P_Office
            // printer, and options come last so a test can add or repeat switches. The working
            // folder is Data, so the bare file names resolve.
            var r = Cli.Run(string.Concat(files.Select(f => "-src \"" + f + "\" ")) + "-prn C4P_Office -props skip_empty:yes -options dryrun:yes output:json lang:en-US " + options, Data.Value);
            var json = JObject.Parse(r.Out);
            // Items are keyed by Path.GetFileName of their source, so a URL ending in "/page"
            // becomes "page". Two sources with the same name would make ToDictionary throw.
            return json["items"].Cast<JObject>().ToDictionary(i => Path.GetFileName((string)i["source"]));
        }

        /// <summary>The document's first page drawn on white paper of w x h pixels; the count of its dark pixels in area.</summary>
        static int Dark(IDocument doc, int w, int h, Rectangle area)
        {
            // Page 0 is drawn through a device context onto white. ReleaseHdc must come before
            // GetPixel, because it hands the drawing back to the Graphics. A pixel counts as dark
            // below brightness 0.5, and area must lie inside the bitmap or GetPixel throws.
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    IntPtr hdc = g.GetHdc();
                    doc.Render(0, hdc, new RectangleF(0, 0, w, h));
                    g.ReleaseHdc(hdc);
                }
                int n = 0;
                for (int y = area.Top; y < area.Bottom; y++)
                    for (int x = area.Left; x < area.Right; x++)
                        if (bmp.GetPixel(x, y).GetBrightness() < 0.5f) n++;
                return n;
            }
        }

        static void Planned(JObject item, int pages, string engine)
        {
            // The whole item JSON is the failure message, so a failed job shows its error.
            Assert.True((string)item["state"] == "planned", item.ToString());
            Assert.Equal(pages, (int)item["pages"]);
            // The engine is matched as a prefix, so "pdfium" also accepts a longer name that
            // starts with it.
            Assert.StartsWith(engine, (string)item["engine"]);
        }

        static void Failed(JObject item, string code, string message)
        {
            Assert.Equal(code, (string)item["error"]["code"]);
            Assert.Contains(message, (string)item["error"]["message"]);
        }

        // ------------------------------------------------------------------ jobs
        [Fact]
        public void PdfBlankPageEncryptionAndAttachments()
        {
            var r = Dry("", "three.pdf", "enc.pdf", "att.pdf");
            Planned(r["three.pdf"], 2, "pdfium");
            Failed(r["enc.pdf"], "PASSWORD_REQUIRED", "password protected");
            Planned(r["att.pdf"], 3, "pdfium+attachments");
            // srcpwd is given twice. The wrong password is tried first, then "user" opens the
            // file.
            Planned(Dry("srcpwd:wrong srcpwd:user", "enc.pdf")["enc.pdf"], 2, "pdfium");
        }

        [Fact]
        public void TextFileFillsSeveralPages()
        {
            var item = Dry("", "t150.txt")["t150.txt"];
            Assert.Equal("text", (string)item["engine"]);
            // 150 lines do not fit on one page of text.
            Assert.True((int)item["pages"] >= 2, item.ToString());
        }

        [Fact]
        public void WebFormatsGoThroughTheBrowser()
        {
            var listener = new HttpListener();
            int port = 0;
            // Tries random ports from 20000 to 59999 until Start succeeds. A listener whose Start
            // failed is replaced by a new one before the next try.
            for (var rnd = new Random(); !listener.IsListening; )
                try { port = rnd.Next(20000, 60000); listener.Prefixes.Clear(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start(); }
                catch (HttpListenerException) { listener = new HttpListener(); }
            // Answers every request with the same small page. Closing the listener makes
            // GetContext throw, and the catch ends the thread quietly.
            var served = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        var b = Encoding.UTF8.GetBytes("<html><body><h1>Served</h1></body></html>");
                        ctx.Response.ContentType = "text/html";
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true };
            served.Start();
            try
            {
                // The path /page makes the report key "page".
                string url = "http://127.0.0.1:" + port + "/page";
                var r = Dry("", "m.md", "page.html", "d.svg", "book.epub", url);
                Planned(r["m.md"], 1, "chrome");
                // Pages with nothing but an image would be dropped as blank if the image did not resolve.
                Planned(r["page.html"], 1, "chrome");
                Planned(r["d.svg"], 1, "chrome");
                // One page for each chapter in the spine.
                Planned(r["book.epub"], 2, "chrome");
                Planned(r["page"], 1, "chrome");
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void EmailBodyThenAttachment()
        {
            var r = Dry("", "mail.eml", "mail.msg");
            // For both message formats: the body page, then the attached one-page PDF.
            Planned(r["mail.eml"], 2, "email");
            Planned(r["mail.msg"], 2, "email");
        }

        [Fact]
        public void ImagesAndDrawingsOpen()
        {
            var r = Dry("", "f3.tif", "rot.jpg", "a.tga", "a.psd", "a.dxf", "a.plt");
            // One planned page for each of the three frames.
            Planned(r["f3.tif"], 3, "gdiplus");
            Planned(r["rot.jpg"], 1, "gdiplus");
            Planned(r["a.tga"], 1, "tga");
            Planned(r["a.psd"], 1, "psd");
            Planned(r["a.dxf"], 1, "cad-dxf");
            Planned(r["a.plt"], 1, "cad-hpgl");
            // libgdiplus (Mono) reads EXIF only from a file path, not from the stream ImageDocument
            // decodes, so the turn is checked where the runtime shows the tag.
            string rot = Path.Combine(Data.Value, "rot.jpg");
            // Image.FromStream over bytes in memory tells whether this runtime shows the EXIF tag.
            // If it does not, the upright check is skipped.
            using (var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(rot))))
            using (var jpg = DocumentFactory.Open(rot, (IEnumerable<string>)null))
                if (img.PropertyIdList.Contains(0x0112))
                    Assert.True(jpg.GetPageSize(0).Height > jpg.GetPageSize(0).Width, "orientation 6 stands the 200 x 100 photo upright");
        }

        [Fact]
        public void OfficeAndDwgNeedAnEngineThatIsMissingHere()
        {
            var r = Dry("", "a.docx", "a.dwg");
            Failed(r["a.docx"], "ENGINE_MISSING", "Microsoft Office (word) is required");
            Failed(r["a.dwg"], "ENGINE_MISSING", "DWG/DWF need a commercial CAD engine");
        }

        // ------------------------------------------------------------------ document classes
        [Fact]
        public void PdfPasswordsAreTriedInTurnAndAttachmentsListed()
        {
            byte[] enc = File.ReadAllBytes(Path.Combine(Data.Value, "enc.pdf"));
            // No password, or only a wrong one, gives PASSWORD_REQUIRED. With "user" later in the
            // list the file opens, and all 3 pages are counted.
            Assert.Equal("PASSWORD_REQUIRED", Assert.Throws<DocumentException>(() => new PdfDocument(enc, null, "pdfium")).Code);
            Assert.Equal("PASSWORD_REQUIRED", Assert.Throws<DocumentException>(() => new PdfDocument(enc, new[] { "wrong" }, "pdfium")).Code);
            using (var pdf = new PdfDocument(enc, new[] { "wrong", "user" }, "pdfium"))
                Assert.Equal(3, pdf.PageCount);
            // The first 400 bytes of the file are not a complete PDF, so opening them gives
            // CORRUPTED_FILE.
            Assert.Equal("CORRUPTED_FILE", Assert.Throws<DocumentException>(() => new PdfDocument(enc.Take(400).ToArray(), null, "pdfium")).Code);

            using (var pdf = new PdfDocument(File.ReadAllBytes(Path.Combine(Data.Value, "att.pdf")), null, "pdfium"))
            {
                var a = Assert.Single(pdf.GetAttachments());
                Assert.Equal("one.pdf", a.name);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Data.Value, "one.pdf")), a.data);
                // The page size is in points: 595 x 842.
                Assert.Equal(new SizeF(595, 842), pdf.GetPageSize(0));
            }
        }

        [Fact]
        public void PdfPagesRenderTurnedAndInBands()
        {
            using (var pdf = new PdfDocument(PagesTests.Pdf(Box), null, "pdfium"))
            {
                // A 1000 x 5000 pixel target is drawn in two bands; the box (x 100..400, y 242..742 pt
                // from the top) is black below the first band and the margin stays white.
                Color At(int w, int h, int turns, float x, float y)
                {
                    using (var bmp = new Bitmap(w, h))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.White);
                            IntPtr hdc = g.GetHdc();
                            pdf.Render(0, hdc, new RectangleF(0, 0, w, h), turns);
                            g.ReleaseHdc(hdc);
                        }
                        return bmp.GetPixel((int)(x * w), (int)(y * h));
                    }
                }
                // The box covers x 100..400 pt and y 242..742 pt from the top. At 0.4 and 0.85 the
                // pixel lies at 238 pt and 716 pt, inside the box, so it is black. At 0.95 it lies
                // at 800 pt, in the margin below the box.
                Assert.Equal(Color.Black.ToArgb(), At(1000, 5000, 0, 0.4f, 0.85f).ToArgb());
                Assert.Equal(Color.White.ToArgb(), At(1000, 5000, 0, 0.4f, 0.95f).ToArgb());
                // A quarter turn clockwise brings the page's left edge to the top.
                Assert.Equal(Color.Black.ToArgb(), At(842, 595, 1, 0.15f, 0.2f).ToArgb());
                Assert.Equal(Color.White.ToArgb(), At(842, 595, 1, 0.5f, 0.8f).ToArgb());
            }
        }

        [Fact]
        public void TextPagesFollowFontSizeAndWrapLongLines()
        {
            // n lines of len x characters each.
            byte[] lines(int n, int len) => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, n).Select(i => new string('x', len) + "\n")));
            // Counts pages for the given font size. A null font name leaves the choice to
            // TextDocument.
            int Pages(byte[] data, float size) { using (var t = new TextDocument(data, null, size)) return t.PageCount; }
            int small = Pages(lines(150, 5), 10);
            // A larger font, or 300-character lines that wrap, must both need more pages than
            // short lines at size 10.
            Assert.True(Pages(lines(150, 5), 20) > small);
            Assert.True(Pages(lines(150, 300), 10) > small);
            // Wrapped lines fill whole pages and stay inside the right margin (36 pt of the 595 pt page).
            using (var t = new TextDocument(Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("word ", 3440))), "DejaVu Sans Mono", 10))
            {
                Assert.Equal(4, t.PageCount);
                // The strip from x 562 to 595 lies right of the 559 pt text edge, so it must stay
                // free of ink.
                Assert.Equal(0, Dark(t, 595, 842, new Rectangle(562, 0, 33, 842)));
            }
        }

        [Fact]
        public void CadLabelsAndBlocksAreDrawnInPlace()
        {
            // The 1900 x 200 unit drawing fills an 842 x 595 pixel page: the line lies at y 340,
            // the label 200 units above it.
            using (var plt = DocumentFactory.Open(Path.Combine(Data.Value, "label.plt"), (IEnumerable<string>)null))
                Assert.True(Dark(plt, 842, 595, new Rectangle(0, 0, 842, 320)) > 100);
            // The inserted line runs from (50,50) to (100,50): pixels 281 to 421 at y 438.
            using (var dxf = DocumentFactory.Open(Path.Combine(Data.Value, "block.dxf"), (IEnumerable<string>)null))
                Assert.True(Dark(dxf, 842, 595, new Rectangle(250, 420, 200, 35)) > 100);
        }

        [Fact]
        public void ImagesInMarkdownResolveBesideTheFile()
        {
            // DocumentFactory runs inside the test process here, so this process needs the
            // ProgramFiles value that Cli.Run gives its child processes. The value stays set for
            // the rest of the test run.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Cli.RepoRoot, "stubs", "browser"));
            // The 200 x 200 black picture, not its alt text.
            using (var md = DocumentFactory.Open(Path.Combine(Data.Value, "pic.md"), new OpenOptions { TempDir = Cli.TempDir() }))
                Assert.True(Dark(md, 595, 842, new Rectangle(0, 0, 595, 842)) > 10000);
        }

        [Fact]
        public void MarkdownAndEpubBecomeHtml()
        {
            // The result is a full HTML document with a head, and the pipe table becomes a table
            // element.
            var md = Markdown.ToHtml("| a |\n|---|\n| 1 |\n", "t.md");
            Assert.Contains("<head>", md);
            Assert.Contains("<table>", md);

            // Chapters are joined with page breaks between them. The image link is rewritten
            // relative to the HTML file, and the image is copied beside it. The finally block
            // removes the whole folder that holds the HTML.
            string html = Epub.ToHtmlFile(Path.Combine(Data.Value, "book.epub"), new OpenOptions { TempDir = Cli.TempDir() });
            try
            {
                string text = File.ReadAllText(html);
                Assert.Contains("Chapter one", text);
                Assert.Contains("page-break-before", text);
                Assert.Contains("src=\"OEBPS/Images/pic.png\"", text);
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(html), "OEBPS", "Images", "pic.png")));
            }
            finally { Directory.Delete(Path.GetDirectoryName(html), true); }
        }
    }
}
