using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace Cmd4Printer.Pages
{
    /// <summary>-props scale, alignment and offsets for a page placed alone on a sheet.</summary>
    public sealed class LayoutOptions
    {
        /// <summary>shrink | fit | original | fill | zoom.</summary>
        public string Scale = "shrink";
        public int ZoomPercent = 100;
        public string HorAlign = "center", VerAlign = "center";
        /// <summary>Offsets in hundredths of an inch.</summary>
        public float HorOffset, VerOffset;
    }

    public static class PageLayout
    {
        /// <summary>
        /// Device rectangle (pixels, relative to the area) for a page of <paramref name="pageSizePt"/>
        /// in an area of the given pixel size.
        /// </summary>
        public static RectangleF Place(SizeF pageSizePt, int areaWidth, int areaHeight, int dpiX, int dpiY, LayoutOptions o)
        {
            float pw = pageSizePt.Width / 72f * dpiX, ph = pageSizePt.Height / 72f * dpiY;
            float fit = Math.Min(areaWidth / pw, areaHeight / ph);
            float k;
            switch (o.Scale)
            {
                case "fit": k = fit; break;
                case "original": k = 1; break;
                // Fill covers the whole area, keeping the aspect; the overflow falls off the sheet.
                case "fill": k = Math.Max(areaWidth / pw, areaHeight / ph); break;
                case "zoom": k = o.ZoomPercent / 100f; break;
                default: k = Math.Min(1, fit); break;   // shrink: only pages larger than the area
            }
            float w = pw * k, h = ph * k;
            float x = o.HorAlign == "left" ? 0 : o.HorAlign == "right" ? areaWidth - w : (areaWidth - w) / 2;
            float y = o.VerAlign == "top" ? 0 : o.VerAlign == "bottom" ? areaHeight - h : (areaHeight - h) / 2;
            return new RectangleF(x + o.HorOffset / 100f * dpiX, y + o.VerOffset / 100f * dpiY, w, h);
        }

        /// <summary>The paper closest to the page size in either orientation (papersize:-2); null without papers.</summary>
        public static PaperSize MatchPaper(SizeF sizePt, IEnumerable<PaperSize> papers)
        {
            // PaperSize measures in hundredths of an inch.
            float shortSide = Math.Min(sizePt.Width, sizePt.Height) / 72f * 100f, longSide = Math.Max(sizePt.Width, sizePt.Height) / 72f * 100f;
            PaperSize best = null; float bestDiff = float.MaxValue;
            foreach (var p in papers)
            {
                float d = Math.Abs(Math.Min(p.Width, p.Height) - shortSide) + Math.Abs(Math.Max(p.Width, p.Height) - longSide);
                if (d < bestDiff) { bestDiff = d; best = p; }
            }
            return best;
        }
    }
}
