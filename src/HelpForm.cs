/*
 * Unpacks the embedded guide pages and a set of icons into a temporary folder, then shows them in
 * one tracked window with a WebBrowser, a contents tree built from the page's H2 and H3 headings,
 * find, print, back and forward. ShowTopic and the F1 message filter are the entry points; they
 * share the static inst, so later calls bring up, move or rebuild the same window instead of
 * opening another. Page loading is asynchronous, so a topic asked for too early is held in
 * pendingTopic and applied by OnDocumentCompleted, which also rebuilds the tree. Theme and
 * language changes reload the page at the heading the reader was on, and the window's bounds are
 * saved to the configuration on close and restored on open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Matahari
{
    // Built-in user guide.  Matahari's own reader for the XHTML guide that is
    // embedded in the program (help resources, guide-en.html and
    // guide-it.html).  It shows the full manual without leaving the program,
    // has its own table of contents and find across the whole guide, prints
    // (Ctrl+P or the toolbar), passes links to the reader's own browser, and
    // comes to the front again when F1 is pressed for the form in use.
    public class HelpForm : Form
    {
        /// <summary>
        /// The guide window tracked across calls; FormClosed clears it, and ShowTopic or
        /// LanguageChanged replace it.
        /// </summary>
        private static HelpForm inst;
        /// <summary>
        /// Lets InstallF1 add the filter only on its first call.
        /// </summary>
        private static bool filterInstalled;

        readonly WebBrowser web;
        readonly TreeView toc;
        readonly SplitContainer split;
        readonly ToolStrip tool;
        readonly ToolStripTextBox findBox;
        readonly ToolStripButton bBack, bForward;
        /// <summary>
        /// Text of the last search; searching for a different text starts again from the top of the
        /// page.
        /// </summary>
        string findText = "";
        /// <summary>
        /// Path of the unpacked guide file, or null when Unpack found none; OpenInBrowser does
        /// nothing while it is null.
        /// </summary>
        string page;
        /// <summary>
        /// Topic id waiting for the document to finish loading; OnDocumentCompleted clears it
        /// before jumping, so it is used once.
        /// </summary>
        string pendingTopic;
        /// <summary>
        /// Browser text range from the previous search, kept so Find and F3 continue after the last
        /// match; null forces a fresh range over the whole body.
        /// </summary>
        object findRange;
        /// <summary>
        /// Set while code fills or selects tree nodes, so that AfterSelect does not scroll the page
        /// in response.
        /// </summary>
        bool syncing;

        // Asks the window itself whether it is disabled, i.e. behind a modal
        // dialog, instead of relying on Control.Enabled.
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr h);

        /// Topic to show for a form, chosen by the form's type; other forms
        /// are matched by words in their type name.
        private static string TopicFor(Form f)
        {
            // Concrete types are tested first and in this order, so LogForm shares the "tasks"
            // topic with TaskManagerForm.
            if (f is OptionsDialog) return "options";
            if (f is ServersDialog) return "servers";
            if (f is RulesForm) return "rules";
            if (f is SearchForm) return "search";
            if (f is TaskManagerForm) return "tasks";
            if (f is ComposeForm) return "posting";
            if (f is DirectoryForm) return "directory";
            if (f is SetupWizard) return "start";
            if (f is GroupPropsDialog) return "groupprops";
            if (f is LogForm) return "tasks";
            // Name matching comes after the type tests, and "Outbox" before "Rule": a form named
            // OutboxRules gets "outbox". A null form gives an empty name and a null topic.
            string n = f?.GetType().Name ?? "";
            if (n.IndexOf("Outbox", StringComparison.OrdinalIgnoreCase) >= 0) return "outbox";
            if (n.IndexOf("Rule", StringComparison.OrdinalIgnoreCase) >= 0) return "rules";
            return null;
        }

        /// <summary>F1 answers from wherever the focus is.  With Shift, Ctrl
        /// or Alt held the key is passed on untouched.</summary>
        private class F1Filter : IMessageFilter
        {
            /// <summary>
            /// Keyboard message whose WParam carries the virtual key code compared with Keys.F1
            /// below.
            /// </summary>
            private const int WM_KEYDOWN = 0x0100;

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_KEYDOWN || (int)m.WParam != (int)Keys.F1) return false;
                if ((Control.ModifierKeys & (Keys.Shift | Keys.Control | Keys.Alt)) != 0) return false;
                // F1 inside the guide itself is swallowed; with no active
                // form of ours the key is passed on.
                Form f = Form.ActiveForm;
                if (f is HelpForm) return true;
                if (f == null) return false;
                // The topic may be null for an unknown form; ShowTopic then only brings the guide
                // forward. Returning true consumes the key, so the focused control never sees it.
                ShowTopic(TopicFor(f));
                return true;
            }
        }

        /// <summary>Installs the application-wide F1 filter once.  F1
        /// messages go to the *focused* control, so a textbox or listview
        /// would swallow them; a message filter sees them before the
        /// control.</summary>
        public static void InstallF1()
        {
            if (filterInstalled) return;
            filterInstalled = true;
            // The filter stays installed for the rest of the application's run.
            Application.AddMessageFilter(new F1Filter());
        }

        /// <summary>Shows the guide, optionally jumping to a topic (an id in
        /// the guide, e.g. "options-autoget").</summary>
        public static void ShowTopic(string topic = null)
        {
            // Holds where a closed window stood, so its replacement opens at the same place and
            // size.
            Rectangle? hidden = null;
            if (inst != null && !inst.IsDisposed)
            {
                // A disabled window is one that is behind a modal dialog;
                // activating it would give the guide the focus over the
                // dialog.  Such a window is closed and opened again in the
                // same place instead.
                if (inst.IsHandleCreated && Environment.OSVersion.Platform == PlatformID.Win32NT && !IsWindowEnabled(inst.Handle))
                {
                    // When the window is minimized or maximized, RestoreBounds gives its normal
                    // rectangle rather than the current frame.
                    hidden = (inst.WindowState == FormWindowState.Normal) ? inst.Bounds : inst.RestoreBounds;
                    inst.Close();
                    inst = null;
                }
                else
                {
                    // A minimized guide is restored before it is activated, so it is visible
                    // again.
                    if (inst.WindowState == FormWindowState.Minimized) inst.WindowState = FormWindowState.Normal;
                    // GoTo queues the topic when the page is still loading.
                    inst.GoTo(topic);
                    inst.Activate();
                    return;
                }
            }
            inst = new HelpForm(topic);
            if (hidden != null)
            {
                // These bounds replace the ones LoadBounds set in the constructor.
                inst.StartPosition = FormStartPosition.Manual;
                inst.Bounds = hidden.Value;
            }
            inst.Show();
        }

        /// <summary>The guide is built when it is first shown and keeps its
        /// layout until it is closed, so an open window is rebuilt in the
        /// same place and at the same topic after a language change.</summary>
        public static void LanguageChanged()
        {
            if (inst == null || inst.IsDisposed) return;
            // Read before Close, while the document is still there.
            string topic = inst.CurrentTopic();
            Rectangle bd = inst.WindowState == FormWindowState.Normal ? inst.Bounds : inst.RestoreBounds;
            inst.Close();
            // Close runs FormClosed, which saves bounds and clears inst; the new window then takes
            // the old rectangle, overriding LoadBounds.
            inst = new HelpForm(topic) { Bounds = bd };
            inst.Show();
        }

        /// <summary>Drives the guide's find toolbar exactly as a user
        /// would.</summary>
        public static void TestFind(string text)
        {
            if (inst == null || inst.IsDisposed) return;
            // Setting Text raises TextChanged, which clears findRange, so this search starts from
            // the top like a fresh one.
            inst.findBox.Text = text;
            inst.Find();
        }

        /// <summary>
        /// Builds the toolbar, tree and browser with the current language's text; the page itself
        /// loads only in Load.
        /// </summary>
        HelpForm(string topic)
        {
            pendingTopic = topic;
            Text = Lang.Title(Lang.T("dlg_help"));
            Font = Theme.UiFont;
            AutoScaleMode = AutoScaleMode.None;
            Icon = Icons.AppIcon;
            ShowInTaskbar = true;
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(Theme.D(420), Theme.D(300));
            // Called before any control exists; it sets Bounds from the saved state or a centred
            // default.
            LoadBounds();

            tool = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                ImageScalingSize = new Size(Theme.IconSize, Theme.IconSize),
                Padding = new Padding(Theme.D(2), Theme.D(3), 0, Theme.D(3))
            };
            // The contents button shows its text beside the icon and toggles the tree's panel.
            AddButton("book", "help_contents", delegate
            {
                split.Panel1Collapsed = !split.Panel1Collapsed;
            }, true);
            tool.Items.Add(new ToolStripSeparator());
            bBack = AddButton("left", "m_back", delegate { if (web.CanGoBack) web.GoBack(); });
            bForward = AddButton("right", "m_forward", delegate { if (web.CanGoForward) web.GoForward(); });
            tool.Items.Add(new ToolStripSeparator());
            // The accelerator marker in the translated label is stripped before use.
            tool.Items.Add(new ToolStripLabel(Lang.T("lbl_searchfor").Replace("&", "")));
            findBox = new ToolStripTextBox { AutoSize = false, Width = Theme.D(150), BorderStyle = BorderStyle.Fixed3D };
            findBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter runs the search; SuppressKeyPress keeps the key from also reaching the
                // text box.
                if (e.KeyCode == Keys.Return) { Find(); e.Handled = e.SuppressKeyPress = true; }
            };
            // Any edit drops the saved range, so the next search starts from the top.
            findBox.TextChanged += delegate { findRange = null; };
            tool.Items.Add(findBox);
            AddButton("find", "help_findnext", Find);
            tool.Items.Add(new ToolStripSeparator());
            // Errors from the print dialog are ignored.
            AddButton("print", "help_print", delegate { try { web.ShowPrintDialog(); } catch { } });
            AddButton(null, "help_browser", OpenInBrowser);
            // Both start disabled; the CanGoBackChanged and CanGoForwardChanged handlers enable
            // them once there is history.
            bBack.Enabled = bForward.Enabled = false;

            toc = new TreeView
            {
                Dock = DockStyle.Fill,
                HideSelection = false,
                ShowLines = true,
                ShowRootLines = false,
                FullRowSelect = false,
                BorderStyle = BorderStyle.Fixed3D,
                Font = Theme.UiFont,
                ItemHeight = Theme.D(18)
            };
            // Scrolls only when the user picked a node, not when BuildToc or SelectNode changed
            // the selection.
            toc.AfterSelect += delegate(object s, TreeViewEventArgs e)
            {
                if (syncing) return;
                string id = e.Node?.Tag as string;
                if (id != null) ScrollTo(id);
            };

            web = new WebBrowser
            {
                Dock = DockStyle.Fill,
                AllowWebBrowserDrop = false,
                ScriptErrorsSuppressed = true,
                WebBrowserShortcutsEnabled = true,
                IsWebBrowserContextMenuEnabled = true
            };
            // Navigating keeps the browser inside the guide folder; DocumentCompleted builds the
            // tree and applies a queued topic.
            web.Navigating += OnNavigating;
            web.DocumentCompleted += OnDocumentCompleted;
            web.CanGoBackChanged += delegate { bBack.Enabled = web.CanGoBack; };
            web.CanGoForwardChanged += delegate { bForward.Enabled = web.CanGoForward; };

            split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel1,
                SplitterWidth = Theme.D(4)
            };
            split.Panel1.Controls.Add(toc);
            split.Panel2.Controls.Add(web);
            // The split is added before the toolbar so the toolbar takes the top edge and the
            // split fills what is left.
            Controls.Add(split);
            Controls.Add(tool);

            Load += delegate
            {
                Theme.Apply(this);
                // If the distance cannot be set, the error is ignored and the default distance
                // stays.
                try { split.SplitterDistance = Theme.D(220); } catch { }
                // The page is loaded here rather than in the constructor, after the theme is
                // applied.
                LoadPage();
            };
            HandleCreated += delegate { Theme.TitleBar(this); };
            // Static event, removed again in FormClosed so a closed window is no longer reloaded
            // or referenced by it.
            Theme.Changed += OnThemeChanged;
            FormClosed += delegate
            {
                Theme.Changed -= OnThemeChanged;
                SaveBounds();
                // Clears inst only when it still points at this window, so a replacement is not
                // forgotten.
                if (inst == this) inst = null;
            };
        }

        private void LoadBounds()
        {
            // With no configuration the empty string splits into one part, and the default below
            // is used.
            string s = Cfg.Ini == null ? "" : Cfg.GetWindowState("Help");
            string[] p = s.Split(',');
            // The saved value is "x,y,w,h"; for example "100,50,900,600" is used when it touches
            // some screen's working area and is larger than 200 by 150.
            if (p.Length == 4 && p.All(x => int.TryParse(x, out _)))
            {
                Rectangle r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)) && r.Width > 200 && r.Height > 150)
                { Bounds = r; return; }
            }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Default size is Theme.D(940) by Theme.D(680), shrunk to leave 40 pixels of the
            // primary working area, and centred. If D returns those numbers unchanged on a 1366 by
            // 728 area: 940 by 680, left edge (1366-940)/2 = 213.
            Size sz = new Size(Math.Min(wa.Width - 40, Theme.D(940)), Math.Min(wa.Height - 40, Theme.D(680)));
            Bounds = new Rectangle(wa.Left + (wa.Width - sz.Width) / 2, wa.Top + (wa.Height - sz.Height) / 2, sz.Width, sz.Height);
        }

        private void SaveBounds()
        {
            if (Cfg.Ini == null) return;
            // RestoreBounds keeps the normal size when the window closes maximized or minimized.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // A rectangle this far to the left is not saved.
            if (r.X <= -10000) return;
            Cfg.SetWindowState("Help", r.X + "," + r.Y + "," + r.Width + "," + r.Height);
        }

        private void OnThemeChanged()
        {
            Theme.Apply(this);
            LoadPage();              // the guide has a dark stylesheet of its own
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The constructor sets Font before toc exists, so the tree may still be null here.
            if (toc != null) { toc.Font = Theme.UiFont; toc.ItemHeight = Theme.D(18); }
            // ApplyZoom returns early while no document is loaded.
            ApplyZoom();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // These keys are handled here before the focused control, the browser included, can
            // act on them.
            switch (keyData)
            {
                case Keys.Control | Keys.F:
                    findBox.Focus(); findBox.SelectAll(); return true;
                case Keys.F3:
                    Find(); return true;
                case Keys.Control | Keys.P:
                    try { web.ShowPrintDialog(); } catch { }
                    return true;
                case Keys.Alt | Keys.Left:
                    if (web.CanGoBack) web.GoBack(); return true;
                case Keys.Alt | Keys.Right:
                    if (web.CanGoForward) web.GoForward(); return true;
                case Keys.Escape:
                    Close(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------------------------------------------------------- page / toc

        private static string Folder
        {
            // A fixed folder under the temp path; every run writes to it, and OnNavigating uses it
            // to tell the guide's own links from others.
            get { return Path.Combine(Path.GetTempPath(), "Matahari-help"); }
        }

        private static string Unpack()
        {
            string folder = Folder;
            Directory.CreateDirectory(folder);
            Assembly asm = Assembly.GetExecutingAssembly();
            // Leaf is the resource name minus its prefix: "Matahari.help.guide-en.html" becomes
            // "guide-en.html".
            foreach (string res in asm.GetManifestResourceNames().Where(n => n.StartsWith("Matahari.help.", StringComparison.Ordinal)))
            {
                string leaf = res.Substring("Matahari.help.".Length);
                using (Stream s = asm.GetManifestResourceStream(res))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    if (leaf.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    {
                        // Version number into the guide, and the application's
                        // dark or light mode onto the page.
                        string t = Encoding.UTF8.GetString(data)
                            .Replace("{VERSION}", Program.Version)
                            .Replace("<html ", "<html class=\"" + (Cfg.Dark ? "dark" : "light") + "\" ");
                        // Written back as UTF-8 without a byte-order mark.
                        data = new UTF8Encoding(false).GetBytes(t);
                    }
                    // Unchanged files are not rewritten, so each reload writes only what differs.
                    WriteIfChanged(Path.Combine(folder, leaf), data);
                }
            }
            // Icons the guide shows, written as PNG files beside it.
            int gi = Math.Max(16, Theme.IconSize);
            foreach (string n in new string[] { "getall", "getgroup", "bodies", "stop", "post", "followup", "check", "watch", "ignore", "keep", "mark", "cross", "left", "nextunread", "find", "book", "online", "offline", "options", "help", "doc", "news", "newsunread", "server", "folder", "save", "print", "spell", "mine", "down", "expand", "collapse" })
                try { using (MemoryStream ms = new MemoryStream()) { Icons.Get(n, gi).Save(ms, System.Drawing.Imaging.ImageFormat.Png); WriteIfChanged(Path.Combine(folder, "i-" + n + ".png"), ms.ToArray()); } } catch { }

            // Any language other than Italian gets the English guide.
            string lang = (Lang.Current == "it") ? "it" : "en";
            string path = Path.Combine(folder, "guide-" + lang + ".html");
            // Null tells LoadPage the guide is missing.
            if (!File.Exists(path)) return null;
            return path;
        }

        private static void WriteIfChanged(string path, byte[] data)
        {
            // A file that cannot be written keeps what is there.
            try
            {
                // Lengths are compared first, so the file is read only when the sizes match.
                if (File.Exists(path) && new FileInfo(path).Length == data.Length
                    && File.ReadAllBytes(path).SequenceEqual(data)) return;
                File.WriteAllBytes(path, data);
            }
            catch { }
        }

        private void LoadPage()
        {
            try
            {
                page = Unpack();
                if (page == null)
                {
                    web.DocumentText = "<html><body>Guide not found.</body></html>";
                    return;
                }
                // On a reload with no queued topic, the heading in view is kept, but only when a
                // file page is shown rather than the not-found text.
                if (pendingTopic == null && web.Document?.Url != null && web.Url != null && web.Url.IsFile)
                    pendingTopic = CurrentTopic();
                // Navigation is asynchronous; OnDocumentCompleted finishes the work.
                web.Navigate(new Uri(page));
            }
            catch (Exception ex) { Dialogs.Error(this, ex.Message); }
        }

        /// <summary>The heading at the top of the visible part of the text,
        /// so that a theme or language change can keep the section the
        /// reader was looking at instead of it resetting to the beginning.</summary>
        private string CurrentTopic()
        {
            try
            {
                HtmlDocument doc = web.Document;
                if (doc?.Body == null) return null;
                // The scroll position is read from the html element.
                int top = doc.GetElementsByTagName("html").Count > 0 ? doc.GetElementsByTagName("html")[0].ScrollTop : 0;
                string last = null;
                foreach (HtmlElement h in Headings(doc))
                {
                    // Headings come in document order; the last one starting no more than 8 pixels
                    // below the scroll top wins. With top 500 and headings at 0, 480 and 700, the
                    // one at 480 is returned.
                    if (Offset(h) > top + 8) break;
                    last = h.Id;
                }
                return last;
            }
            catch { return null; }
        }

        private static int Offset(HtmlElement e)
        {
            int y = 0;
            // Adds each element's top offset up the OffsetParent chain, giving its position from
            // the top of the page.
            for (HtmlElement p = e; p != null; p = p.OffsetParent) y += p.OffsetRectangle.Top;
            return y;
        }

        private static IEnumerable<HtmlElement> Headings(HtmlDocument doc)
        {
            // Only H2 and H3 headings with an id are listed, since the id is how the tree and
            // topics find them.
            foreach (HtmlElement e in doc.All)
                if ((e.TagName == "H2" || e.TagName == "H3") && !string.IsNullOrEmpty(e.Id)) yield return e;
        }

        private void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            HtmlDocument doc = web.Document;
            if (doc == null) return;
            ApplyZoom();
            BuildToc(doc);
            string frag = e.Url?.Fragment;
            // A queued topic takes precedence over a fragment in the URL.
            if (pendingTopic != null) { string t = pendingTopic; pendingTopic = null; GoTo(t); return; }
            // A fragment such as "#rules" selects the node "rules" without scrolling again.
            if (!string.IsNullOrEmpty(frag) && frag.Length > 1) SelectNode(frag.Substring(1));
        }

        private void BuildToc(HtmlDocument doc)
        {
            syncing = true;
            toc.BeginUpdate();
            toc.Nodes.Clear();
            TreeNode last = null;
            foreach (HtmlElement h in Headings(doc))
            {
                TreeNode n = new TreeNode((h.InnerText ?? "").Trim()) { Tag = h.Id };
                // An H2 starts a new top-level node and an H3 goes under the latest one; an H3
                // before any H2 becomes top-level. The tree never has more than two levels.
                if (h.TagName == "H2" || last == null)
                {
                    toc.Nodes.Add(n);
                    last = n;
                }
                else last.Nodes.Add(n);
            }
            toc.EndUpdate();
            syncing = false;
        }

        private void SelectNode(string id)
        {
            syncing = true;
            // Searches roots and their direct children only, matching the two levels BuildToc
            // builds. An unknown id leaves the selection as it was.
            foreach (TreeNode n in toc.Nodes)
            {
                if ((string)n.Tag == id) { toc.SelectedNode = n; syncing = false; return; }
                TreeNode c = n.Nodes.Cast<TreeNode>().FirstOrDefault(x => (string)x.Tag == id);
                if (c != null) { n.Expand(); toc.SelectedNode = c; syncing = false; return; }
            }
            syncing = false;
        }

        /// <summary>Jumps to a topic id; queues it if the page is still
        /// loading, and asks again on DocumentCompleted.</summary>
        public void GoTo(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return;
            // Before the body exists or while the browser is busy, the topic is only queued for
            // OnDocumentCompleted.
            if (web.Document?.Body == null || web.IsBusy) { pendingTopic = topic; return; }
            ScrollTo(topic);
            SelectNode(topic);
        }

        private void ScrollTo(string id)
        {
            HtmlElement el = web.Document?.GetElementById(id);
            if (el == null) return;
            // Passing true aligns the element with the top of the view.
            el.ScrollIntoView(true);
        }

        private void OnNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            Uri u = e.Url;
            // about and javascript URLs pass through; the not-found text is shown that way.
            if (u == null || u.Scheme == "about" || u.Scheme == "javascript") return;
            if (u.IsFile)
            {
                // Links to #anchors arrive as navigations to the same file.
                if (u.LocalPath.StartsWith(Folder, StringComparison.OrdinalIgnoreCase)) return;
                // Any other local file is refused.
                e.Cancel = true;
                return;
            }
            // External links open in the user's own browser.
            e.Cancel = true;
            if (u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "mailto")
                try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        private void OpenInBrowser()
        {
            if (page == null) return;
            // Opens the unpacked file with the shell's default program for it.
            try { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); }
            catch (Exception ex) { Dialogs.Error(this, ex.Message); }
        }

        // ------------------------------------------------------------ document

        private static object Call(object o, string name, params object[] args)
        {
            // Late-bound call by reflection on a browser object; a null object gives null instead
            // of calling.
            return o == null ? null : o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
        }

        /// The guide's text scales with the Dpi (WebBrowser exposes no DPI
        /// property, so the browser's optical zoom is set instead).
        private void ApplyZoom()
        {
            try
            {
                if (web == null || web.ActiveXInstance == null || web.Document?.Body == null) return;
                // The browser's zoom is a whole percentage: a Dpi of 1.5 gives 150.
                int pct = (int)Math.Round(Theme.Dpi * 100);
                web.ActiveXInstance.GetType().InvokeMember("ExecWB",
                    BindingFlags.InvokeMethod, null, web.ActiveXInstance,
                    new object[] { 63, 2, pct, null });
            }
            catch { }
        }

        private void Find()
        {
            string text = findBox.Text.Trim();
            HtmlElement body = web.Document?.Body;
            if (text.Length == 0 || body == null) { findBox.Focus(); return; }
            try
            {
                // A new text or a cleared range starts a fresh range over the whole body.
                if (findRange == null || text != findText)
                {
                    findText = text;
                    findRange = body.InvokeMember("createTextRange");
                }
                else
                    // Continue after the previous match rather than from the front.
                    Call(findRange, "collapse", false);
                // Returns whether the range moved onto a match.
                bool found = Convert.ToBoolean(Call(findRange, "findText", text));
                if (!found)
                {
                    // Searches once more from the top, so the search wraps around; a second miss
                    // means the text is nowhere in the page.
                    findRange = body.InvokeMember("createTextRange");
                    found = Convert.ToBoolean(Call(findRange, "findText", text));
                }
                if (found) { Call(findRange, "select"); Call(findRange, "scrollIntoView", true); }
                else
                {
                    // Clearing the range makes the next search start from the top.
                    findRange = null;
                    MessageBox.Show(this, string.Format(Lang.T("msg_notfound"), text), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch { findRange = null; }
        }

        private ToolStripButton AddButton(string icon, string key, Action a, bool textToo = false)
        {
            // With no icon the button shows its text; otherwise only the icon, unless textToo asks
            // for both.
            ToolStripButton b = new ToolStripButton(Lang.Title(Lang.T(key)), icon == null ? null : Icons.Get(icon, Theme.IconSize))
            {
                DisplayStyle = (textToo || icon == null) ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Image,
                ToolTipText = Lang.Title(Lang.T(key))
            };
            // The action runs on each click.
            b.Click += delegate { a(); };
            tool.Items.Add(b);
            return b;
        }
    }
}
