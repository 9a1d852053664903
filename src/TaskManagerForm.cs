/*
 * Task manager window with two tabs: one shows each server worker's running and queued jobs, the
 * other shows download jobs. Reload copies both sources into the rows and jobs snapshots, and the
 * grids' paint, selection and command handlers all index into those copies. Reload runs on Load,
 * on Tasks.StatusChanged and Downloads.Changed, and once a second while any download is running.
 * The static event handlers are removed when the form closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace Matahari
{
	public class TaskManagerForm : Form
	{
		private readonly MainForm main;
		private readonly GridList grid = new GridList();
		private readonly GridList dlGrid = new GridList();
		private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
		private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 1000 };
		/// <summary>
		/// Snapshot of task rows built by Reload; a grid row index is an index into this list.
		/// </summary>
		private List<Row> rows = new List<Row>();
		/// <summary>
		/// Snapshot of Downloads.Jobs taken by Reload; a download grid index is an index into this
		/// list.
		/// </summary>
		private List<DownloadJob> jobs = new List<DownloadJob>();

		/// <summary>
		/// When m is null, the actions that go through main (open, extract, par2, NZB import) do
		/// nothing. When downloads is true, the form opens on the downloads tab.
		/// </summary>
		public TaskManagerForm(MainForm m = null, bool downloads = false)
		{
			main = m;
			Text = Lang.Title(Lang.T("m_taskmanager"));
			Font = Theme.UiFont;
			Icon = Icons.AppIcon;
			AutoScaleMode = AutoScaleMode.None;
			Size = new Size(Theme.D(720), Theme.D(360));
			MinimumSize = new Size(Theme.D(480), Theme.D(220));
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;

			grid.Dock = DockStyle.Fill;
			grid.ShowZoom = false;
			grid.Columns.Add(new GridColumn { Key = "state", Text = Lang.T("col_state"), Width = Theme.D(80) });
			grid.Columns.Add(new GridColumn { Key = "server", Text = Lang.T("col_server"), Width = Theme.D(150) });
			grid.Columns.Add(new GridColumn { Key = "task", Text = Lang.T("col_task"), Stretch = true });
			grid.PaintCell = PaintRow;
			var tasksTab = new TabPage(Lang.T("tab_tasks"));
			var bottom = Bar(tasksTab);
			Btn(bottom, "btn_stop", StopSelected);
			Btn(bottom, "btn_stopall", () => Tasks.CancelAll());
			tasksTab.Controls.Add(grid);
			tasksTab.Controls.Add(bottom);
			// Docking follows z-order, so bringing the Fill grid to the front makes it take only
			// the space left after the bottom bar docks.
			grid.BringToFront();

			dlGrid.Dock = DockStyle.Fill;
			dlGrid.ShowZoom = false;
			dlGrid.Columns.Add(new GridColumn { Key = "state", Text = Lang.T("col_state"), Width = Theme.D(100) });
			dlGrid.Columns.Add(new GridColumn { Key = "file", Text = Lang.T("col_file"), Stretch = true });
			dlGrid.Columns.Add(new GridColumn { Key = "size", Text = Lang.T("col_size"), Width = Theme.D(95), RightAlign = true });
			dlGrid.Columns.Add(new GridColumn { Key = "progress", Text = Lang.T("col_progress"), Width = Theme.D(110) });
			dlGrid.Columns.Add(new GridColumn { Key = "info", Text = Lang.T("col_info"), Width = Theme.D(200) });
			dlGrid.PaintCell = PaintDownload;
			dlGrid.RowActivated += (s, r) => OpenSelected();
			dlGrid.ContextMenuStrip = DownloadMenu();
			var dlTab = new TabPage(Lang.T("tab_downloads"));
			var dlBottom = Bar(dlTab);
			Btn(dlBottom, "btn_pause", () => ForSel(Downloads.Pause));
			Btn(dlBottom, "btn_resume", () => ForSel(Downloads.Resume));
			Btn(dlBottom, "btn_retry", () => ForSel(j => Downloads.Retry(j)));
			Btn(dlBottom, "btn_remove", RemoveSelected);
			Btn(dlBottom, "btn_open", OpenSelected);
			Btn(dlBottom, "btn_importnzb", () => main?.ImportNzb());
			dlTab.Controls.Add(dlGrid);
			dlTab.Controls.Add(dlBottom);
			dlGrid.BringToFront();

			tabs.TabPages.Add(tasksTab);
			tabs.TabPages.Add(dlTab);
			if (downloads)
				tabs.SelectedIndex = 1;
			var closeBar = new FlowLayoutPanel
			{
				Dock = DockStyle.Bottom, Height = Theme.D(34),
				FlowDirection = FlowDirection.RightToLeft,
				Padding = new Padding(0, Theme.D(5), Theme.D(4), 0)
			};
			// As CancelButton, this button also closes the form when Escape is pressed.
			CancelButton = Btn(closeBar, "btn_close", Close);
			Controls.Add(tabs);
			Controls.Add(closeBar);

			// These are static events, so the FormClosed handler must remove them again; otherwise
			// they would keep calling Reload on this form after it closes.
			Tasks.StatusChanged += Reload;
			Downloads.Changed += Reload;
			// Progress and speed change without events being raised, so the timer repaints every
			// second, but only while some download is in the Running state.
			refresh.Tick += (s, e) => { if (Downloads.Jobs.Any(j => j.State == DlState.Running)) Reload(); };
			refresh.Start();
			FormClosed += (s, e) =>
			{
				Tasks.StatusChanged -= Reload;
				Downloads.Changed -= Reload;
				refresh.Dispose();
			};

			Load += (s, e) => { Theme.Apply(this); Reload(); };
			HandleCreated += (s, e) => Theme.TitleBar(this);
			KeyPreview = true;
			// KeyPreview lets the form see Delete before the grid does. Delete stops tasks on the
			// first tab and removes downloads on the second.
			KeyDown += (s, e) =>
			{
				if (e.KeyCode != Keys.Delete)
					return;
				if (tabs.SelectedIndex == 0)
					StopSelected();
				else
					RemoveSelected();
				e.Handled = true;
			};
		}

		public void ShowDownloads() => tabs.SelectedIndex = 1;

		/// <summary>
		/// Returns a bottom-docked panel without adding it anywhere; the caller adds it to the tab
		/// page.
		/// </summary>
		private static FlowLayoutPanel Bar(Control parent) =>
			new FlowLayoutPanel
			{
				Dock = DockStyle.Bottom, Height = Theme.D(34),
				Padding = new Padding(Theme.D(4), Theme.D(5), 0, 0)
			};

		/// <summary>
		/// Returns the button so the constructor can assign the close button to CancelButton.
		/// </summary>
		private static Button Btn(Control bar, string key, Action a)
		{
			var b = new Button
			{
				Text = Lang.T(key), AutoSize = true,
				MinimumSize = new Size(Theme.D(80), Theme.D(23)), Margin = new Padding(0, 0, Theme.D(5), 0)
			};
			b.Click += (s, e) => a();
			bar.Controls.Add(b);
			return b;
		}

		private ContextMenuStrip DownloadMenu()
		{
			var cm = new ContextMenuStrip { Renderer = Theme.Renderer, Font = Theme.UiFont };
			void add(string key, Action a) => cm.Items.Add(Lang.T(key), null, (s, e) => a());
			add("btn_pause", () => ForSel(Downloads.Pause));
			add("btn_resume", () => ForSel(Downloads.Resume));
			add("btn_retry", () => ForSel(j => Downloads.Retry(j)));
			add("m_forceassemble", () => ForSel(j =>
			{
				// Forced assembly applies only to jobs that report missing or damaged segments;
				// other selected jobs are left alone.
				if (j.Missing > 0 || j.Damaged > 0)
					Downloads.ForceAssemble(j);
			}));
			cm.Items.Add(new ToolStripSeparator());
			add("btn_open", OpenSelected);
			add("btn_folder", () =>
			{
				var j = Sel;
				if (j != null && File.Exists(j.OutPath))
					MainForm.ShowInFolder(j.OutPath);
			});
			add("m_extract", () =>
			{
				var j = Sel;
				if (j != null)
					main?.ExtractArchive(j.OutPath);
			});
			cm.Items.Add(new ToolStripSeparator());
			add("m_par2verify", () =>
			{
				var j = Sel;
				if (j != null)
					main?.Par2Verify(j.OutPath, this);
			});
			add("m_par2repair", () =>
			{
				var j = Sel;
				if (j != null)
					main?.Par2Repair(j.OutPath, this);
			});
			cm.Items.Add(new ToolStripSeparator());
			add("btn_remove", RemoveSelected);
			return cm;
		}

		/// <summary>
		/// The focused index is checked against the current snapshot, so an index past its end
		/// yields null rather than throwing.
		/// </summary>
		private DownloadJob Sel => dlGrid.FocusedRow >= 0 && dlGrid.FocusedRow < jobs.Count
			? jobs[dlGrid.FocusedRow]
			: null;

		private List<DownloadJob> SelJobs =>
			dlGrid.Selected.Where(i => i < jobs.Count).Select(i => jobs[i]).ToList();

		/// <summary>
		/// Reloads after acting so that new states show at once.
		/// </summary>
		private void ForSel(Action<DownloadJob> a)
		{
			foreach (var j in SelJobs)
				a(j);
			Reload();
		}

		/// <summary>
		/// Opens the output file if it exists. Otherwise it shows the job's error, or a not-ready
		/// message when there is no error.
		/// </summary>
		private void OpenSelected()
		{
			var j = Sel;
			if (j == null)
				return;
			if (File.Exists(j.OutPath))
				main?.OpenFile(j.OutPath);
			else
				Dialogs.Info(this, j.Error.Length > 0 ? j.Error : Lang.T("dl_notready"));
		}

		/// <summary>
		/// Confirmation is asked only if at least one selected job is not Completed; removing only
		/// finished jobs asks nothing.
		/// </summary>
		private void RemoveSelected()
		{
			var s = SelJobs;
			if (s.Count == 0)
				return;
			if (s.Any(j => j.State != DlState.Completed) && !Dialogs.Confirm(this, Lang.T("confirm_removedl")))
				return;
			foreach (var j in s)
				Downloads.Remove(j);
		}

		/// <summary>
		/// A reload can reach the form after it has been disposed, for example through a callback
		/// posted before closing, so it returns early then.
		/// </summary>
		private void Reload()
		{
			if (IsDisposed)
				return;
			var r = new List<Row>();
			// Rows are sorted by server name, then lane. Each worker adds its current job, marked
			// Running, followed by its queued jobs. For example, a worker running one job with two
			// queued yields three rows, and only the first is Running.
			foreach (var w in Tasks.All.OrderBy(x => x.Server.ToString()).ThenBy(x => x.Lane))
			{
				var cur = w.Current;
				if (cur != null)
					r.Add(new Row { W = w, J = cur, Running = true });
				foreach (var j in w.Queued)
					r.Add(new Row { W = w, J = j });
			}
			// The lists are replaced and RowCount is set before Invalidate, so paint callbacks see
			// counts that match the lists.
			rows = r;
			grid.RowCount = rows.Count;
			grid.Invalidate();
			jobs = Downloads.Jobs.ToList();
			dlGrid.RowCount = jobs.Count;
			dlGrid.Invalidate();
			// The downloads tab caption gets an active count; three active jobs append " (3)", and
			// zero leaves the plain caption.
			var act = jobs.Count(j => j.Active);
			tabs.TabPages[1].Text = Lang.T("tab_downloads") + (act > 0 ? " (" + act + ")" : "");
		}

		private class Row
		{
			public ServerWorker W;
			public Job J;
			public bool Running;
		}

		/// <summary>
		/// A running row cancels the worker's current job, while a queued row only flags its job as
		/// Cancelled. Tasks.Changed then raises StatusChanged, which reloads the grid.
		/// </summary>
		private void StopSelected()
		{
			foreach (var r in grid.Selected.Where(i => i < rows.Count).Select(i => rows[i]).ToList())
			{
				if (r.Running)
					r.W.CancelCurrent();
				else
					r.J.Cancelled = true;
			}
			Tasks.Changed();
		}

		/// <summary>
		/// Insets the text three scaled pixels on each side and keeps it to one line with an
		/// ellipsis. NoPrefix draws '&amp;' literally instead of as a mnemonic.
		/// </summary>
		private static void Cell(Graphics g, string t, Rectangle r, Color fg, bool right = false) =>
			TextRenderer.DrawText(g, t, Theme.UiFont, new Rectangle(r.Left + Theme.D(3), r.Top, r.Width - Theme.D(6), r.Height),
				fg, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
				| (right ? TextFormatFlags.Right : 0));

		private void PaintRow(Graphics g, int row, GridColumn col, Rectangle r, bool selected)
		{
			if (row >= rows.Count)
				return;
			var rr = rows[row];
			// Running rows use normal text and queued rows are grayed; selection overrides both.
			var fg = selected ? Theme.P.HighlightText : rr.Running ? Theme.P.WindowText : Theme.P.GrayText;
			var t = col.Key switch
			{
				"state" => Lang.T(rr.Running ? "task_running" : "task_queued"),
				"server" => rr.W.Server + " (" + rr.W.Lane + ")",
				_ => rr.Running && rr.W.StatusText.Length > 0 ? rr.W.StatusText : rr.J.Text
			};
			Cell(g, t, r, fg);
		}

		private void PaintDownload(Graphics g, int row, GridColumn col, Rectangle r, bool selected)
		{
			if (row >= jobs.Count)
				return;
			var j = jobs[row];
			var bad = j.State == DlState.Corrupt || j.State == DlState.Failed || j.State == DlState.Incomplete;
			var fg = selected ? Theme.P.HighlightText
				: bad ? Theme.P.Watched
				: j.State == DlState.Paused ? Theme.P.GrayText : Theme.P.WindowText;
			switch (col.Key)
			{
			case "state":
				// The label key comes from the enum name in lower case, so DlState.Paused looks up
				// "dl_paused".
				Cell(g, Lang.T("dl_" + j.State.ToString().ToLowerInvariant()), r, fg);
				break;
			case "file":
				Cell(g, j.Name, r, fg);
				break;
			case "size":
				Cell(g, Util.FormatSize(j.TotalBytes), r, fg, true);
				break;
			case "progress":
			{
				var b = new Rectangle(r.Left + Theme.D(3), r.Top + Theme.D(3), r.Width - Theme.D(8), r.Height - Theme.D(6));
				Theme.Thin(g, b, false);
				// The fill is capped at the full inner width. With an inner width of 100 and
				// Progress 0.5 it is 50 pixels wide, and the label truncates, so 0.999 shows as
				// 99%.
				var w = (int)((b.Width - 2) * Math.Min(1, j.Progress));
				using (var fill = new SolidBrush(bad ? Theme.P.Watched : Theme.P.Highlight))
					g.FillRectangle(fill, b.Left + 1, b.Top + 1, w, b.Height - 2);
				TextRenderer.DrawText(g, ((int)(j.Progress * 100)) + "%", Theme.UiFont, b,
					Theme.P.WindowText, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
				break;
			}
			default:
			{
				// Precedence: error text first, then the overall Downloads.BytesPerSecond (the
				// same figure on every running row), then the output path once completed, and
				// otherwise the segment count.
				string t;
				if (j.Error.Length > 0)
					t = j.Error;
				else if (j.State == DlState.Running)
					t = Util.FormatSize((long)Downloads.BytesPerSecond) + "/s";
				else if (j.State == DlState.Completed)
					t = j.OutPath;
				else
					t = j.Segments.Count + " " + Lang.T("dl_parts");
				Cell(g, t, r, fg);
				break;
			}
			}
		}
	}
}
