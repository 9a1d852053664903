/*
 * Lays out the main window's three panes (group tree, article list, message body), zooms one pane
 * to fill the window, and saves and restores window bounds, splitter positions, column widths and
 * the last group in Cfg window state. It also builds and owner-draws the group tree, opens a
 * group's store, and turns the store's articles into `rows` by filtering with Pass, ordering with
 * SortComparer and threading through Walk. PaintCell, Targets and FocusedArticle all index into
 * that `rows` list, so BuildRows must run after anything that changes the current store, filter,
 * sort or a thread's expanded state. ApplyLayout throws away and recreates both splitters, so
 * RestoreSplitters has to follow it, and restoringSplit keeps the splitters' own move events from
 * saving half-restored values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds two nested SplitContainers for Cfg.Layout. Layout 2 puts groups beside the
        /// list, with the body underneath. Layout 3 stacks groups over the list in a left column,
        /// with the body on the right. Any other value gives groups on the left and the list above
        /// the body on the right.
        /// </summary>
        void ApplyLayout()
        {
            content.SuspendLayout();
            content.Controls.Clear();
            foreach (Control c in new Control[] { groupPane, list, body })
            {
                // The panes are detached before the old splitters are disposed, because disposing
                // a control also disposes the child controls it still holds.
                c.Parent?.Controls.Remove(c);
                c.Dock = DockStyle.Fill;
                c.Visible = true;
            }
            split1?.Dispose();
            split2?.Dispose();
            // Any zoomed pane goes back inside the new splitters, so the zoom state is cleared.
            zoomed = null;
            split1 = NewSplit();
            split2 = NewSplit();
            switch (Cfg.Layout)
            {
                case 2:
                    split1.Orientation = Orientation.Horizontal;
                    split2.Orientation = Orientation.Vertical;
                    split1.Panel1.Controls.Add(split2);
                    split1.Panel2.Controls.Add(body);
                    split2.Panel1.Controls.Add(groupPane);
                    split2.Panel2.Controls.Add(list);
                    break;
                case 3:
                    split1.Orientation = Orientation.Vertical;
                    split2.Orientation = Orientation.Horizontal;
                    split1.Panel1.Controls.Add(split2);
                    split1.Panel2.Controls.Add(body);
                    split2.Panel1.Controls.Add(groupPane);
                    split2.Panel2.Controls.Add(list);
                    break;
                default:
                    split1.Orientation = Orientation.Vertical;
                    split2.Orientation = Orientation.Horizontal;
                    split1.Panel1.Controls.Add(groupPane);
                    split1.Panel2.Controls.Add(split2);
                    split2.Panel1.Controls.Add(list);
                    split2.Panel2.Controls.Add(body);
                    break;
            }
            content.Controls.Add(split1);
            content.ResumeLayout();
            // Runs after layout resumes, because the fallback distances are taken from the new
            // splitters' current heights.
            RestoreSplitters();
        }

        SplitContainer NewSplit()
        {
            var s = new SplitContainer { Dock=DockStyle.Fill, SplitterWidth=Theme.D(4), BackColor=Theme.P.Face, TabStop=false };
            s.Panel1.BackColor = s.Panel2.BackColor = Theme.P.Face;
            // Each user drag persists at once. RestoreSplitters's own assignments are kept from
            // saving by the restoringSplit guard.
            s.SplitterMoved += (o, e) => SaveSplitters();
            return s;
        }

        /// <summary>
        /// Reads "a,b" saved under "Split"+layout. A missing, malformed or non-positive part falls
        /// back to a layout default. For example, in layout 1 with split2 600 px high, b becomes
        /// 270. In layout 3, a becomes Theme.D(220) and b becomes 35% of split2's height.
        /// </summary>
        void RestoreSplitters()
        {
            // Setting SplitterDistance raises SplitterMoved, which would save intermediate values.
            // The finally clears the flag even if a step throws.
            restoringSplit = true;
            try
            {
                string key = "Split" + Cfg.Layout;
                var parts = Cfg.GetWindowState(key).Split(',');
                int a = 0, b = 0;
                if (parts.Length == 2) { int.TryParse(parts[0], out a); int.TryParse(parts[1], out b); }
                if (a <= 0) a = Cfg.Layout == 2 ? split1.Height * 45 / 100 : Theme.D(220);
                if (b <= 0) b = Cfg.Layout == 1 ? split2.Height * 45 / 100 : (Cfg.Layout == 2 ? Theme.D(220) : split2.Height * 35 / 100);
                SafeSplit(split1, a);
                SafeSplit(split2, b);
            }
            finally { restoringSplit = false; }
        }

        /// <summary>
        /// Clamps v between Panel1MinSize and the largest distance that still leaves Panel2MinSize
        /// and the splitter bar. For example, a vertical split 500 px wide with both minimums at 25
        /// and a 4 px bar allows at most 471, so 600 becomes 471.
        /// </summary>
        static void SafeSplit(SplitContainer s, int v)
        {
            int len = (s.Orientation == Orientation.Vertical ? s.Width : s.Height) - s.Panel2MinSize - s.SplitterWidth;
            // A container too small to hold both minimum panels (for example, before it has been
            // sized) is left alone.
            if (len <= s.Panel1MinSize) return;
            try { s.SplitterDistance = Math.Max(s.Panel1MinSize, Math.Min(v, len)); } catch { }
        }

        void SaveSplitters()
        {
            // Nothing is saved while minimized, when the container sizes collapse, or mid-restore.
            // The value is saved under the current layout's key, so each layout keeps its own
            // positions.
            if (restoringSplit || split1 == null || split2 == null || WindowState == FormWindowState.Minimized) return;
            Cfg.SetWindowState("Split" + Cfg.Layout, split1.SplitterDistance + "," + split2.SplitterDistance);
        }

        /// <summary>
        /// Toggles one pane filling the content area. Unzooming rebuilds the whole layout instead
        /// of re-inserting the pane.
        /// </summary>
        void ToggleZoom(Control pane)
        {
            content.SuspendLayout();
            if (zoomed != null)
            {
                // While zoomed, any call unzooms whichever pane is passed in. Focus returns to the
                // pane that was zoomed: the list, the body's Box, or the tree for the group pane.
                var z = zoomed;
                zoomed = null;
                ApplyLayout();
                (z == list ? (Control)list : z == body ? (Control)body.Box : tree).Focus();
            }
            else
            {
                zoomed = pane;
                pane.Parent?.Controls.Remove(pane);
                // split1 stays hidden, not disposed, until the next ApplyLayout replaces it.
                split1.Visible = false;
                content.Controls.Add(pane);
                pane.Dock = DockStyle.Fill;
                pane.BringToFront();
                (pane == list ? (Control)list : pane == body ? (Control)body.Box : tree).Focus();
            }
            content.ResumeLayout();
        }

        void RestoreWindow()
        {
            // Bounds are stored as "x,y,width,height". All four must parse as integers, or the
            // window is centered instead.
            string s = Cfg.GetWindowState("Bounds");
            var parts = s.Split(',');
            if (parts.Length == 4 && parts.All(x => int.TryParse(x, out _)))
            {
                var r = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                // Saved bounds are used only if they overlap some screen's working area. Otherwise
                // the window would open where no screen shows it.
                if (Screen.AllScreens.Any(x => x.WorkingArea.IntersectsWith(r))) Bounds = r; else CenterOnPrimary();
            }
            else CenterOnPrimary();
            // Maximizing comes after the bounds are set, so restoring from maximized returns to
            // the saved normal bounds.
            if (Cfg.GetWindowState("Max") == "1") WindowState = FormWindowState.Maximized;
        }
        void CenterOnPrimary()
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            // The size is capped at the working area less 40 px each way. For example, on a
            // 1280x720 area a 1000x700 request becomes 1000x680 and is centered at offset 140,20.
            Size = new Size(Math.Min(Theme.D(1000), wa.Width - 40), Math.Min(Theme.D(700), wa.Height - 40));
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
        }
        void SaveWindow()
        {
            Cfg.SetWindowState("Max", WindowState == FormWindowState.Maximized ? "1" : "0");
            // RestoreBounds gives the normal-state rectangle when the window is maximized or
            // minimized, so a maximized window does not overwrite its normal size.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Cfg.SetWindowState("Bounds", b.X + "," + b.Y + "," + b.Width + "," + b.Height);
            // Skipped while a pane is zoomed, because the splitter container is hidden then.
            if (zoomed == null) SaveSplitters();
            SaveColumnWidths();
            if (cur != null) Cfg.SetWindowState("LastGroup", cur.Info.Key);
        }

        void LoadColumnWidths()
        {
            // Widths are matched to columns by position. Extra entries, unparsable entries and
            // values of 10 or less are ignored, and those columns keep their current width.
            var w = Cfg.GetWindowState("Columns").Split(',');
            for (int i = 0; i < w.Length && i < list.Columns.Count; i++)
                if (int.TryParse(w[i], out var v) && v > 10) list.Columns[i].Width = Theme.D(v);
        }
        /// <summary>
        /// Widths are divided by Theme.Dpi before saving. For example, 300 px at Dpi 1.5 is stored
        /// as 200, and LoadColumnWidths passes it back through Theme.D.
        /// </summary>
        void SaveColumnWidths() => Cfg.SetWindowState("Columns", string.Join(",", list.Columns.Select(c => (int)(c.Width / Theme.Dpi))));

        void RebuildTree()
        {
            // The selection is remembered by group key, because every node object is replaced
            // below.
            string selKey = (tree.SelectedNode?.Tag as GroupInfo)?.Key;
            tree.BeginUpdate();
            // The server nodes' bold fonts go with them.
            foreach (TreeNode n in tree.Nodes) n.NodeFont?.Dispose();
            tree.Nodes.Clear();
            TreeNode sel = null;
            foreach (var s in Cfg.Servers)
            {
                // Each server node gets its own bold Font, which the disposal loop above frees on
                // the next rebuild. Group nodes share listBold, and that loop does not reach them
                // because it walks only top-level nodes.
                var sn = new TreeNode(s.ToString()) { Tag = s, ImageKey = "server", SelectedImageKey = "server", NodeFont = new Font(listFont, FontStyle.Bold) };
                // Groups are matched to their server by ServerId and sorted by name, ignoring
                // case.
                foreach (var g in Cfg.Groups.Where(x => x.ServerId == s.Id).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var gn = new TreeNode { Tag = g };
                    UpdateNode(gn);
                    sn.Nodes.Add(gn);
                    if (g.Key == selKey) sel = gn;
                }
                tree.Nodes.Add(sn);
                sn.Expand();
            }
            tree.EndUpdate();
            // suppressOpen makes OpenGroup return at once, so reselecting the same group does not
            // reopen or reload it.
            if (sel != null) { suppressOpen = true; tree.SelectedNode = sel; suppressOpen = false; }
        }

        /// <summary>
        /// Shows "name (n)", the unread icon and the bold font only while Unread is above zero.
        /// Each property is assigned only when it differs, which avoids needless node updates
        /// during count refreshes.
        /// </summary>
        void UpdateNode(TreeNode gn)
        {
            var g = (GroupInfo)gn.Tag;
            string t = g.Unread > 0 ? g.Name + " (" + g.Unread + ")" : g.Name;
            string key = g.Unread > 0 ? "newsunread" : "news";
            if (gn.Text != t) gn.Text = t;
            if (gn.ImageKey != key) { gn.ImageKey = key; gn.SelectedImageKey = key; }
            var f = g.Unread > 0 ? listBold : null; // null => default tree font
            if (gn.NodeFont != f) gn.NodeFont = f;
        }

        void RefreshTreeCounts()
        {
            // Only server and group levels exist, so two nested loops reach every group node.
            foreach (TreeNode sn in tree.Nodes) foreach (TreeNode gn in sn.Nodes) UpdateNode(gn);
            tree.Invalidate();
            UpdateCounts();
        }

        /// <summary>
        /// Owner-draws tree nodes. The background fill is widened to the measured text width, so
        /// the selection covers the full label even when the node bounds are narrower.
        /// </summary>
        void Tree_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            if (e.Bounds.Width <= 0 || e.Bounds.Height <= 0) return;
            var p = Theme.P; var g = e.Graphics;
            bool sel = (e.State & TreeNodeStates.Selected) != 0;
            // Selection colors and the focus rectangle depend on whether the tree itself holds
            // focus, so an unfocused tree shows the inactive selection colors.
            bool focus = tree.Focused;
            var r = e.Bounds;
            var txt = p.WindowText;
            Font f;
            if (e.Node.Tag is ServerConfig) f = listBold;
            else { var gi = e.Node.Tag as GroupInfo; f = gi != null && gi.Unread > 0 ? listBold : listFont; }
            int textW0 = TextRenderer.MeasureText(g, e.Node.Text, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Theme.D(4);
            var full = new Rectangle(r.X, r.Y, Math.Max(r.Width, textW0), r.Height);
            if (sel)
            {
                using (var b = new SolidBrush(focus ? p.Highlight : p.InactiveSel)) g.FillRectangle(b, full);
                txt = focus ? p.HighlightText : p.InactiveSelText;
            }
            else using (var b = new SolidBrush(p.Window)) g.FillRectangle(b, full);
            r = new Rectangle(r.X + Theme.D(2), r.Y, r.Width, r.Height);
            var flags = TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // With NoClipping, the text rectangles are widened by D(60) here and by D(20) for the
            // count, so long labels are not cut at the node bounds.
            r = new Rectangle(r.X, r.Y, r.Width + Theme.D(60), r.Height);
            if (e.Node.Tag is ServerConfig)
                TextRenderer.DrawText(g, e.Node.Text, e.Node.NodeFont ?? listBold, r, sel ? txt : p.ServerText, flags);
            else if (e.Node.Tag is GroupInfo gi)
            {
                var nf = gi.Unread > 0 ? listBold : listFont;
                // The name is measured in its own font, so the count can be drawn right after it
                // in the regular font and Count color.
                int nw = TextRenderer.MeasureText(g, gi.Name, nf, Size.Empty, flags).Width;
                TextRenderer.DrawText(g, gi.Name, nf, new Rectangle(r.X, r.Y, nw, r.Height), txt, flags);
                if (gi.Unread > 0)
                    TextRenderer.DrawText(g, " (" + gi.Unread + ")", listFont,
                        new Rectangle(r.X + nw, r.Y, r.Width - nw + Theme.D(20), r.Height), sel ? txt : p.Count, flags);
            }
            if (sel && focus) ControlPaint.DrawFocusRectangle(g, full, txt, p.Highlight);
        }

        // Store for a group, loaded from disk the first time.
        GroupStore GetStore(GroupInfo gi)
        {
            // Stores are cached by group key for the session. A group whose server is missing from
            // Cfg returns null and is not cached.
            if (stores.TryGetValue(gi.Key, out var s)) return s;
            var srv = Cfg.Server(gi.ServerId);
            if (srv == null) return null;
            s = new GroupStore(srv, gi);
            // Counts are recomputed right after loading, before the store is cached.
            s.Load(false);
            s.UpdateCounts();
            stores[gi.Key] = s;
            return s;
        }

        void OpenGroup(GroupInfo gi)
        {
            // Returns when suppressOpen is set or the group is already open. The outgoing store is
            // saved before cur is replaced.
            if (suppressOpen) return;
            if (cur != null && cur.Info == gi) return;
            cur?.Save();
            cur = GetStore(gi);
            if (cur == null) return;
            fullThread = null;
            // A non-negative per-group sort replaces the global Cfg.Sort and SortDesc, so the
            // group keeps its own ordering.
            if (gi.Sort >= 0) { Cfg.Sort = (SortKey)gi.Sort; Cfg.SortDesc = gi.SortDesc; }
            Text = "Matahari - [" + gi.Name + "]";
            shown = null;
            body.Clear();
            BuildRows(true);
            // land on the first unread and centre it
            int first = rows.FindIndex(r => !r.A.Is(AF.Read) || r.HiddenUnread);
            list.SetFocusSilent(-1, Enumerable.Empty<int>());
            list.TopRow = 0;
            if (first >= 0) list.EnsureVisibleCentered(first);
            else list.TopRow = rows.Count;
            UpdateCounts();
            Cfg.SetWindowState("LastGroup", gi.Key);

            // New headers are requested only when not offline and when the group's key is not in
            // fetchedThisSession.
            if (!Tasks.Offline && !fetchedThisSession.Contains(gi.Key))
                GetNewHeaders(gi, false, 0);
        }

        bool Pass(Article a)
        {
            // While fullThread is set, every article under that root passes whatever the filter.
            // The default case hides only ignored articles.
            if (fullThread != null && a.Root == fullThread) return true;
            switch (Cfg.Show)
            {
                case ShowFilter.Unread: return !a.Is(AF.Read) && !a.Is(AF.Ignore);
                case ShowFilter.UnreadOrWatched: return (!a.Is(AF.Read) || a.Is(AF.Watch)) && !a.Is(AF.Ignore);
                case ShowFilter.Watched: return a.Is(AF.Watch);
                case ShowFilter.Retrieved: return a.Is(AF.HasBody) && !a.Is(AF.Ignore);
                case ShowFilter.Kept: return a.Is(AF.Keep);
                case ShowFilter.Ignored: return a.Is(AF.Ignore);
            }
            return !a.Is(AF.Ignore);
        }

        Comparison<Article> SortComparer()
        {
            Comparison<Article> c;
            switch (Cfg.Sort)
            {
                // Subjects are compared after Mime.NormalizeSubject, using the current culture and
                // ignoring case.
                case SortKey.Subject:c = (x, y) => string.Compare(Mime.NormalizeSubject(x.Subject), Mime.NormalizeSubject(y.Subject), StringComparison.CurrentCultureIgnoreCase); break;
                case SortKey.Author: c = (x, y) => string.Compare(x.Author, y.Author, StringComparison.CurrentCultureIgnoreCase); break;
                case SortKey.Lines:  c = (x, y) => x.Lines.CompareTo(y.Lines); break;
                case SortKey.Score:  c = (x, y) => x.Score.CompareTo(y.Score); break;
                // Status returns early and handles descending itself, so it gets no article-number
                // tie-break.
                case SortKey.Status: { bool desc = Cfg.SortDesc; return (x, y) => desc ? StatusRank(y).CompareTo(StatusRank(x)) : StatusRank(x).CompareTo(StatusRank(y)); }
                default:             c = (x, y) => x.Date.CompareTo(y.Date); break;
            }
            // Equal keys fall back to article number, which gives ties a fixed order. Descending
            // mode swaps the arguments, which reverses the tie-break too.
            Comparison<Article> c2 = (x, y) => { int d = c(x, y); return d != 0 ? d : x.Num.CompareTo(y.Num); };
            return Cfg.SortDesc ? (Comparison<Article>)((x, y) => c2(y, x)) : c2;
        }

        /// <summary>
        /// Ranks run from 0 to 17, and lower ranks sort first when ascending. For example, an
        /// unread, watched article with a body is 0+0+0=0, and a read, ignored, unmarked article
        /// without a body is 9+6+2=17.
        /// </summary>
        static int StatusRank(Article a) => (a.Is(AF.Read) ? 9 : 0) + (a.Is(AF.Watch) ? 0 : a.Is(AF.Ignore) ? 6 : 3)
            + (a.Is(AF.HasBody) ? 0 : a.Is(AF.Marked) ? 1 : 2);

        void BuildRows(bool keepSelection = true)
        {
            // The focused, selected and top articles are captured from the old rows before
            // replacement. Later they are mapped to new indices by article identity, so they
            // survive re-sorting and filtering.
            var oldFocus = keepSelection && list.FocusedRow >= 0 && list.FocusedRow < rows.Count ? rows[list.FocusedRow].A : null;
            var oldSel = keepSelection ? list.Selected.Where(i => i < rows.Count).Select(i => rows[i].A).ToList() : new List<Article>();
            int oldTop = list.TopRow;
            var oldTopArt = oldTop < rows.Count ? rows[oldTop].A : null;

            var nr = new List<Row>();
            if (cur != null)
            {
                var cmp = SortComparer();
                if (Cfg.Threaded)
                {
                    // Only roots are sorted. Replies keep the order of each Children list as Walk
                    // visits them.
                    var roots = cur.Roots.ToList(); roots.Sort(cmp);
                    foreach (var root in roots)
                    {
                        // Childless or expanded roots are walked into one row per passing article.
                        if (root.Children == null || root.Is(AF.Expanded)) { Walk(root, 0, nr); continue; }
                        // collapsed: count hidden members before building the row
                        int hidden = 0; bool hiddenUnread = false, any = Pass(root);
                        // Subtree's first element is the root itself, so Skip(1) counts only
                        // replies. A collapsed root gets a row if it or any reply passes, and the
                        // hidden count includes only passing replies.
                        foreach (var d in root.Subtree().Skip(1)) if (Pass(d)) { hidden++; any = true; if (!d.Is(AF.Read)) hiddenUnread = true; }
                        if (!any) continue;
                        nr.Add(new Row { A = root, Depth = 0, Hidden = hidden, HiddenUnread = hiddenUnread });
                    }
                }
                else
                {
                    var arts = cur.Articles.Where(Pass).ToList(); arts.Sort(cmp);
                    foreach (var a in arts) nr.Add(new Row { A = a });
                }
            }
            rows = nr;
            list.RowCount = rows.Count;
            var index = new Dictionary<Article, int>();
            for (int i = 0; i < rows.Count; i++) index[rows[i].A] = i;
            // A focused or selected article that is no longer shown is dropped. If the old top
            // article is gone, the old numeric top row is kept instead.
            int newFocus = oldFocus != null && index.TryGetValue(oldFocus, out var nf) ? nf : -1;
            list.SetFocusSilent(newFocus, oldSel.Where(index.ContainsKey).Select(a => index[a]));
            if (oldTopArt != null && index.TryGetValue(oldTopArt, out var nt)) list.TopRow = nt;
            else list.TopRow = oldTop;
            // Date maps to column 0. Other sort keys are matched to a column whose Key equals the
            // lowercased enum name.
            list.SortColumn = Cfg.Sort == SortKey.Date ? 0 : list.Columns.FindIndex(c => c.Key == Cfg.Sort.ToString().ToLowerInvariant());
            list.SortDesc = Cfg.SortDesc;
            list.Invalidate();
            UpdateCounts();
        }

        /// <summary>
        /// An article that fails the filter gets no row, but its replies are still walked at the
        /// same depth. For example, with a passing root, a hidden child and a passing grandchild,
        /// the grandchild is drawn at depth 1.
        /// </summary>
        void Walk(Article a, int depth, List<Row> nr)
        {
            bool p = Pass(a);
            if (p) nr.Add(new Row { A = a, Depth = depth });
            if (a.Children != null) foreach (var c in a.Children) Walk(c, p ? depth + 1 : depth, nr);
        }

        /// <summary>
        /// Must match PaintCell's subject indent: D(3) padding plus D(12) per depth level, capped
        /// at 12 levels, with a D(9) square centered vertically.
        /// </summary>
        Rectangle ExpanderRect(int row)
        {
            var col = list.Columns.First(x => x.Key == "subject");
            var r = list.CellRect(row, col);
            int s = Theme.D(9);
            return new Rectangle(r.Left + Theme.D(3) + Math.Min(rows[row].Depth, 12) * Theme.D(12), r.Top + (r.Height - s) / 2, s, s);
        }

        void List_RowMouseDown(object sender, MouseEventArgs e)
        {
            int row = list.RowAt(e.Y);
            if (row < 0 || e.Button != MouseButtons.Left) return;
            var a = rows[row].A;
            // Expander hits count only on threaded root rows that have replies, and only for the
            // left button.
            if (a.Children == null || a.Parent != null || !Cfg.Threaded) return;
            var sr = ExpanderRect(row);
            // The hit area is grown by D(3) on every side, so clicks near the small triangle still
            // count.
            sr.Inflate(Theme.D(3), Theme.D(3));
            if (sr.Contains(e.Location)) { ToggleThread(a); list.SuppressSelect = true; }
        }

        void ToggleThread(Article root, bool? expand = null)
        {
            if (root.Children == null) return;
            // A null expand flips the current state. Dirty marks the store so the Expanded flag is
            // saved with it.
            root.Set(AF.Expanded, expand ?? !root.Is(AF.Expanded));
            cur.Dirty = true;
            BuildRows();
        }

        // ----- cell painting -----

        void PaintCell(Graphics g, int row, GridColumn col, Rectangle r, bool selected)
        {
            if (row >= rows.Count) return;
            var rw = rows[row];
            var a = rw.A;
            var p = Theme.P;
            // Color precedence is: selection, then ignored, watched, own article, highlighted or
            // positive score, negative score (gray), and otherwise normal text.
            Color fg = selected ? p.HighlightText
                : a.Is(AF.Ignore) ? p.Ignored : a.Is(AF.Watch) ? p.Watched : a.Is(AF.Mine) ? p.Mine
                : (a.Is(AF.Highlight) || a.Score > 0) ? p.Link : a.Score < 0 ? p.GrayText : p.WindowText;
            // Text is bold unless the article is read, not highlighted, and not a collapsed thread
            // hiding unread replies.
            var fixedFont = a.Is(AF.Read) && !(rw.Hidden > 0 && rw.HiddenUnread) && !a.Is(AF.Highlight) ? listFont : listBold;
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            int lpad = Theme.D(3);
            switch (col.Key)
            {
                case "status":
                    // one icon per flag (up to 4)
                    int sz = Theme.IconSize;
                    int ix = r.Left + lpad, iy = r.Top + (r.Height - sz) / 2;
                    // Icons step by D(2) less than their size, so they overlap slightly. An icon
                    // that would pass the cell's right edge is skipped.
                    void Ic(string k) { if (ix + sz <= r.Right) g.DrawImage(Icons.Get(k, sz), ix, iy, sz, sz); ix += sz - Theme.D(2); }
                    if (a.Is(AF.Marked)) Ic("mark");
                    if (a.Is(AF.Keep)) Ic("keep");
                    // Watch and ignore share one slot, and watch wins when both flags are set.
                    if (a.Is(AF.Watch)) Ic("watch"); else if (a.Is(AF.Ignore)) Ic("ignore");
                    if (a.Is(AF.HasBody)) Ic("doc");
                    break;
                case "lines":
                    TextRenderer.DrawText(g, a.Lines.ToString(CultureInfo.CurrentCulture), listFont, new Rectangle(r.Left, r.Top, r.Width - lpad, r.Height), fg, flags | TextFormatFlags.Right);
                    break;
                case "subject":
                    int indent = Cfg.Threaded ? Math.Min(rw.Depth, 12) * Theme.D(12) : 0;
                    int x = r.Left + lpad + indent;
                    if (Cfg.Threaded && a.Parent == null && a.Children != null)
                    {
                        var er = ExpanderRect(row);
                        DrawExpander(g, er, a.Is(AF.Expanded), selected ? p.HighlightText : p.WindowText);
                    }
                    // In threaded mode, D(14) is reserved even without an expander, so subjects
                    // line up across rows.
                    if (Cfg.Threaded) x += Theme.D(14);
                    if (rw.Hidden > 0)
                    {
                        // collapsed threads: [+n]; highlighted when it hides something unread
                        var marker = "[+" + rw.Hidden + "]";
                        var mc = selected ? fg : (rw.HiddenUnread ? p.Watched : fg);
                        var mf = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
                        int mw = TextRenderer.MeasureText(g, marker, fixedFont, Size.Empty, mf).Width + Theme.D(2);
                        TextRenderer.DrawText(g, marker, fixedFont, new Rectangle(x, r.Top, mw, r.Height), mc, mf | TextFormatFlags.VerticalCenter);
                        x += mw + Theme.D(4);
                    }
                    TextRenderer.DrawText(g, a.Subject, fixedFont, new Rectangle(x, r.Top, Math.Max(0, r.Right - x), r.Height), fg, flags);
                    break;
                case "author":
                    TextRenderer.DrawText(g, a.Author, fixedFont, new Rectangle(r.Left + lpad, r.Top, r.Width - lpad, r.Height), fg, flags);
                    break;
                case "date":
                    // DateTime.MinValue shows as blank. Other dates are converted to local time
                    // and shown in the current culture's short date and time ("g").
                    TextRenderer.DrawText(g, a.Date == DateTime.MinValue ? "" : a.Date.ToLocalTime().ToString("g"), listFont, new Rectangle(r.Left + lpad, r.Top, r.Width - lpad, r.Height), fg, flags);
                    break;
                case "score":
                    // Zero scores are left blank, and positive scores get an explicit "+".
                    if (a.Score != 0) TextRenderer.DrawText(g, (a.Score > 0 ? "+" : "") + a.Score.ToString(CultureInfo.CurrentCulture), listFont, new Rectangle(r.Left, r.Top, r.Width - lpad, r.Height), fg, flags | TextFormatFlags.Right);
                    break;
            }
        }

        static void DrawExpander(Graphics g, Rectangle r, bool expanded, Color c)
        {
            // classic down/right triangle
            Point[] pts = expanded
                ? new[] { new Point(r.Left, r.Top + 1), new Point(r.Right, r.Top + 1), new Point(r.Left + r.Width / 2, r.Bottom - 1) }
                : new[] { new Point(r.Left + 1, r.Top), new Point(r.Right - 1, r.Top + r.Height / 2), new Point(r.Left + 1, r.Bottom) };
            // Expanded draws a downward triangle, and collapsed draws one pointing right.
            using (var pen = new Pen(c)) g.DrawPolygon(pen, pts);
        }

        /// <summary>
        /// The focused index is bounds-checked, because the list's focus can refer to a row beyond
        /// the current rows.
        /// </summary>
        Article FocusedArticle => list.FocusedRow >= 0 && list.FocusedRow < rows.Count ? rows[list.FocusedRow].A : null;

        /// <summary>
        /// Collects articles for the selected rows. By default, a collapsed row contributes its
        /// whole subtree, including replies the filter hides. Distinct drops duplicates.
        /// </summary>
        List<Article> Targets(bool wholeCollapsedThreads = true)
        {
            var l = new List<Article>();
            foreach (int i in list.Selected)
            {
                if (i >= rows.Count) continue;
                var r = rows[i];
                if (wholeCollapsedThreads && r.Hidden > 0) l.AddRange(r.A.Subtree()); else l.Add(r.A);
            }
            return l.Distinct().ToList();
        }

        void OnListSelection()
        {
            // one message => render it; several => leave the body as it is
            var a = FocusedArticle;
            if (a == null) return;
            // Display runs only when exactly one row is selected.
            if (list.Selected.Count == 1) Display(a);
        }
    }
}
