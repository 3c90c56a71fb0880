/*
 * Parses page selections such as "1-3,5;last" into zero-based page indices. A selection is a
 * comma- or semicolon-separated list of single references or from-to ranges, where a reference is
 * a positive page number, last, or lastN meaning N pages before the last; blank text or all
 * selects every page. IsValidSyntax checks the grammar without a page count. Resolve needs the
 * count and uses int.Parse, which throws on text that is not a number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cmd4Printer.Pages
{
    public static class PageRange
    {
        /// <summary>True when <paramref name="spec"/> uses the supported range grammar.</summary>
        public static bool IsValidSyntax(string spec)
        {
            if (string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("all", System.StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (string part in spec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // The dash search starts at index 1, so a leading '-' is not read as a range
                // separator; "-3" then fails IsRef as a single reference because NumberStyles.None
                // rejects a sign.
                string t = part.Trim(); int dash = t.IndexOf('-', t.Length >= 1 ? 1 : 0);
                if (dash > 0)
                {
                    if (!IsRef(t.Substring(0, dash)) || !IsRef(t.Substring(dash + 1))) return false;
                }
                else if (!IsRef(t)) return false;
            }
            return true;
        }

        static bool IsRef(string s)
        { s = s.Trim().ToLowerInvariant(); int v;
          // last alone or last followed by a non-negative number is accepted; plain numbers must
          // be 1 or more.
          if (s.StartsWith("last")) return s.Length == 4 || (int.TryParse(s.Substring(4), out v) && v >= 0);
          return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v >= 1; }

        /// <summary>Resolve to 0-based indices; duplicates and descending ranges are legal.</summary>
        public static List<int> Resolve(string spec, int pageCount)
        {
            var result = new List<int>();
            if (pageCount <= 0) return result;
            if (string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("all", System.StringComparison.OrdinalIgnoreCase))
                return Enumerable.Range(0, pageCount).ToList();
            foreach (string part in spec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                int dash = p.Length > 1 ? p.IndexOf('-', 1) : -1;
                if (dash > 0)
                {
                    int from = Ref(p.Substring(0, dash), pageCount), to = Ref(p.Substring(dash + 1), pageCount);
                    // A range whose two ends both fall before page 1 adds nothing; for example,
                    // last9-last7 with 5 pages resolves to -4 through -2.
                    if (from < 1 && to < 1) continue;
                    // Descending ranges walk backwards, so "5-3" with 5 pages gives indices 4, 3,
                    // 2.
                    int step = from <= to ? 1 : -1;
                    for (int v = from; ; v += step)
                    {
                        // Out-of-range values are skipped but the walk continues, so last6-2 on 5
                        // pages runs from -1 to 2 and adds only indices 0 and 1.
                        if (v >= 1 && v <= pageCount) result.Add(v - 1);
                        if (v == to) break;
                    }
                }
                else
                {
                    int v = Ref(p, pageCount);
                    if (v >= 1 && v <= pageCount) result.Add(v - 1);
                }
            }
            return result;
        }

        static int Ref(string s, int count)
        {
            s = s.Trim().ToLowerInvariant();
            // lastN resolves to count minus N, so with 10 pages last is 10 and last2 is 8.
            if (s.StartsWith("last")) { int d = s.Length == 4 ? 0 : int.Parse(s.Substring(4), CultureInfo.InvariantCulture); return count - d; }
            return int.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
