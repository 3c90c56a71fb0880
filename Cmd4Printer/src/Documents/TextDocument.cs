using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using Cmd4Printer.Config;

namespace Cmd4Printer.Documents
{
    /// <summary>Plain text laid out on A4 pages in the -fls txt_font / txt_fontsize font; long lines wrap.</summary>
    public sealed class TextDocument : IDocument
    {
        const float PageW = 595.28f, PageH = 841.89f, Margin = 36f;
        readonly Font _font;
        readonly float _lineH;
        readonly List<List<string>> _pages = new List<List<string>>();
        readonly StringFormat _fmt = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.LineLimit };

        public string Engine => "text";
        public int PageCount => _pages.Count;
        public bool IsRaw => false;
        public byte[] RawData => null;

        /// <summary>
        /// The font is sized in world units, which are points on the page, so layout and drawing
        /// do not depend on the device's resolution. The default font is NSimSun (新宋体).
        /// </summary>
        public TextDocument(byte[] data, string font, float size)
        {
            _font = new Font(string.IsNullOrEmpty(font) ? "NSimSun" : font, size > 0 ? size : 10f, GraphicsUnit.World);
            string text = TextDecoder.Decode(data, out _).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
            float width = PageW - 2 * Margin;
            var lines = new List<string>();
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                _lineH = _font.GetHeight(g);
                foreach (var src in text.TrimEnd('\n').Split('\n'))
                {
                    string rest = src;
                    do
                    {
                        // Characters that fit on one line of the text width (word wrap).
                        g.MeasureString(rest, _font, new SizeF(width, _lineH * 1.5f), _fmt, out int fit, out _);
                        if (fit <= 0) fit = Math.Min(1, rest.Length);
                        lines.Add(rest.Substring(0, fit).TrimEnd());
                        rest = rest.Substring(fit);
                    } while (rest.Length > 0);
                }
            }
            int perPage = Math.Max(1, (int)((PageH - 2 * Margin) / _lineH));
            for (int i = 0; i < lines.Count; i += perPage)
                _pages.Add(lines.GetRange(i, Math.Min(perPage, lines.Count - i)));
        }

        public SizeF GetPageSize(int index) => new SizeF(PageW, PageH);

        public void Render(int index, IntPtr hdc, RectangleF target)
        {
            using (var g = Graphics.FromHdc(hdc))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.TranslateTransform(target.X, target.Y);
                g.ScaleTransform(target.Width / PageW, target.Height / PageH);
                var lines = _pages[index];
                for (int i = 0; i < lines.Count; i++)
                    g.DrawString(lines[i], _font, Brushes.Black, Margin, Margin + i * _lineH, _fmt);
            }
        }

        public void Dispose() { _font.Dispose(); _fmt.Dispose(); }
    }
}
