using System;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>The settings of one subscribed group: header limit, purge periods and identity.</summary>
    public class GroupPropsDialog : DlgBase
    {
        const int W = 380, H = 210;
        readonly GroupInfo gi;
        readonly NumericUpDown nLimit, nRead, nUnread;
        readonly ComboBox cIdentity;

        public GroupPropsDialog(GroupInfo g) : base(Lang.T("dlg_groupprops") + " - " + g.Name, W, H)
        {
            gi = g;
            L(Lang.T("lbl_newsgroup"), 10, 12).Font = Theme.UiBold;
            L(g.Name, 120, 12, 250);
            L(Lang.T("lbl_headerlimit"), 10, 42); nLimit = NUM(280, 39, 90, 0, 1000000, g.HeaderLimit);
            L(Lang.T("lbl_purgeread"), 10, 70); nRead = NUM(280, 67, 90, 0, 36500, g.PurgeReadDays);
            L(Lang.T("lbl_purgeunread"), 10, 98); nUnread = NUM(280, 95, 90, 0, 36500, g.PurgeUnreadDays);
            L(Lang.T("lbl_identity"), 10, 130);
            // Entry 0 is the server's or the default identity, as with the servers.
            int ix = Cfg.Identities.FindIndex(i => i.Id == g.IdentityId);
            cIdentity = CMB(120, 127, 250, Cfg.Identities.Select(i => i.ToString()).ToArray(), Math.Max(0, ix));
            OkCancel(W, H);
        }

        protected override bool Accept()
        {
            gi.HeaderLimit = (int)nLimit.Value;
            gi.PurgeReadDays = (int)nRead.Value;
            gi.PurgeUnreadDays = (int)nUnread.Value;
            gi.IdentityId = cIdentity.SelectedIndex > 0 ? Cfg.Identities[cIdentity.SelectedIndex].Id : "";
            return true;
        }
    }

    /// <summary>The log of the connections and tasks (Tasks.LogLines), growing while it is open.</summary>
    public class LogForm : Form
    {
        readonly TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };

        public LogForm()
        {
            Text = Lang.T("m_log");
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
