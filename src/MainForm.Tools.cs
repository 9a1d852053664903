/*
 * Provides the main window's tool commands: rule preview and application, opening search, jumping
 * to a search hit, backup and restore, config export, archive checks, .eml import and export, plus
 * small menu, row and zoom helpers. The rule actions read stored bodies into a per-group
 * dictionary first, but only when some rule needs a body, and then hand them to Rules. Slow work
 * such as backup and backup checking goes through RunBackground, which runs it on a worker thread
 * and calls the completion code back on the UI thread. A restore schedules the archive, starts a
 * new process and closes this one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace Matahari
{
    public partial class MainForm : Form
    {
        public static readonly string[] ToolbarIcons = new[] { "getall", "getgroup", "bodies", "stop", "post", "followup", "check",
            "watch", "ignore", "keep", "mark", "cross", "left", "nextunread", "find", "book", "online", "options", "help" };

        /// <summary>
        /// Tests the rule against every article of the current group without applying it, and
        /// returns a report: the hit count, an optional note that the group filter would skip this
        /// group, then one line per hit.
        /// </summary>
        private string RulePreview(Rule r)
        {
            if (cur == null) return Lang.T("msg_nogroup");
            var t = r.Clone();
            // Enabled is forced on the Clone result, so a rule that is switched off can still be
            // previewed.
            t.Enabled = true;
            var hits = new List<Article>();
            var bodies = new Dictionary<Article, string>();
            // Bodies are read only when the rule needs them; articles with no stored body get null
            // text from the lambda below.
            if (t.NeedsBody) cur.ReadBodies(cur.Articles, (a, raw) => bodies[a] = raw, null);
            foreach (var a in cur.Articles)
                if (Rules.Matches(t, a, cur.Info.Name,
                    () => bodies.TryGetValue(a, out var raw) ? Mime.Parse(raw).Text : null))
                    hits.Add(a);
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Lang.T("preview_count"), hits.Count, cur.Articles.Count, cur.Info.Name));
            // The test above ignores the rule's group filter, so this note warns when the real
            // rule would never run in this group.
            if (!Rules.GroupMatches(t.Groups, cur.Info.Name)) sb.AppendLine(Lang.T("preview_othergroup"));
            sb.AppendLine();
            // The listing stops at 300 lines: with 450 hits the count line still says 450, then
            // 300 article lines follow, then "...".
            foreach (var a in hits.Take(300))
                sb.AppendLine(a.Date.ToLocalTime().ToString("g") + "  " + a.Author + "  -  " + a.Subject);
            if (hits.Count > 300) sb.AppendLine("...");
            return sb.ToString();
        }

        /// <summary>
        /// Runs all rules on every configured group and adds up the counts returned by Rules.Apply
        /// for the status message.
        /// </summary>
        private void ApplyRulesNow()
        {
            int n = 0;
            // ToList enumerates a snapshot, so changes to Cfg.Groups during the loop don't break
            // enumeration.
            foreach (GroupInfo gi in Cfg.Groups.ToList())
            {
                GroupStore st = GetStore(gi);
                if (st == null) continue;
                var bodies = new Dictionary<Article, string>();
                // Bodies are loaded for a group only if at least one enabled rule tests the body;
                // otherwise the provider always returns null.
                if (Rules.All.Any(r => r.Enabled && r.NeedsBody))
                    st.ReadBodies(st.Articles, (a, raw) => bodies[a] = raw, null);
                n += Rules.Apply(st, st.Articles, true, a => bodies.TryGetValue(a, out var raw) ? raw : null);
            }
            // Rules may have added or removed scoring, so the score column, rows and tree counts
            // are refreshed after all groups are done.
            UpdateScoreColumn();
            BuildRows(true);
            RefreshTreeCounts();
            SetMessage(string.Format(Lang.T("msg_rulesapplied"), n));
        }

        /// <summary>Called when a body comes into memory: body-condition rules.</summary>
        private void ApplyBodyRules(GroupStore st, Article a)
        {
            // Leaves at once when no enabled rule needs a body, which skips the work for every
            // arriving body in the common case.
            if (!Rules.All.Any(r => r.Enabled && r.NeedsBody)) return;
            try
            {
                // Repaints the list only when Apply reports at least one change and the store is
                // the one on screen; exceptions are logged, not shown.
                if (Rules.Apply(st, new[] { a }, true, null) > 0 && st == cur) list.Invalidate();
            }
            catch (Exception ex) { Tasks.Log("rules: " + ex.Message); }
        }

        /// <summary>
        /// Builds a rule from the focused article, matched on its author or not as byAuthor says,
        /// and opens it in the rules editor; does nothing without an article or group.
        /// </summary>
        private void RuleFromMessage(bool byAuthor)
        {
            var a = FocusedArticle;
            if (a == null || cur == null) return;
            ShowRules(Rules.FromArticle(a, cur.Info.Name, byAuthor));
        }

        /// <summary>
        /// Keeps the "score" column in step with Rules.AnyScore: adds it when missing, removes it
        /// when no rule scores, and repaints in every case.
        /// </summary>
        private void UpdateScoreColumn()
        {
            var col = list.Columns.FirstOrDefault(c => c.Key == "score");
            if (Rules.AnyScore && col == null)
                list.Columns.Add(new GridColumn { Key = "score", Text = Lang.T("col_score"), Width = Theme.D(44), RightAlign = true });
            else if (!Rules.AnyScore && col != null)
                list.Columns.Remove(col);
            list.Invalidate();
        }

        // ---------------- search --------------------------

        private void ShowSearch()
        {
            // Only one search window is used: an open one is brought to the front instead of
            // creating another.
            var open = Application.OpenForms.OfType<SearchForm>().FirstOrDefault();
            if (open != null) { open.Activate(); return; }
            new SearchForm(this, cur == null ? null : cur.Info).Show(this);
        }

        // ---------------- from search results -------------

        public void GoToArticle(GroupInfo g, string msgId)
        {
            // The GroupInfo may not be the instance in Cfg.Groups, so it is looked up again by
            // Key; if none matches the method stops.
            if (!Cfg.Groups.Contains(g)) g = Cfg.Groups.FirstOrDefault(x => x.Key == g.Key);
            if (g == null) return;
            if (cur == null || cur.Info != g) SelectGroupNode(g);
            // If selecting the node did not make this group current, there is nothing to show the
            // article in.
            if (cur == null || cur.Info != g) return;
            if (!cur.ByMsgId.TryGetValue(msgId, out var a)) { SetMessage(Lang.T("msg_notinarchive")); return; }
            // When the current view filter hides the article, fullThread is set to its thread root
            // before the rows are rebuilt.
            if (!Pass(a)) fullThread = a.Root;
            BuildRows(true);
            SelectArticle(a);
            Activate(); list.Focus();
        }

        // ---------------- backup / restore ---------------

        private void CreateBackup()
        {
            // Data and cross-posts are saved first so the backup holds the current state.
            SaveAll(false);
            CrossPosts.Save();
            using (var sd = new SaveFileDialog { Filter = "Matahari backup (*.zip)|*.zip", FileName = "Matahari-backup-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                // Rejects a target inside the data folder. The separator is appended so a sibling
                // folder is not mistaken for it: with data at C:\M\Data, C:\M\Data2\b.zip does not
                // start with "C:\M\Data\".
                if (Path.GetFullPath(sd.FileName).StartsWith(Path.GetFullPath(Cfg.DataDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                { Dialogs.Error(this, Lang.T("msg_backupinside")); return; }
                // The default button is the second one, so passwords go into the backup only if
                // the user explicitly answers Yes.
                bool withPw = MessageBox.Show(this, Lang.T("ask_backuppasswords"), "Matahari",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                string path = sd.FileName;
                RunBackground(Lang.T("task_backup"),
                    () => Backup.Create(Cfg.DataDir, path, withPw, null),
                    (s) => Dialogs.Info(this, string.Format(Lang.T("msg_backupok"), s.Files, Util.FormatSize(s.Bytes), path)));
            }
        }

        /// <summary>
        /// Checks the chosen zip on a worker thread and refuses it with the list of problems if any
        /// were found; otherwise, after confirmation, it schedules the restore, starts a new
        /// instance and closes this window.
        /// </summary>
        private void RestoreBackup()
        {
            string zip;
            using (var od = new OpenFileDialog { Filter = "Matahari backup (*.zip)|*.zip" })
            { if (od.ShowDialog(this) != DialogResult.OK) return; zip = od.FileName; }
            RunBackground(Lang.T("task_verifybackup"),
                () => Backup.Verify(zip),
                (s) =>
                {
                    if (s.Problems.Count > 0)
                    {
                        Dialogs.ShowText(this, Lang.Title(Lang.T("m_restore")), Lang.T("restore_refused") + "\r\n\r\n" + string.Join("\r\n", s.Problems), true);
                        return;
                    }
                    if (!Dialogs.Confirm(this, string.Format(Lang.T("confirm_restore"), s.Date, s.Version, s.Files, Util.FormatSize(s.Bytes))))
                        return;
                    Backup.ScheduleRestore(Cfg.DataDir, zip);
                    restartForRestore = true;
                    try
                    {
                        // The new process gets this process's id after --waitpid and, when set,
                        // the data folder after --data.
                        Process.Start(Application.ExecutablePath, "--waitpid " + Process.GetCurrentProcess().Id
                            + (Cfg.DataDir != null ? " --data \"" + Cfg.DataDir + "\"" : ""));
                    }
                    catch (Exception ex) { Dialogs.Error(this, ex.Message); }
                    // Close runs even if Process.Start failed; restartForRestore is already set at
                    // that point.
                    Close();
                });
        }

        /// <summary>
        /// Writes a copy of the INI file with passwords removed by Backup.StripPasswords, as UTF-8
        /// without a byte order mark.
        /// </summary>
        private void ExportConfig()
        {
            SaveAll(false);
            using (var sd = new SaveFileDialog { Filter = "INI (*.ini)|*.ini", FileName = "Matahari-config.ini" })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllText(sd.FileName, Backup.StripPasswords(File.ReadAllText(Cfg.IniPath, Encoding.UTF8)), new UTF8Encoding(false));
                    SetMessage(string.Format(Lang.T("msg_saved"), sd.FileName));
                }
                catch (Exception ex) { Dialogs.Error(this, ex.Message); }
            }
        }

        /// <summary>
        /// Verifies every store without repairing, and counts outbox .txt files that cannot be
        /// read; then it reports success, offers to repair the stores with bad bodies, or only
        /// shows the report.
        /// </summary>
        private void VerifyArchive()
        {
            SaveAll(false);
            Cursor = Cursors.WaitCursor;
            var report = new StringBuilder();
            var repair = new List<GroupStore>();
            try
            {
                foreach (GroupInfo gi in Cfg.Groups.ToList())
                {
                    GroupStore st = GetStore(gi);
                    if (st == null) continue;
                    // Passing false checks only; the repairing pass with true runs later, after
                    // the user agrees.
                    var r = st.Verify(false);
                    if (!r.Clean)
                    {
                        report.AppendLine(gi.Name + ": " + r + (st.LastLoad.SavedCopy != null ? " (" + Lang.T("verify_copy") + " " + Path.GetFileName(st.LastLoad.SavedCopy) + ")" : ""));
                        if (r.BadBodies > 0) repair.Add(st);
                    }
                }
                int stuck = 0;
                // Each file is read only to see whether reading throws; the content is discarded.
                foreach (string f in Directory.GetFiles(Path.Combine(Cfg.DataDir, "outbox"), "*.txt"))
                    try { File.ReadAllText(f); } catch { stuck++; }
                if (stuck > 0) report.AppendLine(Lang.Title(Lang.T("m_outbox")) + ": " + stuck + " " + Lang.T("verify_unreadable"));
            }
            finally { Cursor = Cursors.Default; }
            if (report.Length == 0)
            {
                Dialogs.Info(this, string.Format(Lang.T("verify_ok"), Cfg.Groups.Count));
                return;
            }
            // When repairable stores exist and the user declines, no report is shown at all.
            if (repair.Count > 0 && Dialogs.Confirm(this, Lang.T("verify_problems") + "\n\n" + report + "\n" + Lang.T("verify_askrepair")))
            {
                foreach (var st in repair) st.Verify(true);
                // The displayed message is cleared because a repair may have changed the store it
                // came from.
                if (shown != null) { shown = null; body.Clear(); }
                BuildRows(true);
                SetMessage(Lang.T("verify_repaired"));
            }
            else if (repair.Count == 0)
                Dialogs.ShowText(this, Lang.Title(Lang.T("m_verify")), Lang.T("verify_problems") + "\r\n\r\n" + report + "\r\n" + Lang.T("verify_fixedonload"), true);
        }

        /// <summary>
        /// Exports the targeted articles that have a stored body as .eml files: one goes to a file
        /// the user names, several go into a chosen folder with file names taken from their
        /// subjects.
        /// </summary>
        private void ExportEml()
        {
            if (cur == null) return;
            var targets = Targets(true).Where(a => a.Is(AF.HasBody)).ToList();
            if (targets.Count == 0) { Dialogs.Error(this, Lang.T("msg_needbody")); return; }
            if (targets.Count == 1)
            {
                using (var sd = new SaveFileDialog { Filter = "E-mail / news (*.eml)|*.eml", FileName = Util.SanitizeReceivedName(targets[0].Subject, "message") + ".eml" })
                {
                    if (sd.ShowDialog(this) != DialogResult.OK) return;
                    // Latin1 turns each character 0–255 into one byte, so the raw text is written
                    // back byte for byte; a null body gives an empty file.
                    File.WriteAllBytes(sd.FileName, NntpConnection.Latin1.GetBytes(cur.ReadBody(targets[0]) ?? ""));
                    SetMessage(string.Format(Lang.T("msg_saved"), sd.FileName));
                }
            }
            else
            {
                string dir;
                using (var fb = new FolderBrowserDialog { Description = Lang.T("msg_emlfolder") })
                { if (fb.ShowDialog(this) != DialogResult.OK) return; dir = fb.SelectedPath; }
                int n = 0;
                foreach (Article a in targets)
                {
                    string raw = cur.ReadBody(a);
                    // Articles whose body cannot be read are skipped and left out of the count n.
                    if (raw == null) continue;
                    File.WriteAllBytes(Util.SafePathIn(dir, Util.SanitizeReceivedName(a.Subject, "message") + ".eml", true), NntpConnection.Latin1.GetBytes(raw));
                    n++;
                }
                SetMessage(string.Format(Lang.T("msg_emlexported"), n, dir));
            }
        }

        /// <summary>
        /// Adds each chosen file to the current group as a local article. Files that are too large,
        /// that AddLocal refuses or that throw are counted as bad.
        /// </summary>
        private void ImportEml()
        {
            if (cur == null) { Dialogs.Error(this, Lang.T("msg_nogroup")); return; }
            using (var od = new OpenFileDialog { Filter = "E-mail / news (*.eml)|*.eml|" + Lang.T("filter_all") + " (*.*)|*.*", Multiselect = true })
            {
                if (od.ShowDialog(this) != DialogResult.OK) return;
                int n = 0, bad = 0;
                foreach (string f in od.FileNames)
                    try
                    {
                        // Files over 64 MiB (NntpConnection.MaxArticleBytes) are counted as bad
                        // without being read.
                        if (new FileInfo(f).Length > NntpConnection.MaxArticleBytes) { bad++; continue; }
                        if (cur.AddLocal(File.ReadAllBytes(f))) n++; else bad++;
                    }
                    catch (Exception ex) { Tasks.Log("import " + f + ": " + ex.Message); bad++; }
                // The group is marked dirty and saved once after the loop, even when no file was
                // added.
                cur.Dirty = true; cur.Save();
                BuildRows(true); RefreshTreeCounts();
                SetMessage(string.Format(Lang.T("msg_emlimported"), n, bad));
            }
        }

        /// <summary>
        /// Runs work on a background thread and passes its result to done on the UI thread via
        /// BeginInvoke. If work throws, the message is shown in an error dialog and done is not
        /// called.
        /// </summary>
        private void RunBackground<T>(string what, Func<T> work, Action<T> done)
        {
            SetMessage(what + "...");
            UseWaitCursor = true;
            new Thread(() =>
            {
                T r = default(T);
                Exception err = null;
                try { r = work(); } catch (Exception ex) { err = ex; }
                BeginInvoke(new Action(() =>
                {
                    UseWaitCursor = false;
                    if (err != null) { SetMessage(""); Dialogs.Error(this, err.Message); return; }
                    SetMessage(what + ": " + Lang.T("msg_done"));
                    done(r);
                }));
            }) { IsBackground = true }.Start();
        }

        // ---------------- menus ---------------------------

        private class MenuState
        {
            public ToolStripMenuItem Item;
            /// <summary>
            /// Enabled and Checked are functions, so a menu item's state can be worked out when it
            /// is needed instead of being stored.
            /// </summary>
            public Func<bool> Enabled;
            public Func<bool> Checked;
        }

        private ContextMenuStrip CreateMenu(params ToolStripItem[] items)
        {
            var m = new ContextMenuStrip { Renderer = Theme.Renderer, Font = Theme.UiFont };
            m.Items.AddRange(items);
            // Menu states are updated every time the menu opens, so they match the current
            // selection.
            m.Opening += (s, e) => UpdateMenuStates();
            return m;
        }

        private class Row
        {
            public Article A; public int Depth; public int Hidden; public bool HiddenUnread;
        }

        /// <summary>
        /// Handles zoom keys and wheel input for the whole application while Ctrl is held without
        /// Alt. Returning true consumes the message, so the control under the mouse neither scrolls
        /// nor receives the key.
        /// </summary>
        private class ZoomFilter : IMessageFilter
        {
            private readonly MainForm f;
            public ZoomFilter(MainForm f) { this.f = f; }
            public bool PreFilterMessage(ref Message m)
            {
                if ((Control.ModifierKeys & Keys.Control) == 0 || (Control.ModifierKeys & Keys.Alt) != 0 || f.IsDisposed) return false;
                if (m.Msg == WM_MOUSEWHEEL)
                {
                    // The wheel delta is the signed high word of WParam: 0x00780000 gives 120, so
                    // zoom in; 0xFF880000 gives -120, so zoom out. Only the sign is used, so each
                    // message moves one step.
                    int d = (short)((long)m.WParam >> 16);
                    if (d != 0) f.ZoomStep(d > 0 ? 1 : -1);
                    return true;
                }
                if (m.Msg == WM_KEYDOWN)
                {
                    switch ((Keys)(int)m.WParam)
                    {
                        case Keys.Add: case Keys.Oemplus: f.ZoomStep(1); return true;
                        case Keys.Subtract: case Keys.OemMinus: f.ZoomStep(-1); return true;
                        // Ctrl+0 on the number row or keypad sets the zoom back to 1.
                        case Keys.NumPad0: case Keys.D0: f.SetZoom(1f); return true;
                    }
                }
                return false;
            }
        }
        private const int WM_MOUSEWHEEL = 0x20A, WM_KEYDOWN = 0x100;
    }
}
