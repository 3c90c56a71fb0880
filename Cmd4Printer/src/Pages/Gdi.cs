using System;
using System.Drawing;
using Cmd4Printer.Printing;

namespace Cmd4Printer.Pages
{
    /// <summary>Drawing helpers on a device context, in device pixels.</summary>
    public static class Gdi
    {
        public static void Fill(IntPtr hdc, RectangleF rect, Color colour)
        {
            using (var g = Graphics.FromHdc(hdc))
            using (var b = new SolidBrush(colour))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.FillRectangle(b, rect);
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> with the device context clipped to <paramref name="rect"/>.
        /// The clip is set on the DC, not on a Graphics, because each page's Draw makes its own
        /// Graphics from the HDC.
        /// </summary>
        public static void Clipped(IntPtr hdc, RectangleF rect, Action action)
        {
            int saved = NativeMethods.SaveDC(hdc);
            try
            {
                NativeMethods.IntersectClipRect(hdc, (int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top),
                                                (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom));
                action();
            }
            finally { NativeMethods.RestoreDC(hdc, saved); }
        }
    }
}
