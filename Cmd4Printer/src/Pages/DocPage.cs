using System;
using System.Drawing;
using Cmd4Printer.Documents;
using Cmd4Printer.Jobs;

namespace Cmd4Printer.Pages
{
    /// <summary>One page of an opened document.</summary>
    public sealed class DocPage : PageBase
    {
        readonly IDocument _doc;
        readonly int _index;

        public DocPage(IDocument document, int index, ItemResult item)
        {
            _doc = document; _index = index;
            Owner = item; PageNo = index + 1; PageCount = document.PageCount;
        }

        /// <summary>PDFium can draw a page turned by quarter turns, so no rasterizing is needed.</summary>
        public bool CanRotateVector => _doc is PdfDocument;
        /// <summary>Clockwise quarter turns (0..3) the page is drawn with.</summary>
        public int QuarterTurns;

        /// <summary>Odd turns swap width and height.</summary>
        public override SizeF Size
        {
            get
            {
                var s = _doc.GetPageSize(_index);
                return QuarterTurns % 2 == 1 ? new SizeF(s.Height, s.Width) : s;
            }
        }

        /// <summary>An image page has the resolution of its frame.</summary>
        public override float NativeDpi
            => _doc is ImageDocument img ? img.Frame(_index).Width / _doc.GetPageSize(_index).Width * 72f : base.NativeDpi;

        public override void Draw(IntPtr hdc, RectangleF target)
        {
            if (_doc is PdfDocument pdf) pdf.Render(_index, hdc, target, QuarterTurns);
            else _doc.Render(_index, hdc, target);
        }
    }
}
