/*
 * Searches articles cached on disk and lists the hits in a grid; opening a hit jumps to that
 * article in the main window. Run copies the form's options into a Params snapshot on the UI
 * thread. A background thread then calls the static Search, which walks each group's store,
 * matches headers first and then bodies, and fills a private list. Results and status are posted
 * back through Tasks.Ui, where the list is sorted newest first and swapped into hits, which
 * PaintRow and Open read by row index. While it runs, the worker reads nothing from the form
 * except the volatile stop flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Matahari
{
    // Search across locally cached articles: headers first, then the bodies
    // of articles whose headers did not match. Disk only - the server is
    // never touched. Case-insensitive substring or regex, optional From/To
    // date range.
    public class SearchForm : Form
    {
        readonly MainForm main;
        readonly TextBox tText = new TextBox();
        readonly ComboBox cScope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly CheckBox cSubject, cAuthor, cBody, cRegex;
        readonly DateTimePicker dFrom = new DateTimePicker
        {
            ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short
        };
        readonly DateTimePicker dTo = new DateTimePicker
        {
            ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short
        };
        readonly Button bSearch, bStop;
        readonly Label lStatus = new Label { AutoSize = true };
        readonly GridList grid = new GridList { Dock = DockStyle.Fill, ShowZoom = false };
        // set by Stop, Escape and closing the form; polled by the worker
        volatile bool stop;
        /// <summary>
        /// Replaced as a whole on the UI thread, never filled in place, and set together with
        /// grid.RowCount so painting and opening index a complete list.
        /// </summary>
        List<Hit> hits = new List<Hit>();
        /// <summary>
        /// May be null; the "current" scope entry still exists then, but Run falls back to all
        /// configured groups.
        /// </summary>
        readonly GroupInfo current;

        public SearchForm(MainForm m, GroupInfo currentGroup)
        {
            main = m;
            current = currentGroup;
            Text = Lang.Title(Lang.T("m_search"));
            Font = Theme.UiFont;
            Icon = Icons.AppIcon;
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(D(760), D(460));
            MinimumSize = new Size(D(560), D(300));
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;

            Label Lb(string k) => new Label
            {
                Text = Lang.T(k),
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, D(6), D(4), 0)
            };
            CheckBox Cb(string k, bool h) => new CheckBox
            {
                Text = Lang.T(k),
                Checked = h,
                AutoSize = true,
                Margin = new Padding(0, D(3), D(10), 0)
            };
            TableLayoutPanel tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 6,
                Padding = new Padding(D(6))
            };
            // Column 1 takes all spare width and the rest size to content, so the search box,
            // spanning columns 1 to 3, grows with the form while the buttons keep their size.
            for (int i = 0; i < 6; i++)
                tbl.ColumnStyles.Add(new ColumnStyle(i == 1 ? SizeType.Percent : SizeType.AutoSize, 100));
            tbl.Controls.Add(Lb("lbl_searchfor"), 0, 0);
            tText.Dock = DockStyle.Fill;
            tbl.Controls.Add(tText, 1, 0);
            tbl.SetColumnSpan(tText, 3);
            bSearch = new Button
            { Text = Lang.T("btn_search"), AutoSize = true, MinimumSize = new Size(D(80), D(23)) };
            bStop = new Button
            { Text = Lang.T("btn_stop"), AutoSize = true, MinimumSize = new Size(D(80), D(23)), Enabled = false };
            tbl.Controls.Add(bSearch, 4, 0);
            tbl.Controls.Add(bStop, 5, 0);

            FlowLayoutPanel opt = new FlowLayoutPanel
            { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
            cSubject = Cb("chk_subject", true);
            cAuthor = Cb("chk_author", true);
            cBody = Cb("chk_body", true);
            cRegex = Cb("chk_regex", false);
            opt.Controls.AddRange(new Control[] { cSubject, cAuthor, cBody, cRegex });
            tbl.Controls.Add(Lb("lbl_searchin"), 0, 1);
            tbl.Controls.Add(opt, 1, 1);
            tbl.SetColumnSpan(opt, 5);

            cScope.Items.AddRange(new object[] { Lang.T("scope_all"), Lang.T("scope_current") });
            // Preselect the current-group scope only when a group was passed in.
            cScope.SelectedIndex = currentGroup != null ? 1 : 0;
            cScope.Width = D(160);
            FlowLayoutPanel scope = new FlowLayoutPanel
            { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
            dFrom.Width = dTo.Width = D(120);
            scope.Controls.AddRange(new Control[]
            {
                cScope,
                new Label { Text = Lang.T("lbl_from"), AutoSize = true, Margin = new Padding(D(10), D(6), D(4), 0) },
                dFrom,
                new Label { Text = Lang.T("lbl_to"), AutoSize = true, Margin = new Padding(D(6), D(6), D(4), 0) },
                dTo
            });
            tbl.Controls.Add(Lb("lbl_where"), 0, 2);
            tbl.Controls.Add(scope, 1, 2);
            tbl.SetColumnSpan(scope, 5);

            grid.Columns.Add(new GridColumn
            { Key = "group", Text = Lang.T("col_group"), Width = D(150) });
            grid.Columns.Add(new GridColumn
            { Key = "subject", Text = Lang.T("col_subject"), Stretch = true });
            grid.Columns.Add(new GridColumn
            { Key = "author", Text = Lang.T("col_author"), Width = D(140) });
            grid.Columns.Add(new GridColumn
            { Key = "date", Text = Lang.T("col_date"), Width = D(110) });
            // The grid holds only a row count; each cell is drawn on demand from hits by PaintRow.
            grid.PaintCell = PaintRow;
            grid.RowActivated += (s, r) => Open(r);
            grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && grid.FocusedRow >= 0)
                { Open(grid.FocusedRow); e.Handled = true; }
            };

            Panel bottom = new Panel
            { Dock = DockStyle.Bottom, Height = D(26), Padding = new Padding(D(8), D(5), 0, 0) };
            bottom.Controls.Add(lStatus);
            lStatus.Text = Lang.T("search_local");
            // The Fill grid is added first so the top table and bottom status panel claim their
            // edges before the grid takes the remaining space.
            Controls.Add(grid);
            Controls.Add(tbl);
            Controls.Add(bottom);

            AcceptButton = bSearch;
            bSearch.Click += (s, e) => Run();
            bStop.Click += (s, e) => stop = true;
            // apply at Load, not the constructor
            Load += (s, e) => { Theme.Apply(this); tText.Focus(); };
            HandleCreated += (s, e) => Theme.TitleBar(this);
            FormClosing += (s, e) => stop = true;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape cancels a running search, which the enabled Stop button shows, and otherwise
            // closes the form; returning true swallows the key either way.
            if (keyData == Keys.Escape)
            {
                if (bStop.Enabled) stop = true;
                else Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// One matched article, carrying enough header data to paint its row and to reopen it by
        /// group and message id.
        /// </summary>
        public class Hit
        {
            public GroupInfo Group;
            public string MsgId, Subject, Author;
            public DateTime Date;
            public bool InBody;
        }

        /// <summary>
        /// Options snapshot handed to the worker so it never reads controls; From is inclusive, To
        /// is exclusive, and the defaults leave the date range open.
        /// </summary>
        public class Params
        {
            public string Query;
            public Regex Rx;
            public bool Subject, Author, Body;
            public DateTime From = DateTime.MinValue;
            public DateTime To = DateTime.MaxValue;
        }

        void Open(int row)
        {
            // Guards against a stale row index, e.g. an activation that arrives after a new search
            // has emptied the list.
            if (row < 0 || row >= hits.Count) return;
            Hit h = hits[row];
            main.GoToArticle(h.Group, h.MsgId);
        }

        void Run()
        {
            string q = tText.Text.Trim();
            // An empty or all-whitespace query starts nothing and returns focus to the box.
            if (q.Length == 0) { tText.Focus(); return; }

            Regex rx = null;
            if (cRegex.Checked)
                try
                {
                    // The 250 ms timeout bounds each match on a long body; Search treats a timeout
                    // as no match. An invalid pattern shows its message and returns before any
                    // state is reset.
                    rx = new Regex(q, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(250));
                }
                catch (ArgumentException ex)
                { Dialogs.Error(this, ex.Message); return; }

            // With no field ticked the search would match nothing, so Subject is switched on and
            // visibly checked.
            if (!cSubject.Checked && !cAuthor.Checked && !cBody.Checked)
                cSubject.Checked = true;

            List<GroupInfo> groups = cScope.SelectedIndex == 1 && current != null
                ? new List<GroupInfo> { current }
                : Cfg.Groups.ToList();
            // Dates become whole local days. Picking the 5th in both pickers gives From as local
            // midnight starting the 5th and To as local midnight starting the 6th, converted to
            // UTC, so the whole 5th is included.
            Params p = new Params
            {
                Query = q,
                Rx = rx,
                Subject = cSubject.Checked,
                Author = cAuthor.Checked,
                Body = cBody.Checked,
                From = dFrom.Checked ? dFrom.Value.Date.ToUniversalTime() : DateTime.MinValue,
                To = dTo.Checked ? dTo.Value.Date.AddDays(1).ToUniversalTime() : DateTime.MaxValue
            };

            // dirty cache must be on disk before the worker reads it
            main.SaveStores();
            // Clears the old results and locks the buttons before the worker starts, so a second
            // search cannot start alongside it.
            hits = new List<Hit>();
            grid.RowCount = 0;
            grid.Invalidate();
            stop = false;
            bSearch.Enabled = false;
            bStop.Enabled = true;
            UseWaitCursor = true;
            lStatus.Text = Lang.T("search_running");
            Stopwatch sw = Stopwatch.StartNew();

            // The worker collects into its own list and passes it over only in the final UI post,
            // so hits is never touched off the UI thread.
            Thread worker = new Thread(() =>
            {
                List<Hit> found = new List<Hit>();
                string err = null;
                try
                {
                    // Progress posts check IsDisposed because they can arrive after the form has
                    // closed.
                    Search(groups, p, found, () => stop,
                        n => Tasks.Ui(() => { if (!IsDisposed)
                            lStatus.Text = string.Format(Lang.T("search_progress"), n); }));
                }
                catch (Exception ex) { err = ex.Message; }
                // Posted through Tasks.Ui, which still works once this window is closed.
                Tasks.Ui(() =>
                {
                    if (IsDisposed) return;
                    // Newest first; the order in which Search produces hits is not relied on.
                    hits = found.OrderByDescending(h => h.Date).ToList();
                    grid.RowCount = hits.Count;
                    grid.Invalidate();
                    bSearch.Enabled = true;
                    bStop.Enabled = false;
                    UseWaitCursor = false;
                    // An exception message replaces the summary. The limit note appears whenever
                    // the count reaches MaxHits, including when exactly that many matched.
                    lStatus.Text = err ?? string.Format(Lang.T("search_done"),
                        hits.Count, sw.ElapsedMilliseconds,
                        hits.Count >= MaxHits ? " " + Lang.T("search_limit") : "") + "  -  " + Lang.T("search_local");
                    if (hits.Count > 0) { grid.Focus(); grid.FocusedRow = 0; }
                });
            });
            // A background thread does not keep the process alive if the application exits
            // mid-search.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Search stops adding hits once this many are found.
        /// </summary>
        public const int MaxHits = 5000;

        /// <summary>
        /// Fills found in place and returns early on stop or at MaxHits. stop is polled before each
        /// group and passed to ReadBodies; progress receives the running count of bodies scanned.
        /// </summary>
        public static void Search(List<GroupInfo> groups, Params p, List<Hit> found, Func<bool> stop, Action<int> progress)
        {
            int scanned = 0;
            // the query's UTF-8 bytes read as Latin1, as undecoded raw articles hold it
            string utf8Probe = NntpConnection.Latin1.GetString(System.Text.Encoding.UTF8.GetBytes(p.Query));
            // Shared matcher for headers and parsed body text: null or empty text never matches, a
            // regex timeout counts as no match, and plain queries use a culture-aware
            // case-insensitive substring test.
            Func<string, bool> match = s =>
            {
                if (string.IsNullOrEmpty(s)) return false;
                if (p.Rx != null)
                    try { return p.Rx.IsMatch(s); }
                    catch (RegexMatchTimeoutException) { return false; }
                return s.IndexOf(p.Query, StringComparison.CurrentCultureIgnoreCase) >= 0;
            };
            foreach (GroupInfo gi in groups)
            {
                if (stop()) return;
                ServerConfig sc = Cfg.Server(gi.ServerId);
                // Groups whose server is no longer configured are skipped.
                if (sc == null) continue;
                GroupStore st = new GroupStore(sc, gi);
                st.Load(true);
                // Only articles dated within [From, To) are searched, in both the header and the
                // body pass.
                List<Article> all = st.Articles.Where(a => a.Date >= p.From && a.Date < p.To).ToList();

                // Articles already matched; the body pass skips them, so each article yields at
                // most one hit per group.
                HashSet<Article> hitIds = new HashSet<Article>();
                foreach (Article a in all)
                    if ((p.Subject && match(a.Subject))
                        || (p.Author && (match(a.Author) || match(a.From))))
                        hitIds.Add(a);

                // Bodies are read only for articles whose headers did not match.
                if (p.Body)
                    st.ReadBodies(all.Where(a => !hitIds.Contains(a)), (a, raw) =>
                    {
                        // The counter runs across all groups, so progress is reported at every
                        // 500th body scanned in total.
                        if (++scanned % 500 == 0) progress(scanned);

                        // encoded bodies cannot be prefiltered on their raw text
                        int cut = raw.IndexOf("\n\n", StringComparison.Ordinal);
                        // The bare-LF separator is tried first, then CRLF. When neither is found,
                        // or the blank line sits at position 0, the whole raw text is treated as
                        // header for the encoding check.
                        if (cut < 0) cut = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        string head = cut > 0 ? raw.Substring(0, cut) : raw;
                        bool enc = head.IndexOf("base64", StringComparison.OrdinalIgnoreCase) >= 0
                            || head.IndexOf("quoted-printable", StringComparison.OrdinalIgnoreCase) >= 0
                            || head.IndexOf("=?", StringComparison.Ordinal) >= 0;
                        // cheap raw prefilter: skip the MIME parse when neither form of the query occurs
                        if (p.Rx == null && !enc
                            && raw.IndexOf(p.Query, StringComparison.OrdinalIgnoreCase) < 0
                            && raw.IndexOf(utf8Probe, StringComparison.OrdinalIgnoreCase) < 0)
                            return;

                        // Full MIME parse for encoded bodies, regex queries, and raw texts that
                        // passed the prefilter.
                        if (match(Mime.Parse(raw).Text)) hitIds.Add(a);
                    }, stop);

                // Set enumeration order is unspecified; Run sorts by date afterwards.
                foreach (Article a in hitIds)
                {
                    found.Add(new Hit
                    {
                        Group = gi, MsgId = a.MsgId, Subject = a.Subject,
                        Author = a.Author, Date = a.Date
                    });
                    // bound the result list
                    if (found.Count >= MaxHits) return;
                }
            }
        }

        /// <summary>
        /// Draws one cell from hits, inset slightly from the left, with ellipsis on overflow and no
        /// ampersand mnemonics.
        /// </summary>
        void PaintRow(Graphics g, int row, GridColumn col, Rectangle r, bool selected)
        {
            if (row >= hits.Count) return;
            Hit h = hits[row];
            // Any column key other than group, subject or author is drawn as the date, local time
            // in general short format; a DateTime.MinValue date shows as blank.
            string text = col.Key == "group" ? h.Group.Name
                : col.Key == "subject" ? h.Subject
                : col.Key == "author" ? h.Author
                : h.Date == DateTime.MinValue ? "" : h.Date.ToLocalTime().ToString("g");
            TextRenderer.DrawText(g, text, Theme.UiFont,
                new Rectangle(r.Left + D(3), r.Top, r.Width - D(3), r.Height),
                selected ? Theme.P.HighlightText : Theme.P.WindowText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Every pixel size on this form passes through Theme.D.
        /// </summary>
        static int D(int v) => Theme.D(v);
    }
}
