/*
 * Base form for the fixed-size dialogs. The constructor fixes the caption, font, border and
 * parent-centred position, and sizes the client area through D. Subclasses build their controls in
 * their own constructor with the short helpers. Each helper scales the unscaled coordinates it is
 * given, adds the control to the dialog or to a given parent such as a group box, and returns it
 * typed. The subclass then calls OkCancel with the same w and h, and overrides Accept to check and
 * store the input before OK is allowed to close the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>Base of the fixed-size dialogs: layout helpers in unscaled pixels (scaled by D),
    /// and OK/Cancel where OK closes only when Accept agrees.</summary>
    public class DlgBase : Form
    {
        protected static int D(int v) { return Theme.D(v); }

        public DlgBase(string title, int w, int h)
        {
            Text = Lang.Title(title);
            Font = Theme.UiFont;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Icon = Icons.AppIcon;
            // ClientSize is set rather than Size, so w × h is the area inside the border and title
            // bar, which is the area OkCancel measures from.
            ClientSize = new Size(D(w), D(h));
            Load += (s, e) => Theme.Apply(this);
            // HandleCreated fires before Load, so the title bar is styled before the theme is
            // applied to the controls.
            HandleCreated += (s, e) => Theme.TitleBar(this);
        }

        /// <summary>Checks and takes the input; OK closes the dialog only when this returns true.</summary>
        protected virtual bool Accept() { return true; }

        /// <summary>
        /// A null parent means the dialog itself. The same control is returned, so each helper can
        /// cast it back to its own type.
        /// </summary>
        Control Put(Control c, Control parent) { (parent ?? this).Controls.Add(c); return c; }

        protected Label L(string text, int x, int y, int w = 0, Control parent = null)
        {
            // A w of 0 sizes the label to its text. A positive w fixes the width at a height of 16
            // unscaled and cuts overflowing text with an ellipsis.
            var l = new Label { Text = text, Location = new Point(D(x), D(y)), AutoSize = w == 0 };
            if (w > 0) { l.Size = new Size(D(w), D(16)); l.AutoEllipsis = true; }
            return (Label)Put(l, parent);
        }

        protected TextBox TB(int x, int y, int w, string text, Control parent = null, bool password = false)
        {
            var t = new TextBox { Text = text ?? "", Location = new Point(D(x), D(y)), Width = D(w), UseSystemPasswordChar = password };
            return (TextBox)Put(t, parent);
        }

        protected CheckBox CB(string text, int x, int y, bool on, Control parent = null, int w = 0)
        {
            var c = new CheckBox { Text = text, Checked = on, Location = new Point(D(x), D(y)), AutoSize = w == 0 };
            if (w > 0) c.Size = new Size(D(w), D(20));
            return (CheckBox)Put(c, parent);
        }

        protected ComboBox CMB(int x, int y, int w, string[] items, int index, Control parent = null)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(D(x), D(y)), Width = D(w) };
            c.Items.AddRange(items);
            // An index outside the items leaves the box with no selection, so SelectedIndex stays
            // -1.
            if (index >= 0 && index < items.Length) c.SelectedIndex = index;
            return (ComboBox)Put(c, parent);
        }

        protected GroupBox GB(string text, int x, int y, int w, int h, Control parent = null)
        {
            return (GroupBox)Put(new GroupBox { Text = text, Location = new Point(D(x), D(y)), Size = new Size(D(w), D(h)) }, parent);
        }

        protected Button BT(string text, int x, int y, int w, DialogResult result = DialogResult.None, Control parent = null)
        {
            return (Button)Put(new Button { Text = text, Location = new Point(D(x), D(y)), Size = new Size(D(w), D(23)), DialogResult = result }, parent);
        }

        protected NumericUpDown NUM(int x, int y, int w, int min, int max, int value, Control parent = null)
        {
            // The start value is clamped into min..max because NumericUpDown throws when Value is
            // set outside its range. For example, a range of 0..36500 with a value of 40000 starts
            // at 36500.
            var n = new NumericUpDown { Location = new Point(D(x), D(y)), Width = D(w), Minimum = min, Maximum = max,
                                        Value = Math.Max(min, Math.Min(max, value)) };
            // Mono may leave a typed number unread; it is taken when the field is left.
            n.Validating += (s, e) => { if (decimal.TryParse(n.Text, out var v)) n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v)); };
            return (NumericUpDown)Put(n, parent);
        }

        protected RadioButton RB(string text, int x, int y, bool on, Control parent = null)
        {
            return (RadioButton)Put(new RadioButton { Text = text, Checked = on, Location = new Point(D(x), D(y)), AutoSize = true }, parent);
        }

        /// <summary>Wrapped text in a fixed box.</summary>
        protected Label Para(string text, int x, int y, int w, int h, Control parent = null)
        {
            return (Label)Put(new Label { Text = text, Location = new Point(D(x), D(y)), Size = new Size(D(w), D(h)) }, parent);
        }

        /// <summary>OK and Cancel at the bottom right of a w × h dialog.</summary>
        protected void OkCancel(int w, int h)
        {
            // Both buttons sit 33 units above the bottom and are 75 wide. With w = 380, OK spans
            // 210..285 and Cancel spans 290..365, leaving 15 at the right edge.
            var ok = BT(Lang.T("btn_ok"), w - 170, h - 33, 75);
            var cancel = BT(Lang.T("btn_cancel"), w - 90, h - 33, 75, DialogResult.Cancel);
            // OK has no DialogResult of its own, so pressing it or Enter does not close the
            // dialog; only a true from Accept closes it. A false keeps the dialog open with the
            // input intact. Cancel closes through its DialogResult without calling Accept.
            ok.Click += (s, e) => { if (Accept()) { DialogResult = DialogResult.OK; Close(); } };
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
