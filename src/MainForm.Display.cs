/*
 * Shows the chosen article's body, keeps a back/forward history of viewed articles, applies the
 * article list's sort and filter settings, and builds menus and toolbar buttons. Display decides
 * what to show from the body cache, the article's size, offline mode and settings, and it records
 * history unless a history walk is in progress. GoHistory sets walkingHistory while it selects a
 * group and article, so the Display that follows adds no entry, and it drops entries it can no
 * longer reach. Menu items built with MI register their enabled and checked callbacks in
 * menuStates, and TopMenu re-evaluates them each time its dropdown opens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
    public partial class MainForm
    {
        #region Display and history

        private void Display(Article a)
        {
            // The article is pushed only when it differs from the one shown, so showing the same
            // article again after its body arrives adds no entry.
            if (shown != a) PushHistory(a);
            shown = a;

            if (a.Is(AF.HasBody))
            {
                // ReadBody can return null even when HasBody is set, and then the checks below
                // decide what to show.
                string text = cur.ReadBody(a);
                if (text != null)
                {
                    ParsedArticle parsed = Mime.Parse(text);
                    body.Show(a, parsed, text);
                    ShowAttachments(a, text);
                    MarkRead(new[] { a }, true, false);
                    return;
                }
            }
            // A large binary without a stored body is not fetched here; only an info line and its
            // attachments are shown.
            if (IsBigBinary(a))
            {
                body.ShowInfo(a, Lang.T("body_binary"));
                ShowAttachments(a, null);
                MarkRead(new[] { a }, true, false);
                return;
            }
            if (a.Is(AF.Unavailable) && Tasks.Offline)
            {
                body.ShowInfo(a, Lang.T("body_unavailable"));
                return;
            }
            // Online with auto-retrieve on, a placeholder is shown while FetchBody runs.
            if (!Tasks.Offline && Cfg.AutoRetrieveBody)
            {
                body.ShowInfo(a, Lang.T("body_retrieving"));
                FetchBody(cur, a, true);
                return;
            }
            // Offline with OfflineMarks on, the article is marked, and Changed is called only when
            // the flag actually flips.
            if (Tasks.Offline && Cfg.OfflineMarks && !a.Is(AF.Marked))
            {
                a.Set(AF.Marked, true);
                Changed(false);
            }
            body.ShowInfo(a, a.Is(AF.Marked) ? Lang.T("body_marked") : Lang.T("body_notretrieved"));
        }

        private void PushHistory(Article a)
        {
            // Nothing is recorded during a history walk or when no group is open.
            if (walkingHistory || cur == null) return;
            // Groups are compared by reference, and an entry equal to the current one is not added
            // twice.
            if (historyPos >= 0 && ReferenceEquals(history[historyPos].g, cur.Info) && history[historyPos].id == a.MsgId) return;
            // New entries drop any forward history: with 5 entries and historyPos 2, indices 3 and
            // 4 are removed.
            history.RemoveRange(historyPos + 1, history.Count - historyPos - 1);
            history.Add((cur.Info, a.MsgId));
            // The list is capped at 200: adding a 201st entry removes the oldest, and historyPos
            // becomes 199.
            if (history.Count > 200) history.RemoveAt(0);
            historyPos = history.Count - 1;
        }

        private void GoHistory(int dir)
        {
            // A negative dir steps back and a positive one steps forward, and unusable entries are
            // removed along the way.
            int i = historyPos + dir;
            while (i >= 0 && i < history.Count)
            {
                var (gi, id) = history[i];
                // When stepping back, removing index i shifts historyPos down by one, and i moves
                // to the previous entry. When stepping forward, the next entry slides into index
                // i.
                if (!Cfg.Groups.Contains(gi)) { history.RemoveAt(i); if (dir < 0) { historyPos--; i--; } continue; }
                walkingHistory = true;
                try
                {
                    // The reference check on the next line confirms that cur really switched to
                    // the entry's group.
                    if (cur == null || cur.Info != gi) SelectGroupNode(gi);
                    if (cur != null && ReferenceEquals(cur.Info, gi) && cur.ByMsgId.TryGetValue(id, out var a))
                    {
                        // An article that fails Pass gets fullThread set to its thread root before
                        // it is selected.
                        if (!Pass(a)) fullThread = a.Root;
                        SelectArticle(a);
                        historyPos = i;
                        break;
                    }
                }
                finally { walkingHistory = false; }
                // This is reached when the group could not be opened or the message id is not in
                // it, so the entry is dropped with the same index adjustment.
                history.RemoveAt(i);
                if (dir < 0) { historyPos--; i--; }
            }
        }

        private void SelectGroupNode(GroupInfo gi)
        {
            // Only top-level nodes and their direct children are searched, and if several nodes
            // match, the last one wins.
            foreach (TreeNode n in tree.Nodes)
                foreach (TreeNode c in n.Nodes)
                    if (c.Tag == gi) tree.SelectedNode = c;
        }

        private void OnRowActivated(int row)
        {
            var r = rows[row];
            // In threaded view, activating a collapsed root that has replies expands it instead of
            // opening it.
            if (Cfg.Threaded && r.A.Parent == null && r.A.Children != null && !r.A.Is(AF.Expanded))
            {
                ToggleThread(r.A, true);
                return;
            }
            // A large binary without a body moves focus to the attachment grid instead of fetching
            // it.
            if (!r.A.Is(AF.HasBody) && IsBigBinary(r.A))
            {
                if (shown != r.A) Display(r.A);
                body.Attach.Grid.Focus();
                return;
            }
            if (!r.A.Is(AF.HasBody))
            {
                if (shown != r.A) Display(r.A);
                body.ShowInfo(r.A, Lang.T("body_retrieving"));
                FetchBody(cur, r.A, true);
                return;
            }
            body.Box.Focus();
        }

        private void UpdateCounts()
        {
            if (lblCount == null) return;
            if (cur == null) { lblCount.Text = ""; return; }
            // The label shows unread count over total, for example "3 / 40".
            lblCount.Text = cur.Info.Unread + " / " + cur.Articles.Count;
        }

        #endregion

        #region Sort, filter, scope

        private void SortBy(GridColumn c)
        {
            // The column key is parsed to a SortKey ignoring case, and Enum.Parse throws if it
            // names no member.
            var k = (SortKey)Enum.Parse(typeof(SortKey), c.Key, true);
            // Clicking the current sort column reverses its direction, and a new column starts
            // ascending.
            if (Cfg.Sort == k) Cfg.SortDesc = !Cfg.SortDesc;
            else { Cfg.Sort = k; Cfg.SortDesc = false; }
            SetSort(Cfg.Sort, Cfg.SortDesc);
            if (list.FocusedRow >= 0) list.EnsureVisible(list.FocusedRow);
        }

        private void SetSort(SortKey k, bool desc)
        {
            Cfg.Sort = k; Cfg.SortDesc = desc;
            // The sort is stored both globally and on the open group.
            if (cur != null) { cur.Info.Sort = (int)k; cur.Info.SortDesc = desc; }
            BuildRows(true);
        }

        private void UpdateFilterLabel()
        {
            // The text key comes from the filter name: a member named Unread would give
            // "show_unread". First throws if there is no subject column.
            list.Columns.First(c => c.Key == "subject").Extra = Lang.T("show_" + Cfg.Show.ToString().ToLowerInvariant());
            list.Invalidate();
        }

        private void SetFilter(ShowFilter f)
        {
            Cfg.Show = f;
            UpdateFilterLabel();
            BuildRows(true);
        }


        #endregion
        #region Menus

        private ToolStripMenuItem MI(string name, Action act, Keys sc = Keys.None, string key = null, string icon = null, Func<bool> enabled = null, Func<bool> state = null)
        {
            // A null name gives an item with empty text, as Sub uses for submenus with no title.
            var m = new ToolStripMenuItem(name == null ? "" : Lang.T(name));
            if (act != null) m.Click += (s, e) => act();
            if (sc != Keys.None) { m.ShortcutKeys = sc; m.ShowShortcutKeys = true; }
            if (key != null) m.ShortcutKeyDisplayString = key;
            if (icon != null) m.Image = Icons.Get(icon, Theme.IconSize);
            // Only items with an enabled or checked callback are tracked for refresh.
            if (enabled != null || state != null) menuStates.Add(new MenuState { Item = m, Enabled = enabled, Checked = state });
            return m;
        }

        private ToolStripMenuItem Sub(string key, params ToolStripItem[] items)
        {
            var m = MI(key, null);
            m.DropDownItems.AddRange(items);
            return m;
        }

        private ToolStripMenuItem TopMenu(string key, params ToolStripItem[] items)
        {
            var m = new ToolStripMenuItem(Lang.T(key));
            m.DropDownItems.AddRange(items);
            m.DropDownOpening += (s, e) => UpdateMenuStates();
            return m;
        }

        private static ToolStripSeparator Sep() { return new ToolStripSeparator(); }

        private ToolStripButton TB(string icon, string key, Action act)
        {
            var b = new ToolStripButton(null, Icons.Get(icon, Theme.ToolIconSize)) { ToolTipText = Lang.Title(Lang.T(key)), DisplayStyle = ToolStripItemDisplayStyle.Image };
            b.Click += (s, e) => act();
            return b;
        }

        private static ContextMenuStrip Themed(ToolStripItem[] items)
        {
            var m = new ContextMenuStrip { Renderer = Theme.Renderer, BackColor = Theme.P.Face, Font = Theme.UiFont };
            m.Items.AddRange(items);
            return m;
        }

        private void UpdateMenuStates()
        {
            foreach (var s in menuStates)
            {
                // Disposed items stay in menuStates but are skipped.
                if (s.Item.IsDisposed) continue;
                if (s.Enabled != null) s.Item.Enabled = s.Enabled();
                if (s.Checked != null) s.Item.Checked = s.Checked();
            }
        }

        private bool HasGroup() { return cur != null; }
        private bool HasSel() { return cur != null && list.Selected.Count > 0; }
        private bool HasShown() { return shown != null && body.Current != null; }
        /// <summary>
        /// This is the tree's selected node when its Tag is a GroupInfo, or else the open group.
        /// </summary>
        private GroupInfo TreeGroup { get { return tree.SelectedNode?.Tag as GroupInfo ?? cur?.Info; } }

        // Act on the group selected in the tree, or else the shown group.
        private void CmdGetNewGroup() { var gi = TreeGroup; if (gi != null) GetNewHeaders(gi, false, 0); }
        private void CmdGetAllHeaders() { var gi = TreeGroup; if (gi != null) GetNewHeaders(gi, true, 0); }
        private void CmdCatchUp() { var gi = TreeGroup; if (gi != null) CatchUp(gi); }
        private void CmdDirectory() { var srv = CurServer; if (srv != null) ShowDirectory(srv, false); }
        // Shift inverts the subthread preference for this one call.
        private void CmdIgnore(bool shift) { ToggleThreadFlag(AF.Ignore, Cfg.IgnoreSubthread == shift); }
        private void CmdToggleWrap() { Cfg.WordWrap = !Cfg.WordWrap; body.Render(); }
        private void CmdToggleHideQuoted() { Cfg.HideQuoted = !Cfg.HideQuoted; body.Render(); }
        private void CmdToggleHeaders() { Cfg.FullHeaders = !Cfg.FullHeaders; body.Render(); }
        private void CmdToggleRaw() { body.Raw = !body.Raw; body.Render(); }
        /// <summary>
        /// With no global search text, this moves to the next unread group instead.
        /// </summary>
        private void CmdFindGlobalNext() { if (globalFind.Length > 0) FindGlobal(true); else NextUnreadGroup(); }
        /// <summary>
        /// While tasks are busy, Escape stops them; otherwise it cycles focus between panes.
        /// </summary>
        private void CmdEscape() { if (Tasks.Busy) StopTasks(); else CyclePane(true); }

        #endregion
    }
}
