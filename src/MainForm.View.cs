/*
 * Builds the main window's toolbar, status bar, context menus and the two reply buttons in the
 * message header, and routes keystrokes to pane, thread and command actions. ApplyLanguage tears
 * down the menu, toolbar, status bar and context menus and runs the Build methods again, so
 * whatever those methods read from Cfg and Lang takes effect. SetZoom, SetLanguage, ShowOptions
 * and RunWizard all go through that rebuild. The commands share the form's view state (cur, rows,
 * list, body, zoomed, the two splitters) with the rest of the class. TestOpen replays a
 * comma-separated script of these commands on a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
    public partial class MainForm : Form
    {
        // ---------------------------------------------------------------
        #region construction

        private void BuildToolbar()
        {
            // One value sets both sides, so every toolbar image is scaled to the same square icon
            // size for the current zoom.
            int s = Theme.ToolIconSize;
            // Visibility comes from Cfg.ShowToolbar, so a toolbar rebuilt by ApplyLanguage keeps
            // the user's show or hide choice.
            tool = new ToolStrip
            {
                Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden,
                ImageScalingSize = new Size(s, s),
                Padding = new Padding(Theme.D(2), Theme.D(3), 0, Theme.D(3)),
                AutoSize = true,
                Visible = Cfg.ShowToolbar
            };
            tool.Items.Add(TB("getall", "m_getnewall", GetNewAll));
            tool.Items.Add(TB("getgroup", "m_getnew", CmdGetNewGroup));
            tool.Items.Add(TB("bodies", "m_retrievemarked", RetrieveMarked));
            // The stop button is held in a field and created disabled; the other buttons are
            // reachable only through tool.Items.
            tbStop = TB("stop", "m_stop", StopTasks); tbStop.Enabled = false;
            tool.Items.Add(tbStop);
            tool.Items.Add(Sep());
            tool.Items.Add(TB("post", "m_post", PostNew));
            tool.Items.Add(TB("followup", "m_followup", FollowUp));
            tool.Items.Add(Sep());
            // Uses the same call as the list menu's mark-read item, so the toolbar and the menu
            // act on the same targets.
            tool.Items.Add(TB("check", "m_markread", () => MarkRead(Targets(true), true, false)));
            tool.Items.Add(TB("watch", "m_watch", () => ToggleThreadFlag(AF.Watch, true)));
            tool.Items.Add(TB("ignore", "m_ignore", () => CmdIgnore(false)));
            tool.Items.Add(TB("keep", "m_keep", () => ToggleFlag(AF.Keep)));
            tool.Items.Add(TB("mark", "m_markretrieve", () => ToggleFlag(AF.Marked)));
            tool.Items.Add(TB("cross", "m_delete", DeleteSelected));
            tool.Items.Add(Sep());
            tool.Items.Add(TB("left", "m_back", () => GoHistory(-1)));
            tool.Items.Add(TB("nextunread", "m_nextunread", NextUnread));
            tool.Items.Add(TB("find", "m_find", () => ShowSearch()));
            tool.Items.Add(Sep());
            tool.Items.Add(TB("book", "m_directory", () => CmdDirectory()));
            // Held in a field like tbStop; it is built with the "m_offline" text and its click
            // runs ToggleOffline.
            tbOnline = TB("online", "m_offline", ToggleOffline);
            tool.Items.Add(tbOnline);
            tool.Items.Add(TB("options", "m_options", () => ShowOptions(0)));
            tool.Items.Add(TB("help", "m_guide", () => HelpForm.ShowTopic(null)));
        }

        /// <summary>
        /// Left to right: the message label (Spring takes all spare width), downloads, outbox,
        /// online state and counts. The last two have fixed widths passed through Theme.D, so they
        /// scale with the zoom.
        /// </summary>
        private void BuildStatus()
        {
            status = new StatusStrip
            {
                Dock = DockStyle.Bottom, SizingGrip = true,
                Font = Theme.UiFont, Visible = Cfg.ShowStatusBar
            };
            lblMsg = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, Text = Lang.T("st_ready") };
            lblOutbox = new ToolStripStatusLabel
            {
                AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, IsLink = false, Visible = false
            };
            // The outbox label opens the outbox on click even though IsLink is false; like the
            // downloads label, it starts hidden.
            lblOutbox.Click += (s, e) => ShowOutbox();
            lblDownloads = new ToolStripStatusLabel
            {
                AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Visible = false
            };
            lblDownloads.Click += (s, e) => ShowDownloads();
            lblOnline = new ToolStripStatusLabel { AutoSize = false, Width = Theme.D(110), TextAlign = ContentAlignment.MiddleLeft };
            lblCount = new ToolStripStatusLabel { AutoSize = false, Width = Theme.D(90), TextAlign = ContentAlignment.MiddleLeft };
            status.Items.AddRange(new ToolStripItem[] { lblMsg, lblDownloads, lblOutbox, lblOnline, lblCount });
            // These run only once every label exists. A rebuild from ApplyLanguage therefore shows
            // the current state instead of the defaults set above.
            UpdateStatus();
            UpdateDownloadStatus();
            UpdateCounts();
        }

        /// <summary>
        /// Builds three menus for the group tree, the article list and the message body. The
        /// enabled: and state: arguments are passed as delegates such as HasGroup, HasSel and
        /// HasShown, not as fixed values.
        /// </summary>
        private void BuildContextMenus()
        {
            treeMenu = Themed(new ToolStripItem[]
            {
                MI("m_getnew", CmdGetNewGroup, Keys.None, null, "getgroup",
                   null, null),
                MI("m_getallheaders", CmdGetAllHeaders),
                MI("m_sample", SampleHeaders),
                MI("m_catchup", CmdCatchUp),
                Sep(),
                MI("m_markallread", () => MarkGroupRead(true), enabled: HasGroup),
                MI("m_markallunread", () => MarkGroupRead(false), enabled: HasGroup),
                Sep(),
                MI("m_purge", () => PurgeGroup(false), enabled: HasGroup),
                MI("m_groupprops", ShowGroupProps, enabled: HasGroup),
                Sep(),
                MI("m_directory", () => CmdDirectory(), icon: "book"),
                MI("m_unsubscribe", Unsubscribe,
                   enabled: () => tree.SelectedNode?.Tag is GroupInfo),
            });
            listMenu = Themed(new ToolStripItem[]
            {
                MI("m_followup", FollowUp, Keys.None, "F", "followup",
                   enabled: HasSel),
                Sep(),
                MI("m_markretrieve", () => ToggleFlag(AF.Marked), Keys.None, "M", "mark",
                   enabled: HasSel),
                MI("m_retrievesel", RetrieveSelected, icon: "bodies", enabled: HasSel),
                MI("m_cancelretrieval", UnmarkSelected, enabled: HasSel),
                MI("m_downloadbin", DownloadSelected, enabled: HasSel),
                Sep(),
                MI("m_markread", () => MarkRead(Targets(true), true, false), Keys.None, "X", "check",
                   enabled: HasSel),
                MI("m_markunread", () => MarkRead(Targets(true), false, false), Keys.None, "X",
                   enabled: HasSel),
                Sep(),
                MI("m_watch", () => ToggleThreadFlag(AF.Watch, true), Keys.None, "W", "watch",
                   enabled: HasSel),
                MI(Cfg.IgnoreSubthread ? "m_ignoresub" : "m_ignore", () => CmdIgnore(false), Keys.None, "I", "ignore",
                   enabled: HasSel),
                MI("m_keep", () => ToggleFlag(AF.Keep), Keys.None, "K", "keep",
                   enabled: HasSel),
                MI("m_ruleauthor", () => RuleFromMessage(true), enabled: HasSel),
                MI("m_rulesubject", () => RuleFromMessage(false), enabled: HasSel),
                Sep(),
                MI("m_delete", DeleteSelected, icon: "cross", enabled: HasSel),
                MI("m_deletebody", DeleteBodies, enabled: HasSel),
                Sep(),
                MI("m_source", ViewSource, enabled: HasShown),
                MI("m_cancelmsg", CancelArticle, enabled: () => FocusedArticle?.Is(AF.Mine) ?? false),
            });
            bodyMenu = Themed(new ToolStripItem[]
            {
                MI("m_copy", () => body.Box.Copy()),
                MI("m_selectall", () => body.Box.SelectAll()),
                Sep(),
                MI("m_launchurl", () => LaunchUrl(false), enabled: HasShown),
                MI("m_copyurl", () => LaunchUrl(true), enabled: HasShown),
                Sep(),
                MI("m_followup", FollowUp, icon: "followup", enabled: HasSel),
                MI("m_rot13", Rot13, enabled: HasShown),
                MI("m_hidequoted", CmdToggleHideQuoted, state: () => Cfg.HideQuoted),
                MI("m_raw", CmdToggleRaw, state: () => body.Raw),
                Sep(),
                MI("m_save", SaveMessage, icon: "save", enabled: HasShown),
            });
            // ApplyLanguage disposes the previous menus before calling this method, so these
            // assignments replace the disposed strips.
            tree.ContextMenuStrip = treeMenu;
            list.ContextMenuStrip = listMenu;
            body.Box.ContextMenuStrip = bodyMenu;

            // Clearing first keeps repeated rebuilds from stacking up duplicate reply buttons.
            body.Header.Buttons.Clear();
            body.Header.Buttons.Add(new HeaderButton
            {
                Icon = "followup", Text = Lang.T("btn_reply"),
                Tip = Lang.T("tip_reply"),
                Click = FollowUp, Enabled = HasShown
            });
            // The no-quote button calls FollowUp(false); the first button passes the FollowUp
            // method group itself.
            body.Header.Buttons.Add(new HeaderButton
            {
                Text = Lang.T("btn_replynoquote"),
                Tip = Lang.T("tip_replynoquote"),
                Click = () => FollowUp(false), Enabled = HasShown
            });
            // Forces a repaint so the replaced buttons appear straight away.
            body.Header.Invalidate();
        }
        #endregion

        /// <summary>
        /// Follows ActiveControl down through nested containers to the innermost focused control.
        /// For example, a text box inside a user control on the form reports the user control
        /// first, and the loop then steps into it. The result is true only for a writable
        /// TextBoxBase, so the read-only body box still lets shortcut keys through.
        /// </summary>
        bool IsEditing()
        {
            Control c = ActiveControl;
            while (c is ContainerControl cc && cc.ActiveControl != null)
            {
                c = cc.ActiveControl;
            }
            return c is TextBoxBase tb && !tb.ReadOnly;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // These four are character shortcuts and are handled here rather than in
            // ProcessCmdKey; base.OnKeyPress still runs either way.
            if (!IsEditing())
            {
                switch (e.KeyChar)
                {
                    case '+': ExpandFocused(true); e.Handled = true; break;
                    case '-': ExpandFocused(false); e.Handled = true; break;
                    case '*': ShowFullThread(); e.Handled = true; break;
                    case '/': ExpandAll(false); e.Handled = true; break;
                }
            }
            base.OnKeyPress(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Checks run in order: Tab cycling, list-only arrow keys, then the singleKeys table.
            // Returning true stops default handling, such as Tab moving focus or the grid moving
            // its own selection.
            if (!IsEditing())
            {
                if (keyData == Keys.Tab || keyData == (Keys.Shift | Keys.Tab))
                {
                    // Passes true for Shift+Tab and false for plain Tab.
                    CyclePane(keyData != Keys.Tab);
                    return true;
                }
                if (list.Focused)
                {
                    // Right expands, Left collapses (and from a reply jumps to its subject).
                    if (keyData == Keys.Right || keyData == Keys.Left)
                    {
                        Article a = FocusedArticle;
                        // Outside threaded view, or with no focused article, the arrows fall
                        // through to singleKeys and then to default handling.
                        if (a != null && Cfg.Threaded)
                        {
                            // Left on a reply only jumps to the thread's root. Left on a root
                            // collapses the thread, and Right expands it from either row.
                            if (keyData == Keys.Left && a.Parent != null)
                            {
                                SelectArticle(a.Root);
                                return true;
                            }
                            ToggleThread(a.Root, keyData == Keys.Right);
                            return true;
                        }
                    }
                    // With Shift, the arrows expand or collapse every thread in the current group.
                    if (keyData == (Keys.Shift | Keys.Right) || keyData == (Keys.Shift | Keys.Left))
                    {
                        ExpandAll(keyData == (Keys.Shift | Keys.Right));
                        return true;
                    }
                }
                // singleKeys maps key combinations to actions and is only consulted when no
                // writable text box has focus.
                if (singleKeys.TryGetValue(keyData, out Action act))
                {
                    act();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Builds a throwaway menu with one checked item per ShowFilter value, labelled from
        /// "show_" plus the lower-case enum name. The current Cfg.Show value is the checked one.
        /// </summary>
        void ShowFilterMenu()
        {
            ContextMenuStrip cm = new ContextMenuStrip
            {
                Renderer = Theme.Renderer, Font = Theme.UiFont,
                BackColor = Theme.P.Face
            };
            foreach (ShowFilter f in Enum.GetValues(typeof(ShowFilter)))
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(Lang.T("show_" + f.ToString().ToLowerInvariant()))
                {
                    Checked = Cfg.Show == f,
                    ForeColor = Theme.P.FaceText
                };
                // The foreach variable is fresh on each iteration, so each item's click sets its
                // own filter value.
                mi.Click += (s, e) => SetFilter(f);
                cm.Items.Add(mi);
            }
            // Let go of once it has closed and its click has run.
            cm.Closed += (s, e) => BeginInvoke((Action)cm.Dispose);
            // The cursor's screen position is converted to list coordinates, so the menu opens
            // where the mouse is.
            cm.Show(list, list.PointToClient(Cursor.Position));
        }

        /// <summary>
        /// Only roots that have children get the flag. Marking the group dirty and rebuilding the
        /// rows is what makes the change visible. Rows shift after the rebuild, so the focused row
        /// is scrolled back into view. Does nothing without a current group.
        /// </summary>
        void ExpandAll(bool expand)
        {
            if (cur == null)
            {
                return;
            }
            foreach (Article r in cur.Roots)
            {
                if (r.Children != null)
                {
                    r.Set(AF.Expanded, expand);
                }
            }
            cur.Dirty = true;
            BuildRows(true);
            if (list.FocusedRow >= 0)
            {
                list.EnsureVisible(list.FocusedRow);
            }
        }

        /// <summary>
        /// When collapsing from a reply, the selection first moves to the root so the focus is not
        /// left on a row the collapse hides. Unlike the arrow keys, this does not check
        /// Cfg.Threaded.
        /// </summary>
        void ExpandFocused(bool expand)
        {
            Article a = FocusedArticle;
            if (a != null)
            {
                if (!expand && a.Parent != null)
                {
                    SelectArticle(a.Root);
                }
                ToggleThread(a.Root, expand);
            }
        }

        /// <summary>
        /// Toggles the flag and renders again, so running it twice restores the text; does nothing
        /// when no message is shown.
        /// </summary>
        void Rot13()
        {
            if (body.Current == null)
            {
                return;
            }
            body.Rot13 = !body.Rot13;
            body.Render();
        }

        /// <summary>
        /// Copies body text when the box has focus or a selection. Otherwise it copies the focused
        /// article's subject, sender and message id, separated by tabs, and does nothing if no
        /// article is focused.
        /// </summary>
        void CopySel()
        {
            if (body.Box.Focused || body.Box.SelectionLength > 0)
            {
                body.Box.Copy();
                return;
            }
            Article a = FocusedArticle;
            if (a != null)
            {
                Clipboard.SetText(a.Subject + "\t" + a.From + "\t" + a.MsgId);
            }
        }

        /// <summary>
        /// The body gets Select All only while it has focus; otherwise every row in the list is
        /// selected.
        /// </summary>
        void SelectAll()
        {
            if (body.Box.Focused)
            {
                body.Box.SelectAll();
                return;
            }
            list.SelectAll();
        }

        /// <summary>
        /// While a pane is zoomed, the command always unzooms it, whatever has focus. Otherwise it
        /// zooms the tree's pane, the body, or, by default, the list.
        /// </summary>
        void ZoomFocused()
        {
            if (zoomed != null)
            {
                ToggleZoom(zoomed);
                return;
            }
            if (tree.Focused)
            {
                ToggleZoom(groupPane);
            }
            else if (body.Box.Focused)
            {
                ToggleZoom(body);
            }
            else
            {
                ToggleZoom(list);
            }
        }

        /// <summary>
        /// Switches to layout n, then applies the theme again to the content area and the body
        /// after ApplyLayout has moved the panes.
        /// </summary>
        void SetLayout(int n)
        {
            // Save the current proportions before the panes move, or the new pair of splits
            // would be squeezed into them.
            if (zoomed == null)
            {
                SaveSplitters();
            }
            Cfg.Layout = n;
            ApplyLayout();
            Theme.Apply(content);
            body.ApplyTheme();
        }

        /// <summary>
        /// Sets the theme and saves the configuration.
        /// </summary>
        void SetTheme(bool dark)
        {
            Theme.Set(dark);
            Cfg.Save();
        }

        /// <summary>
        /// Lang.Set must come before ApplyLanguage, because the rebuild reads every label through
        /// Lang.T.
        /// </summary>
        void SetLanguage(string code)
        {
            Lang.Set(code);
            Cfg.Language = code;
            Cfg.Save();
            ApplyLanguage();
            HelpForm.LanguageChanged();
        }

        /// <summary>
        /// Rebuilds the chrome in the current language. Docked controls are laid out by their child
        /// index, so the three indexes are recorded before removal and restored afterwards, keeping
        /// the bars stacked as before. SuspendLayout prevents a relayout after each step.
        /// </summary>
        void ApplyLanguage()
        {
            SuspendLayout();
            // Rebuild menus with new language
            int mi = Controls.GetChildIndex(menu);
            int ti = Controls.GetChildIndex(tool);
            int si = Controls.GetChildIndex(status);
            Controls.Remove(menu);
            Controls.Remove(tool);
            Controls.Remove(status);
            menu.Dispose(); tool.Dispose(); status.Dispose();
            treeMenu?.Dispose(); listMenu?.Dispose(); bodyMenu?.Dispose();
            BuildMenus();
            BuildToolbar();
            BuildStatus();
            BuildContextMenus();
            Controls.Add(menu); Controls.Add(tool); Controls.Add(status);
            Controls.SetChildIndex(status, si);
            Controls.SetChildIndex(menu, mi);
            Controls.SetChildIndex(tool, ti);
            // The old strip was disposed, so the form's main menu must point to the new one.
            MainMenuStrip = menu;
            groupHeader.Text = Lang.T("pane_groups");
            // Column headers are renamed in place from "col_" plus each column's key; the grid
            // itself is not rebuilt.
            foreach (GridColumn c in list.Columns)
            {
                c.Text = Lang.T("col_" + c.Key);
            }
            UpdateFilterLabel();
            ResumeLayout();
            OnThemeChanged();
            body.Render();
            UpdateStatus();
        }

        /// <summary>
        /// Moves to the next zoom step in direction dir, clamped to the ends of the list. If the
        /// zoom is not on a step, it starts from the last step below it, plus one when moving down.
        /// For example, with steps {1.0, 1.25, 1.5} and zoom 1.1, the base index is 0: +1 gives
        /// 1.25 and -1 gives 0+1-1, which is 1.0.
        /// </summary>
        void ZoomStep(int dir)
        {
            float[] steps = Theme.ZoomSteps;
            int i = Array.FindIndex(steps, z => Math.Abs(z - Theme.Zoom) < 0.001f);
            if (i < 0)
            {
                i = Array.FindLastIndex(steps, z => z < Theme.Zoom) + (dir <= 0 ? 1 : 0);
            }
            i = Math.Max(0, Math.Min(steps.Length - 1, i + dir));
            SetZoom(steps[i]);
        }

        /// <summary>
        /// Rescales the whole window to zoom z. Splitter distances are read before the change and
        /// multiplied by the ratio k afterwards. For example, going from 1.0 to 1.25 gives k =
        /// 1.25, so a 200-pixel split becomes 250.
        /// </summary>
        void SetZoom(float z)
        {
            float oldZoom = Theme.Zoom;
            if (zoomed == null)
            {
                SaveSplitters();            // keep the pane proportions across the resize
            }
            SaveColumnWidths();             // the panes are about to change width
            // Column widths and splitter positions are measured in pixels, so they
            // have to be rescaled with the zoom — the panes keep their proportions
            // and the columns keep their share of the grid.
            int s1 = split1?.SplitterDistance ?? 0;
            int s2 = split2?.SplitterDistance ?? 0;
            Theme.SetZoom(z);
            // Compares the value Theme actually holds after SetZoom, not z. If the zoom did not
            // change, nothing is rebuilt.
            if (Math.Abs(Theme.Zoom - oldZoom) < 0.001f)
            {
                return;
            }
            var k = Theme.Zoom / oldZoom;
            Cfg.Zoom = Theme.Zoom;
            SuspendLayout();
            Font = Theme.UiFont;
            LoadFonts();
            LoadColumnWidths();
            groupHeader.UpdateHeight();
            body.ApplyZoom();
            foreach (SplitContainer sc in new[] { split1, split2 })
            {
                if (sc != null)
                {
                    sc.SplitterWidth = Theme.D(4);
                }
            }
            // The rebuild also runs UpdateStatus and OnThemeChanged, so the bars take the new font
            // size.
            ApplyLanguage();                // rebuilds the chrome at the new size
            ResumeLayout(true);
            if (split1 != null)
            {
                SafeSplit(split1, (int)(s1 * k));
                SafeSplit(split2, (int)(s2 * k));
            }
            // Splitter proportions are saved again at the new scale, but only when no pane is
            // zoomed.
            if (zoomed == null)
            {
                SaveSplitters();
            }
            RebuildTree();
            BuildRows(true);
            // Floating windows keep the font they were built with — scale them too.
            foreach (Form f in Application.OpenForms.OfType<Form>().Where(f => f != this).ToList())
            {
                // Each open window other than the main one is rescaled by the same ratio k.
                Theme.Rescale(f, k);
            }
            // Shown as a whole percentage: a zoom of 1.25 gives 125.
            SetMessage(string.Format(Lang.T("msg_zoom"), Math.Round(Theme.Zoom * 100f)));
            Cfg.Save();
        }

        /// <summary>
        /// Iterates a copy of the group list; groups without a store are skipped, and each store
        /// compacts with false.
        /// </summary>
        void CompactAll()
        {
            foreach (GroupInfo g in Cfg.Groups.ToList())
            {
                GroupStore s = GetStore(g);
                s?.Compact(false);
            }
            SetMessage(Lang.T("msg_compacted"));
        }

        /// <summary>
        /// After an OK, the configuration is saved and the chrome and tree are rebuilt. When the
        /// wizard asked for the group list and named a server, the directory opens with a refresh.
        /// </summary>
        void RunWizard()
        {
            using (SetupWizard w = new SetupWizard())
            {
                if (w.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                Cfg.Save();
                ApplyLanguage();
                RebuildTree();
                if (w.DownloadList && w.Server != null)
                {
                    ShowDirectory(w.Server, true);
                }
            }
        }

        /// <summary>
        /// Keeps a single directory window. If one is already open, it is activated and refreshed
        /// when asked, and the server argument is not used.
        /// </summary>
        void ShowDirectory(ServerConfig s, bool refresh)
        {
            DirectoryForm f = Application.OpenForms.OfType<DirectoryForm>().FirstOrDefault();
            if (f != null)
            {
                f.Activate();
                if (refresh)
                {
                    f.Refresh(true);
                }
                return;
            }
            f = new DirectoryForm(this, s, refresh);
            f.Show(this);
        }

        /// <summary>
        /// The language and IgnoreSubthread values are recorded before the dialog. The chrome is
        /// rebuilt only if either changed, since the list menu's ignore label depends on
        /// IgnoreSubthread.
        /// </summary>
        void ShowOptions(int page = 0)
        {
            using (OptionsDialog dlg = new OptionsDialog(page))
            {
                string oldLang = Lang.Current;
                bool oldIgnoreSub = Cfg.IgnoreSubthread;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                Cfg.Save();
                LoadFonts();
                ConfigureCheckTimer();
                Theme.Set(Cfg.Dark);
                if (oldLang != Lang.Current || oldIgnoreSub != Cfg.IgnoreSubthread)
                {
                    ApplyLanguage();
                }
                if (oldLang != Lang.Current)
                {
                    HelpForm.LanguageChanged();
                }
                // A difference above 0.001 counts as a zoom change, the same tolerance ZoomStep
                // and SetZoom use.
                if (Math.Abs(dlg.NewZoom - Theme.Zoom) > 0.001f)
                {
                    SetZoom(dlg.NewZoom);   // rebuilds the fonts, the body and the list
                }
                RebuildTree();
                BuildRows(true);
                body.Render();
            }
        }

        void ShowServers()
        {
            using (ServersDialog dlg = new ServersDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Each running worker's server is reset, since server settings may have changed.
                SaveAll(false);
                foreach (ServerWorker w in Tasks.All)
                {
                    Tasks.Reset(w.Server);
                }
                // Groups whose server was removed go with it.
                Cfg.Groups.RemoveAll(g => Cfg.Server(g.ServerId) == null);
                Cfg.Save();
                GroupInfo curInfo = cur?.Info;
                // Every cached store, the history and the displayed group, message and rows are
                // dropped, because any of them may belong to a removed server.
                stores.Clear();
                history.Clear();
                historyPos = -1;
                cur = null;
                shown = null;
                rows.Clear();
                list.RowCount = 0;
                body.Clear();
                RebuildTree();
                // The previously open group is reopened only if it survived the removal above.
                if (curInfo != null && Cfg.Groups.Contains(curInfo))
                {
                    foreach (TreeNode sn in tree.Nodes)
                    {
                        foreach (TreeNode gn in sn.Nodes)
                        {
                            if (gn.Tag == curInfo)
                            {
                                // Clearing the selection first makes the next assignment a real
                                // change of selection.
                                tree.SelectedNode = null;
                                tree.SelectedNode = gn;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing without a current group, and saves only when the dialog returns OK.
        /// </summary>
        void ShowGroupProps()
        {
            if (cur == null)
            {
                return;
            }
            using (GroupPropsDialog dlg = new GroupPropsDialog(cur.Info))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    Cfg.Save();
                }
            }
        }

        /// <summary>
        /// Keeps a single log window: an open one is activated instead of creating another.
        /// </summary>
        void ShowLog()
        {
            LogForm f = Application.OpenForms.OfType<LogForm>().FirstOrDefault();
            if (f != null)
            {
                f.Activate();
                return;
            }
            f = new LogForm();
            f.Show(this);
        }

        /// <summary>
        /// Same single-window rule as ShowLog.
        /// </summary>
        void ShowTaskManager()
        {
            TaskManagerForm f = Application.OpenForms.OfType<TaskManagerForm>().FirstOrDefault();
            if (f != null)
            {
                f.Activate();
                return;
            }
            f = new TaskManagerForm(this, false);
            f.Show(this);
        }

        /// <summary>
        /// Drives the dialogs from a comma-separated script, one step per timer tick,
        /// so a dialog it opens is a real modal one.
        /// </summary>
        public void TestOpen(string script)
        {
            // Each step is a name, optionally followed by ':' and an argument. A step that matches
            // no case is skipped; an empty script gives one empty step, which matches nothing.
            Queue<string> steps = new Queue<string>(script.Split(','));
            // With System.Windows.Forms in use, this is the UI-thread timer, so ticks keep
            // arriving while a modal dialog's message loop is running.
            Timer t = new Timer { Interval = 700 };
            t.Tick += (s, e) =>
            {
                if (steps.Count == 0)
                {
                    t.Stop();
                    return;
                }
                // Splits at the first colon only, so an argument may itself contain colons.
                string[] kv = steps.Dequeue().Split(new[] { ':' }, 2);
                string arg = kv.Length > 1 ? kv[1] : "";
                switch (kv[0])
                {
                    // Posted with BeginInvoke so the tick handler returns before the modal dialog
                    // starts.
                    case "wizard": BeginInvoke((Action)RunWizard); break;
                    // A missing or non-numeric argument opens the first page.
                    case "options": BeginInvoke((Action)(() => { ShowOptions(int.TryParse(arg, out int pg) ? pg : 0); })); break;
                    case "servers": BeginInvoke((Action)ShowServers); break;
                    // Both directory steps do nothing without a current server.
                    case "directory": if (CurServer != null) { ShowDirectory(CurServer, false); } break;
                    case "dirrefresh": if (CurServer != null) { ShowDirectory(CurServer, true); } break;
                    case "post": PostNew(); break;
                    case "followup": FollowUp(); break;
                    case "about": BeginInvoke((Action)(() => { Dialogs.About(this); })); break;
                    case "keys": BeginInvoke((Action)ShowKeys); break;
                    case "help": HelpForm.ShowTopic(arg.Length > 0 ? arg : null); break;
                    case "helpfind": HelpForm.TestFind(arg); break;
                    case "log": ShowLog(); break;
                    case "tasks": ShowTaskManager(); break;
                    case "outbox": ShowOutbox(); break;
                    // Selects the tree node whose group name equals the argument; if several
                    // match, the last one wins.
                    case "group":
                        foreach (TreeNode n in tree.Nodes)
                        {
                            foreach (TreeNode g in n.Nodes)
                            {
                                if (g.Tag is GroupInfo gi && gi.Name == arg)
                                {
                                    tree.SelectedNode = g;
                                }
                            }
                        }
                        break;
                    case "select":
                        // Moves list focus to the given row, but only when it is below the current
                        // row count.
                        if (int.TryParse(arg, out int row) && row < rows.Count)
                        {
                            list.Focus();
                            list.FocusedRow = row;
                        }
                        break;
                    case "next": list.Focus(); NextUnread(); break;
                    case "expandall": ExpandAll(true); break;
                    case "zoom": ZoomFocused(); break;
                    // Parsed with the invariant culture, so "1.25" means the same in every locale.
                    case "uizoom": SetZoom(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "layout": SetLayout(int.Parse(arg)); break;
                    case "menu":
                        foreach (ToolStripMenuItem m in menu.Items)
                        {
                            // The '&' mnemonic markers are removed before the prefix is compared
                            // with the menu text.
                            if (m.Text.Replace("&", "").StartsWith(arg))
                            {
                                m.ShowDropDown();
                            }
                        }
                        break;
                    // The argument is the filter's numeric enum value.
                    case "filter": SetFilter((ShowFilter)int.Parse(arg)); break;
                    case "key":
                        // Runs a shortcut by its Keys name, and only if singleKeys maps it.
                        if (Enum.TryParse(arg, out Keys k) && singleKeys.TryGetValue(k, out Action ka))
                        {
                            ka();
                        }
                        break;
                    case "sendlater": Application.OpenForms.OfType<ComposeForm>().FirstOrDefault()?.TestSaveLater(); break;
                    // A '|' in the argument becomes a line break, because the script itself is
                    // split on commas.
                    case "type": Application.OpenForms.OfType<ComposeForm>().FirstOrDefault()?.TestType(arg.Replace("|", "\r\n")); break;
                    case "spelldump":
                        // The argument is "language/word": the first part selects the language and
                        // the last part is the word checked. The file lists the installed
                        // languages, the chosen one and its suggestions.
                        File.WriteAllText(Path.Combine(Cfg.DataDir, "spell.txt"),
                            string.Join(" ", Spell.Languages) + "\r\n" +
                            Spell.LanguageFor(arg.Split('/')[0]) + ": " +
                            string.Join(" ", Spell.Suggest(Spell.LanguageFor(arg.Split('/')[0]), arg.Split('/').Last())));
                        break;
                    case "sendoutbox": SendOutbox(); break;
                    case "rules":
                        BeginInvoke((Action)(() => { ShowRules(null); }));
                        break;
                    case "ruleauthor":
                        BeginInvoke((Action)(() => { RuleFromMessage(true); }));
                        break;
                    case "search": ShowSearch(); break;
                    case "downloads": ShowDownloads(); break;
                    case "attach": Application.OpenForms.OfType<ComposeForm>().FirstOrDefault()?.TestAttach(arg); break;
                    case "getnew": GetNewAll(); break;
                }
            };
            t.Start();
        }

        /// <summary>
        /// Opens the help at its "keys" topic.
        /// </summary>
        void ShowKeys()
        {
            HelpForm.ShowTopic("keys");
        }
    }
}
