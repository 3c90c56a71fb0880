using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Cmd4Printer.Pages
{
    /// <summary>A page with overlays: background ones under the page, the others on top.</summary>
    public sealed class OverlayPage : PageBase
    {
        readonly PageBase _page;
        public readonly List<Overlay> Overlays = new List<Overlay>();

        public OverlayPage(PageBase page) { _page = page; CopyIdentity(page); }

        public override SizeF Size => _page.Size;
        public override float NativeDpi => _page.NativeDpi;

        public override void Draw(IntPtr hdc, RectangleF target)
        {
            Paint(hdc, target, true);
            _page.Draw(hdc, target);
            Paint(hdc, target, false);
        }

        void Paint(IntPtr hdc, RectangleF t, bool background)
        {
            var list = Overlays.Where(o => o.Background == background).ToList();
            if (list.Count == 0) return;
            using (var g = Graphics.FromHdc(hdc))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.SetClip(t);
                // Device pixels per point, so overlay sizes in points follow the output scale.
                foreach (var o in list) o.Draw(g, t, t.Width / Size.Width, this);
            }
        }
    }
}
