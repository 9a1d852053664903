/*
 * Shows the newsgroups one server offers, held in a GroupDirectory, and lets the user filter, sort
 * and subscribe to them. When the form loads, LoadDir shows the saved list and may download a
 * fresh one through a background Job. The job's result is swapped in on the UI thread only if the
 * form is still open and still on the same server. ApplyFilter rebuilds `view` from `dir`, and the
 * grid paints rows and resolves selections by index into `view`. SubscribeSelected passes each
 * chosen group, with the mode and count from SubscribeDialog, to `main.Subscribe`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Matahari
{
	/// <summary>Browse / subscribe to the newsgroups on an NNTP server.</summary>
	public class DirectoryForm : Form
	{
		private readonly MainForm main;
		/// <summary>
		/// Current server, replaced when the combo changes; background jobs copy it into a local
		/// and compare against it when they finish.
		/// </summary>
		private ServerConfig server;
		private readonly GridList grid = new GridList();
		private readonly Label lblTotal = new Label { AutoSize = true };
		private readonly TextBox tFind = new TextBox();
		private readonly CheckBox cNew = new CheckBox { AutoSize = true };
		private readonly ComboBox cServer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		/// <summary>
		/// Each keystroke in tFind restarts this timer, so typing "comp" quickly runs ApplyFilter
		/// once, 300 ms after the last key.
		/// </summary>
		private readonly Timer debounce = new Timer { Interval = 300 };

		private GroupDirectory dir;
		/// <summary>
		/// Filtered and sorted rows; grid row numbers index into this list, which ApplyFilter
		/// replaces as a whole each time.
		/// </summary>
		private List<GroupDirectory.Entry> view = new List<GroupDirectory.Entry>();
		/// <summary>
		/// Index into grid.Columns: 0 name, 1 article count, 2 description; starts at 0, ascending.
		/// </summary>
		private int sortCol;
		private bool sortDesc;

		/// <summary>
		/// Forwards to Theme.D; every pixel size and position in this form goes through it.
		/// </summary>
		private static int D(int v) { return Theme.D(v); }

		public DirectoryForm(MainForm m, ServerConfig s, bool refresh)
		{
			main = m;
			server = s;
			Text = Lang.T("dlg_directory");
			Font = Theme.UiFont;
			AutoScaleMode = AutoScaleMode.None;
			Icon = Icons.AppIcon;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Size = new Size(D(640), D(520));
			MinimumSize = new Size(D(520), D(400));

			Panel top = new Panel { Dock = DockStyle.Top, Height = D(30) };
			Label a = new Label { Text = Lang.T("lbl_directory"), Location = new Point(D(8), D(8)), AutoSize = true };
			Label lSrv = new Label { Text = Lang.T("lbl_server"), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
			cServer.Width = D(200);
			cServer.Anchor = AnchorStyles.Top | AnchorStyles.Right;

			foreach (ServerConfig x in Cfg.Servers) cServer.Items.Add(x);
			// The SelectedIndexChanged handler is attached further down, so this initial selection
			// does not trigger LoadDir.
			cServer.SelectedItem = s;
			top.Controls.AddRange(new Control[] { a, lSrv, cServer });
			top.Resize += delegate
			{
				// The 200-wide combo placed at width minus 208 keeps an 8-pixel right margin, and
				// the label sits 6 pixels to its left.
				cServer.Location = new Point(top.Width - D(208), D(4));
				lSrv.Location = new Point(cServer.Left - lSrv.Width - D(6), D(8));
			};

			grid.Dock = DockStyle.Fill;
			grid.ShowZoom = false;
			grid.Font = Theme.UiFont;
			grid.Columns.Add(new GridColumn { Key = "name", Text = Lang.T("col_newsgroup"), Width = D(240) });
			grid.Columns.Add(new GridColumn { Key = "count", Text = Lang.T("col_articles"), Width = D(70), RightAlign = true });
			grid.Columns.Add(new GridColumn { Key = "desc", Text = Lang.T("col_description"), Stretch = true });
			grid.PaintCell = PaintRow;
			// Activating a row subscribes the whole current selection, the same as the Subscribe
			// button.
			grid.RowActivated += delegate { SubscribeSelected(); };

			grid.HeaderClicked += delegate(object sender, GridColumn c) { SortBy(c); };

			Panel fill = new Panel { Dock = DockStyle.Fill, Padding = new Padding(D(8), 0, D(8), 0) };
			fill.Controls.Add(grid);

			Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = D(150) };
			lblTotal.Location = new Point(D(8), D(6));

			Button bSub = Btn(Lang.T("btn_subscribe"), 8, 28, 150);
			Button bUpd = Btn(Lang.T("btn_updatedir"), 164, 28, 130);
			Button bNew = Btn(Lang.T("btn_checknew"), 300, 28, 130);
			Button bClose = Btn(Lang.T("btn_close"), 0, 28, 75);
			bClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;

			GroupBox gs = new GroupBox { Text = Lang.T("grp_search"), Location = new Point(D(8), D(60)), Size = new Size(D(600), D(84)), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
			var lab = new Label { Text = Lang.T("lbl_findwords"), Location = new Point(D(10), D(20)), AutoSize = true };
			tFind.Location = new Point(D(10), D(38));
			tFind.Width = D(260);
			Button bSearch = new Button { Text = Lang.T("btn_search"), Location = new Point(D(280), D(36)), Size = new Size(D(90), D(23)) };
			Button bReset = new Button { Text = Lang.T("btn_reset"), Location = new Point(D(376), D(36)), Size = new Size(D(90), D(23)) };
			cNew.Text = Lang.T("opt_onlynew");
			cNew.Location = new Point(D(10), D(62));
			gs.Controls.AddRange(new Control[] { lab, tFind, bSearch, bReset, cNew });

			bottom.Controls.AddRange(new Control[] { lblTotal, bSub, bUpd, bNew, bClose, gs });
			bottom.Resize += delegate { bClose.Left = bottom.Width - D(83); gs.Width = bottom.Width - D(16); };

			// The fill panel is added first so that, in WinForms docking order, the top and bottom
			// panels claim their edges and the grid gets the space left over.
			Controls.Add(fill);
			Controls.Add(top);
			Controls.Add(bottom);
			CancelButton = bClose;
			// Enter in the search box applies the filter at once, without waiting for the
			// debounce.
			AcceptButton = bSearch;

			bSub.Click += delegate { SubscribeSelected(); };
			bUpd.Click += delegate { Refresh(true); };
			bNew.Click += delegate { CheckNew(); };
			bClose.Click += delegate { Close(); };
			bSearch.Click += delegate { ApplyFilter(); };
			bReset.Click += delegate { tFind.Text = ""; cNew.Checked = false; ApplyFilter(); };
			cNew.CheckedChanged += delegate { ApplyFilter(); };
			tFind.TextChanged += delegate { debounce.Stop(); debounce.Start(); };
			debounce.Tick += delegate { debounce.Stop(); ApplyFilter(); };
			cServer.SelectedIndexChanged += delegate
			{
				ServerConfig x = cServer.SelectedItem as ServerConfig;
				// Picking the server already shown does nothing; another server loads its saved
				// list without forcing a download.
				if (x != null && x != server) { server = x; LoadDir(false); }
			};
			// The constructor's refresh flag decides here whether LoadDir downloads straight away.
			Load += delegate { Theme.Apply(this); LoadDir(refresh); tFind.Focus(); };
			HandleCreated += delegate { Theme.TitleBar(this); };
			FormClosed += delegate { debounce.Dispose(); };
		}

		private Button Btn(string t, int x, int y, int w)
		{
			return new Button { Text = t, Location = new Point(D(x), D(y)), Size = new Size(D(w), D(23)) };
		}

		/// <summary>
		/// Shows the saved list first, then downloads if asked to or if no saved list exists; in
		/// the second case the user must confirm, and declining leaves an empty list.
		/// </summary>
		private void LoadDir(bool refresh)
		{
			dir = new GroupDirectory(server);
			dir.Load();
			ApplyFilter();
			if (refresh || !dir.Exists)
			{
				if (!refresh && !Dialogs.Confirm(this, Lang.T("confirm_download"))) return;
				Refresh(true);
			}
		}

		public void Refresh(bool download)
		{
			// With download false this only re-runs the filter.
			if (!download) { ApplyFilter(); return; }

			ServerConfig s = server;
			// Names are captured on the UI thread before the job starts; on a first download
			// hadOld is false, so no group is marked new.
			HashSet<string> old = new HashSet<string>(dir.Groups.Select(g => g.Name));
			bool hadOld = old.Count > 0;

			lblTotal.Text = Lang.T("msg_downloading");
			Tasks.Run(s, new Job
			{
				Text = Lang.T("task_grouplist") + " " + s.Host,
				Run = delegate(NntpConnection c, JobContext ctx)
				{
					List<GroupDirectory.Entry> list = new List<GroupDirectory.Entry>(50000);
					// Taken before listing starts, so a later CheckNew also covers groups created
					// while this download ran.
					DateTime started = DateTime.UtcNow;
					c.ListActive(delegate(string name, long hi, long lo, char flag)
					{
						list.Add(new GroupDirectory.Entry { Name = name, High = hi, Low = lo, Flag = flag, IsNew = hadOld && !old.Contains(name) });
						if (list.Count % 5000 == 0) ctx.Progress(Lang.T("task_grouplist") + " " + s.Host + ": " + list.Count);
					});
					ctx.Progress(Lang.T("task_descriptions") + " " + s.Host);
					// If a name appears twice in the active list, the later entry wins here and
					// receives the description.
					Dictionary<string, GroupDirectory.Entry> byName = new Dictionary<string, GroupDirectory.Entry>(list.Count);
					foreach (GroupDirectory.Entry e in list) byName[e.Name] = e;
					try
					{
						c.ListNewsgroups(delegate(string n, string d)
						{
							GroupDirectory.Entry e;
							// Descriptions for names missing from the active list are ignored.
							if (byName.TryGetValue(n, out e)) e.Desc = Mime.DecodeHeader(d);
						});
					}
					catch (NntpException) { } // not all servers implement LIST NEWSGROUPS
					// Ordinal name order, the same order CheckNew keeps and ApplyFilter uses by
					// default.
					list.Sort(delegate(GroupDirectory.Entry a, GroupDirectory.Entry b) { return string.CompareOrdinal(a.Name, b.Name); });

					GroupDirectory gd = new GroupDirectory(s) { Groups = list };
					// Saved from the worker thread; only the UI callback below puts it into `dir`.
					gd.Save();
					ctx.Ui(delegate
					{
						// The date and config are saved even if the form has closed; the list is
						// shown only if the user is still on that server.
						s.GroupListDate = started;
						Cfg.Save();
						if (IsDisposed) return;
						if (server == s) { dir = gd; ApplyFilter(); }
					});
				},
				OnError = delegate(Exception ex) { if (!IsDisposed) lblTotal.Text = ex.Message; if (!(ex is OperationCanceledException)) Dialogs.Error(this, ex.Message); }
			});
		}

		/// <summary>
		/// Without an earlier list date or any groups, this falls back to a full download.
		/// </summary>
		private void CheckNew()
		{
			ServerConfig s = server;
			if (s.GroupListDate == DateTime.MinValue || dir.Groups.Count == 0)
			{
				Refresh(true);
				return;
			}
			// Asks from 24 hours before the last list date, so groups near that boundary are asked
			// for again; the name set below drops repeats.
			DateTime since = s.GroupListDate.AddHours(-24);
			Tasks.Run(s, new Job
			{
				Text = Lang.T("btn_checknew") + " " + s.Host,
				Run = delegate(NntpConnection c, JobContext ctx)
				{
					List<GroupDirectory.Entry> found = new List<GroupDirectory.Entry>();
					DateTime started = DateTime.UtcNow;
					c.NewGroups(since, delegate(string n, long hi, long lo, char f) { found.Add(new GroupDirectory.Entry { Name = n, High = hi, Low = lo, Flag = f, IsNew = true }); });
					ctx.Ui(delegate
					{
						// If the user switched servers meanwhile, the result is discarded and
						// nothing is saved.
						if (server != s) return;
						// Earlier new flags are cleared, so only this check's groups count as new.
						foreach (GroupDirectory.Entry e in dir.Groups) e.IsNew = false;
						HashSet<string> names = new HashSet<string>(dir.Groups.Select(g => g.Name));
						int added = 0;
						foreach (GroupDirectory.Entry e in found)
							if (names.Add(e.Name)) { dir.Groups.Add(e); added++; }
						dir.Groups.Sort(delegate(GroupDirectory.Entry a, GroupDirectory.Entry b) { return string.CompareOrdinal(a.Name, b.Name); });
						dir.Save();
						s.GroupListDate = started;
						Cfg.Save();
						// The merged list is saved even when the window has closed meanwhile.
						if (IsDisposed) return;
						// Changing the box already fires ApplyFilter through CheckedChanged; the
						// explicit call covers the case where it was already checked.
						cNew.Checked = true;
						ApplyFilter();
						Dialogs.Info(this, string.Format(Lang.T("msg_newgroups"), added));
					});
				}
			});
		}

		private void SortBy(GridColumn c)
		{
			int i = grid.Columns.IndexOf(c);
			// Clicking the same column again flips the direction; a different column starts
			// ascending.
			if (sortCol == i) sortDesc = !sortDesc; else { sortCol = i; sortDesc = false; }
			ApplyFilter();
		}

		private void ApplyFilter()
		{
			if (dir == null) return;
			// Each space-separated word must occur, ignoring case, in either the name or the
			// description. For example, "linux kernel" matches a group named with linux whose
			// description contains kernel.
			string[] words = tFind.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			IEnumerable<GroupDirectory.Entry> q = dir.Groups;
			if (cNew.Checked) q = q.Where(delegate(GroupDirectory.Entry g) { return g.IsNew; });
			if (words.Length > 0)
				q = q.Where(delegate(GroupDirectory.Entry g)
				{
					return words.All(delegate(string w)
					{
						return g.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 || (g.Desc ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
					});
				});
			List<GroupDirectory.Entry> list = q.ToList();
			Comparison<GroupDirectory.Entry> cmp = sortCol == 1
				? new Comparison<GroupDirectory.Entry>(delegate(GroupDirectory.Entry a, GroupDirectory.Entry b) { return Count(a).CompareTo(Count(b)); })
				: sortCol == 2
					? new Comparison<GroupDirectory.Entry>(delegate(GroupDirectory.Entry a, GroupDirectory.Entry b) { return string.Compare(a.Desc, b.Desc, StringComparison.CurrentCultureIgnoreCase); })
					: new Comparison<GroupDirectory.Entry>(delegate(GroupDirectory.Entry a, GroupDirectory.Entry b) { return string.CompareOrdinal(a.Name, b.Name); });
			// Descending order swaps the arguments of the chosen comparison.
			list.Sort(sortDesc ? new Comparison<GroupDirectory.Entry>(delegate(GroupDirectory.Entry a, GroupDirectory.Entry b) { return cmp(b, a); }) : cmp);
			view = list;
			grid.SortColumn = sortCol; grid.SortDesc = sortDesc;
			grid.RowCount = view.Count;
			grid.TopRow = 0;
			// Scrolls to the top and focuses the first row, or -1 when nothing matches.
			grid.SetFocusSilent(view.Count > 0 ? 0 : -1, null);
			// msg_nolist is appended only when the directory holds no groups at all, not when the
			// filter hides them all.
			lblTotal.Text = string.Format(Lang.T("lbl_totalgroups"), view.Count) + (dir.Groups.Count == 0 ? "   " + Lang.T("msg_nolist") : "");
		}

		/// <summary>
		/// High 100 and low 91 give 10; a group reported with high below low, such as 0 and 1, is
		/// clamped to 0.
		/// </summary>
		private static long Count(GroupDirectory.Entry e) { return Math.Max(0, e.High - e.Low + 1); }

		private void PaintRow(Graphics g, int row, GridColumn col, Rectangle r, bool selected)
		{
			// Guards against row numbers past the end of `view`.
			if (row >= view.Count) return;
			GroupDirectory.Entry e = view[row];
			Palette p = Theme.P;
			// Subscribed groups are drawn in bold; new groups get the Watched colour unless the
			// row is selected.
			bool subbed = Cfg.Group(server.Id, e.Name) != null;
			Color fg = selected ? p.HighlightText : e.IsNew ? p.Watched : p.WindowText;
			TextFormatFlags fl = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
			Rectangle b = new Rectangle(r.Left + D(3), r.Top, r.Width - D(6), r.Height);
			switch (col.Key)
			{
				case "name":
					TextRenderer.DrawText(g, e.Name, subbed ? Theme.UiBold : Theme.UiFont, b, fg, fl);
					break;
				case "count":
					TextRenderer.DrawText(g, Count(e).ToString("N0"), Theme.UiFont, b, fg, fl | TextFormatFlags.Right);
					break;
				case "desc":
					// Groups flagged 'm' get a moderated prefix before the description.
					TextRenderer.DrawText(g, (e.Flag == 'm' ? "(" + Lang.T("moderated") + ") " : "") + e.Desc, Theme.UiFont, b, fg, fl);
					break;
			}
		}

		private void SubscribeSelected()
		{
			// Selected indices outside `view` are dropped.
			List<GroupDirectory.Entry> sel = grid.Selected.Where(delegate(int i) { return i < view.Count; }).Select(delegate(int i) { return view[i]; }).ToList();
			if (sel.Count == 0) return;
			using (SubscribeDialog d = new SubscribeDialog(sel.Count == 1 ? sel[0].Name : string.Format(Lang.T("n_groups"), sel.Count), server))
			{
				if (d.ShowDialog(this) != DialogResult.OK) return;
				foreach (GroupDirectory.Entry e in sel)
					main.Subscribe(server, e.Name, d.Mode, d.Recent);
			}
			// Repaints so newly subscribed names turn bold.
			grid.Invalidate();
		}
	}

	public class SubscribeDialog : DlgBase
	{
		private readonly RadioButton rNone, rRecent, rAll;
		private readonly NumericUpDown nRecent;

		/// <summary>
		/// 0 gets no headers, 1 gets the most recent nRecent headers, 2 gets all of them.
		/// </summary>
		public int Mode { get { return rNone.Checked ? 0 : rRecent.Checked ? 1 : 2; } }
		/// <summary>
		/// The control's value is a decimal; the 1 to 1000000 range fits in an int.
		/// </summary>
		public int Recent { get { return (int)nRecent.Value; } }

		public SubscribeDialog(string what, ServerConfig s) : base(Lang.T("dlg_subscribe"), 340, 200)
		{
			L(Lang.T("lbl_newsgroup"), 10, 12).Font = Theme.UiBold;
			L(what, 100, 12, 230);
			L(Lang.T("lbl_server"), 10, 32).Font = Theme.UiBold;
			L(s.ToString(), 100, 32, 230);
			GroupBox g = GB(Lang.T("grp_getheaders"), 10, 58, 320, 98);
			rNone = RB(Lang.T("opt_getnone"), 12, 20, false, g);
			rRecent = RB(Lang.T("opt_getrecent"), 12, 44, true, g);
			nRecent = NUM(180, 42, 80, 1, 1000000, Cfg.DefaultHeaderLimit, g);
			L(Lang.T("lbl_headers"), 266, 46, 0, g);
			rAll = RB(Lang.T("opt_getall"), 12, 68, false, g);
			OkCancel(340, 200);
		}
	}
}
