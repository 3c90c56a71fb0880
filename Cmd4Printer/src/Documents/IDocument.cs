/*
 * Declares an opened document that is drawn page by page into a device context or, when IsRaw is
 * true, handed over as raw bytes, and a converter that turns a source file into a PDF.
 */
using System;
using System.Drawing;

namespace Cmd4Printer.Documents
{
    /// <summary>已打开的文档，逐页渲染。</summary>
    public interface IDocument : IDisposable
    {
        /// <summary>实际使用的引擎标识</summary>
        string Engine { get; }
        int PageCount { get; }

        /// <summary>页面尺寸</summary>
        SizeF GetPageSize(int index);

        /// <summary>把页面渲染到 hdc 的 target 区域</summary>
        void Render(int index, IntPtr hdc, RectangleF target);

        /// <summary>true 时文档以原始数据（RawData）提供</summary>
        bool IsRaw { get; }
        byte[] RawData { get; }
    }

    /// <summary>把文档转成 PDF 的转换器</summary>
    public interface IDocumentConverter
    {
        string Id { get; }
        bool IsAvailable(out string reason);
        string ConvertToPdf(string src, string pdf, OpenOptions o);
    }
}
