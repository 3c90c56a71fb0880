using System.Drawing;
using System.Globalization;

namespace Cmd4Printer.Pages
{
    public static class ColorParser
    {
        /// <summary>
        /// "r:0,g:0,b:0,a:255" (missing channels are 0, missing alpha 255) or "#RRGGBB[AA]";
        /// empty or malformed text gives <paramref name="def"/>.
        /// </summary>
        public static Color Parse(string text, Color def)
        {
            // Null counts as empty. Lower-casing makes both the hex digits and the channel letters
            // case-insensitive.
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.Length == 0) return def;
            uint hex;
            if (t.StartsWith("#"))
            {
                if ((t.Length != 7 && t.Length != 9) || !uint.TryParse(t.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)) return def;
                // #RRGGBB gets an opaque alpha byte: #112233 becomes 0x112233FF.
                if (t.Length == 7) hex = (hex << 8) | 0xFF;
                // The layout is RRGGBBAA, so alpha is the low byte: #11223344 gives A=0x44,
                // R=0x11, G=0x22, B=0x33.
                return Color.FromArgb((int)(hex & 0xFF), (int)(hex >> 24), (int)((hex >> 16) & 0xFF), (int)((hex >> 8) & 0xFF));
            }
            int[] v = { 0, 0, 0, 255 };   // r, g, b, a
            foreach (string part in t.Split(','))
            {
                string[] kv = part.Split(':');
                string k = kv.Length == 2 ? kv[0].Trim() : "";
                // i is non-negative only when the part had exactly one colon, so kv[1] below is
                // never read out of range.
                int i = k.Length == 1 ? "rgba".IndexOf(k[0]) : -1, n;
                // One bad part, including an empty one from a stray comma, rejects the whole text.
                // A repeated channel keeps its last value.
                if (i < 0 || !int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0 || n > 255) return def;
                v[i] = n;
            }
            return Color.FromArgb(v[3], v[0], v[1], v[2]);
        }
    }
}
