/*
 * Draws generated pages that come from no source document: a title page for each file, a folder
 * separator, a batch summary and a page built from a CoverDesign. Each factory captures a drawing
 * routine in a ServicePage. Draw runs that routine at print time on a Graphics over the device
 * context, passing the printable rectangle and a scale k in device pixels per point. Every layout
 * number in the routines is a point value multiplied by k, so the same layout works at any device
 * resolution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Cmd4Printer.Jobs;
using Cmd4Printer.Macros;

namespace Cmd4Printer.Pages
{
    /// <summary>Cover pages, folder separators and run report pages.</summary>
    public sealed class ServicePage : PageBase
    {
        /// <summary>
        /// A4 in points: 210 mm × 72 / 25.4 is about 595.28.
        /// </summary>
        public static readonly SizeF A4 = new SizeF(595.28f, 841.89f);
        readonly Action<Graphics, RectangleF, float> _paint; // (graphics, printable, device pixels per point)
        readonly SizeF _size;

        /// <summary>
        /// Without an explicit size the page is A4; IsService marks it as generated.
        /// </summary>
        public ServicePage(Action<Graphics, RectangleF, float> paint, SizeF? size = null)
        { _paint = paint; _size = size ?? A4; IsService = true; }

        public override SizeF Size => _size;

        public override void Draw(IntPtr hdc, RectangleF t)
        {
            using (var g = Graphics.FromHdc(hdc))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.SetClip(t);
                // k comes from the width only; an A4 page drawn 2480 px wide gives k of about
                // 4.17.
                _paint(g, t, t.Width / _size.Width);
            }
        }

        /// <summary>
        /// Shared text helper: the font family comes from TextOverlay.FontFor for the given string
        /// and the pixel size is at least 1. A null string draws as empty, and text too long for
        /// its box is shortened with an ellipsis.
        /// </summary>
        static void Text(Graphics g, string s, RectangleF r, float px, FontStyle st = FontStyle.Regular,
                         StringAlignment align = StringAlignment.Near, Color? c = null)
        {
            using (var f = new Font(TextOverlay.FontFor(UiFont, s ?? ""), Math.Max(1, px), st, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(c ?? Color.Black))
            using (var sf = new StringFormat { Alignment = align, Trimming = StringTrimming.EllipsisPath })
                g.DrawString(s ?? "", f, b, r, sf);
        }

        const string UiFont = "Microsoft YaHei";

        /// <summary>
        /// A 150×34 pt badge placed 40 pt in from the top-left corner.
        /// </summary>
        static void Logo(Graphics g, RectangleF t, float k)
        {
            // Simple mark: filled badge with the product name.
            var r = new RectangleF(t.X + 40 * k, t.Y + 40 * k, 150 * k, 34 * k);
            using (var b = new SolidBrush(Color.FromArgb(0x1F, 0x4A, 0x70))) g.FillRectangle(b, r);
            Text(g, "Cmd4Printer", new RectangleF(r.X + 8 * k, r.Y + 7 * k, r.Width, r.Height), 15 * k,
                 FontStyle.Bold, StringAlignment.Near, Color.White);
        }

        public static ServicePage Cover(string template, MacroContext ctx, int pages)
        {
            // Templates are compared in lower case, with null treated as filename. blank draws
            // nothing, fileinfo draws a title and a details table, and any other value draws the
            // file name centred. A template containing logo also gets the badge first.
            string t = (template ?? "Filename").Trim().ToLowerInvariant();
            string name = Path.GetFileName(ctx.FilePath ?? "");
            return new ServicePage((g, r, k) =>
            {
                if (t == "blank") return;
                if (t.Contains("logo")) Logo(g, r, k);
                if (t == "fileinfo")
                {
                    Text(g, name, new RectangleF(r.X + 50 * k, r.Y + 180 * k, r.Width - 100 * k, 80 * k), 26 * k, FontStyle.Bold);
                    bool en = Messages.English;
                    // If the source file is missing, the size and modified rows stay empty.
                    var fi = File.Exists(ctx.FilePath) ? new FileInfo(ctx.FilePath) : null;
                    var rows = new List<(string, string)>
                    {
                        (en ? "Path" : "路径", ctx.FilePath),
                        (en ? "Pages" : "页数", pages.ToString()),
                        (en ? "Size" : "大小", fi == null ? "" : (fi.Length / 1024.0).ToString("0.0") + " KB"),
                        (en ? "Modified" : "修改时间", fi == null ? "" : fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm")),
                        (en ? "Printed" : "打印时间", ctx.Now.ToString("yyyy-MM-dd HH:mm")),
                        (en ? "Printer" : "打印机", ctx.PrinterName),
                        (en ? "File" : "序号", ctx.FileIndex + " / " + ctx.FileCount),
                        ("Run ID", ctx.RunId),
                    };
                    // Rows start 280 pt down and are 26 pt apart; labels take a 110 pt column and
                    // values start at 165 pt.
                    float y = r.Y + 280 * k;
                    foreach (var row in rows)
                    {
                        Text(g, row.Item1, new RectangleF(r.X + 50 * k, y, 110 * k, 20 * k), 11 * k, FontStyle.Bold, StringAlignment.Near, Color.DimGray);
                        Text(g, row.Item2, new RectangleF(r.X + 165 * k, y, r.Width - 215 * k, 40 * k), 11 * k, FontStyle.Regular, StringAlignment.Near);
                        y += 26 * k;
                    }
                    return;
                }
                // The name sits in a band from 38% to 63% of the page height.
                Text(g, name, new RectangleF(r.X + 40 * k, r.Y + r.Height * 0.38f, r.Width - 80 * k, r.Height * 0.25f),
                     32 * k, FontStyle.Bold, StringAlignment.Center);
            });
        }

        public static ServicePage FolderCover(string folder, MacroContext ctx)
            => new ServicePage((g, r, k) =>
            {
                // A small grey label above the folder name, both centred horizontally.
                Text(g, Messages.English? "Folder" : "文件夹", new RectangleF(r.X, r.Y + r.Height * 0.33f, r.Width, 30 * k),
                     14 * k, FontStyle.Regular, StringAlignment.Center, Color.DimGray);
                Text(g, folder, new RectangleF(r.X + 40 * k, r.Y + r.Height * 0.38f, r.Width - 80 * k, r.Height * 0.30f),
                     26 * k, FontStyle.Bold, StringAlignment.Center);
            });

        public static ServicePage Report(RunResult run, bool trial)
        {
            return new ServicePage((g, r, k) =>
            {
                bool en = Messages.English;
                Logo(g, r, k);
                string title = trial ? (en ? "Cmd4Printer trial report" : "Cmd4Printer 试用版报告页") : (en ? "Batch summary" : "批次汇总");
                Text(g, title, new RectangleF(r.X + 40 * k, r.Y + 95 * k, r.Width - 80 * k, 30 * k), 20 * k, FontStyle.Bold);
                var c = run.Counts;
                // The time shown is taken when the page is painted, not when the run finished.
                Text(g, (en ? "Files: " : "文件：") + run.Items.Count + (en ? "   printed: " : "   已提交：") + c["submitted"] +
                      (en ? "   failed: " : "   失败：") + c["failed"] + (en ? "   time: " : "   时间：") +
                      DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "   Run ID: " + run.RunId,
                     new RectangleF(r.X + 40 * k, r.Y + 130 * k, r.Width - 80 * k, 20 * k), 9.5f * k, FontStyle.Regular, StringAlignment.Near, Color.DimGray);
                float y = r.Y + 160 * k;
                // At most 40 items are listed, 15 pt apart from 160 pt, so the last row starts at
                // 745 pt, within A4's 841.89 pt height.
                foreach (var it in run.Items.Take(40))
                {
                    // States other than submitted and failed show their enum name in lower case.
                    string res = it.State == ItemState.Submitted ? (en ? "printed" : "已提交")
                               : it.State == ItemState.Failed ? (en ? "failed" : "失败") : it.State.ToString().ToLowerInvariant();
                    Text(g, it.Index + ". " + Path.GetFileName(it.Source), new RectangleF(r.X + 40 * k, y, r.Width - 190 * k, 16 * k), 9 * k);
                    // Result and page count are right-aligned in a 110 pt column that ends 40 pt
                    // from the right edge.
                    Text(g, res + (it.Pages > 0 ? " · " + it.Pages + (en ? " p." : " 页") : ""), new RectangleF(r.Right - 150 * k, y, 110 * k, 16 * k), 9 * k, FontStyle.Regular, StringAlignment.Far);
                    y += 15 * k;
                }
                // Counts the items left out, so 55 items print "… +15".
                if (run.Items.Count > 40)
                    Text(g, "… +" + (run.Items.Count - 40), new RectangleF(r.X + 40 * k, y, 200 * k, 16 * k), 9 * k);
                if (trial)
                {
                    // An 80 pt tall box starting 130 pt above the bottom, with its text inset 12
                    // pt.
                    var box = new RectangleF(r.X + 40 * k, r.Bottom - 130 * k, r.Width - 80 * k, 80 * k);
                    using (var b = new SolidBrush(Color.FromArgb(225, 231, 238))) g.FillRectangle(b, box);
                    Text(g, en ? "This page is printed by the trial version at the end of each print session.\nActivate a license with: cmd4printer -register <key>" : "试用版在每次打印结束时附加本页。\n激活许可证后不再打印：cmd4printer -register <许可证密钥>", RectangleF.Inflate(box, -12 * k, -12 * k), 11 * k);
                }
            });
        }

        /// <summary>Render the visual designer's cover page (image + text elements, macros resolved).</summary>
        public static ServicePage FromDesign(CoverDesign d, MacroContext ctx)
        {
            // Millimetres to points, so 210 mm becomes about 595.3 pt.
            var size = new SizeF(d.WidthMm / 25.4f * 72, d.HeightMm / 25.4f * 72);
            return new ServicePage((g, r, k) =>
            {
                // The scale comes from the width alone and is used for both axes.
                float pxPerMm = r.Width / d.WidthMm;
                foreach (var el in d.Elements)
                {
                    // Saving and restoring the graphics state keeps each element's translation and
                    // rotation from carrying into the next element.
                    var st = g.Save();
                    float left = r.X + el.X * pxPerMm, top = r.Y + el.Y * pxPerMm;
                    g.TranslateTransform(left, top);
                    // Rotation turns the element around its anchor point at X, Y.
                    if (Math.Abs(el.Rotation) > 0.01f) g.RotateTransform(el.Rotation);
                    // Opacity is clamped to 0–100, so 50 gives alpha 127.
                    int alpha = (int)(255 * Math.Max(0, Math.Min(100, el.Opacity)) / 100f);
                    if (el.Type == "image" && File.Exists(el.Path))
                    {
                        using (Image img = Image.FromFile(el.Path))
                        using (var attr = new ImageAttributes())
                        {
                            // Matrix33 scales the image's own alpha by the element opacity.
                            attr.SetColorMatrix(new ColorMatrix { Matrix33 = alpha / 255f });
                            // A zero height keeps the image's aspect ratio, so a 50 mm width for a
                            // 400×200 px image gives 25 mm of height.
                            float w = el.Width * pxPerMm, h = el.Height > 0 ? el.Height * pxPerMm : w * img.Height / img.Width;
                            g.DrawImage(img, new Rectangle(0, 0, (int)w, (int)h), 0, 0, img.Width, img.Height,
                                        GraphicsUnit.Pixel, attr);
                        }
                    }
                    else if (el.Type == "text")
                    {
                        // Macros are expanded again each time the page is painted.
                        string val = MacroEngine.Expand(el.Text, ctx);
                        // The brush multiplies this colour's own alpha by the element opacity, so
                        // opaque black at 50% gives alpha 127.
                        Color col = ColorParser.Parse(el.Color, Color.Black);
                        var style = (el.Bold ? FontStyle.Bold : FontStyle.Regular) | (el.Italic ? FontStyle.Italic : FontStyle.Regular);
                        // SizePt times k converts points to device pixels.
                        using (var f = new Font(TextOverlay.FontFor(el.Font, val), Math.Max(1, el.SizePt * k), style, GraphicsUnit.Pixel))
                        using (var b = new SolidBrush(Color.FromArgb(alpha * col.A / 255, col)))
                        using (var sf = new StringFormat { Alignment = el.Align == "center" ? StringAlignment.Center : el.Align == "right" ? StringAlignment.Far : StringAlignment.Near })
                        {
                            float w = el.Width > 0 ? el.Width * pxPerMm : r.Width;
                            // The layout box is shifted so X marks its left edge, centre or right
                            // edge according to the alignment; the box is as tall as the page.
                            g.DrawString(val, f, b, new RectangleF(el.Align == "center" ? -w / 2 : el.Align == "right" ? -w : 0, 0, w, r.Height), sf);
                        }
                    }
                    g.Restore(st);
                }
            }, size);
        }
    }
}
