using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Cmd4Printer.Documents
{
    /// <summary>PDF rendered with PDFium. PDFium is not thread-safe, so every call holds one lock.</summary>
    public sealed class PdfDocument : IDocument
    {
        static readonly object Sync = new object();
        static bool _init;

        readonly string _engine;
        GCHandle _pin;
        IntPtr _doc;
        readonly List<SizeF> _sizes = new List<SizeF>();

        public string Engine => _engine;
        public int PageCount => _sizes.Count;
        public bool IsRaw => false;
        public byte[] RawData => null;

        /// <summary>
        /// Opens without a password first, then with each password in turn. The data stays pinned
        /// while the document is open, since PDFium reads from it lazily.
        /// </summary>
        public PdfDocument(byte[] data, IEnumerable<string> passwords, string engine)
        {
            _engine = engine;
            lock (Sync)
            {
                Init();
                _pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                var tries = new List<string> { null };
                if (passwords != null) tries.AddRange(passwords);
                uint err = 0;
                foreach (var pw in tries)
                {
                    _doc = FPDF_LoadMemDocument(_pin.AddrOfPinnedObject(), data.Length, pw);
                    if (_doc != IntPtr.Zero) break;
                    err = FPDF_GetLastError();
                    // Only a password error is worth another password.
                    if (err != FPDF_ERR_PASSWORD) break;
                }
                if (_doc == IntPtr.Zero)
                {
                    _pin.Free();
                    if (err == FPDF_ERR_PASSWORD) throw new DocumentException("PASSWORD_REQUIRED");
                    throw new DocumentException("CORRUPTED_FILE", "pdfium error " + err);
                }
                int n = FPDF_GetPageCount(_doc);
                for (int i = 0; i < n; i++)
                {
                    FPDF_GetPageSizeByIndex(_doc, i, out double w, out double h);
                    _sizes.Add(new SizeF((float)w, (float)h));
                }
            }
            if (_sizes.Count == 0)
            {
                Dispose();
                throw new DocumentException("CORRUPTED_FILE", "PDF has no pages");
            }
        }

        static void Init()
        {
            if (_init) return;
            // Windows has no dllmap: the package puts pdfium.dll in a folder per architecture,
            // and a library loaded first satisfies DllImport("pdfium").
            if (Path.DirectorySeparatorChar == '\\')
                LoadLibrary(Path.Combine(Path.GetDirectoryName(typeof(PdfDocument).Assembly.Location), Environment.Is64BitProcess ? "x64" : "x86", "pdfium.dll"));
            FPDF_InitLibrary();
            _init = true;
        }

        /// <summary>Page size in points, as the page is shown (its /Rotate applied).</summary>
        public SizeF GetPageSize(int index) => _sizes[index];

        public void Render(int index, IntPtr hdc, RectangleF target) => Render(index, hdc, target, 0);

        /// <summary>
        /// Draws the page turned clockwise by quarterTurns into target (device pixels; the caller
        /// gives the turned size). The page is rendered in bands so a printer-resolution page
        /// does not need one huge bitmap.
        /// </summary>
        public void Render(int index, IntPtr hdc, RectangleF target, int quarterTurns)
        {
            int w = Math.Max(1, (int)Math.Round(target.Width)), h = Math.Max(1, (int)Math.Round(target.Height));
            int band = Math.Max(1, Math.Min(h, 16 * 1024 * 1024 / (4 * w)));
            using (var g = Graphics.FromHdc(hdc))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                lock (Sync)
                {
                    IntPtr page = FPDF_LoadPage(_doc, index);
                    if (page == IntPtr.Zero) throw new DocumentException("CORRUPTED_FILE", "page " + (index + 1));
                    try
                    {
                        for (int y = 0; y < h; y += band)
                        {
                            int bh = Math.Min(band, h - y);
                            using (var bmp = new Bitmap(w, bh, PixelFormat.Format32bppArgb))
                            {
                                var bits = bmp.LockBits(new Rectangle(0, 0, w, bh), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                IntPtr fb = FPDFBitmap_CreateEx(w, bh, FPDFBitmap_BGRA, bits.Scan0, bits.Stride);
                                // A transparent band: background overlays and the paper show where the page has no content.
                                FPDFBitmap_FillRect(fb, 0, 0, w, bh, 0x00FFFFFF);
                                // The band is the page drawn at full size, shifted up by y.
                                FPDF_RenderPageBitmap(fb, page, 0, -y, w, h, quarterTurns & 3, FPDF_ANNOT | FPDF_PRINTING);
                                FPDFBitmap_Destroy(fb);
                                bmp.UnlockBits(bits);
                                g.DrawImage(bmp, new RectangleF(target.X, target.Y + y * target.Height / h, target.Width, bh * target.Height / h));
                            }
                        }
                    }
                    finally { FPDF_ClosePage(page); }
                }
            }
        }

        /// <summary>Embedded files (the document's EmbeddedFiles name tree) with their names.</summary>
        public List<(string name, byte[] data)> GetAttachments()
        {
            var list = new List<(string, byte[])>();
            lock (Sync)
            {
                int n = FPDFDoc_GetAttachmentCount(_doc);
                for (int i = 0; i < n; i++)
                {
                    IntPtr a = FPDFDoc_GetAttachment(_doc, i);
                    if (a == IntPtr.Zero) continue;
                    // The name comes as UTF-16LE with a terminating NUL; the length is in bytes.
                    int len = (int)FPDFAttachment_GetName(a, null, UIntPtr.Zero);
                    var nb = new byte[len];
                    FPDFAttachment_GetName(a, nb, (UIntPtr)len);
                    string name = Encoding.Unicode.GetString(nb).TrimEnd('\0');
                    UIntPtr size = UIntPtr.Zero;
                    if (!FPDFAttachment_GetFile(a, null, UIntPtr.Zero, ref size)) continue;
                    var data = new byte[(int)size];
                    FPDFAttachment_GetFile(a, data, size, ref size);
                    list.Add((name, data));
                }
            }
            return list;
        }

        public void Dispose()
        {
            lock (Sync)
            {
                if (_doc != IntPtr.Zero) FPDF_CloseDocument(_doc);
                _doc = IntPtr.Zero;
                if (_pin.IsAllocated) _pin.Free();
            }
        }

        const uint FPDF_ERR_PASSWORD = 4;
        const int FPDFBitmap_BGRA = 4;
        const int FPDF_ANNOT = 0x01, FPDF_PRINTING = 0x800;

        // C "unsigned long" is 32 bits on Windows and 64 bits on Linux x64: UIntPtr fits both here.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
        [DllImport("pdfium")] static extern void FPDF_InitLibrary();
        [DllImport("pdfium", CharSet = CharSet.Ansi)] static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport("pdfium")] static extern uint FPDF_GetLastError();
        [DllImport("pdfium")] static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport("pdfium")] static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double width, out double height);
        [DllImport("pdfium")] static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport("pdfium")] static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium")] static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
        [DllImport("pdfium")] static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium")] static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport("pdfium")] static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport("pdfium")] static extern int FPDFDoc_GetAttachmentCount(IntPtr doc);
        [DllImport("pdfium")] static extern IntPtr FPDFDoc_GetAttachment(IntPtr doc, int index);
        [DllImport("pdfium")] static extern UIntPtr FPDFAttachment_GetName(IntPtr attachment, byte[] buffer, UIntPtr buflen);
        [DllImport("pdfium")] static extern bool FPDFAttachment_GetFile(IntPtr attachment, byte[] buffer, UIntPtr buflen, ref UIntPtr outBuflen);
    }
}
