/*
 * Paints tool strips, menus, buttons, separators, check marks and the status-strip grip in a
 * raised-and-sunken bevel style, using colours from Theme.P. Most overrides either fill with
 * P.Face or draw paired Shadow and Light lines; edge bevels go through Theme.Bevel and Theme.Thin.
 * Each case is chosen by the strip or item type and by IsOnDropDown. Drop-down and split buttons
 * reuse the plain button background.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Matahari {
    /// <summary>Classic renderer -- raised panels, etched dividers,
    /// thin-bevel hover. Attach to a ToolStrip with stock item classes.</summary>
    public class ClassicRenderer : ToolStripRenderer {
        /// <summary>
        /// Theme.P is read again on every access, so a palette swapped in Theme shows on the next
        /// repaint without a new renderer.
        /// </summary>
        static Palette P => Theme.P;

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            using (var b = new SolidBrush(P.Face))
                e.Graphics.FillRectangle(b, e.AffectedBounds);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            var r = new Rectangle(Point.Empty, e.ToolStrip.Size);
            // Drop-downs get a full raised bevel, menu and status strips get no border, and any
            // other strip gets an etched groove at its top and bottom edges.
            if (e.ToolStrip is ToolStripDropDown)
                Theme.Bevel(e.Graphics, r, raised: true);
            else if (!(e.ToolStrip is MenuStrip || e.ToolStrip is StatusStrip)) {
                using (var hi = new Pen(P.Light))
                using (var lo = new Pen(P.Shadow)) {
                    // A Shadow line with a Light line one pixel below it reads as an engraved
                    // groove; the bottom pair sits on rows Height-2 and Height-1.
                    e.Graphics.DrawLine(lo, 0, 0, r.Width, 0);
                    e.Graphics.DrawLine(hi, 0, 1, r.Width, 1);
                    e.Graphics.DrawLine(lo, 0, r.Height - 2, r.Width, r.Height - 2);
                    e.Graphics.DrawLine(hi, 0, r.Height - 1, r.Width, r.Height - 1);
                }
            }
        }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {
            using (var b = new SolidBrush(P.Face))
                e.Graphics.FillRectangle(b, e.AffectedBounds);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            var r = new Rectangle(Point.Empty, e.Item.Size);
            var g = e.Graphics;
            if (e.Item.IsOnDropDown) {
                // Keeps the item fill 2 px clear of the left and right edges of the drop-down.
                r.Inflate(-2, 0);
                using (var b = new SolidBrush(e.Item.Selected && e.Item.Enabled
                                              ? P.Highlight : P.Face))
                    g.FillRectangle(b, r);
            } else {
                using (var b = new SolidBrush(P.Face)) g.FillRectangle(b, r);
                // Top-level titles are drawn raised while their menu is open and sunken when only
                // hovered; the open state is checked first.
                if (e.Item is ToolStripMenuItem mi && mi.DropDown.Visible)
                    Theme.Thin(g, r, raised: true);
                else if (e.Item.Selected)
                    Theme.Thin(g, r, raised: false);
            }
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            ToolStripItem it = e.Item;
            // Disabled wins over selection; only selected drop-down items use HighlightText,
            // matching the Highlight fill drawn behind them.
            Color c = !it.Enabled ? P.GrayText
                    : it.IsOnDropDown && it.Selected ? P.HighlightText : P.FaceText;
            // embossed engraving only for disabled drop-down items in the light theme
            if (!it.Enabled && !Cfg.Dark && it.IsOnDropDown) {
                // A Light copy shifted by (1,1) is drawn first and the gray text goes over it, so
                // the light copy shows as an edge below and right.
                Rectangle r = e.TextRectangle; r.Offset(1, 1);
                TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, r,
                                      P.Light, e.TextFormat);
            }
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont,
                                  e.TextRectangle, c, e.TextFormat);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            Graphics g = e.Graphics;
            Rectangle r = new Rectangle(Point.Empty, e.Item.Size);
            using (var lo = new Pen(P.Shadow)) using (var hi = new Pen(P.Light)) {
                if (e.Vertical) {
                    // For a 6 px wide separator, x is 3, so the shadow line is at x=3 and the
                    // light line at x=4, running from y=2 to Height-3.
                    int x = r.Width / 2;
                    g.DrawLine(lo, x, 2, x, r.Height - 3);
                    g.DrawLine(hi, x + 1, 2, x + 1, r.Height - 3);
                } else {
                    int y = r.Height / 2;
                    g.DrawLine(lo, 3, y, r.Width - 4, y);
                    g.DrawLine(hi, 3, y + 1, r.Width - 4, y + 1);
                }
            }
        }
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) {
            Rectangle r = new Rectangle(Point.Empty, e.Item.Size);
            Graphics g = e.Graphics;
            bool chk = e.Item is ToolStripButton b && b.Checked;
            // A Percent50 hatch of Light over Face dithers the background of checked buttons.
            if (chk)
                using (var hb = new System.Drawing.Drawing2D.HatchBrush(
                        System.Drawing.Drawing2D.HatchStyle.Percent50, P.Light, P.Face))
                    g.FillRectangle(hb, r);
            // Disabled buttons keep the checked dither but never get a bevel.
            if (!e.Item.Enabled) return;
            // Pressed or checked gives a raised thin bevel; plain hover gives a sunken one.
            if (e.Item.Pressed || chk) Theme.Thin(g, r, raised: true);
            else if (e.Item.Selected) Theme.Thin(g, r, raised: false);
        }
        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
            => OnRenderButtonBackground(e);
        protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
            => OnRenderButtonBackground(e);

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e) {
            if (e.Image == null) return;
            var r = e.ImageRectangle;
            // Disabled items draw the image returned by Icons.Disabled instead of the item image.
            var img = e.Item.Enabled ? e.Image : Icons.Disabled((Bitmap)e.Image);
            // Only strip buttons, not drop-down items, nudge the image 1 px down and right while
            // pressed.
            if (e.Item.Pressed && !e.Item.IsOnDropDown) r.Offset(1, 1);
            // Nearest-neighbour sampling with a half-pixel offset keeps scaled icons blocky
            // instead of blurred.
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            e.Graphics.DrawImage(img, r);
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
            var r = e.ImageRectangle;
            var g = e.Graphics;
            using (var p = new Pen(e.Item.Selected ? P.HighlightText : P.FaceText,
                                   Math.Max(1, Theme.D(1)))) {
                // The mark is two strokes: from (x,y) down-right to (x+D(2), y+D(2)), then
                // up-right to (x+D(6), y-D(2)), starting D(3) left of centre.
                int x = r.Left + r.Width / 2 - Theme.D(3), y = r.Top + r.Height / 2;
                var pts = new Point[] { new Point(x, y), new Point(x + Theme.D(2), y + Theme.D(2)),
                                        new Point(x + Theme.D(6), y - Theme.D(2)) };
                g.DrawLines(p, pts);
                // The same path is drawn again Theme.D(1) more times, each one pixel lower; if
                // D(1) is 2, three stacked strokes result.
                for (int i = 1; i <= Theme.D(1); i++)
                    g.DrawLines(p, Array.ConvertAll(pts, q => new Point(q.X, q.Y + i)));
            }
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
            // Only the colour is chosen here; base draws the arrow shape with it.
            e.ArrowColor = !e.Item.Enabled ? P.GrayText
                         : e.Item.Selected && e.Item.IsOnDropDown ? P.HighlightText : P.FaceText;
            base.OnRenderArrow(e);
        }
        protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e) {
            // status-strip panels get the same thin bevel as open menu titles
            if (e.ToolStrip is StatusStrip) {
                var r = new Rectangle(Point.Empty, e.Item.Size);
                // Trims one pixel from the top and bottom so neighbouring panels' bevels don't
                // touch the strip edges.
                r.Inflate(0, -1);
                Theme.Thin(e.Graphics, r, raised: true);
            }
        }
        protected override void OnRenderStatusStripSizingGrip(ToolStripRenderEventArgs e) {
            Graphics g = e.Graphics;
            Rectangle r = e.AffectedBounds;
            using (var lo = new Pen(P.Shadow)) using (var hi = new Pen(P.Light)) {
                // Three diagonal ridges at o = 4, 8 and 12 from the corner; each has two Shadow
                // lines and one Light line, each shifted one pixel further from the corner.
                for (int i = 0; i < 3; i++) {
                    int o = 4 + i * 4;
                    g.DrawLine(lo, r.Right - o, r.Bottom - 2, r.Right - 2, r.Bottom - o);
                    g.DrawLine(lo, r.Right - o + 1, r.Bottom - 2, r.Right - 2, r.Bottom - o + 1);
                    g.DrawLine(hi, r.Right - o + 2, r.Bottom - 2, r.Right - 2, r.Bottom - o + 2);
                }
            }
        }
    }
}
