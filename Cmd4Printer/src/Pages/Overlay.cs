/*
 * Draws per-page overlays with GDI+. The abstract base holds the background flag and a shared
 * placement helper. The text overlay builds a fresh macro context for each output page, expands
 * its text, and measures a padded box around it. It then hands the actual drawing to the helper.
 * The helper positions and rotates the box and restores the graphics state afterwards, so one
 * overlay's transforms do not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Macros;

namespace Cmd4Printer.Pages
{
    /// <summary>
    /// Overlay drawn onto each output page; Background marks one that goes behind the
    /// page contents. Text macros are expanded per output page.
    /// </summary>
    public abstract class Overlay
    {
        public bool Background;
        public abstract void Draw(Graphics g, RectangleF page, float pt2px, PageBase p);

        /// <summary>
        /// Computes the box's top-left corner from halign and valign; any value other than center
        /// or right (or center or bottom) falls back to left (or top). It then shifts the box by
        /// offx and offy, given as percentages of the page size. For example, offx 10 on a 2000 px
        /// wide page moves the box 200 px right.
        /// </summary>
        protected static void Place(Graphics g, RectangleF page, SizeF box, OperSpec op, Action<RectangleF> draw)
        {
            float x = op.Get("halign") == "center" ? page.X + (page.Width - box.Width) / 2
                    : op.Get("halign") == "right" ? page.Right - box.Width : page.X;
            float y = op.Get("valign") == "center" ? page.Y + (page.Height - box.Height) / 2
                    : op.Get("valign") == "bottom" ? page.Bottom - box.Height : page.Y;
            x += page.Width * Units.Num(op.Get("offx"), 0) / 100;
            y += page.Height * Units.Num(op.Get("offy"), 0) / 100;
            float angle = Units.Num(op.Get("angle"), 0);
            // GDI+ rotates clockwise for positive angles, so ccw just negates the angle.
            if (op.Get("direction") == "ccw") angle = -angle;
            var st = g.Save();
            // Translating to the box centre before rotating makes the box turn about its own
            // centre. The callback therefore gets a rectangle centred on the origin, and Restore
            // undoes both transforms.
            g.TranslateTransform(x + box.Width / 2, y + box.Height / 2);
            if (Math.Abs(angle) > 0.01f) g.RotateTransform(angle);
            draw(new RectangleF(-box.Width / 2, -box.Height / 2, box.Width, box.Height));
            g.Restore(st);
        }
    }

    public sealed class TextOverlay : Overlay
    {
        private readonly OperSpec _op;
        private readonly MacroContext _ctx;
        public TextOverlay(OperSpec op, MacroContext ctx)
        { _op = op; _ctx = ctx; Background = op.Get("zorder") == "background"; }

        public override void Draw(Graphics g, RectangleF page, float pt2px, PageBase p)
        {
            // A new context is built on every call so PageNo and PageCount come from the page
            // being drawn. File and run fields are copied from the context given to the
            // constructor.
            var ctx = new MacroContext
            {
                FilePath = _ctx.FilePath, FileIndex = _ctx.FileIndex, FileCount = _ctx.FileCount,
                PrinterName = _ctx.PrinterName, RunId = _ctx.RunId,
                PageNo = p.PageNo, PageCount = p.PageCount,     // per output page
            };
            string text = MacroEngine.Expand(_op.Get("text"), ctx, null);
            // Text that expands to nothing draws nothing, including the background box and the
            // border.
            if (string.IsNullOrEmpty(text)) return;
            float pt = Units.Num(_op.Get("fontsize"), 12);
            // Size is in points converted with pt2px, or with fs_units=percents a share of page
            // height. For example, fontsize 5 on a 3300 px tall page gives 165 px.
            float px = _op.Get("fs_units") == "percents" ? page.Height * pt / 100f : pt * pt2px;
            var style = FontStyle.Regular;
            if (_op.Get("bold") == "yes") style |= FontStyle.Bold;
            if (_op.Get("italic") == "yes") style |= FontStyle.Italic;
            if (_op.Get("underline") == "yes") style |= FontStyle.Underline;
            using (var font = new Font(FontFor(_op.Get("font"), text), Math.Max(1, px), style, GraphicsUnit.Pixel))
            using (var fg = new SolidBrush(ColorParser.Parse(_op.Get("color"), Color.Black)))
            using (var bg = new SolidBrush(ColorParser.Parse(_op.Get("bgcolor"), Color.White)))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Measuring and drawing both use GenericTypographic so the box matches the drawn
                // text. The padding is 15% of the pixel size on each side, so 40 px text gets 6
                // px.
                var sz = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
                float pad = px * 0.15f;
                var box = new SizeF(sz.Width + 2 * pad, sz.Height + 2 * pad);
                Place(g, page, box, _op, r =>
                {
                    // The fill is skipped when the parsed background colour is fully transparent.
                    if (bg.Color.A > 0) g.FillRectangle(bg, r);
                    g.DrawString(text, font, fg, r.X + pad, r.Y + pad, StringFormat.GenericTypographic);
                    if (_op.Get("border") == "yes")
                        using (var pen = new Pen(fg.Color, Math.Max(1, px / 20)))
                            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                });
            }
        }

        private static readonly HashSet<string> CjkFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Microsoft YaHei","微软雅黑","SimSun","宋体","NSimSun","新宋体","SimHei","黑体","KaiTi","楷体",
          "FangSong","仿宋","DengXian","等线","Microsoft JhengHei","MS Gothic","Malgun Gothic" };
        /// <summary>Arial unless another font is requested. Text containing CJK characters
        /// that is asked for in a non-CJK font is drawn in Microsoft YaHei instead, so GDI
        /// does not fall back glyph by glyph.</summary>
        public static string FontFor(string requested, string text)
        {
            string name = string.IsNullOrWhiteSpace(requested) ? "Arial" : requested.Trim('"');
            // Any character at or above U+2E80 counts as CJK here, and the font list is matched
            // case-insensitively after surrounding quotes are removed. For example, requesting
            // Arial for Chinese text returns Microsoft YaHei.
            if (text.Any(c => c >= 0x2E80) && !CjkFonts.Contains(name)) return "Microsoft YaHei";
            return name;
        }
    }
}
