using System.Globalization;

namespace Cmd4Printer.Pages
{
    /// <summary>Numbers and lengths as the command line gives them.</summary>
    public static class Units
    {
        /// <summary>An invariant-culture number, or <paramref name="def"/> when the text is not one.</summary>
        public static float Num(string text, float def = 0)
        {
            float v;
            return float.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>Hundredths of an inch; a value ending in "mm" is converted, e.g. "25.4mm" gives 100.</summary>
        public static float HundredthsInch(string text)
        {
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.EndsWith("mm")) return Num(t.Substring(0, t.Length - 2)) / 25.4f * 100f;
            return Num(t);
        }

        /// <summary>
        /// A length in points. Pixels count at the page's native resolution and percents of the
        /// page side the value lies along.
        /// </summary>
        public static float ToPoints(float value, string units, float pageSidePt, float nativeDpi)
        {
            switch (units)
            {
                case "mm": return value / 25.4f * 72f;
                case "cm": return value / 2.54f * 72f;
                case "inch": return value * 72f;
                case "percents": return pageSidePt * value / 100f;
                default: return value / nativeDpi * 72f;   // pixels
            }
        }
    }
}
