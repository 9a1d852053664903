/*
 * Draws a header strip docked at the top of its parent, with an optional icon, a caption, up to
 * two right-hand text blocks, a row of push buttons and a square zoom box at the far right. Every
 * paint first runs LayoutButtons, which assigns each button's Bounds, and the mouse handlers
 * hit-test against those Bounds, so clicks match the last painted layout. A left press on a button
 * captures the mouse and tracks whether the pointer stays over it; Click fires only on a release
 * inside it. A left press on the zoom box raises ZoomClicked at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
    public class PaneHeader : Control, IThemed
    {
        public bool BoldText = true;
        public Bitmap Icon;
        public string Right1, Right2;
        public readonly List<HeaderButton> Buttons = new List<HeaderButton>();

        private HeaderButton pressed, hover;
        private bool pressedInside;
        private ToolTip tip;

        /// <summary>
        /// Greyed copies of disabled-button icons, keyed by the sized bitmap from Icons.Get and
        /// shared by every header; this class only adds entries.
        /// </summary>
        private static readonly Dictionary<Bitmap, Bitmap> grey = new Dictionary<Bitmap, Bitmap>();

        public PaneHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            UpdateHeight();
        }

        /// <summary>
        /// Places the buttons right to left and returns the x where caption text must stop. The
        /// start point leaves room for the zoom box, which is Height wide, plus a D(3) margin.
        /// </summary>
        private int LayoutButtons()
        {
            int gap = Theme.D(3);
            int s = Theme.IconSize, pad = Theme.D(5), right = Width - Height - Theme.D(3);

            if (Buttons.Count == 0)
                return right;

            // Under width pressure, buttons with an icon drop their text and show the icon only.
            int w(HeaderButton b, bool narrow) => narrow && b.Icon != null ? s + pad * 2
                               : pad * 2 + (b.Icon != null ? s + Theme.D(4) : 0) +
                                 TextRenderer.MeasureText(b.Text ?? "", Theme.UiFont).Width;
            // Compact mode starts when laying every button at full width would leave less than
            // D(220) for text. For example, with Width 600, Height 24 and D at scale 1, right is
            // 573; buttons needing 400 with gaps leave 173, so compact.
            bool compact = right - Buttons.Sum(b => w(b, false) + gap) < Theme.D(220);

            int h = Height - Theme.D(4);
            int x = right;
            // Right to left, so the last button in the list ends at the right edge.
            for (int i = Buttons.Count - 1; i >= 0; i--)
            {
                // In compact mode an icon-less button is hidden whole; it's back once there's room.
                if (compact && Buttons[i].Icon == null) { Buttons[i].Bounds = Rectangle.Empty; continue; }
                int bw = w(Buttons[i], compact);
                x -= bw;
                Buttons[i].Bounds = new Rectangle(x, Theme.D(2), bw, h);
                x -= gap;
            }
            // A button hidden in compact mode does not move x, so the strip closes up around it.
            return x - Theme.D(6);
        }

        private void DrawButton(Graphics g, HeaderButton b)
        {
            var p = Theme.P;
            var r = b.Bounds;
            // The face looks sunken only while the pointer is still over the pressed button, and
            // the content shifts by one pixel to match.
            bool down = b == pressed && pressedInside, enabled = b.IsEnabled;
            using (var face = new SolidBrush(p.Face))
                g.FillRectangle(face, r);
            Theme.Bevel(g, r, !down, true);

            int ox = down ? 1 : 0, s = Theme.IconSize;
            int x = r.Left + Theme.D(5) + ox;
            if (b.Icon != null)
            {
                Bitmap bm = Icons.Get(b.Icon, s);
                if (!enabled)
                {
                    // A disabled icon is greyed once and then reused from the shared cache.
                    if (!grey.TryGetValue(bm, out Bitmap dim))
                        grey[bm] = dim = Icons.Disabled(bm);
                    bm = dim;
                }
                g.DrawImage(bm, x, r.Top + (r.Height - s) / 2 + ox, s, s);
                x += s + Theme.D(4);
            }
            // Text is drawn only if at least D(5) is left after the icon. A compact icon-only
            // button is s + D(10) wide, so x ends past that limit and no text is drawn.
            if (x < r.Right - Theme.D(5))
                TextRenderer.DrawText(g, b.Text, Theme.UiFont,
                    new Rectangle(x, r.Top + ox, r.Right - x, r.Height),
                    enabled ? p.FaceText : p.GrayText,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Hidden buttons have Rectangle.Empty bounds, which contain no point, so they cannot be
        /// hit.
        /// </summary>
        private HeaderButton ButtonAt(Point pt) => Buttons.FirstOrDefault(b => b.Bounds.Contains(pt));

        /// <summary>
        /// Sets the height from the UI font height plus D(8) and repaints.
        /// </summary>
        public void UpdateHeight()
        {
            Height = Theme.UiFont.Height + Theme.D(8);
            Invalidate();
        }

        public void ApplyTheme() => Invalidate();

        /// <summary>
        /// Square, Height by Height, at the right edge.
        /// </summary>
        private Rectangle ZoomRect
        {
            get { return new Rectangle(Width - Height, 0, Height, Height); }
        }

        /// <summary>
        /// The glyph is a square of side min(width, height) - D(8), centred in r, with its top edge
        /// drawn twice to thicken it.
        /// </summary>
        public static void DrawZoomBox(Graphics g, Rectangle r, bool pressed)
        {
            Palette p = Theme.P;
            using (var face = new SolidBrush(p.Face))
                g.FillRectangle(face, r);
            Theme.Bevel(g, r, !pressed, false);
            int k = Math.Min(r.Width, r.Height) - Theme.D(8);
            var box = new Rectangle(r.Left + (r.Width - k) / 2, r.Top + (r.Height - k) / 2, k, k);
            using (var ink = new Pen(p.FaceText))
            {
                g.DrawRectangle(ink, box);
                g.DrawLine(ink, box.Left, box.Top + 1, box.Right, box.Top + 1);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Palette p = Theme.P;
            // The header bevel stops where the zoom box begins.
            var r = new Rectangle(0, 0, Width - Height, Height);

            using (var face = new SolidBrush(p.Face))
                g.FillRectangle(face, ClientRectangle);
            Theme.Bevel(g, r, true, false);

            int x = Theme.D(4);
            if (Icon != null)
            {
                int s = Theme.IconSize;
                g.DrawImage(Icon, x, (Height - s) / 2, s, s);
                x += s + Theme.D(6);
            }

            var tf = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis |
                     TextFormatFlags.VerticalCenter;
            // Layout runs on every paint, and ResizeRedraw repaints on resize, so button bounds
            // follow the width.
            int right = LayoutButtons();
            if (!String.IsNullOrEmpty(Right1) || !String.IsNullOrEmpty(Right2))
            {
                // The right blocks need their width first; weigh them against the button strip as
                // well, in case the window itself is the small one.
                int w1 = String.IsNullOrEmpty(Right1) ? 0 : TextRenderer.MeasureText(Right1, Theme.UiFont).Width;
                int w2 = String.IsNullOrEmpty(Right2) ? 0 : TextRenderer.MeasureText(Right2, Theme.UiFont).Width;
                int avail = right - x, gap = Theme.D(24);

                // The caption keeps its full width if there is room; Right2 is the one to shed first.
                int tw = TextRenderer.MeasureText(Text ?? "", Theme.UiBold).Width;
                // Right2 is shown only if the caption still gets min(tw, avail/2) after both
                // blocks and two gaps. Example: avail 500, w1 100, w2 120, gap 24, tw 200 gives
                // 500 - 100 - 120 - 48 = 232 >= 200, so both are shown.
                bool both = w2 > 0 &&
                    avail - w1 - w2 - gap * 2 >= Math.Min(tw, avail / 2);
                // The caption gets no more than its measured width, but it may claim up to half of
                // avail even if that pushes the right blocks into clipping. In the example above,
                // tFull is min(200, max(250, 232)) = 200.
                int tFull = Math.Min(tw, Math.Max(avail / 2, avail - w1 - gap - (both ? w2 + gap : 0)));

                TextRenderer.DrawText(g, Text, BoldText ? Theme.UiBold : Theme.UiFont,
                    new Rectangle(x, 0, Math.Max(0, tFull), Height), p.FaceText, tf);
                int cx = x + tFull + gap;
                // Right1 is clipped at right, and skipped when it would start past right.
                if (cx < right)
                    TextRenderer.DrawText(g, Right1, Theme.UiFont,
                        new Rectangle(cx, 0, right - cx, Height), p.FaceText, tf);
                // Right2 starts after the full measured width of Right1, not after its clipped
                // width.
                cx += w1 + gap;
                if (both)
                    TextRenderer.DrawText(g, Right2, Theme.UiFont,
                        new Rectangle(cx, 0, right - cx, Height), p.FaceText, tf);
            }
            else
            {
                TextRenderer.DrawText(g, Text, BoldText ? Theme.UiBold : Theme.UiFont,
                    new Rectangle(x, 0, Math.Max(0, right - x), Height), p.FaceText, tf);
            }

            foreach (HeaderButton b in Buttons)
                if (!b.Bounds.IsEmpty)
                    DrawButton(g, b);

            DrawZoomBox(g, ZoomRect, false);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;

            // The zoom box acts on press, with no pressed state or capture.
            if (ZoomRect.Contains(e.Location))
            {
                ZoomClicked?.Invoke(this, EventArgs.Empty);
                return;
            }

            HeaderButton b = ButtonAt(e.Location);
            if (b == null || !b.IsEnabled) return;

            pressed = b;
            pressedInside = true;
            // Capture sends the release to this control even when it happens outside it.
            Capture = true;
            Invalidate(b.Bounds);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // While a button is held, hover and tooltips stay frozen; the button repaints only
            // when the pointer crosses its edge.
            if (pressed != null)
            {
                bool inside = pressed.Bounds.Contains(e.Location);
                if (inside != pressedInside)
                {
                    pressedInside = inside;
                    Invalidate(pressed.Bounds);
                }
                return;
            }

            HeaderButton b = ButtonAt(e.Location);
            if (b == hover) return;
            hover = b;
            if (tip == null) tip = new ToolTip();
            // One tooltip serves the whole control, created on first hover; its text is swapped
            // whenever the hovered button changes.
            tip.SetToolTip(this, b?.Tip ?? "");
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (pressed == null) return;
            HeaderButton b = pressed;
            // The press state is cleared and capture released before Click runs, so the handler
            // sees no press in progress.
            bool fire = pressedInside && b.Bounds.Contains(e.Location);
            pressed = null;
            Capture = false;
            Invalidate(b.Bounds);
            if (fire) b.Click?.Invoke();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = null;
            // Clearing hover makes the next move over a button set its tooltip again.
            tip?.SetToolTip(this, "");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && tip != null) tip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The caption is drawn from Text, so a text change needs a repaint.
            Invalidate();
        }

        public event EventHandler ZoomClicked;
    }
}
