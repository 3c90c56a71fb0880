/*
 * Describes a designed cover page as JSON: a page size in millimetres plus an ordered list of
 * elements, each either text with font, colour and alignment or an image file, placed by
 * millimetre offsets from the page's top-left corner. Load and Save move the whole model to and
 * from a file. ServicePage.FromDesign turns it into a printable page, drawing the elements in list
 * order so later ones paint over earlier ones. The Loc attributes attach Chinese and English
 * labels and hints to each element property.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Cmd4Printer.Pages
{
    /// <summary>Visual cover-page designer model, stored as JSON.</summary>
    public sealed class CoverDesign
    {
        /// <summary>
        /// Defaults describe A4 portrait; FromDesign converts these millimetres to points, so 210
        /// mm becomes about 595.3 pt.
        /// </summary>
        [JsonProperty("widthMm")]  public float WidthMm = 210;
        [JsonProperty("heightMm")] public float HeightMm = 297;
        [JsonProperty("elements")] public List<CoverElement> Elements = new List<CoverElement>();

        /// <summary>
        /// A file whose JSON deserializes to null, such as the literal null, yields a default
        /// design instead of a null reference.
        /// </summary>
        public static CoverDesign Load(string path) =>
            JsonConvert.DeserializeObject<CoverDesign>(File.ReadAllText(path)) ?? new CoverDesign();
        /// <summary>
        /// UTF8Encoding(false) writes the file without a byte-order mark.
        /// </summary>
        public void Save(string path) => File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented), new System.Text.UTF8Encoding(false));
    }

    public sealed class CoverElement
    {
        /// <summary>
        /// FromDesign compares this exactly against "image" and "text", and any other value draws
        /// nothing.
        /// </summary>
        [LocDisplayName("类型", "Type"), LocDescription("text 文字 / image 图片", "text / image")]
        [JsonProperty("type")] public string Type { get; set; } = "text";
        [LocDisplayName("文字", "Text"), LocDescription("支持宏，如 {SrcFileName}、{Date:yyyy-MM-dd}", "Supports macros, e.g. {SrcFileName}, {Date:yyyy-MM-dd}")]
        [JsonProperty("text")] public string Text { get; set; } = "{SrcFileName}.{SrcFileExt}";
        [LocDisplayName("图片文件", "Image file")]
        [JsonProperty("path")] public string Path { get; set; }
        [LocDisplayName("字体", "Font")]
        [JsonProperty("font")] public string Font { get; set; } = "Microsoft YaHei";
        [LocDisplayName("字号（磅）", "Font size (pt)")]
        [JsonProperty("sizePt")] public float SizePt { get; set; } = 24;
        [LocDisplayName("粗体", "Bold")]
        [JsonProperty("bold")] public bool Bold { get; set; }
        [LocDisplayName("斜体", "Italic")]
        [JsonProperty("italic")] public bool Italic { get; set; }
        [LocDisplayName("颜色", "Color"), LocDescription("#RRGGBB", "#RRGGBB")]
        [JsonProperty("color")] public string Color { get; set; } = "#000000";
        /// <summary>
        /// Any value other than center or right is drawn left-aligned.
        /// </summary>
        [LocDisplayName("对齐", "Alignment"), LocDescription("left / center / right（相对 X）", "left / center / right (relative to X)")]
        [JsonProperty("align")] public string Align { get; set; } = "left";
        [LocDisplayName("X（毫米）", "X (mm)"), LocDescription("距页面左边", "Distance from the left edge of the page")]
        [JsonProperty("x")] public float X { get; set; } = 20;
        [LocDisplayName("Y（毫米）", "Y (mm)"), LocDescription("距页面上边", "Distance from the top edge of the page")]
        [JsonProperty("y")] public float Y { get; set; } = 20;
        [LocDisplayName("宽度（毫米）", "Width (mm)"), LocDescription("0 为自动", "0 = automatic")]
        [JsonProperty("width")] public float Width { get; set; } = 0;
        [LocDisplayName("高度（毫米）", "Height (mm)"), LocDescription("图片：0 为按比例", "Images: 0 keeps the aspect ratio")]
        [JsonProperty("height")] public float Height { get; set; } = 0;
        [LocDisplayName("旋转（度）", "Rotation (°)")]
        [JsonProperty("rotation")] public float Rotation { get; set; }
        /// <summary>
        /// FromDesign clamps this to 0–100 before turning it into an alpha value.
        /// </summary>
        [LocDisplayName("不透明度 %", "Opacity %")]
        [JsonProperty("opacity")] public float Opacity { get; set; } = 100;
        /// <summary>
        /// List entries get a localized kind prefix, followed by the text or by only the image's
        /// file name.
        /// </summary>
        public override string ToString() => (Type == "image" ? (Messages.English ? "[Image] " : "[图片] ") + System.IO.Path.GetFileName(Path ?? "") : (Messages.English ? "[Text] " : "[文字] ") + Text);
    }
}
