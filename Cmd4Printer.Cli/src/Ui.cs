using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cmd4Printer.Cli
{
    // Shared visual language for the GUI settings window and the print-preview dialog: one accent
    // colour, one set of fonts (Segoe UI for English, Microsoft YaHei UI for Chinese), Fluent-ish
    // controls.
    internal static class Ui
    {
        public static readonly Color Accent = Color.FromArgb(0x1F, 0x4A, 0x70);
        public static readonly Color AccentHover = Color.FromArgb(0x2A, 0x5D, 0x8C);
        public static readonly Color AccentSoft = Color.FromArgb(0xE8, 0xEF, 0xF7);
        public static readonly Color NavBack = Color.FromArgb(0xF4, 0xF6, 0xF9);
        public static readonly Color Border = Color.FromArgb(0xD5, 0xDD, 0xE6);
        public static readonly Color Text = Color.FromArgb(0x1F, 0x29, 0x33);
        public static readonly Color Muted = Color.FromArgb(0x5B, 0x66, 0x70);
        public static readonly Color Ok = Color.FromArgb(0x2E, 0x7D, 0x32);
        public static readonly Color Error = Color.FromArgb(0xB7, 0x1C, 0x1C);
        public static readonly Color Canvas = Color.FromArgb(0xE1, 0xE7, 0xEE);

        // Segoe UI has no Chinese glyphs; Microsoft YaHei UI has no useful Latin design beyond that.
        public static string Family { get { return Messages.English ? "Segoe UI" : "Microsoft YaHei UI"; } }

        /// <summary>
        /// Every getter goes through EnsureFonts, so a language switch takes effect on the next
        /// read.
        /// </summary>
        public static Font Body { get { EnsureFonts(); return _body; } }
        public static Font BodyBold { get { EnsureFonts(); return _bodyBold; } }
        public static Font Small { get { EnsureFonts(); return _small; } }
        public static Font Title { get { EnsureFonts(); return _title; } }
        public static Font Section { get { EnsureFonts(); return _section; } }
        public static Font Nav { get { EnsureFonts(); return _nav; } }
        public static Font Brand { get { EnsureFonts(); return _brand; } }

        // The two languages use different default font families (Segoe UI has no CJK glyphs and
        // Microsoft YaHei UI has no useful Latin design beyond that), so the cached fonts must be
        // rebuilt whenever the language flips — otherwise an English UI keeps a YaHei UI body font.
        private static bool? _fontsEnglish;
        private static Font _body, _bodyBold, _small, _title, _section, _nav, _brand;

        private static void EnsureFonts()
        {
            // _fontsEnglish starts null, which never equals a bool, so the first call always
            // builds the fonts. Later calls rebuild only when Messages.English has changed.
            if (_fontsEnglish == Messages.English) { return; }

            _fontsEnglish = Messages.English;
            string family = Family;
            _body = new Font(family, 9.0f);
            _bodyBold = new Font(family, 9.0f, FontStyle.Bold);
            _small = new Font(family, 8.5f);
            _title = new Font(family, 15.0f);            // page / dialog headline
            _section = new Font(family, 10.0f, FontStyle.Bold);
            _nav = new Font(family, 10.0f);
            _brand = new Font(family, 12.0f, FontStyle.Bold);
        }

        /// <summary>
        /// With wrap, the width is capped at 560 px and the height is unlimited, so AutoSize breaks
        /// long text into lines. Without wrap, Size.Empty sets no cap and the label stays one line
        /// as wide as its text.
        /// </summary>
        public static Label Label(string text, Font font = null, Color? color = null, bool wrap = false)
        {
            Label label = new Label { Text = text };
            label.Font = font ?? Body;
            label.ForeColor = color ?? Text;
            label.AutoSize = true;
            label.Margin = new Padding(0, 6, 12, 6);
            label.MaximumSize = wrap ? new Size(560, 0) : Size.Empty;
            // Anchored only to the left, the label is centred vertically in a table cell rather
            // than stretched.
            label.Anchor = AnchorStyles.Left;
            return label;
        }

        // A section header: accent text with generous space above it.
        public static Label SectionTitle(string text)
        {
            return new Label
            {
                Text = text,
                Font = Section,
                ForeColor = Accent,
                AutoSize = true,
                Margin = new Padding(0, 16, 0, 6)
            };
        }

        public static Button Button(string text, EventHandler click, bool primary = false)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // FlatAppearance colours apply only with FlatStyle.Flat, and BackColor only with
            // UseVisualStyleBackColor off. Both are needed for the custom colours to show.
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.Font = primary ? BodyBold : Body;
            button.Padding = new Padding(14, 4, 14, 4);
            button.Margin = new Padding(6, 0, 0, 0);
            button.Cursor = Cursors.Hand;
            if (primary)
            {
                button.BackColor = Accent;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = Accent;
                button.FlatAppearance.MouseOverBackColor = AccentHover;
                // Pressing a primary button returns it to the base accent, a visible change from
                // the hover shade.
                button.FlatAppearance.MouseDownBackColor = Accent;
            }
            else
            {
                button.BackColor = Color.White;
                button.ForeColor = Text;
                button.FlatAppearance.BorderColor = Border;
                button.FlatAppearance.MouseOverBackColor = AccentSoft;
                button.FlatAppearance.MouseDownBackColor = Border;
            }
            // With GrowAndShrink this is only a floor: short captions get a uniform 84×30, and
            // longer text still widens the button.
            button.MinimumSize = new Size(84, 30);
            // click may be null for a button wired up later.
            if (click != null) { button.Click += click; }
            return button;
        }

        // Flat, borderless text button ("Browse…", "Undo", "Forget") so a row of them doesn't
        // crowd the right-hand edge the way bordered push-buttons do.
        public static Button LinkButton(string text, EventHandler click)
        {
            Button button = Button(text, click);
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.Transparent;
            button.ForeColor = Accent;
            // A width floor of 0 lets a short link caption shrink below the 84 px push-button
            // minimum. The height stays 30 so it lines up with buttons in the same row.
            button.MinimumSize = new Size(0, 30);
            button.Padding = new Padding(8, 4, 8, 4);
            return button;
        }

        public static void StyleGrid(DataGridView g)
        {
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.FixedSingle;
            g.GridColor = Color.FromArgb(0xEA, 0xEE, 0xF3);
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            // With header visual styles on, the header colours and font set below would be
            // ignored.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = AccentSoft;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Accent;
            g.ColumnHeadersDefaultCellStyle.Font = BodyBold;
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 0, 0);
            g.DefaultCellStyle.Font = Body;
            g.DefaultCellStyle.ForeColor = Text;
            g.DefaultCellStyle.SelectionBackColor = AccentSoft;
            g.DefaultCellStyle.SelectionForeColor = Text;
            g.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(0xFA, 0xFB, 0xFD);
            // Keep row/header height proportional to the font at the current DPI, so scaling up
            // (e.g. 150%) doesn't leave a tall font floating in a fixed-pixel-height cell.
            float scale = 1f;
            // CreateGraphics can throw when no window handle can be made, and the scale then stays
            // 1 (96 dpi). At 144 dpi the scale is 1.5, giving 45 px rows and 48 px headers.
            try { using (Graphics dpi = g.CreateGraphics()) { scale = dpi.DpiY / 96f; } } catch (Exception) { }
            g.RowTemplate.Height = (int)Math.Round(30f * scale);
            // The header height is honoured only with resizing disabled, so this mode is set
            // before ColumnHeadersHeight.
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = (int)Math.Round(32f * scale);
            g.RowHeadersVisible = false;
            g.AllowUserToResizeRows = false;
            g.Margin = new Padding(0);
        }

        // A white panel with a thin border drawn around its edge.
        public sealed class Card : Panel
        {
            public Card()
            {
                BackColor = Color.White;
                Padding = new Padding(16);
                DoubleBuffered = true;
                // ResizeRedraw repaints the whole card on resize; otherwise old border edges would
                // remain where the card grew.
                ResizeRedraw = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                using (Pen border = new Pen(Ui.Border))
                {
                    // A 1 px pen draws the right and bottom edges at X+width and Y+height.
                    // Reducing both by one keeps those edges inside the client area.
                    e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }
            }
        }

        // One row of the left-side navigation: a flat button with an accent bar down its left edge
        // when it's the current page, and a pale fill on hover.
        public sealed class NavButton : Button
        {
            private bool _selected;

            public bool Selected
            {
                get { return _selected; }
                // Repaint at once so the accent bar and bold text follow the selection.
                set { _selected = value; Invalidate(); }
            }

            public NavButton(string text)
            {
                Text = text;
                FlatStyle = FlatStyle.Flat;
                Font = Nav;
                TextAlign = ContentAlignment.MiddleLeft;
                Cursor = Cursors.Hand;
                Height = 40;
                Dock = DockStyle.Top;
                Padding = new Padding(18, 0, 0, 0);
                UseVisualStyleBackColor = false;
                BackColor = NavBack;
                FlatAppearance.BorderSize = 0;
                FlatAppearance.MouseOverBackColor = Color.FromArgb(0xEA, 0xEE, 0xF4);
                FlatAppearance.MouseDownBackColor = AccentSoft;
                // A real control, not a decorative label — if this were TabStop = false,
                // keyboard-only users would be stuck on the first section button.
                TabStop = true;
            }

            /// <summary>
            /// The whole face is painted here without base.OnPaint, so the button's own flat
            /// rendering never shows.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Hover is read from the cursor position at paint time. The enter and leave
                // overrides only trigger the repaint.
                g.Clear(_selected ? AccentSoft : (ClientRectangle.Contains(PointToClient(Cursor.Position)) ? Color.FromArgb(0xEA, 0xEE, 0xF4) : NavBack));
                if (_selected)
                {
                    using (SolidBrush bar = new SolidBrush(Accent))
                    {
                        // The bar is 4 px wide and inset 6 px top and bottom. The 18 px left
                        // padding keeps the text clear of it.
                        g.FillRectangle(bar, 0, 6, 4, Height - 12);
                    }
                }
                using (Font bold = _selected ? new Font(Nav, FontStyle.Bold) : null)
                    TextRenderer.DrawText(g, Text, bold ?? Nav, new Rectangle(Padding.Left, 0, Width - Padding.Left, Height), _selected ? Accent : Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if (Focused && ShowFocusCues)
                {
                    ControlPaint.DrawFocusRectangle(g, new Rectangle(4, 4, Width - 8, Height - 8));
                }
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }

            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
        }

        // Draws an orientation-correct sheet of paper (plus up to two cascaded sheets behind it when
        // several copies are queued), centred in the given area.
        public static void PaintPaper(Graphics g, Rectangle area, bool landscape, bool gray, bool duplex, int copies)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Sheet size comes from a quarter of the shorter side, with the long edge 2 units and
            // the short edge 1.45. A 400×300 area gives 75, so portrait is 108×150 and landscape
            // 150×108.
            int shortSide = Math.Min(area.Width, area.Height) / 4;
            int w = landscape ? shortSide * 2 : (int)(shortSide * 1.45);
            int h = landscape ? (int)(shortSide * 1.45) : shortSide * 2;
            // Clamped to 1..3, so zero or negative copies still draw one sheet and large counts no
            // more than three.
            int layers = Math.Min(3, Math.Max(1, copies));
            // Each extra layer shifts 16 px right and 12 px down, and the centring subtracts that
            // spread so the whole stack is centred. Three layers add 32×24.
            int left = area.X + (area.Width - w - (layers - 1) * 16) / 2;
            int top = area.Y + (area.Height - h - (layers - 1) * 12) / 2;
            // Back sheets are drawn first, so the front sheet (layer 0, top-left) ends up on top.
            for (int layer = layers - 1; layer >= 0; layer--)
            {
                Rectangle sheet = new Rectangle(left + layer * 16, top + layer * 12, w, h);
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(28, 0, 0, 0)))
                {
                    g.FillRectangle(shadow, sheet.X + 3, sheet.Y + 3, sheet.Width, sheet.Height);
                }
                g.FillRectangle(Brushes.White, sheet);
                using (Pen border = new Pen(Ui.Border))
                {
                    g.DrawRectangle(border, sheet);
                }
                using (SolidBrush tint = new SolidBrush(gray ? Color.FromArgb(150, 150, 150) : Color.FromArgb(70, 130, 180)))
                {
                    g.FillRectangle(tint, sheet.X + w / 10, sheet.Y + h / 10, w / 3, h / 7);
                }
                using (Pen ruler = new Pen(Color.FromArgb(205, 210, 216), 2f))
                {
                    for (int line = 0; line < 6; line++)
                    {
                        // Ruled lines start 10 px below the colour block and are h/11 apart. Any
                        // line within 10 px of the sheet bottom is skipped.
                        int y = sheet.Y + h / 10 + h / 7 + 10 + line * (h / 11);
                        if (y < sheet.Bottom - 10)
                        {
                            g.DrawLine(ruler, sheet.X + w / 10, y, sheet.Right - w / 10, y);
                        }
                    }
                }
            }
            if (duplex)
            {
                // The label sits at the bottom-left of the whole area, not on the sheet.
                TextRenderer.DrawText(g, Messages.English ? "double-sided" : "双面", Small, new Point(area.X + 8, area.Bottom - 22), Muted);
            }
        }
    }
}
