/*
 * Edits one GroupInfo in place. The constructor loads the group's header limit, purge periods and
 * identity into the fields. Accept writes them back when OK is pressed, so Cancel leaves the group
 * untouched.
 */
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
            // The header limit allows 0..1000000, and both purge periods allow 0..36500 days (100
            // years).
            L(Lang.T("lbl_headerlimit"), 10, 42); nLimit = NUM(280, 39, 90, 0, 1000000, g.HeaderLimit);
            L(Lang.T("lbl_purgeread"), 10, 70); nRead = NUM(280, 67, 90, 0, 36500, g.PurgeReadDays);
            L(Lang.T("lbl_purgeunread"), 10, 98); nUnread = NUM(280, 95, 90, 0, 36500, g.PurgeUnreadDays);
            L(Lang.T("lbl_identity"), 10, 130);
            // Entry 0 is the server's or the default identity, as with the servers.
            int ix = Cfg.Identities.FindIndex(i => i.Id == g.IdentityId);
            // An identity id that is not in the list gives -1, which is clamped to 0, so the box
            // then shows entry 0.
            cIdentity = CMB(120, 127, 250, Cfg.Identities.Select(i => i.ToString()).ToArray(), Math.Max(0, ix));
            OkCancel(W, H);
        }

        protected override bool Accept()
        {
            gi.HeaderLimit = (int)nLimit.Value;
            gi.PurgeReadDays = (int)nRead.Value;
            gi.PurgeUnreadDays = (int)nUnread.Value;
            // Index 0 stores an empty id rather than that entry's Id, so the group keeps no
            // identity of its own. Any other index stores the chosen identity's Id.
            gi.IdentityId = cIdentity.SelectedIndex > 0 ? Cfg.Identities[cIdentity.SelectedIndex].Id : "";
            return true;
        }
    }
}
