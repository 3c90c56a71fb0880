/*
 * Parses a drawing's bytes as DXF or HPGL into a flat list of shapes, each either a point path or
 * a text label, and then measures the bounding box of every point and text anchor. That box picks
 * the A4 orientation and is stored for rendering. Parsing must finish inside the constructor
 * before the extent is taken, because Render reads only `_ext`, `_page` and the shape list. Render
 * fits the box into the target rectangle at one uniform scale and centres it, flipping Y so that
 * drawing Y grows upward on the page. DXF block definitions are collected while parsing, so later
 * INSERT records can copy their shapes with a transform applied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cmd4Printer.Documents
{
    /// <summary>Technical drawings: DXF R12 (ASCII) and ISO HPGL, parsed to vector
    /// primitives at the drawing's own scale and rendered to the target raster by Graphics.</summary>
    public sealed class CadDocument : IDocument
    {
        /// <summary>
        /// Indexed by ACI colour number. Entries 0 and 7 are black, so the default colour 7 prints
        /// black on paper.
        /// </summary>
        static readonly Color[] Aci = { Color.Black, Color.Red, Color.Yellow,
            Color.Lime, Color.Cyan, Color.Blue, Color.Magenta, Color.Black, Color.Gray, Color.LightGray };
        /// <summary>
        /// One primitive. It is a path when Points is set, or a label when Text is set with At,
        /// Height and Angle. A path's points and a label's anchor share the same drawing units.
        /// </summary>
        sealed class Shape
        {
            /// <summary>
            /// Drawing-unit coordinates. Null for text, in which case the constructor measures At
            /// instead.
            /// </summary>
            public PointF[] Points;
            /// <summary>
            /// Closed paths go to DrawPolygon, which joins the last point back to the first.
            /// </summary>
            public bool Closed;
            public string Text;
            public PointF At;
            /// <summary>
            /// Text height in drawing units, multiplied by the render scale k.
            /// </summary>
            public float Height;
            /// <summary>
            /// Degrees counterclockwise, negated at render time because Y is flipped.
            /// </summary>
            public float Angle;
            public Color Color = Color.Black;
            /// <summary>
            /// Pen width in millimetres, converted to device pixels with pxPerMm. No parser here
            /// sets it.
            /// </summary>
            public float Width = 0.25f;
        }
        /// <summary>
        /// Shapes are drawn in this list's order, which is parse order.
        /// </summary>
        readonly List<Shape> _shapes = new List<Shape>();
        /// <summary>
        /// Drawing-unit bounding box. Width and height are at least 1e-3, so Render's divisions
        /// stay finite.
        /// </summary>
        RectangleF _ext;
        /// <summary>
        /// Page size in points, at 72 per inch.
        /// </summary>
        SizeF _page;

        public int PageCount => 1;
        public string Engine { get; }
        public bool IsRaw => false;
        public byte[] RawData => null;

        /// <summary>
        /// Any extension other than exactly ".dxf" (case-sensitive) goes to the HPGL parser.
        /// </summary>
        public CadDocument(byte[] data, string ext)
        {
            // Encoding.Default depends on the runtime and the machine, so non-ASCII text may
            // decode differently across systems.
            string text = Encoding.Default.GetString(data);
            if (ext == ".dxf") { Engine = "cad-dxf"; ParseDxf(text); }
            else { Engine = "cad-hpgl"; ParseHpgl(text); }

            // A text shape adds only its anchor point to the extent, not the area its glyphs
            // cover.
            var pts = _shapes.SelectMany(s => s.Points ?? new[] { s.At }).ToList();
            if (pts.Count == 0) throw new DocumentException("CORRUPTED_FILE", "drawing is empty");
            float minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
            float minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            // For a single point, minX equals maxX, so w = h = 1e-3. Because w >= h, such a
            // drawing gets landscape.
            float w = Math.Max(maxX - minX, 1e-3f), h = Math.Max(maxY - minY, 1e-3f);
            _ext = new RectangleF(minX, minY, w, h);
            // A4 landscape for wide drawings, A4 portrait otherwise.
            _page = w >= h ? new SizeF(841.89f, 595.28f) : new SizeF(595.28f, 841.89f);
        }

        /// <summary>
        /// Numbers outside 0–9, such as 256, become black. Index 2 (yellow) becomes dark gold
        /// (200,160,0).
        /// </summary>
        static Color AciColor(int i) => i >= 0 && i < Aci.Length ? (i == 2 ? Color.FromArgb(200, 160, 0) : Aci[i]) : Color.Black;

        void ParseDxf(string text)
        {
            // DXF alternates lines: a group code, then its value.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var codes = new List<(int code, string val)>();
            // Lines are taken in fixed pairs. A pair whose code line is not an integer is dropped
            // without shifting alignment, and an odd trailing line is ignored.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (int.TryParse(lines[i].Trim(), out int code))
                    codes.Add((code, lines[i + 1].Trim()));
            }
            // Block names are matched case-insensitively, and a repeated name replaces the earlier
            // definition.
            var blocks = new Dictionary<string, List<Shape>>(StringComparer.OrdinalIgnoreCase);
            var bases = new Dictionary<string, PointF>(StringComparer.OrdinalIgnoreCase);
            int idx = 0;
            string section = null, curBlock = null;
            // Entities go to this list: `_shapes`, or the current block's own list.
            var target = _shapes;
            while (idx < codes.Count)
            {
                var (code, val) = codes[idx];
                // The section name comes from the pair right after SECTION, and both pairs are
                // consumed.
                if (code == 0 && val == "SECTION" && idx + 1 < codes.Count) { section = codes[idx + 1].val; idx += 2; continue; }
                if (code == 0 && val == "ENDSEC") { section = null; idx++; continue; }
                if (section == "BLOCKS" && code == 0 && val == "BLOCK")
                {
                    // read name
                    int j = idx + 1; curBlock = null; float bx = 0, by = 0;
                    // Only the block header (name and base point) is scanned here; its entities
                    // are then read by the normal entity path into the block's own list.
                    while (j < codes.Count && codes[j].code != 0) { if (codes[j].code == 2) curBlock = codes[j].val; if (codes[j].code == 10) bx = ParseNumber(codes[j].val); if (codes[j].code == 20) by = ParseNumber(codes[j].val); j++; }
                    // An unnamed block still receives its entities into this list, but the list is
                    // never registered, so those shapes are dropped.
                    var list = new List<Shape>();
                    if (curBlock != null) { blocks[curBlock] = list; bases[curBlock] = new PointF(bx, by); }
                    target = list; idx = j; continue;
                }
                // ENDBLK sends later entities back to the drawing.
                if (section == "BLOCKS" && code == 0 && val == "ENDBLK") { target = _shapes; idx++; continue; }
                // Pairs in other sections, such as HEADER or TABLES, are skipped one at a time.
                if (section != "ENTITIES" && section != "BLOCKS") { idx++; continue; }

                if (code == 0)
                {
                    string kind = val;
                    // gather entity codes until next
                    var props = new List<(int c, string v)>();
                    // j stops at the next code-0 pair, which begins the next record.
                    int j = idx + 1;
                    while (j < codes.Count && codes[j].code != 0) props.Add(codes[j++]);
                    // Get returns the first value for a code, or null. F then yields 0 for a
                    // missing or unparsable value.
                    string Get(int c) => props.Where(p => p.c == c).Select(p => p.v).FirstOrDefault();
                    float F(int c) => ParseNumber(Get(c));

                    if (kind == "POLYLINE")
                    {
                        // POLYLINE followed by VERTEX records until SEQEND
                        var pts = new List<PointF>();
                        // The scan stops at any pair whose value is SEQEND.
                        while (j < codes.Count && codes[j].val != "SEQEND")
                        {
                            if (codes[j].code == 0 && codes[j].val == "VERTEX")
                            {
                                float x = 0, y = 0;
                                j++;
                                // A vertex missing a 10 or 20 code takes 0 for that coordinate.
                                while (j < codes.Count && codes[j].code != 0) { if (codes[j].code == 10) x = ParseNumber(codes[j].val); if (codes[j].code == 20) y = ParseNumber(codes[j].val); j++; }
                                pts.Add(new PointF(x, y));
                                continue;
                            }
                            j++;
                        }
                        // If SEQEND never appears, j is already past the end, and the outer loop
                        // stops.
                        j++; // skip SEQEND
                        // The colour is read from the POLYLINE header's own group codes.
                        int polyColor = int.TryParse(Get(62), out int pc) ? pc : 7;
                        // Bit 1 of flag code 70 marks a closed path. Polylines with fewer than two
                        // vertices are dropped.
                        if (pts.Count > 1) target.Add(new Shape { Points = pts.ToArray(), Closed = (int.TryParse(Get(70), out int flags) && (flags & 1) != 0), Color = AciColor(polyColor) });
                        idx = j;
                        continue;
                    }

                    int color = int.TryParse(Get(62), out int parsed) ? parsed : 7;
                    Color entityColor = AciColor(color);
                    switch (kind)
                    {
                        case "LINE":
                            // Codes 10/20 give the start point and 11/21 the end point.
                            target.Add(new Shape { Points = new[] { new PointF(F(10), F(20)), new PointF(F(11), F(21)) }, Color = entityColor }); break;
                        case "CIRCLE":
                            target.Add(new Shape { Points = Arc(F(10), F(20), F(40), 0, 360), Closed = true, Color = entityColor }); break;
                        case "ARC":
                            // Codes 50 and 51 are the start and end angles in degrees, drawn
                            // counterclockwise.
                            target.Add(new Shape { Points = Arc(F(10), F(20), F(40), F(50), F(51)), Color = entityColor }); break;
                        case "ELLIPSE":
                        {
                            // Codes 11/21 give the major-axis end as a vector from the centre, and
                            // code 40 is the minor/major ratio. Parameters 41/42 are radians,
                            // defaulting to a full turn.
                            float cx = F(10), cy = F(20), mx = F(11), my = F(21), ratio = F(40);
                            float s = Get(41) != null ? F(41) : 0f;
                            float e = Get(42) != null ? F(42) : (float)(2 * Math.PI);
                            var pts = new List<PointF>();
                            // 72 steps yield 73 points, so both ends of the parameter range are
                            // included.
                            int steps = 72;
                            for (int k = 0; k <= steps; k++)
                            {
                                double t = s + (e - s) * k / steps;
                                // Each point is the centre plus M·cos t plus ratio·(−my, mx)·sin
                                // t. For example, with M = (2,0), ratio 0.5 and t = π/2, the point
                                // is (cx, cy+1).
                                pts.Add(new PointF((float)(cx + mx * Math.Cos(t) - my * ratio * Math.Sin(t)),
                                                   (float)(cy + my * Math.Cos(t) + mx * ratio * Math.Sin(t))));
                            }
                            target.Add(new Shape { Points = pts.ToArray(), Color = entityColor }); break;
                        }
                        case "LWPOLYLINE":
                        {
                            // Vertices are repeated 10/20 codes in file order. Zip pairs them and
                            // stops at the shorter list.
                            var xs = props.Where(p => p.c == 10).Select(p => ParseNumber(p.v)).ToList();
                            var ys = props.Where(p => p.c == 20).Select(p => ParseNumber(p.v)).ToList();
                            var pts = xs.Zip(ys, (x, y) => new PointF(x, y)).ToArray();
                            if (pts.Length > 1) target.Add(new Shape { Points = pts, Closed = (int.TryParse(Get(70), out int flags) && (flags & 1) != 0), Color = entityColor });
                            break;
                        }
                        case "SPLINE":
                        {
                            // Codes 10/20 are the spline's control points, which are joined with
                            // straight segments rather than evaluated as a curve.
                            var xs = props.Where(p => p.c == 10).Select(p => ParseNumber(p.v)).ToList();
                            var ys = props.Where(p => p.c == 20).Select(p => ParseNumber(p.v)).ToList();
                            var pts = xs.Zip(ys, (x, y) => new PointF(x, y)).ToArray();
                            if (pts.Length > 1) target.Add(new Shape { Points = pts, Color = entityColor });
                            break;
                        }
                        case "POINT":
                            // A point becomes a small 0.5-unit circle. Arc over 0–360 already ends
                            // where it starts.
                            target.Add(new Shape { Points = Arc(F(10), F(20), 0.5f, 0, 360), Color = entityColor }); break;
                        case "TEXT":
                        case "MTEXT":
                        {
                            // Code 3 continuation chunks and code 1 text are concatenated in file
                            // order.
                            string t = string.Concat(props.Where(p => p.c == 3 || p.c == 1).Select(p => p.v));
                            // Strip MTEXT inline codes ({\f..;}, \P) so the text draws readable.
                            t = Regex.Replace(t, @"\\P", "\n");
                            // Removes backslash-letter codes up to their semicolon, plus braces.
                            // For example, "{\fArial;Hi}" becomes "Hi".
                            t = Regex.Replace(t, @"\\[A-Za-z][^;]*;|[{}]", "");
                            // Height is floored at 0.1 drawing units, and code 50 sets the
                            // rotation in degrees.
                            target.Add(new Shape { Text = t, At = new PointF(F(10), F(20)),
                                            Height = Math.Max(F(40), 0.1f), Angle = F(50), Color = entityColor });
                            break;
                        }
                        case "INSERT":
                        {
                            // Only blocks already read can be inserted, and their shapes are
                            // copied at the time of insertion.
                            string blk = Get(2);
                            if (blk != null && blocks.TryGetValue(blk, out var defs))
                            {
                                // Scale factors default to 1 when codes 41/42 are absent.
                                float ix = F(10), iy = F(20), sx = Get(41) != null ? F(41) : 1f, sy = Get(42) != null ? F(42) : 1f;
                                PointF bp = bases[blk];
                                float rot = F(50) * (float)Math.PI / 180f;
                                PointF FromBlock(PointF p)
                                {
                                    // The block's base point lands on the insertion point; scale
                                    // is applied before rotation and translation, matching the DXF
                                    // insert order.
                                    float x = (p.X - bp.X) * sx, y = (p.Y - bp.Y) * sy;
                                    // Example: base point (0,0), p = (1,0), sx = 2, rotation 90°
                                    // and insertion point (10,10) give x = 2, y = 0, which lands
                                    // at (10,12).
                                    return new PointF(ix + x * (float)Math.Cos(rot) - y * (float)Math.Sin(rot),
                                                      iy + x * (float)Math.Sin(rot) + y * (float)Math.Cos(rot));
                                }
                                // An INSERT inside a block adds already-transformed copies to that
                                // block, so nested inserts resolve if the inner block was defined
                                // first.
                                foreach (var s in defs)
                                {
                                    // Text height scales with sy only, and the insert rotation in
                                    // degrees is added to the text angle.
                                    target.Add(new Shape
                                    {
                                        Points = s.Points?.Select(FromBlock).ToArray(),
                                        Closed = s.Closed,
                                        Text = s.Text,
                                        At = FromBlock(s.At),
                                        Height = s.Height * sy,
                                        Angle = s.Angle + F(50),
                                        Color = s.Color,
                                    });
                                }
                            }
                            break;
                        }
                    }
                    // Parsing resumes at the record that follows this entity's group codes.
                    idx = j;
                    continue;
                }
                // A stray non-zero pair outside any record is skipped.
                idx++;
            }
        }

        /// <summary>
        /// Angles are in degrees. An end angle at or below the start gains 360°, so equal angles
        /// give a full circle. There is roughly one step per 5°, with at least 8. For example,
        /// 350→10 becomes 350→370, which gives 8 steps and 9 points.
        /// </summary>
        static PointF[] Arc(float cx, float cy, float r, float a0Deg, float a1Deg)
        {
            if (a1Deg <= a0Deg) a1Deg += 360;
            int steps = Math.Max(8, (int)((a1Deg - a0Deg) / 5));
            var pts = new PointF[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                double a = (a0Deg + (a1Deg - a0Deg) * i / steps) * Math.PI / 180;
                pts[i] = new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
            }
            return pts;
        }

        // ---------------- HPGL ----------------
        void ParseHpgl(string text)
        {
            // Pen-down flag, absolute/relative mode, current position, and the points of the open
            // stroke.
            bool down = false, rel = false;
            PointF pos = PointF.Empty;
            var current = new List<PointF>();
            // Pen 1 maps to ACI 7 (black). Any other pen number is used directly as an ACI index.
            int pen = 1;

            // Strokes of one point are discarded. The colour comes from the pen at flush time,
            // which is why SP flushes before it switches pens.
            void Flush() { if (current.Count > 1) _shapes.Add(new Shape { Points = current.ToArray(), Color = AciColor(pen == 1 ? 7 : pen) }); current = new List<PointF>(); }

            // A command is two letters followed by parameters, ended by a semicolon, the next
            // command, or the end of the text; label text (LB) runs to ETX (0x03).
            foreach (Match m in Regex.Matches(text, @"([A-Za-z]{2})((?<=[Ll][Bb])[^\x03]*\x03?|[^;A-Za-z\x03]*)(?:;|(?=[A-Za-z]{2})|$|(?<=\x03))"))
            {
                string cmd = m.Groups[1].Value.ToUpperInvariant();
                // Parameters split on commas and spaces, and a non-numeric token counts as 0. For
                // LB the numbers are ignored.
                var nums = m.Groups[2].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(ParseNumber).ToList();
                switch (cmd)
                {
                    // IN moves to the origin and lifts the pen.
                    case "IN": Flush(); pos = PointF.Empty; down = false; break;
                    // SP without a number selects pen 1.
                    case "SP": Flush(); pen = nums.Count > 0 ? (int)nums[0] : 1; break;
                    case "PA":
                    case "PR":
                        // The mode persists for later PU/PD coordinates, and the move draws or not
                        // according to the current pen state.
                        rel = cmd == "PR";
                        Move(nums);
                        break;
                    case "PU": Flush(); down = false; Move(nums); break;
                    // A new stroke starts at the current position, so the first segment begins
                    // where the pen went down.
                    case "PD": down = true; if (current.Count == 0) current.Add(pos); Move(nums); break;
                    case "CI":
                        // The radius is the first parameter, centred on the current position. The
                        // circle takes the default black, not the pen colour.
                        if (nums.Count > 0) { Flush(); _shapes.Add(new Shape { Points = Arc(pos.X, pos.Y, nums[0], 0, 360), Closed = true }); }
                        break;
                    // The label sits at the current position with a fixed height of 120 drawing
                    // units and no rotation.
                    case "LB": _shapes.Add(new Shape { Text = m.Groups[2].Value.TrimEnd('\x03'), At = pos, Height = 120 }); break;
                }
            }
            // Emits a stroke still open at the end of the input.
            Flush();

            void Move(List<float> nums)
            {
                // Coordinates are consumed in pairs, and a leftover single number is ignored.
                for (int i = 0; i + 1 < nums.Count; i += 2)
                {
                    pos = rel ? new PointF(pos.X + nums[i], pos.Y + nums[i + 1]) : new PointF(nums[i], nums[i + 1]);
                    if (down) current.Add(pos); else Flush();
                }
            }
        }

        /// <summary>
        /// The invariant culture keeps "1.5" readable under comma-decimal locales. Null or
        /// unparsable input gives 0.
        /// </summary>
        internal static float ParseNumber(string v) => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? d : 0f;

        // ---------------- Render ----------------
        public SizeF GetPageSize(int index) => _page;

        /// <summary>
        /// index is not used, since there is one page.
        /// </summary>
        public void Render(int index, IntPtr hdc, RectangleF target)
        {
            using (var g = Graphics.FromHdc(hdc))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The margin is 2% of the target width, applied to all four sides.
                float margin = target.Width * 0.02f;
                var area = RectangleF.Inflate(target, -margin, -margin);
                // Example: a 1000×700 target gives a 960×660 area, and a 200×100 extent gives k =
                // min(4.8, 6.6) = 4.8.
                float k = Math.Min(area.Width / _ext.Width, area.Height / _ext.Height);
                float ox = area.X + (area.Width - _ext.Width * k) / 2;
                // oy is the bottom of the centred drawing, because Y is flipped. Continuing the
                // example, oy = 20 + (660+480)/2 = 590.
                float oy = area.Y + (area.Height + _ext.Height * k) / 2;
                PointF ToDevice(PointF p) => new PointF(ox + (p.X - _ext.X) * k, oy - (p.Y - _ext.Y) * k);

                // Page width in points becomes millimetres. For example, 841.89 pt is 297 mm, so a
                // 1000-px target gives about 3.37 px/mm, and a 0.25 mm pen becomes 0.84 px, raised
                // to 1.
                float pxPerMm = target.Width / ((_page.Width / 72f) * 25.4f);

                foreach (var s in _shapes)
                {
                    if (s.Points != null && s.Points.Length > 1)
                    {
                        using (var pen = new Pen(s.Color, Math.Max(1f, s.Width * pxPerMm)))
                        {
                            var pts = s.Points.Select(ToDevice).ToArray();
                            if (s.Closed) g.DrawPolygon(pen, pts); else g.DrawLines(pen, pts);
                        }
                    }
                    if (s.Text != null && s.Text.Length > 0)
                    {
                        var p = ToDevice(s.At);
                        // Font pixel height is the drawing-unit height times k, and at least 1.
                        float fh = Math.Max(1f, s.Height * k);
                        using (var font = new Font("Arial", fh, GraphicsUnit.Pixel))
                        using (var br = new SolidBrush(s.Color))
                        {
                            // Save/Restore keeps this label's transform from affecting later
                            // shapes.
                            var st = g.Save();
                            g.TranslateTransform(p.X, p.Y);
                            // Negated because the Y flip turns counterclockwise drawing angles
                            // clockwise on the device.
                            g.RotateTransform(-s.Angle);
                            // DrawString's y is the top of the text box, so offsetting by −fh puts
                            // the box's bottom at the anchor.
                            g.DrawString(s.Text, font, br, 0, -fh);
                            g.Restore(st);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All resources are created and disposed within Render, so nothing is held here.
        /// </summary>
        public void Dispose() { }
    }
}
