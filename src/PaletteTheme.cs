/*
 * Holds two color sets and the shared theme state, and pushes them onto WinForms controls. Theme.P
 * points at the current Palette; Set swaps it and raises Changed, and Apply walks a control tree
 * setting colors by control type, with Native attaching native window themes per handle. System
 * DPI and Zoom combine into Dpi, which D, the icon sizes and the zoomed fonts read, while Rescale
 * rescales an open form. Bevel, Thin and ClientEdge paint 3D edges in the current palette colors.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>
    /// Classic and Dark are shared instances and Theme.P refers to one of them, so changing a field
    /// on either shows wherever that palette is current.
    /// </summary>
    public class Palette
    {
        public Color Face, FaceText, Window, WindowText, Highlight, HighlightText;
        public Color InactiveSel, InactiveSelText, Light, Shadow, DarkShadow, GrayText;
        public Color Quote1, Quote2, Quote3, Sig, Link, Watched, Mine, Count;
        public Color ServerText, Ignored, HeaderLine;

        /// <summary>
        /// Splits a 0xRRGGBB integer into an opaque color, e.g. C(0x0A246A) gives R=10, G=36, B=106
        /// with alpha 255.
        /// </summary>
        static Color C(int rgb) => Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        public static readonly Palette Classic = new Palette
        {
            Face = C(0xD4D0C8), FaceText = C(0x000000), Window = C(0xFFFFFF), WindowText = C(0x000000),
            Highlight = C(0x0A246A), HighlightText = C(0xFFFFFF),
            InactiveSel = C(0xD4D0C8), InactiveSelText = C(0x000000),
            Light = C(0xFFFFFF), Shadow = C(0x808080), DarkShadow = C(0x404040), GrayText = C(0x808080),
            Quote1 = C(0x0000C0), Quote2 = C(0x008000), Quote3 = C(0x800080),
            Sig = C(0x808080), Link = C(0x0000FF), Watched = C(0xE00000), Mine = C(0x008000), Count = C(0x0000FF),
            ServerText = C(0x0000C0), Ignored = C(0x909090), HeaderLine = C(0x000080)
        };
        public static readonly Palette Dark = new Palette
        {
            Face = C(0x2D2D30), FaceText = C(0xE0E0E0), Window = C(0x1E1E1E), WindowText = C(0xDCDCDC),
            Highlight = C(0x3A4A8C), HighlightText = C(0xFFFFFF), InactiveSel = C(0x3C3C40), InactiveSelText = C(0xE0E0E0),
            Light = C(0x4A4A4E), Shadow = C(0x1A1A1C), DarkShadow = C(0x0E0E0E), GrayText = C(0x8A8A8A),
            Quote1 = C(0x7FAEFF), Quote2 = C(0x82CF82), Quote3 = C(0xD49AD4),
            Sig = C(0x8A8A8A), Link = C(0x6FB3FF), Watched = C(0xFF6A6A), Mine = C(0x7AD67A), Count = C(0x7FAEFF),
            ServerText = C(0x8FB8FF), Ignored = C(0x6A6A6A), HeaderLine = C(0x8FB8FF)
        };
    }

    public static class Theme
    {
        /// <summary>
        /// Read at paint and apply time, so code that caches a color keeps the old palette until it
        /// re-reads this after Changed.
        /// </summary>
        public static Palette P = Palette.Classic;
        public static Font UiFont = new Font("Tahoma", 8.25f);
        public static Font UiBold = new Font("Tahoma", 8.25f, FontStyle.Bold);

        // DPI and zoom
        public static float SysDpi = 1f;
        /// <summary>
        /// Not limited to ZoomSteps values; SetZoom only clamps it to the first and last step.
        /// </summary>
        public static float Zoom = 1f;
        /// <summary>
        /// Ascending order matters: SetZoom takes the first entry as the minimum and the last as
        /// the maximum.
        /// </summary>
        public static readonly float[] ZoomSteps = { 0.8f, 0.9f, 1f, 1.1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f };
        public static float Dpi => SysDpi * Zoom;
        /// <summary>
        /// Scales a pixel length by Dpi with Math.Round, which rounds halves to even: at Dpi 1.25,
        /// D(16) is 20 but D(10) is 12, not 13.
        /// </summary>
        public static int D(int px) => (int)Math.Round(px * Dpi);
        /// <summary>
        /// Dpi 2.0 gives 32, and only 2.6 and above gives 48.
        /// </summary>
        public static int IconSize => Dpi >= 2.6f ? 48 : Dpi >= 1.75f ? 32 : 16;
        /// <summary>
        /// Switches earlier than IconSize, e.g. Dpi 1.5 gives 32 here but 16 from IconSize.
        /// </summary>
        public static int ToolIconSize => Dpi >= 2.2f ? 48 : Dpi >= 1.4f ? 32 : 16;
        public static void SetZoom(float z)
        {
            // Clamps to 0.8..3, e.g. 5 becomes 3 and 1.3 stays 1.3.
            Zoom = Math.Max(ZoomSteps[0], Math.Min(ZoomSteps[ZoomSteps.Length - 1], z));
            // Only the shared fonts are rebuilt; existing controls keep their fonts until Rescale
            // or a fresh font assignment.
            UiFont = new Font("Tahoma", 8.25f * Zoom);
            UiBold = new Font("Tahoma", 8.25f * Zoom, FontStyle.Bold);
        }

        public static Font Font(string spec, string fallbackName, float fallbackSize)
        {
            // When the parse returns null, family, size and style all fall back together: a null
            // result with "Tahoma", 9 at Zoom 1.5 gives Tahoma 13.5pt Regular.
            var f = Util.ParseFont(spec, null);
            return new Font(f?.FontFamily ?? new FontFamily(fallbackName), (f?.SizeInPoints ?? fallbackSize) * Zoom, f?.Style ?? FontStyle.Regular);
        }
        /// <summary>
        /// The size is in points before zoom, so size 10 at Zoom 1.25 gives a 12.5pt font.
        /// </summary>
        public static Font Font(string name, float size, FontStyle style = FontStyle.Regular) => new Font(name, size * Zoom, style);

        /// <summary>
        /// Applies a DPI change at runtime.
        /// </summary>
        public static void Rescale(Form f, float ratio)
        {
            // A ratio within 0.001 of 1 leaves the form untouched, including its fonts.
            if (Math.Abs(ratio - 1f) < 0.001f) return;
            // Captured before the form font changes because ScaleFonts measures every child font
            // relative to this old size.
            var oldUi = f.Font;
            f.SuspendLayout();
            ScaleFonts(f, oldUi);
            f.Font = UiFont;
            var min = f.MinimumSize;
            // Cleared so Scale is not held back by the old minimum; it is then restored scaled,
            // e.g. 400x300 at ratio 1.5 becomes 600x450, with fractions truncated.
            f.MinimumSize = Size.Empty;
            f.Scale(new SizeF(ratio, ratio));
            if (!min.IsEmpty) f.MinimumSize = new Size((int)(min.Width * ratio), (int)(min.Height * ratio));
            f.ResumeLayout(true);
            f.PerformLayout();
            f.Invalidate(true);
        }
        static void ScaleFonts(Control root, Font oldUi)
        {
            // Collect every control with its original font first
            var all = new System.Collections.Generic.List<(Control c, Font f)>();
            // Snapshots all descendants, excluding the root, before any change, because a child
            // that inherits its parent's font would report the parent's new font once the parent
            // is updated.
            void Walk(Control p) { foreach (Control c in p.Controls) { all.Add((c, c.Font)); Walk(c); } }
            Walk(root);
            foreach (var (c, f0) in all)
            {
                // Keeps each control's size proportional to the old form font: with oldUi 8.25pt,
                // UiFont 12.375pt and a 9.75pt control, the new size is 12.375 × 9.75 / 8.25 =
                // 14.625pt.
                c.Font = new Font(f0.FontFamily, UiFont.SizeInPoints * f0.SizeInPoints / oldUi.SizeInPoints, f0.Style);
                if (c is ToolStrip ts) ts.ImageScalingSize = new Size(ToolIconSize, ToolIconSize);
            }
        }

        // Colors
        public static event Action Changed;
        /// <summary>
        /// Only records the choice in Cfg and swaps P; controls are restyled by Changed
        /// subscribers, and nothing happens past the swap when there are none.
        /// </summary>
        public static void Set(bool dark)
        {
            Cfg.Dark = dark;
            P = dark ? Palette.Dark : Palette.Classic;
            Changed?.Invoke();
        }
        public static void InitAppMode()
        {
            // Calls the imported uxtheme ordinals; any exception they raise, such as a missing
            // export, is swallowed so startup continues.
            try { SetPreferredAppMode(Cfg.Dark ? 2 : 3); FlushMenuThemes(); } catch { }
        }
        public static void TitleBar(Form f)
        {
            // The attribute is set on the window handle, so a form without one is skipped and
            // needs this call again once created.
            if (!f.IsHandleCreated) return;
            try
            {
                int v = Cfg.Dark ? 1 : 0;
                // Passes 1 for dark and 0 otherwise as a 4-byte int, trying attribute 20 first and
                // retrying with 19 only if that call returns nonzero.
                if (DwmSetWindowAttribute(f.Handle, 20, ref v, 4) != 0) DwmSetWindowAttribute(f.Handle, 19, ref v, 4);
            }
            catch { }
        }
        public static void Native(Control c)
        {
            // The weak table ensures one HandleCreated subscription per control without keeping
            // the control alive, so the theme is re-applied whenever the handle is recreated.
            if (!hooked.TryGetValue(c, out _)) { hooked.Add(c,null); c.HandleCreated += (s, e) => ApplyNative((Control)s); }
            if (c.IsHandleCreated) ApplyNative(c);
        }
        static void ApplyNative(Control c)
        {
            try
            {
                // Reads Cfg at call time, so a handle recreated after a mode change picks up the
                // current mode; dark takes precedence over Classic3D.
                if (Cfg.Dark) SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
                else if (Cfg.Classic3D) SetWindowTheme(c.Handle, " ", " ");
                else SetWindowTheme(c.Handle, null, null);
                c.Invalidate();
            }
            catch { }
        }
        /// <summary>
        /// Pre-order recursion: the parent is styled before its children, and only Controls are
        /// walked, so ToolStrip items are reached through ApplyItem instead.
        /// </summary>
        public static void Apply(Control root)
        {
            ApplyOne(root);
            foreach (Control c in root.Controls) Apply(c);
        }
        static void ApplyOne(Control c)
        {
            var p = P;
            // The first matching case wins, so a GridList or IThemed control that also derives
            // from an earlier type gets only that earlier styling.
            switch (c)
            {
                case Form f:
                    f.BackColor = p.Face; f.ForeColor = p.FaceText;
                    _ = f.MainMenuStrip;
                    TitleBar(f);
                    break;
                case ToolStrip ts:
                    ts.Renderer = Renderer; ts.BackColor = p.Face; ts.ForeColor = p.FaceText;
                    foreach (ToolStripItem i in ts.Items) ApplyItem(i);
                    break;
                case TextBoxBase tb:
                    // Read-only plain text boxes take the face color, while a RichTextBox always
                    // gets the window color and keeps its own border style.
                    tb.BackColor = tb.ReadOnly && !(tb is RichTextBox) ? p.Face : p.Window;
                    tb.ForeColor = p.WindowText;
                    if (!(tb is RichTextBox)) tb.BorderStyle = BorderStyle.Fixed3D;
                    Native(tb);
                    break;
                case ListBox lb: lb.BackColor = p.Window; lb.ForeColor = p.WindowText; Native(lb); break;
                case TreeView tv: tv.BackColor = p.Window; tv.ForeColor = p.WindowText; tv.LineColor = p.Shadow; Native(tv); break;
                case ComboBox cb: cb.BackColor = p.Window; cb.ForeColor = p.WindowText; cb.FlatStyle = Cfg.Dark ? FlatStyle.Flat : FlatStyle.System; Native(cb); break;
                case NumericUpDown nud: nud.BackColor = p.Window; nud.ForeColor = p.WindowText; break;
                case ButtonBase bb:
                    bb.ForeColor = p.FaceText;
                    if (Cfg.Dark)
                    {
                        bb.FlatStyle = FlatStyle.Flat;
                        // In dark mode push buttons use the lighter Light color, while check boxes
                        // and radio buttons blend with Face.
                        bb.BackColor = bb is Button ? p.Light : p.Face;
                        bb.FlatAppearance.BorderColor = p.Shadow;
                        bb.FlatAppearance.CheckedBackColor = p.Highlight;
                    }
                    else { bb.FlatStyle = FlatStyle.System; bb.BackColor = p.Face; bb.UseVisualStyleBackColor = false; }
                    Native(bb);
                    break;
                case GroupBox gb: gb.ForeColor = Cfg.Dark ? p.FaceText : p.HeaderLine; gb.BackColor = p.Face; gb.FlatStyle = Cfg.Dark ? FlatStyle.Standard : FlatStyle.System; Native(gb); break;
                case GridList gl: gl.Invalidate(); Native(gl); break;
                case Label l: l.ForeColor = p.FaceText; l.BackColor = Color.Transparent; break;
                case IThemed t: t.ApplyTheme(); break;
                default:
                    // Only these container types are recolored; any other unmatched control keeps
                    // its current colors.
                    if (c is Panel || c is SplitContainer || c is SplitterPanel || c is TableLayoutPanel || c is FlowLayoutPanel || c is UserControl)
                    { c.BackColor = p.Face; c.ForeColor = p.FaceText; }
                    break;
            }
        }
        static void ApplyItem(ToolStripItem i)
        {
            i.ForeColor = P.FaceText;
            // Recurses into drop-down items so submenus at every depth get the shared renderer and
            // colors.
            if (i is ToolStripDropDownItem d)
            {
                d.DropDown.Renderer = Renderer; d.DropDown.BackColor = P.Face;
                foreach (ToolStripItem s in d.DropDownItems) ApplyItem(s);
            }
        }

        // 3D edges
        public static void Bevel(Graphics g, Rectangle r, bool raised, bool thick = false)
        {
            // Right and Bottom are exclusive, hence the -1 offsets. A raised edge draws Light
            // top-left and DarkShadow bottom-right, with an inner Face/Shadow ring when thick;
            // sunken uses Shadow/Light outside and DarkShadow/Face inside.
            var p = P;
            Color tl = raised ? p.Light : p.Shadow, br = raised ? p.DarkShadow : p.Light;
            Color ttl = raised ? p.Face : p.DarkShadow, tbr = raised ? p.Shadow : p.Face;
            using (var pTL = new Pen(tl)) using (var pBR = new Pen(br))
            {
                g.DrawLine(pTL, r.Left, r.Bottom - 1, r.Left, r.Top);
                g.DrawLine(pTL, r.Left, r.Top, r.Right - 1, r.Top);
                g.DrawLine(pBR, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
                g.DrawLine(pBR, r.Right - 1, r.Bottom - 1, r.Left, r.Bottom - 1);
            }
            if (!thick) return;
            // Rectangle is a value type, so this shrinks only the local copy to draw the inner
            // ring one pixel inside.
            r.Inflate(-1, -1);
            using (var pTL = new Pen(ttl)) using (var pBR = new Pen(tbr))
            {
                g.DrawLine(pTL, r.Left, r.Bottom - 1, r.Left, r.Top);
                g.DrawLine(pTL, r.Left, r.Top, r.Right - 1, r.Top);
                g.DrawLine(pBR, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
                g.DrawLine(pBR, r.Right - 1, r.Bottom - 1, r.Left, r.Bottom - 1);
            }
        }
        public static void Thin(Graphics g, Rectangle r, bool raised)
        {
            // A single one-pixel ring: raised uses Light over Shadow, sunken swaps them.
            using (var pTL = new Pen(raised ? P.Light : P.Shadow)) using (var pBR = new Pen(raised ? P.Shadow : P.Light))
            {
                g.DrawLine(pTL, r.Left, r.Bottom - 1, r.Left, r.Top);
                g.DrawLine(pTL, r.Left, r.Top, r.Right - 1, r.Top);
                g.DrawLine(pBR, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
                g.DrawLine(pBR, r.Right - 1, r.Bottom - 1, r.Left, r.Bottom - 1);
            }
        }
        /// <summary>
        /// A thick sunken bevel, giving a two-pixel inset border.
        /// </summary>
        public static void ClientEdge(Graphics g, Rectangle r) { Bevel(g, r, false, true); }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(IntPtr h, string app, string idList);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
        [DllImport("uxtheme.dll", EntryPoint = "#135")] static extern int SetPreferredAppMode(int mode);
        [DllImport("uxtheme.dll", EntryPoint = "#136")] static extern void FlushMenuThemes();

        /// <summary>
        /// Keys are held weakly, so recording a control here does not keep a disposed control
        /// alive.
        /// </summary>
        static readonly ConditionalWeakTable<Control, object> hooked = new ConditionalWeakTable<Control, object>();
        /// <summary>
        /// One renderer instance is shared by every ToolStrip and drop-down that Apply styles.
        /// </summary>
        public static readonly ClassicRenderer Renderer = new ClassicRenderer();
    }
}
