/*
 * Describes the parameters of each -oper operation and holds one parsed operation with its values.
 * Ops maps each operation name to an array of ParamDef entries built by P, which gives every entry
 * the switch "oper.<name>" and looks up its English help in En by the Chinese text. The parser's
 * AddOper checks names against Ops, fetches definitions with Find, asks SuggestOp or SuggestKey
 * for a hint on a miss, and stores validated values in an OperSpec's Params. OperSpec.Get then
 * reads those values and falls back through Default to the catalog default for any key the user
 * left out. All catalog data is built once by static initializers and is not changed by the shown
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cmd4Printer.CommandLine
{
    /// <summary>
    /// One -oper operation with its "key:value" parameters.
    /// </summary>
    public sealed class OperSpec
    {
        /// <summary>
        /// AddOper sets this only to a lower-cased name already found in Ops, so Get and Find can
        /// always resolve it against the catalog.
        /// </summary>
        public string Name;                                        // "watermark", "resize", "crop", "rotate", "rasterize", "textwatermark", "barcode"
        /// <summary>
        /// Keys ignore case, so "HAlign:" and "halign:" replace each other.
        /// </summary>
        public Dictionary<string, string> Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Parameter value; missing keys fall back to the catalog default.</summary>
        public string Get(string key)
        {
            // Stored values have already been through Validate in AddOper, so they are in
            // canonical form, e.g. "TRUE" is stored as "yes" and " 075 " as "75"; a default comes
            // straight from the catalog and is not normalised.
            string v;
            // A key with no default in the catalog gives "", not null.
            return Params.TryGetValue(key, out v) ? v : OperCatalog.Default(Name, key);
        }

        /// <summary>
        /// An operation with no parameters gives its name followed by one trailing space, e.g.
        /// "crop ".
        /// </summary>
        public override string ToString()
        {
            // Gives the form "name key:value ..." in dictionary order; it is not escaped, so
            // values with spaces cannot be parsed back.
            return Name + " " + string.Join(" ", Params.Select(p => p.Key + ":" + p.Value));
        }
    }

    /// <summary>
    /// -oper operation catalog: parameter keys, types, defaults and allowed values per operation.
    /// </summary>
    public static class OperCatalog
    {
        // Default colours in the r:,g:,b:,a: form.
        private const string Black = "r:0,g:0,b:0,a:255";
        /// <summary>
        /// Used as the default fill and background colour for several operations; rotate uses its
        /// own three-component form without alpha instead.
        /// </summary>
        private const string White = "r:255,g:255,b:255,a:255";
        /// <summary>
        /// The Chinese text is also the lookup key for the English text; if the lookup fails the
        /// English help falls back to the Chinese.
        /// </summary>
        private static ParamDef P(string op, string key, ParamType t, string def, string zh, string[] values = null,
                                  int min = int.MinValue, int max = int.MaxValue)
        {
            // min and max default to the int extremes, which Validate treats as unbounded and so
            // shows no range in its error message.
            string en;
            // Every operation parameter gets the switch "oper.<name>", which Validate and Example
            // rely on to tell it apart from plain switches.
            return new ParamDef("oper." + op, key, t, def, zh, En.TryGetValue(zh, out en) ? en : zh,
                                values: values, minInt: min, maxInt: max);
        }
        /// <summary>
        /// Both lookups ignore case: the operation through the comparer of Ops and the key through
        /// the ordinal ignore-case comparison below.
        /// </summary>
        public static ParamDef Find(string op, string key)
        {
            ParamDef[] defs;
            // An unknown operation gives null; AddOper only creates an OperSpec for a name found
            // in Ops, so lookups made through an OperSpec always get past this check.
            if (!Ops.TryGetValue(op, out defs)) return null;
            // Keys ignore case; the first match wins if a key is listed twice.
            return defs.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get relies on this for missing keys; e.g. Default("watermark", "opacity") gives "100",
        /// and Default("watermark", "nosuch") gives "".
        /// </summary>
        public static string Default(string op, string key)
        {
            // Unknown operations and unknown keys both give "".
            return Find(op, key)?.Default ?? "";
        }

        /// <summary>
        /// Called from AddOper only when no operation is open and the word is not a known name, so
        /// the hint ends up in the unknown-parameter warning.
        /// </summary>
        public static string SuggestOp(string name)
        {
            // A tie keeps the first candidate in dictionary order.
            string best = null; int bestDist = int.MaxValue;
            // Every operation name is measured against the lower-cased input, so the result is
            // simply the closest name under the distance limit.
            foreach (var k in Ops.Keys)
            {
                // Only the input is lower-cased, because the catalog keys are already lower-case.
                int d = ParamCatalog.Levenshtein(name.ToLowerInvariant(), k);
                if (d < bestDist) { bestDist = d; best = k; }
            }
            // A suggestion is given only within an edit distance of 3; e.g. "watermrk" gives
            // "watermark", and "xyz" gives nothing.
            return bestDist <= 3 ? best : null;
        }

        /// <summary>
        /// Called from AddOper when a key:value pair names a key the open operation lacks; e.g.
        /// "halgn" for watermark gives "halign", one insertion away.
        /// </summary>
        public static string SuggestKey(string op, string key)
        {
            ParamDef[] defs;
            // An unknown operation yields no hint rather than an error.
            if (!Ops.TryGetValue(op, out defs)) return null;
            // If no key is checked, best stays null and bestDist stays int.MaxValue, so the limit
            // below rejects it.
            string best = null; int bestDist = int.MaxValue;
            // Keys are checked in declaration order, and the strict comparison below keeps the
            // earliest key on a tie.
            foreach (var d in defs)
            {
                // Only the input is lower-cased; the catalog keys are written in lower case, so
                // the distance ignores the case the user typed.
                int dist = ParamCatalog.Levenshtein(key.ToLowerInvariant(), d.Key);
                if (dist < bestDist) { bestDist = dist; best = d.Key; }
            }
            // The same distance limit of 3 applies to keys as to operation names.
            return bestDist <= 3 ? best : null;
        }

        /// <summary>
        /// These arrays and En must stay declared above Ops, because static field initializers run
        /// in textual order and Ops calls P, which reads En and passes these arrays; declared
        /// below, they would still be null at that point.
        /// </summary>
        private static readonly string[] YesNo = { "yes", "no" };
        /// <summary>
        /// Enum values must be lower case, since Validate lower-cases the input and then compares
        /// it exactly against these entries.
        /// </summary>
        private static readonly string[] HAlign = { "left", "center", "right" };
        /// <summary>
        /// The first entry of each array is the example value Validate shows for a bad enum, e.g.
        /// "top" here.
        /// </summary>
        private static readonly string[] VAlign = { "top", "center", "bottom" };
        /// <summary>
        /// Bool parameters also receive YesNo so that the ignored-value warning in AddOper can list
        /// "yes | no" from def.Values.
        /// </summary>
        private static readonly string[] Dir = { "ccw", "cw" };
        /// <summary>
        /// Shared by watermark, textwatermark and barcode, so a change here alters the accepted
        /// values of all three operations.
        /// </summary>
        private static readonly string[] ZOrder = { "foreground", "background" };
        /// <summary>
        /// Public, so other code can list the barcode formats; the first entry is also the example
        /// shown for a bad format.
        /// </summary>
        public static readonly string[] BarcodeFormats =
        {
            "code_128", "aztec", "codabar", "code_39", "code_93", "data_matrix", "ean_8", "ean_13", "itf",
            "maxicode", "pdf_417", "qr_code", "rss_14", "rss_expanded", "upc_a", "upc_e", "all_1d",
            "upc_ean_extension", "msi", "plessey", "imb", "pharma_code"
        };

        // English help texts, keyed by the Chinese ones.
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "页码范围", "Page range" },
            { "水印图片（PNG/JPG/BMP/GIF，或 PDF 首页）", "Watermark image (PNG/JPG/BMP/GIF, or the first page of a PDF)" },
            { "水平对齐", "Horizontal alignment" },
            { "垂直对齐", "Vertical alignment" },
            { "水平偏移（页宽 %）", "Horizontal offset (% of page width)" },
            { "垂直偏移（页高 %）", "Vertical offset (% of page height)" },
            { "大小（页面宽高 %，-1 原始尺寸）", "Size (% of page size, -1 = original size)" },
            { "旋转角度", "Rotation angle" },
            { "方向", "Direction" },
            { "混合方式：alphablend / overdraw", "Blend method: alphablend / overdraw" },
            { "层级", "Z-order" },
            { "不透明度 %（增强）", "Opacity % (extension)" },
            { "水印文字（支持宏）", "Watermark text (macros supported)" },
            { "字体", "Font" },
            { "字号", "Font size" },
            { "字号单位：points / percents（页高 %）", "Font size units: points / percents (% of page height)" },
            { "粗体", "Bold" },
            { "斜体", "Italic" },
            { "下划线", "Underline" },
            { "文字颜色 r:,g:,b:,a: 或 #RRGGBB[AA]", "Text color r:,g:,b:,a: or #RRGGBB[AA]" },
            { "背景颜色", "Background color" },
            { "边框", "Border" },
            { "新尺寸 \"宽 高\"", "New size \"width height\"" },
            { "单位", "Units" },
            { "适配方式", "Fit mode" },
            { "适配对齐", "Fit alignment" },
            { "原图较小时不放大", "Do not enlarge smaller images" },
            { "缩放算法", "Resampling method" },
            { "填充色", "Fill color" },
            { "裁切方式", "Crop method" },
            { "左", "Left" },
            { "上", "Top" },
            { "右", "Right" },
            { "下", "Bottom" },
            { "宽", "Width" },
            { "高", "Height" },
            { "autocrop 采样色", "Autocrop sample color" },
            { "autocrop 容差", "Autocrop tolerance" },
            { "旋转角度 0-360", "Rotation angle 0-360" },
            { "背景色", "Background color" },
            { "光栅化分辨率", "Rasterization resolution" },
            { "质量 %", "Quality %" },
            { "抗锯齿", "Antialiasing" },
            { "条码内容（支持宏）", "Barcode contents (macros supported)" },
            { "码制", "Barcode format" },
            { "字号（条码高度 %）", "Font size (% of barcode height)" },
            { "GS1 格式", "GS1 format" },
            { "显示内容文字", "Show the contents as text" },
            { "大小（页面宽高 %）", "Size (% of page size)" },
            { "宽高比 X", "Aspect ratio X" },
            { "宽高比 Y", "Aspect ratio Y" },
            { "条码颜色", "Barcode color" },
        };

        /// <summary>
        /// Operation names ignore case here, but AddOper lower-cases them first anyway.
        /// </summary>
        public static readonly Dictionary<string, ParamDef[]> Ops = new Dictionary<string, ParamDef[]>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "watermark", new[]
                {
                    P("watermark","pages",  ParamType.Text, "all",                           "页码范围"),
                    P("watermark","image",  ParamType.Path, "",                              "水印图片（PNG/JPG/BMP/GIF，或 PDF 首页）"),
                    P("watermark","halign", ParamType.Enum, "left",                          "水平对齐", HAlign),
                    P("watermark","valign", ParamType.Enum, "top",                           "垂直对齐", VAlign),
                    P("watermark","offx",   ParamType.Text, "0",                             "水平偏移（页宽 %）"),
                    P("watermark","offy",   ParamType.Text, "0",                             "垂直偏移（页高 %）"),
                    P("watermark","size",   ParamType.Text, "-1",                            "大小（页面宽高 %，-1 原始尺寸）"),
                    P("watermark","angle",  ParamType.Text, "0",                             "旋转角度"),
                    P("watermark","direction", ParamType.Enum, "cw",                         "方向", Dir),
                    P("watermark","method", ParamType.Enum, "alphablend",                    "混合方式：alphablend / overdraw", new[] { "alphablend", "overdraw" }),
                    P("watermark","zorder", ParamType.Enum, "foreground",                    "层级", ZOrder),
                    P("watermark","opacity",ParamType.Int,  "100",                           "不透明度 %（增强）", min: 0, max: 100)
                }
            },
            {
                "textwatermark", new[]
                {
                    P("textwatermark","pages", ParamType.Text, "all",          "页码范围"),
                    P("textwatermark","text",  ParamType.Text, "",             "水印文字（支持宏）"),
                    P("textwatermark","font",  ParamType.Text, "Arial",        "字体"),
                    P("textwatermark","fontsize", ParamType.Text, "12",        "字号"),
                    P("textwatermark","fs_units", ParamType.Enum, "points",    "字号单位：points / percents（页高 %）", new[] { "points", "percents" }),
                    P("textwatermark","bold",      ParamType.Bool, "no",        "粗体", YesNo),
                    P("textwatermark","italic",    ParamType.Bool, "no",        "斜体", YesNo),
                    P("textwatermark","underline", ParamType.Bool, "no",        "下划线", YesNo),
                    P("textwatermark","halign",ParamType.Enum, "left", "水平对齐", HAlign),
                    P("textwatermark","valign",ParamType.Enum, "top",  "垂直对齐", VAlign),
                    P("textwatermark","offx",   ParamType.Text, "0",                              "水平偏移（页宽 %）"),
                    P("textwatermark","offy",   ParamType.Text, "0",                              "垂直偏移（页高 %）"),
                    P("textwatermark","color",   ParamType.Text, Black,                           "文字颜色 r:,g:,b:,a: 或 #RRGGBB[AA]"),
                    P("textwatermark","bgcolor", ParamType.Text, White,                           "背景颜色"),
                    P("textwatermark","angle",  ParamType.Text, "0",                              "旋转角度"),
                    P("textwatermark","direction", ParamType.Enum, "cw",                          "方向", Dir),
                    P("textwatermark","border", ParamType.Bool, "no",                             "边框", YesNo),
                    P("textwatermark","zorder", ParamType.Enum, "foreground",                     "层级", ZOrder)
                }
            },
            {
                "resize", new[]
                {
                    P("resize","pages", ParamType.Text, "all", "页码范围"),
                    P("resize","size",   ParamType.Text, "0 0",                    "新尺寸 \"宽 高\""),
                    P("resize","units",  ParamType.Enum, "pixels",                 "单位", new[]{ "pixels", "mm", "cm", "inch", "percents" }),
                    P("resize","fmode",  ParamType.Enum, "fit_in_size",            "适配方式", new[]{ "fit_in_size", "thumbnail", "fit_width", "fit_height", "fill_in_size", "none" }),
                    P("resize","falign", ParamType.Enum, "center",                 "适配对齐", new[]{ "center", "left_top", "right_bottom" }),
                    P("resize","nozoom", ParamType.Bool, "no",                     "原图较小时不放大", YesNo),
                    P("resize","method", ParamType.Enum, "bilinear",               "缩放算法", new[]{ "neighbour", "bilinear" }),
                    P("resize","color",  ParamType.Text, White,                "填充色")
                }
            },
            {
                "crop", new[]
                {
                    P("crop","pages", ParamType.Text, "all", "页码范围"),
                    P("crop","method", ParamType.Enum, "margins", "裁切方式", new[]{ "margins", "rect2p", "rect_pwh", "autocrop" }),
                    P("crop","left",   ParamType.Text, "0", "左"),
                    P("crop","top",    ParamType.Text, "0", "上"),
                    P("crop","right",  ParamType.Text, "0", "右"),
                    P("crop","bottom", ParamType.Text, "0", "下"),
                    P("crop","width",  ParamType.Text, "0", "宽"),
                    P("crop","height", ParamType.Text, "0", "高"),
                    P("crop","color",  ParamType.Text, White, "autocrop 采样色"),
                    P("crop","tolerance", ParamType.Int, "0", "autocrop 容差", min: 0, max: 100),
                    P("crop","units",  ParamType.Enum, "percents", "单位", new[]{ "pixels", "mm", "cm", "inch", "percents" })
                }
            },
            {
                "rotate", new[]
                {
                    P("rotate","pages", ParamType.Text, "all", "页码范围"),
                    P("rotate","angle",  ParamType.Text, "0", "旋转角度 0-360"),
                    P("rotate","direction", ParamType.Enum, "cw", "方向", Dir),
                    P("rotate","color",  ParamType.Text, "r:255,g:255,b:255", "背景色")
                }
            },
            {
                "rasterize", new[]
                {
                    P("rasterize","pages", ParamType.Text, "all", "页码范围"),
                    P("rasterize","res",          ParamType.Int, "72",  "光栅化分辨率", min: 72, max: 4096),
                    P("rasterize","quality",      ParamType.Int, "75",  "质量 %", min: 20, max: 100),
                    P("rasterize","antialiasing", ParamType.Bool, "yes","抗锯齿", YesNo)
                }
            },
            {
                "barcode", new[]
                {
                    P("barcode","pages", ParamType.Text, "all", "页码范围"),
                    P("barcode","contents", ParamType.Text, "", "条码内容（支持宏）"),
                    P("barcode","format",   ParamType.Enum, "qr_code", "码制", BarcodeFormats),
                    P("barcode","font",     ParamType.Text, "Arial", "字体"),
                    P("barcode","fontsize", ParamType.Text, "5", "字号（条码高度 %）"),
                    P("barcode","bold",      ParamType.Bool, "no", "粗体", YesNo),
                    P("barcode","italic",    ParamType.Bool, "no", "斜体", YesNo),
                    P("barcode","underline", ParamType.Bool, "no", "下划线", YesNo),
                    P("barcode","gs1",        ParamType.Bool, "no",  "GS1 格式", YesNo),
                    P("barcode","show_text",  ParamType.Bool, "yes", "显示内容文字", YesNo),
                    P("barcode","size", ParamType.Text, "20", "大小（页面宽高 %）"),
                    P("barcode","aspx", ParamType.Text, "300", "宽高比 X"),
                    P("barcode","aspy", ParamType.Text, "300", "宽高比 Y"),
                    P("barcode","halign", ParamType.Enum, "left", "水平对齐", HAlign),
                    P("barcode","valign", ParamType.Enum, "top", "垂直对齐", VAlign),
                    P("barcode","offx", ParamType.Text, "0", "水平偏移（页宽 %）"),
                    P("barcode","offy", ParamType.Text, "0", "垂直偏移（页高 %）"),
                    P("barcode","color",ParamType.Text, Black, "条码颜色"),
                    P("barcode","bgcolor",ParamType.Text, White, "背景色"),
                    P("barcode","border", ParamType.Bool, "no", "边框", YesNo),
                    P("barcode","zorder", ParamType.Enum, "foreground", "层级", ZOrder)
                }
            }
        };
    }
}
