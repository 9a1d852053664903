/*
    MainForm: fields, construction, start and close, post reports, find, purge, subscriptions
    and the status line. The other areas are partial classes of their own.
*/

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Matahari {
    public partial class MainForm : Form {
        private readonly Panel content = new Panel { Dock = DockStyle.Fill };
        private readonly Panel groupPane = new Panel();
        private readonly PaneHeader groupHeader = new PaneHeader();
        private readonly TreeView tree = new TreeView();
        private readonly GridList list = new GridList();
        private readonly BodyView body = new BodyView();
        private readonly ImageList treeImages = new ImageList();
        /// <summary>
        /// Fires every 30 seconds; its tick at 105 calls SaveAll(false), which saves without
        /// purging and without storing the window state.
        /// </summary>
        private readonly System.Windows.Forms.Timer saveTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// Has no interval of its own here; ConfigureCheckTimer sets it from Cfg.CheckMinutes and
        /// starts it only when that is positive.
        /// </summary>
        private readonly System.Windows.Forms.Timer checkTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Group stores, keyed by GroupInfo.Key. SaveAll saves every value here, and Unsubscribe
        /// removes a group's entry after deleting its files.
        /// </summary>
        private readonly Dictionary<string, GroupStore> stores = new Dictionary<string, GroupStore>();
        /// <summary>
        /// Holds group keys. Emptying a group in PurgeGroup removes that group's key again.
        /// </summary>
        private readonly HashSet<string> fetchedThisSession = new HashSet<string>();
        /// <summary>
        /// The rows behind the list. Find indexes into this with the list's FocusedRow, so a row
        /// number in the list and an index here refer to the same article.
        /// </summary>
        private List<Row> rows = new List<Row>();
        /// <summary>
        /// The last message set through SetMessage; UpdateStatus shows it whenever no task text is
        /// present.
        /// </summary>
        private string lastStatus = "";
        /// <summary>
        /// Search text for Find. It is kept apart from globalFind, so "find again" in the list and
        /// across groups each repeat their own text.
        /// </summary>
        private string lastFind = "";

        private readonly Dictionary<GroupStore, (int hash, Dictionary<string, BinarySet> sets)> binCache = new Dictionary<GroupStore, (int, Dictionary<string, BinarySet>)>();

        private readonly List<(GroupInfo g, string id)> history = new List<(GroupInfo, string)>();
        private int historyPos = -1;
        private readonly List<MenuState> menuStates = new List<MenuState>();
        private readonly Dictionary<Keys, Action> singleKeys = new Dictionary<Keys, Action>();
        private readonly System.Windows.Forms.Timer dlTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private string globalFind = "";

        public MainForm() {
            Text = "Matahari";
            Icon = Icons.AppIcon;
            Font = Theme.UiFont;
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            // With a manual start position, the location that RestoreWindow sets later in the
            // constructor is the one used.
            StartPosition = FormStartPosition.Manual;
            Size = new Size(Theme.D(900), Theme.D(640));
            MinimumSize = new Size(Theme.D(400), Theme.D(300));

            groupHeader.Text = Lang.T("pane_groups");
            groupHeader.ZoomClicked += (s, e) => ToggleZoom(groupPane);

            tree.Dock = DockStyle.Fill;
            tree.BorderStyle = BorderStyle.Fixed3D;
            tree.HideSelection = false;
            tree.FullRowSelect = false;
            tree.ShowLines = true;
            // Only the node text is owner-drawn, by Tree_DrawNode hooked below; lines and images
            // stay with the control.
            tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
            treeImages.ColorDepth = ColorDepth.Depth32Bit;
            // Sets the list and tree fonts, the tree's item height and its image list before any
            // node is drawn.
            LoadFonts();
            tree.DrawNode += Tree_DrawNode;
            // Only nodes tagged with a GroupInfo open a group; selecting a node with any other tag
            // does nothing more.
            tree.AfterSelect += (s, e) => { if (e.Node?.Tag is GroupInfo g) OpenGroup(g); };
            // A right click first makes the clicked node the selection, because actions such as
            // Unsubscribe read tree.SelectedNode rather than the node under the mouse.
            tree.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right) tree.SelectedNode = e.Node; };
            tree.NodeMouseDoubleClick += (s, e) => { if (e.Node?.Tag is GroupInfo g) GetNewHeaders(g, false, 0); };
            groupPane.Controls.Add(tree);
            groupPane.Controls.Add(groupHeader);

            list.Columns.Add(new GridColumn { Key = "status", Text = Lang.T("col_status"), Width = Theme.D(54) });
            list.Columns.Add(new GridColumn { Key = "lines", Text = Lang.T("col_lines"), Width = Theme.D(54), RightAlign = true });
            list.Columns.Add(new GridColumn { Key = "subject", Text = Lang.T("col_subject"), Stretch = true, Extra = "" });
            list.Columns.Add(new GridColumn { Key = "author", Text = Lang.T("col_author"), Width = Theme.D(140) });
            list.Columns.Add(new GridColumn { Key = "date", Text = Lang.T("col_date"), Width = Theme.D(112) });
            // Runs after the five columns exist, so saved widths can be applied to them;
            // ColumnsResized at 85 writes them back.
            LoadColumnWidths();
            Rules.Load();
            UpdateScoreColumn();
            list.PaintCell = PaintCell;
            list.SelectionChanged += (s, e) => OnListSelection();
            list.RowActivated += (s, row) => OnRowActivated(row);
            list.HeaderClicked += (s, c) => SortBy(c);
            list.HeaderExtraClicked += (s, c) => ShowFilterMenu();
            list.ZoomClicked += (s, e) => ToggleZoom(list);
            list.RowMouseDown += List_RowMouseDown;
            list.ColumnsResized += (s, e) => SaveColumnWidths();
            body.ZoomClicked += (s, e) => ToggleZoom(body);

            // These builders create the menu, toolbar, status bar and context menus, which must
            // exist before they are added to Controls just below.
            BuildMenus();
            BuildToolbar();
            BuildStatus();
            BuildContextMenus();
            // The fill panel is added first, so WinForms docks it last and it takes whatever space
            // the bars added after it leave.
            Controls.Add(content);
            Controls.Add(tool);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;
            RestoreWindow();
            ApplyLayout();

            Theme.Changed += OnThemeChanged;
            Tasks.StatusChanged += UpdateStatus;
            Tasks.Error += OnTaskError;
            // AskPassword and AskTrust are callbacks that Tasks calls back into the form; AskTrust
            // marshals itself to the UI thread with Invoke.
            Tasks.AskPassword = AskPassword;
            Tasks.AskTrust = AskTrust;
            saveTimer.Tick += (s, e) => SaveAll(false);
            saveTimer.Start();
            // A timed check is skipped while offline or while a task is running, so the timer
            // never starts a fetch on top of a busy queue.
            checkTimer.Tick += (s, e) => { if (!Tasks.Offline && !Tasks.Busy) GetNewAll(); };
            ConfigureCheckTimer();
            // Called once by hand so the starting theme is applied; after this it runs only when
            // Theme.Changed fires.
            OnThemeChanged();
            RebuildTree();
            UpdateFilterLabel();
            Application.AddMessageFilter(new ZoomFilter(this));
            Outbox.Changed += UpdateStatus;
            // Cross-posts are saved after the form has closed, which is after SaveAll(true) has
            // run in OnFormClosing.
            FormClosed += (s, e) => CrossPosts.Save();
            InitDownloads();
        }

        private void LoadFonts() {
            listFont = Theme.Font(Cfg.ListFont, "Arial", 9);
            listBold = new Font(listFont, FontStyle.Bold);
            list.Font = listFont;
            tree.Font = listFont;
            // The taller of text height and icon size, each with padding, sets the row height, so
            // neither the text nor the icon is clipped.
            tree.ItemHeight = Math.Max(listFont.Height + Theme.D(3), Theme.IconSize + Theme.D(2));
            // The tree is detached from the image list while the list is cleared and resized, and
            // reattached at 129 once the four keyed images are back.
            tree.ImageList = null;
            treeImages.Images.Clear();
            treeImages.ImageSize = new Size(Theme.IconSize, Theme.IconSize);
            foreach (var k in new[] { "server", "news", "newsunread", "folder" })
                treeImages.Images.Add(k, Icons.Get(k, Theme.IconSize));
            tree.ImageList = treeImages;
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Theme.TitleBar(this);
            // The group tree starts with the focus, as the first pane in tab order.
            ActiveControl = tree;
            // Without a configuration the wizard is queued with BeginInvoke to run after Shown has
            // finished, and the return skips group selection and the startup fetch.
            if (!Cfg.IsConfigured) {
                BeginInvoke(new Action(RunWizard));
                return;
            }
            // Selecting a node raises AfterSelect, which opens the group, so the list is filled
            // before any startup check or fetch runs.
            SelectFirstGroup();
            StartupChecks();
            // The startup fetch also needs at least one subscribed group.
            if (Cfg.CheckOnStartup && Cfg.Groups.Count > 0) GetNewAll();
        }

        private void SelectFirstGroup() {
            // Only the second tree level is searched, so the saved key is matched against group
            // nodes under each top-level node.
            var last = Cfg.GetWindowState("LastGroup");
            foreach (TreeNode sn in tree.Nodes)
                foreach (TreeNode gn in sn.Nodes)
                    if (gn.Tag is GroupInfo g && g.Key == last) {
                        tree.SelectedNode = gn;
                        return;
                    }
            // Without a match, the first child of the first top-level node is chosen; if that node
            // has no children, nothing is selected, even when later top-level nodes have groups.
            if (tree.Nodes.Count > 0 && tree.Nodes[0].Nodes.Count > 0)
                tree.SelectedNode = tree.Nodes[0].Nodes[0];
        }

        private void ConfigureCheckTimer() {
            // Stopping first lets a changed setting take effect: the timer is restarted with the
            // new interval or stays stopped.
            checkTimer.Stop();
            // Zero or less turns periodic checks off; 15 minutes, for example, becomes an interval
            // of 900000 ms.
            if (Cfg.CheckMinutes > 0) {
                checkTimer.Interval = Cfg.CheckMinutes * 60000;
                checkTimer.Start();
            }
        }

        private void OnThemeChanged() {
            Theme.InitAppMode();
            Theme.Apply(this);
            body.ApplyTheme();
            tree.BackColor = Theme.P.Window;
            tree.ForeColor = Theme.P.WindowText;
            if (split1 != null) split1.BackColor = Theme.P.Face;
            if (split2 != null) split2.BackColor = Theme.P.Face;
            Theme.TitleBar(this);
            foreach (var m in new ContextMenuStrip[] { treeMenu, listMenu, bodyMenu })
                if (m != null) {
                    m.Renderer = Theme.Renderer;
                    m.BackColor = Theme.P.Face;
                    foreach (ToolStripItem it in m.Items) it.ForeColor = Theme.P.FaceText;
                }
            // Invalidate(true) repaints the child controls as well, so every pane picks up the new
            // colours.
            Invalidate(true);
        }

        // ---------- posting ----------

        public void SendOutboxItem(OutboxItem it, bool verify) {
            // An item whose server id matches no configured server falls back to the first server;
            // with no servers at all nothing is sent.
            var s = Cfg.Server(it.ServerId) ?? Cfg.Servers.FirstOrDefault();
            if (s is null) return;
            // Sending needs an email address in the identity; without one, CheckIdentity runs and
            // the item is left unsent.
            if (string.IsNullOrWhiteSpace(Posting.IdentityOf(it, s).Email)) {
                CheckIdentity();
                return;
            }
            Posting.Send(it, s, verify, (outcome, err) => ReportPost(it, outcome, err));
        }

        private void ReportPost(OutboxItem it, PostOutcome outcome, string err) {
            // Posted refreshes the groups posted to, Uncertain and Failed always set a status, and
            // any other outcome sets one only when an error text came back.
            switch (outcome) {
                case PostOutcome.Posted: PostedOk(it.Groups); break;
                case PostOutcome.Uncertain:
                    SetMessage(Lang.T("msg_postuncertain"));
                    // The long explanation dialog is skipped once the form is closing, so shutdown
                    // is not held up by a modal box.
                    if (!closing) Dialogs.Error(this, Lang.T("msg_postuncertain_long") + "\n\n" + err);
                    break;
                case PostOutcome.Failed:
                    SetMessage(Lang.T("msg_postfailed") + " " + err);
                    break;
                default: if (err.Length > 0) SetMessage(Lang.T("msg_postkept") + " " + err); break;
            }
        }

        // ---------- trust ----------

        private bool AskTrust(ServerConfig s, System.Security.Cryptography.X509Certificates.X509Certificate2 cert,
                              System.Net.Security.SslPolicyErrors errs) {
            var ok = false;
            // Invoke runs the prompt on the UI thread and blocks the calling thread until the user
            // answers; ok is read after it returns.
            Invoke(new Action(() => {
                var why = new List<string>();
                // Each error flag that is set adds its own reason line, so a certificate with both
                // a name mismatch and a chain error lists both.
                if ((errs & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0) why.Add(Lang.T("cert_name"));
                if ((errs & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0) why.Add(Lang.T("cert_chain"));
                if ((errs & System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) != 0) why.Add(Lang.T("cert_none"));
                var text = string.Format(Lang.T("cert_ask"), s.Host, string.Join("\n", why), cert.Subject,
                    cert.Issuer, cert.NotBefore.ToString("d"), cert.NotAfter.ToString("d"), cert.Thumbprint);
                // The default button is the second one, No, so pressing Enter rejects the
                // certificate.
                ok = MessageBox.Show(this, text, "Matahari", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                // Only a Yes stores the certificate's thumbprint on the server settings and saves
                // the config; a No leaves the settings unchanged.
                if (ok) {
                    s.TrustedCert = cert.Thumbprint;
                    Cfg.Save();
                }
            }));
            return ok;
        }

        private void ShowOutbox() {
            var existing = Application.OpenForms.OfType<OutboxForm>().FirstOrDefault();
            if (existing != null) existing.Activate();
            else new OutboxForm(this).Show(this);
        }

        public void SetMessagePublic(string s) {
            SetMessage(s);
            UpdateStatus();
        }

        /// <summary>
        /// Builds reply text: each line gets one more quote level, is rewrapped to fit beside its
        /// prefix and ends in CRLF.
        /// </summary>
        internal static string Quote(string text) {
            var sb = new StringBuilder();
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // A wrap setting of 20 or less falls back to 76 columns.
            int w = (Cfg.WrapAt > 20 ? Cfg.WrapAt : 76);
            foreach (var ln in lines) {
                // Quoting stops at the signature separator line, so the signature and everything
                // after it are left out.
                if (ln == "-- ") break;
                int depth = 0;
                while (depth < ln.Length && (ln[depth] == '>' || (ln[depth] == ' ' && depth + 1 < ln.Length && ln[depth + 1] == '>'))) depth++;
                // The spaces are dropped and one more '>' is added, so "> > hi" gets the prefix
                // ">>> ", while an unquoted line gets "> ".
                var prefix = depth > 0 ? ">" + ln.Substring(0, depth).Replace(" ", "") + " " : "> ";
                var body = ln.Substring(depth).TrimStart();
                // A line with no text keeps only its quote markers, with no trailing space.
                if (body.Length == 0) { sb.Append(prefix.TrimEnd()).Append("\r\n"); continue; }
                // The width left for text is the wrap width minus the prefix, but at least 20;
                // with 76 and ">>> " that is 72. The final newline is trimmed so no empty quoted
                // line is added.
                foreach (var sub in Mime.Wrap(body, Math.Max(20, w - prefix.Length)).TrimEnd('\n').Split('\n'))
                    sb.Append(prefix).Append(sub).Append("\r\n");
            }
            // Trailing blank quoted lines are trimmed off the end, so the reply doesn't finish with
            // a column of empty quote markers; a '>' that ends the last quoted text stays.
            return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"(\r\n[> ]*)+$", "");
        }

        private void CancelArticle() {
            var a = FocusedArticle;
            if (a == null || cur == null) return;
            // Only articles that pass the Is(AF.Mine) check can be cancelled; any other article
            // gets an error.
            if (!a.Is(AF.Mine)) {
                Dialogs.Error(this, Lang.T("msg_notmine"));
                return;
            }
            if (!Dialogs.Confirm(this, string.Format(Lang.T("confirm_cancel"), a.Subject))) return;
            var raw = cur.ReadBody(a);
            // The Newsgroups header comes from the stored raw article when there is one, otherwise
            // from the current group's name.
            var groups = raw != null ? Mime.Parse(raw).Header("Newsgroups") : cur.Info.Name;
            var sb = new StringBuilder();
            sb.Append("From: ").Append(Mime.EncodeHeader(a.From)).Append("\r\n");
            sb.Append("Newsgroups: ").Append(groups).Append("\r\n");
            // Both the Subject and the Control header name the target Message-ID, as a Usenet
            // cancel control message does.
            sb.Append("Subject: cmsg cancel ").Append(a.MsgId).Append("\r\n");
            sb.Append("Control: cancel ").Append(a.MsgId).Append("\r\n");
            // The cancel gets a new Message-ID of its own, built from the identity used for this
            // server and group.
            sb.Append("Message-ID: ").Append(Posting.NewMessageId(Cfg.IdentityFor(cur.Server, cur.Info.Name), cur.Server)).Append("\r\n");
            sb.Append("User-Agent: Matahari/").Append(Program.Version).Append("\r\n");
            sb.Append("\r\n").Append("This message was cancelled from within Matahari.\r\n");
            // The headers, blank line and body are sent as one UTF-8 byte block through a queued
            // job on the current group's server.
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            Tasks.Run(cur.Server, new Job {
                Text = Lang.T("task_post"),
                Run = (c, ctx) => c.Post(bytes),
                OnDone = () => SetMessage(Lang.T("msg_cancelled")),
                OnError = ex => Dialogs.Error(this, ex.Message)
            });
        }

        private void SaveMessage() {
            // Needs both a parsed body and a shown article, because the file name comes from the
            // shown article's subject.
            if (body.Current == null || shown == null) return;
            using (var dlg = new SaveFileDialog {
                Filter = Lang.T("filter_text") + " (*.txt)|*.txt|" + Lang.T("filter_all") + " (*.*)|*.*",
                FileName = Util.SafeFileName(shown.Subject).Trim() + ".txt"
            }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Only these five headers are written, matched without regard to case and kept in
                // the order the message has them.
                var keep = new[] { "From", "Newsgroups", "Subject", "Date", "Message-ID" };
                var sb = new StringBuilder();
                foreach (var h in body.Current.Headers.Where(h => keep.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
                    sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
                sb.Append("\r\n").Append(body.Current.Text.Replace("\n", "\r\n"));
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            }
        }

        private void ViewSource() {
            if (shown == null || cur == null) return;
            // An article with no stored body shows nothing.
            var raw = cur.ReadBody(shown);
            if (raw == null) return;
            Dialogs.ShowText(this, Lang.T("dlg_source") + " - " + shown.Subject, Mime.DecodeRaw(raw, null), true);
        }

        private void Find(bool again) {
            // Where focus sits is read before any dialog opens, and it decides between searching
            // the body text and searching the article list.
            bool inBody = body.Box.Focused;
            if (!again || lastFind.Length == 0) {
                var input = Dialogs.InputBox(this, Lang.T("dlg_find"), Lang.T("prompt_find"), lastFind, false);
                if (string.IsNullOrEmpty(input)) return;
                lastFind = input;
            }
            if (inBody) {
                // The search starts just after the current selection, so a repeat finds the next
                // hit; failing that, it wraps to the start of the text.
                int from = body.Box.SelectionStart + body.Box.SelectionLength;
                int at = body.Box.Find(lastFind, from, RichTextBoxFinds.None);
                if (at < 0) at = body.Box.Find(lastFind, 0, RichTextBoxFinds.None);
                if (at < 0) SetMessage(string.Format(Lang.T("msg_notfound"), lastFind));
                else { body.Box.Select(at, lastFind.Length); body.Box.Focus(); }
                return;
            }
            int focused = list.FocusedRow;
            // Checks rows after the focused one and wraps round, ending on the focused row itself.
            // With 5 rows and row 3 focused, the order is 4, 0, 1, 2, 3. An empty list skips the
            // loop.
            for (int i = 1; i <= rows.Count; i++) {
                int r = (focused + i) % rows.Count;
                var a = rows[r].A;
                if (a.Subject.IndexOf(lastFind, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    a.From.IndexOf(lastFind, StringComparison.CurrentCultureIgnoreCase) >= 0) {
                    list.FocusedRow = r;
                    list.EnsureVisibleCentered(r);
                    list.Focus();
                    return;
                }
            }
            // When no row in the list matches, the articles are scanned in ThreadOrder from the
            // start, and the first match is selected through SelectArticle.
            foreach (var a in ThreadOrder())
                if (a.Subject.IndexOf(lastFind, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    a.From.IndexOf(lastFind, StringComparison.CurrentCultureIgnoreCase) >= 0) {
                    SelectArticle(a);
                    list.Focus();
                    return;
                }
            SetMessage(string.Format(Lang.T("msg_notfound"), lastFind));
        }

        private void FindGlobal(bool again) {
            bool Hit(Article a) =>
                a.Subject.IndexOf(globalFind, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                a.From.IndexOf(globalFind, StringComparison.CurrentCultureIgnoreCase) >= 0;
            // Opens the group by selecting its tree node when it is not already current, and gives
            // up if that did not make it current.
            void Go(GroupInfo g, Article a) {
                if (cur == null || cur.Info != g) SelectGroupNode(g);
                if (cur == null || cur.Info != g) return;
                // An article that Pass rejects gets its root put in fullThread before the rows are
                // rebuilt and the article is selected.
                if (!Pass(a)) fullThread = a.Root;
                BuildRows(true);
                list.Focus();
                SelectArticle(a);
            }

            if (!again || globalFind.Length == 0) {
                var input = Dialogs.InputBox(this, Lang.T("dlg_findglobal"), Lang.T("prompt_findglobal"), globalFind, false);
                if (string.IsNullOrEmpty(input)) return;
                globalFind = input;
            }
            // Groups are collected in tree order from the second tree level, the same layout
            // SelectFirstGroup walks.
            var groups = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>())
                .Select(n => n.Tag).OfType<GroupInfo>().ToList();
            List<Article> order = null;
            int start = -1;
            if (cur != null) {
                order = ThreadOrder().ToList();
                // With no focused article, start is -1, so the first pass covers the whole current
                // group and the wrap pass at 384 covers nothing.
                start = FocusedArticle == null ? -1 : order.IndexOf(FocusedArticle);
                for (int i = start + 1; i < order.Count; i++)
                    if (Hit(order[i])) { Go(cur.Info, order[i]); return; }
            }
            // The search order is: the rest of the current group, then each other group in tree
            // order, then the current group from its start up to the focused article. With groups
            // A, B, C and B current, that is B after focus, C, A, then B again.
            int gi = cur == null ? -1 : groups.IndexOf(cur.Info);
            for (int step = 1; step <= groups.Count; step++) {
                var g = groups[(gi + step + groups.Count) % groups.Count];
                // The loop stops on reaching the current group, whose articles are covered by the
                // passes before and after it; with no current group, gi is -1 and every group is
                // checked.
                if (cur != null && g == cur.Info) break;
                // Other groups are searched in their store's article order, and a group whose
                // store is null is skipped.
                var hit = GetStore(g)?.Articles.FirstOrDefault(Hit);
                if (hit != null) { Go(g, hit); return; }
            }
            if (order != null)
                for (int i = 0; i <= start && i < order.Count; i++)
                    if (Hit(order[i])) { Go(cur.Info, order[i]); return; }
            SetMessage(string.Format(Lang.T("msg_notfound"), globalFind));
        }

        private void PurgeAll() {
            int n = 0;
            // The shown article and the body are cleared before purging, because the purge can
            // remove the article on display.
            shown = null;
            body.Clear();
            foreach (var g in Cfg.Groups.ToList()) {
                var st = GetStore(g);
                if (st != null) {
                    n += st.Purge(false);
                    st.Save();
                }
            }
            BuildRows(false);
            RefreshTreeCounts();
            SetMessage(string.Format(Lang.T("msg_purgedall"), n));
        }

        private void PurgeGroup(bool all) {
            if (cur == null) return;
            if (all && !Dialogs.Confirm(this, string.Format(Lang.T("confirm_empty"), cur.Info.Name))) return;
            shown = null;
            body.Clear();
            int n = cur.Purge(all);
            // Emptying a group also sets High to 0, marks the store dirty and drops the key from
            // fetchedThisSession, so the group is not treated as already fetched.
            if (all) {
                cur.High = 0;
                cur.Dirty = true;
                fetchedThisSession.Remove(cur.Info.Key);
            }
            cur.Save();
            BuildRows(false);
            RefreshTreeCounts();
            SetMessage(string.Format(Lang.T("msg_purged"), n, cur.Info.Name));
        }

        private void Unsubscribe() {
            // The group selected in the tree comes first, for example one picked by a right click;
            // the open group is the fallback.
            var g = tree.SelectedNode?.Tag as GroupInfo ?? cur?.Info;
            if (g == null) return;
            if (!Dialogs.Confirm(this, string.Format(Lang.T("confirm_unsub"), g.Name))) return;
            // A loaded store deletes its own files and leaves the cache; for a group never loaded,
            // a temporary store is built only to delete its files.
            if (stores.TryGetValue(g.Key, out var st)) {
                st.DeleteFiles();
                stores.Remove(g.Key);
            } else {
                new GroupStore(Cfg.Server(g.ServerId), g).DeleteFiles();
            }
            // Unsubscribing from the open group also clears the list, the body and the window
            // title, so nothing refers to the removed store.
            if (cur?.Info == g) {
                cur = null;
                rows.Clear();
                list.RowCount = 0;
                body.Clear();
                shown = null;
                Text = "Matahari";
            }
            Cfg.Groups.Remove(g);
            Cfg.Save();
            RebuildTree();
        }

        /// <summary>
        /// headerMode 2 sets no header limit (0), 1 uses recent, and any other value uses the
        /// default. An existing subscription is kept as it is; only modes other than 0 start a
        /// fetch right away.
        /// </summary>
        public void Subscribe(ServerConfig s, string name, int headerMode, int recent) {
            var g = Cfg.Group(s.Id, name);
            if (g == null) {
                g = new GroupInfo {
                    ServerId = s.Id,
                    Name = name,
                    HeaderLimit = headerMode == 2 ? 0 : headerMode == 1 ? recent : Cfg.DefaultHeaderLimit
                };
                Cfg.Groups.Add(g);
                Cfg.Save();
            }
            RebuildTree();
            if (headerMode != 0) GetNewHeaders(g, false, 0);
        }

        public void PostedOk(string groups) {
            SetMessage(string.Format(Lang.T("msg_posted"), groups));
            // A one-shot 4 second timer waits before the refresh; on its first tick it stops and
            // disposes itself.
            var t = new System.Windows.Forms.Timer { Interval = 4000 };
            t.Tick += (s, e) => {
                t.Stop();
                t.Dispose();
                // The group list is split on commas and each name trimmed; a name subscribed on
                // several servers gets new headers fetched for each of them.
                foreach (var name in groups.Split(','))
                    foreach (var g in Cfg.Groups.Where(x => x.Name == name.Trim()).ToList())
                        GetNewHeaders(g, false, 0);
            };
            t.Start();
        }

        /// <summary>
        /// A failing store is logged and skipped so the remaining stores and the config still get
        /// saved; a failing config is logged the same way. Purging on exit only applies to groups
        /// that have a purge age set.
        /// </summary>
        private void SaveAll(bool exiting) {
            foreach (var st in stores.Values) {
                // On exit, groups with a purge age are purged before their save, so the purge is
                // stored too.
                if (exiting && Cfg.PurgeOnExit && (st.Info.PurgeReadDays > 0 || st.Info.PurgeUnreadDays > 0))
                    st.Purge(false);
                try {
                    st.Save();
                } catch (Exception ex) {
                    Tasks.Log("save " + st.Info.Name + ": " + ex.Message);
                }
            }
            // The window state is stored only on exit, not on the 30 second timer.
            if (exiting) SaveWindow();
            try {
                Cfg.Save();
            } catch (Exception ex) {
                Tasks.Log("save settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows a message that stays until replaced; while a task is running, its text takes the
        /// label instead.
        /// </summary>
        private void SetMessage(string s) {
            lastStatus = s;
            UpdateStatus();
        }

        private void UpdateStatus() {
            // Does nothing before BuildStatus has made the label or after the form is disposed,
            // since the Tasks and Outbox events can fire at either time.
            if (lblMsg == null || IsDisposed) return;
            var task = Tasks.CurrentText;
            lblMsg.Text = task.Length > 0 ? task : lastStatus;
            bool busy = Tasks.Busy;
            // Offline wins over busy, busy over idle; idle means some connection is open, and
            // online means none is.
            lblOnline.Text = Tasks.Offline ? Lang.T("st_offline")
                : busy ? Lang.T("st_busy")
                : Tasks.AnyConnected ? Lang.T("st_idle")
                : Lang.T("st_online");
            int queued = Outbox.QueuedCount;
            // The outbox count is shown only when items are queued; otherwise the label is hidden.
            lblOutbox.Text = queued > 0 ? string.Format(Lang.T("st_outbox"), queued) : "";
            lblOutbox.Visible = queued > 0;
            // Stop is enabled only while a task is running.
            if (tbStop != null) tbStop.Enabled = busy;
            if (tbOnline != null) {
                tbOnline.Image = Icons.Get(Tasks.Offline ? "offline" : "online", Theme.ToolIconSize);
                tbOnline.Checked = !Tasks.Offline;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // The exit prompt appears only for a user close with the setting on, and not when
            // restartForRestore is set.
            if (Cfg.ConfirmExit && !restartForRestore && e.CloseReason == CloseReason.UserClosing &&
                !Dialogs.Confirm(this, Lang.T("confirm_exit"))) {
                e.Cancel = true;
                return;
            }
            // Setting closing first makes ReportPost skip its dialogs for any post outcome that
            // arrives during shutdown.
            closing = true;
            // Connections are dropped before the final save, which then purges where set and
            // stores the window, the groups and the settings.
            Tasks.DisconnectAll();
            SaveAll(true);
            base.OnFormClosing(e);
        }

    }
}
