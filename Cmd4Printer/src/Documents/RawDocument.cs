using System;
using System.Drawing;

namespace Cmd4Printer.Documents
{
    // A printer-native raw job stream, passed on in one piece without splitting into pages.
    public sealed class RawDocument : IDocument
    {
        /// <summary>
        /// The bytes are printer-specific data, passed through unsplit as a single page.
        /// </summary>
        public RawDocument(byte[] data) { RawData = data; }
        public string Engine { get { return "raw"; } }
        public int PageCount { get { return 1; } }
        public bool IsRaw { get { return true; } }
        public byte[] RawData { get; private set; }
        /// <summary>
        /// A fixed nominal size is returned, since raw data is never rendered.
        /// </summary>
        public SizeF GetPageSize(int index) { return new SizeF(288, 432); }
        public void Render(int index, IntPtr hdc, RectangleF target) { throw new NotSupportedException(); }
        public void Dispose() { }
    }
}
