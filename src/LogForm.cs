using System.Windows.Forms;

namespace Matahari
{
    /// <summary>The log of the connections and tasks (Tasks.LogLines), growing while it is open.</summary>
    public class LogForm : Form
    {
        readonly TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };

        public LogForm()
        {
            Text = Lang.Title(Lang.T("m_log"));
            Font = Theme.UiFont; AutoScaleMode = AutoScaleMode.None;
            Icon = Icons.AppIcon;
            Size = new System.Drawing.Size(Theme.D(640), Theme.D(400));
            StartPosition = FormStartPosition.CenterParent;
            text.Font = Theme.Font(Cfg.FixedBodyFont, "Courier New", 9f);
            Controls.Add(text);
            FormClosed += (s, e) => Tasks.LogAdded -= Add;
            // The lines so far, then each new one, once the window exists.
            Load += (s, e) =>
            {
                Theme.Apply(this);
                lock (Tasks.LogLines) text.Text = string.Join("\r\n", Tasks.LogLines) + (Tasks.LogLines.Count > 0 ? "\r\n" : "");
                text.SelectionStart = text.TextLength; text.ScrollToCaret();
                Tasks.LogAdded += Add;
            };
        }

        void Add(string line) { if (!IsDisposed) text.AppendText(line + "\r\n"); }
    }
}
