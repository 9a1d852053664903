/*
 * Shows the program's modal windows, each with the program's caption: message boxes for errors,
 * information and yes/no questions, a one-line input box built on DlgBase, a read-only text viewer
 * and the About box. Every window is created and disposed inside a using block, so callers get
 * back only the answer, never the window. Sizes and positions are passed through Theme.D, the same
 * scaling DlgBase uses.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>The message boxes and small modal windows used all over the program.</summary>
    public static class Dialogs
    {
        const string Caption = "Matahari";

        public static void Error(IWin32Window owner, string msg)
        {
            MessageBox.Show(owner, msg, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Info(IWin32Window owner, string msg)
        {
            MessageBox.Show(owner, msg, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool Confirm(IWin32Window owner, string msg)
        {
            // Any answer other than Yes gives false.
            return MessageBox.Show(owner, msg, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>One line of input; null when cancelled.</summary>
        public static string InputBox(IWin32Window owner, string title, string prompt, string value, bool password)
        {
            using (var d = new DlgBase(title, 360, 120))
            {
                var l = new Label { Text = prompt, Location = new Point(Theme.D(10), Theme.D(10)), Size = new Size(Theme.D(340), Theme.D(32)) };
                var t = new TextBox { Text = value ?? "", Location = new Point(Theme.D(10), Theme.D(46)), Width = Theme.D(340), UseSystemPasswordChar = password };
                var ok = new Button { Text = Lang.T("btn_ok"), DialogResult = DialogResult.OK, Location = new Point(Theme.D(190), Theme.D(87)), Size = new Size(Theme.D(75), Theme.D(23)) };
                var cancel = new Button { Text = Lang.T("btn_cancel"), DialogResult = DialogResult.Cancel, Location = new Point(Theme.D(270), Theme.D(87)), Size = new Size(Theme.D(75), Theme.D(23)) };
                d.Controls.AddRange(new Control[] { l, t, ok, cancel });
                d.AcceptButton = ok; d.CancelButton = cancel;
                // The text is read before the using block disposes the dialog. Cancel, Escape and
                // the close box all return null, while an accepted empty box returns "", so
                // callers can tell the two apart. The OK button sets DialogResult itself, so
                // DlgBase.Accept is never consulted here.
                return d.ShowDialog(owner) == DialogResult.OK ? t.Text : null;
            }
        }

        /// <summary>A read-only text in a resizable window; mono uses the fixed font.</summary>
        public static void ShowText(IWin32Window owner, string title, string text, bool mono = false)
        {
            using (var f = new Form { Text = title, Font = Theme.UiFont, AutoScaleMode = AutoScaleMode.None, Icon = Icons.AppIcon,
                                      StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                                      Size = new Size(Theme.D(640), Theme.D(480)), MinimizeBox = false })
            {
                // Line endings are normalised in order: CRLF and lone CR become LF first, then
                // every LF becomes CRLF for the Windows text box. Doing the last step first would
                // double the CR of existing pairs; "a\rb\nc" ends as "a\r\nb\r\nc". Wrapping is
                // off in mono, so columns stay aligned.
                var t = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = !mono, Dock = DockStyle.Fill,
                                      Text = (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"),
                                      Font = mono ? Theme.Font(Cfg.FixedBodyFont, "Courier New", 10f) : Theme.UiFont };
                var bottom = new Panel { Dock = DockStyle.Bottom, Height = Theme.D(34) };
                var close = new Button { Text = Lang.T("btn_close"), DialogResult = DialogResult.Cancel, Size = new Size(Theme.D(75), Theme.D(23)),
                                         Anchor = AnchorStyles.Top | AnchorStyles.Right };
                // The button is placed from the panel's width at creation, and the Top|Right
                // anchor keeps it at the right edge when the form is laid out or resized.
                close.Location = new Point(bottom.Width - close.Width - Theme.D(8), Theme.D(6));
                bottom.Controls.Add(close);
                f.Controls.Add(t); f.Controls.Add(bottom);
                f.CancelButton = close;
                // The theme is applied once the controls exist, and SelectionLength 0 leaves no
                // text selected when the window opens.
                f.Load += (s, e) => { Theme.Apply(f); t.SelectionLength = 0; };
                f.ShowDialog(owner);
            }
        }

        public static void About(IWin32Window owner)
        {
            // The About text is the version, then the localized description with the program name
            // filled into its {0}, then a second localized text, with blank lines between them.
            MessageBox.Show(owner, "Matahari " + Program.Version + "\r\n\r\n" +
                string.Format(Lang.T("hermitdescription"), "Matahari") + "\r\n\r\n" + Lang.T("fixescontent2"),
                Lang.T("about"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
