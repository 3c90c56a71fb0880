/*
 * Classifies a page as color or blank by rendering it at 36 dpi and counting pixels. Scan makes
 * both counts in one pass; IsColor and IsBlank each call it, so asking both questions renders the
 * page twice.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Cmd4Printer.Pages;

/// <summary>Chroma / blank detection on rasterized pages. A tiny allowance of coloured or dark
/// pixels avoids false classification from stray specks.</summary>
public static class PageAnalysis
{
    private static (int colored, int dark, int total) Scan(PageBase p)
    {
        using (var bmp = p.RasterizeAtDpi(36, false))
        {
            // Locking as 32bpp RGB gives a fixed 4-byte layout of blue, green, red and an unused
            // byte for each pixel.
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            var row = new byte[bmp.Width * 4];
            int colored = 0, dark = 0;
            for (int y = 0; y < bmp.Height; y++)
            {
                // Rows are copied one at a time because Stride can be larger than Width * 4.
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < bmp.Width; x++)
                {
                    int b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2];
                    int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
                    // A pixel counts as colored when its channels differ by more than 28, and as
                    // dark when any channel is below 245; e.g. (250,250,250) is neither, while
                    // (200,200,200) is dark but not colored.
                    if (mx - mn > 28) colored++;
                    if (mn < 245) dark++;
                }
            }
            bmp.UnlockBits(data);
            return (colored, dark, bmp.Width * bmp.Height);
        }
    }

    public static bool IsColor(PageBase p)
    {
        var (colored, _, total) = Scan(p);
        // Allows up to total/20000 colored pixels, and at least 2; e.g. a 306×396 raster (121176
        // pixels) allows 6, so 7 colored pixels make the page color.
        return colored > Math.Max(2, total / 20000);
    }
    public static bool IsBlank(PageBase p)
    {
        var (_, dark, total) = Scan(p);
        // Blank means at most total/50000 dark pixels, and at least 1; the same 121176-pixel
        // raster allows 2.
        return dark <= Math.Max(1, total / 50000);
    }
}
