/*
 * Fetches article headers and bodies from news servers through background jobs, changes article
 * flags, moves between unread articles and groups, opens links found in article text, and starts
 * new posts and follow-ups. Network work runs inside the Run delegate of a Job handed to
 * Tasks.Run, and results come back through ctx.Ui, where the GroupStore is updated and saved and
 * the tree, list and body panes are refreshed. Flag edits on the current group end in Changed,
 * which marks the store dirty, recounts, and rebuilds or repaints the list. Navigation walks
 * ThreadOrder and then the group tree, wrapping around at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// When set, OnTaskError returns without showing anything.
		/// </summary>
		bool closing;
		SplitContainer split1, split2;
		/// <summary>
		/// While set, CyclePane will not move focus outside this control, and GoPane calls
		/// ToggleZoom on it before focusing a pane outside it.
		/// </summary>
		Control zoomed;

		MenuStrip menu;
		ToolStrip tool;
		StatusStrip status;
		ToolStripStatusLabel lblMsg = new ToolStripStatusLabel();
		ToolStripStatusLabel lblOnline = new ToolStripStatusLabel();
		ToolStripStatusLabel lblCount = new ToolStripStatusLabel();
		ToolStripStatusLabel lblOutbox = new ToolStripStatusLabel();

	// The group currently displayed in the overview.
		GroupStore cur;
		Article shown;                       // Article shown in body pane
		Font listFont, listBold;
		bool restoringSplit;
		bool suppressOpen;
	// Thread zoom: only the article's thread is listed as "whole thread".
		Article fullThread;
		bool walkingHistory;                 // Last-Viewed walk in progress

		ContextMenuStrip treeMenu, listMenu, bodyMenu;
		ToolStripButton tbStop, tbOnline;
		ToolStripStatusLabel lblDownloads;
		bool restartForRestore;

		// === Fetching ====================================================

		void GetNewAll()
		{
			// Queued outgoing articles go out before headers are fetched; the group list is copied
			// so that changes to it during the loop do not break enumeration.
			if (Outbox.QueuedCount > 0) SendOutbox();
			foreach (GroupInfo gi in Cfg.Groups.ToList())
				GetNewHeaders(gi, false, 0);
		}

		/// <summary>
		/// Three modes: default fetches articles newer than the local high mark, all also fetches
		/// older ones below the lowest stored number, and sample &gt; 0 fetches only the newest
		/// sample articles.
		/// </summary>
		void GetNewHeaders(GroupInfo gi, bool all = false, int sample = 0)
		{
			ServerConfig srv = Cfg.Server(gi.ServerId);
			GroupStore st = GetStore(gi);
			if (srv == null || st == null) return;
			// Records that this group has been fetched in this session.
			fetchedThisSession.Add(gi.Key);
			// Captured before the job runs; localHigh may be reassigned inside the job when all is
			// set and the store is empty.
			long localHigh = st.High;
			long localMin = st.MinNum;
			// A limit of 0 means no cap on how many new headers are fetched.
			int limit = gi.HeaderLimit > 0 ? gi.HeaderLimit : 0;

			// Articles already known count as read before the new ones arrive; watched ones stay unread
			if (Cfg.MarkOldRead && !all && sample == 0) {
				foreach (Article a in st.Articles) {
					if (!a.Is(AF.Read) && !a.Is(AF.Watch)) {
						a.Set(AF.Read, true);
						st.Dirty = true;
					}
				}
				st.UpdateCounts();
				if (st == cur) BuildRows(true);
				else RefreshTreeCounts();
			}

			Tasks.Run(srv, new Job {
				Text = Lang.T("task_headers") + " " + gi.Name,
				Run = (c, ctx) => {
					// The server reports the article count and the low and high article numbers
					// for the group.
					var (count, low, high) = c.Group(gi.Name);
					var ranges = new List<(long From, long To)>();
					if (sample > 0) {
						// Example: high 1000, sample 50 gives 951..1000, clamped so it never
						// starts below the server's low.
						if (count > 0) ranges.Add((Math.Max(low, high - sample + 1), high));
					} else {
						if (all) {
							if (localMin > 0) {
								// Fills the gap of older articles; low 100 and localMin 500 give
								// 100..499.
								if (localMin - 1 >= low) ranges.Add((low, localMin - 1));
							} else {
								ranges.Add((low, high));
								// With nothing stored, the whole range is added at once and
								// localHigh becomes high, so first below lands past high.
								localHigh = high;
							}
						}
						// Example: no local articles, high 1000, limit 200 gives first 801; with a
						// local high of 950 first is 951.
						long first = localHigh > 0 ? localHigh + 1 : limit > 0 ? Math.Max(low, high - limit + 1) : low;
						// Local numbers far beyond the server's: the group was renumbered, start over
						if (localHigh > high + 1000)
							first = limit > 0 ? Math.Max(low, high - limit + 1) : low;
						// For all on an empty store the full range was already added above, so it
						// is not added twice.
						if (first <= high && count > 0 && (!all || localMin != 0))
							ranges.Add((Math.Max(first, low), high));
					}

					long total = ranges.Sum(r => r.To - r.From + 1);
					long done = 0;
					foreach (var range in ranges) {
						// Ranges are read in blocks of at most 2000 numbers; 1..5000 becomes
						// 1..2000, 2001..4000 and 4001..5000.
						for (long from = range.From; from <= range.To; from += 2000) {
							long to = Math.Min(range.To, from + 1999);
							var batch = new List<Article>();
							c.Over(from, to, fields => {
								Article a = GroupStore.FromOverview(fields);
								if (a != null) batch.Add(a);
							});
							done += to - from + 1;
							ctx.Progress(Lang.T("task_headers") + " " + gi.Name + ": " + Math.Min(done, total) + "/" + total);
							// Each block is merged as soon as it is read, so the list fills while
							// the download continues.
							ctx.Ui(() => MergeHeaders(st, batch));
						}
					}

					ctx.Ui(() => {
						st.ServerLow = low;
						st.ServerHigh = high;
						// High moves up to the server's high even when numbers in between returned
						// no headers, so the next fetch starts after it.
						if (high > st.High) {
							st.High = high;
							st.Dirty = true;
						}
						st.Save();
						RefreshTreeCounts();
						if (st == cur) list.Invalidate();
						SetMessage(string.Format(Lang.T("msg_headers_done"), gi.Name));
						// With this option on, watched and marked articles still lacking a body
						// are fetched right after the headers.
						if (Cfg.WatchRetrieve) {
							var wanted = st.Articles.Where(a => a.Is(AF.Watch) && a.Is(AF.Marked) && !a.Is(AF.HasBody)).ToList();
							if (wanted.Count > 0) FetchBodies(st, wanted);
						}
					});
				}
			});
		}

		/// <summary>
		/// Moves the store's high mark up to the server's high number without downloading headers,
		/// so the next GetNewHeaders starts after it.
		/// </summary>
		void CatchUp(GroupInfo gi)
		{
			ServerConfig srv = Cfg.Server(gi.ServerId);
			GroupStore st = GetStore(gi);
			if (srv == null || st == null) return;
			fetchedThisSession.Add(gi.Key);
			Tasks.Run(srv, new Job {
				Text = Lang.T("task_headers") + " " + gi.Name,
				Run = (c, ctx) => {
					var (count, low, high) = c.Group(gi.Name);
					ctx.Ui(() => {
						st.ServerLow = low;
						st.ServerHigh = high;
						if (high > st.High) st.High = high;
						// Dirty is set even when High did not change, so the server bounds are
						// written too.
						st.Dirty = true;
						st.Save();
						SetMessage(string.Format(Lang.T("msg_caughtup"), gi.Name));
					});
				}
			});
		}

		void SampleHeaders()
		{
			// Uses the group selected in the tree, otherwise the group currently open.
			GroupInfo gi = tree.SelectedNode?.Tag as GroupInfo ?? cur?.Info;
			if (gi == null) return;
			string input = Dialogs.InputBox(this, Lang.T("m_sample"), string.Format(Lang.T("prompt_sample"), gi.Name), "50", false);
			if (input == null) return;
			// Empty, non-numeric, zero or negative input is refused with an error.
			if (!int.TryParse(input.Trim(), out int n) || n <= 0) {
				Dialogs.Error(this, Lang.T("msg_badnumber"));
				return;
			}
			GetNewHeaders(gi, false, n);
		}

		void MergeHeaders(GroupStore st, List<Article> batch)
		{
			if (batch.Count == 0) return;
			// When Add reports no articles added, the list and counts are left as they are.
			if (st.Add(batch) == 0) return;
			if (st == cur) BuildRows(true);
			RefreshTreeCounts();
		}

		void FetchBody(GroupStore st, Article a, bool interactive)
		{
			ServerConfig srv = st.Server;
			ServerWorker worker = Tasks.Worker(srv, true);
			// An interactive request clears the pending queue of this server's worker first.
			if (interactive) worker.ClearQueue();
			Tasks.Run(srv, new Job {
				Interactive = true,
				Text = Lang.T("task_body") + " " + st.Info.Name,
				Run = (c, ctx) => {
					// The body is asked for by message id; when that gives nothing and the article
					// number is known, the group is selected and the number used, since a number
					// only has meaning within its group.
					byte[] raw = c.Article(a.MsgId);
					if (raw == null && a.Num > 0) {
						c.Group(st.Info.Name);
						raw = c.Article(a.Num.ToString());
					}
					ctx.Ui(() => BodyArrived(st, a, raw));
				},
				OnError = e => {
					// A cancelled fetch ends silently; other errors go to the body pane if this
					// article is still shown, and to the status line.
					bool cancelled = e is OperationCanceledException;
					if (shown == a && !cancelled)
						body.ShowInfo(a, Lang.T("body_error") + "\n\n" + e.Message);
					if (!cancelled) SetMessage(e.Message);
				}
			});
		}

		void BodyArrived(GroupStore st, Article a, byte[] raw)
		{
			if (raw == null) {
				// A missing body marks the article unavailable and drops its mark, so
				// RetrieveMarked does not ask for it again.
				a.Flags |= AF.Unavailable;
				a.Flags &= ~AF.Marked;
				st.Dirty = true;
				if (shown == a) body.ShowInfo(a, Lang.T("body_unavailable"));
				if (st == cur) list.Invalidate();
				return;
			}
			st.WriteBody(a, raw);
			// Stored bodies pass through the body rules before the list is repainted.
			ApplyBodyRules(st, a);
			if (st == cur) list.Invalidate();
			// The body is redisplayed only if the article is still shown and its group is still
			// open.
			if (shown == a && st == cur) Display(a);
			SetMessage(string.Format(Lang.T("msg_body_done"), st.Info.Name));
		}

		void FetchBodies(GroupStore st, List<Article> arts)
		{
			// Articles that already have a body are dropped; with none left no job is queued.
			arts = arts.Where(a => !a.Is(AF.HasBody)).ToList();
			if (arts.Count == 0) return;
			Tasks.Run(st.Server, new Job {
				Text = Lang.T("task_bodies") + " " + st.Info.Name,
				Run = (c, ctx) => {
					bool groupSelected = false;
					for (int i = 0; i < arts.Count; i++) {
						Article a = arts[i];
						ctx.Progress(Lang.T("task_bodies") + " " + st.Info.Name + ": " + (i + 1) + "/" + arts.Count);
						byte[] raw = c.Article(a.MsgId);
						if (raw == null && a.Num > 0) {
							// The group is selected at most once per job, and only when a fallback
							// by number is first needed.
							if (!groupSelected) {
								c.Group(st.Info.Name);
								groupSelected = true;
							}
							raw = c.Article(a.Num.ToString());
						}
						ctx.Ui(() => BodyArrived(st, a, raw));
					}
					// The store is saved once, after all BodyArrived calls of this job have been
					// queued.
					ctx.Ui(() => st.Save());
				}
			});
		}

		void RetrieveMarked()
		{
			foreach (GroupInfo gi in Cfg.Groups.ToList()) {
				GroupStore st = GetStore(gi);
				// Groups whose store cannot be opened are skipped.
				var marked = st?.Articles.Where(a => a.Is(AF.Marked)).ToList();
				if (marked != null && marked.Count > 0) FetchBodies(st, marked);
			}
		}

		void RetrieveSelected()
		{
			if (cur == null) return;
			FetchBodies(cur, Targets(true));
		}

		void RetrieveAllUnread()
		{
			if (cur == null) return;
			// Targets unread articles that are not ignored; those with a body are filtered out in
			// FetchBodies.
			FetchBodies(cur, cur.Articles.Where(a => !a.Is(AF.Read) && !a.Is(AF.Ignore)).ToList());
		}

		void StopTasks()
		{
			Tasks.CancelAll();
			SetMessage(Lang.T("msg_stopped"));
		}

		void ToggleOffline()
		{
			if (!Tasks.Offline) {
				// Open connections are closed before offline mode is switched on.
				Tasks.DisconnectAll();
				Tasks.Offline = true;
			} else Tasks.Offline = false;
			UpdateStatus();
		}

		string AskPassword(ServerConfig s)
		{
			string result = null;
			// Invoke runs the dialog on the form's thread and waits for it; a cancelled dialog
			// leaves the result null.
			Invoke((Action)(() => {
				result = Dialogs.InputBox(this, Lang.T("dlg_password"), string.Format(Lang.T("prompt_password"), s.Host, s.User), "", true);
			}));
			return result;
		}

		void OnTaskError(Exception e)
		{
			if (closing || IsDisposed) return;
			SetMessage(Lang.T("msg_error") + ": " + e.Message);
			// Authentication and permission refusals are worth a dialog
			if (e is NntpException ne && (ne.Code == 481 || ne.Code == 482 || ne.Code == 502)) {
				Dialogs.Error(this, e.Message);
				return;
			}
			// Other NNTP responses only reach the status line; non-NNTP errors get a dialog unless
			// working offline.
			if (!(e is NntpException) && !Tasks.Offline)
				Dialogs.Error(this, Lang.T("msg_neterror") + "\n\n" + e.Message);
		}

		// === Flags =======================================================

		void Changed(bool rebuild = true)
		{
			if (cur == null) return;
			cur.Dirty = true;
			cur.UpdateCounts();
			// A rebuild recreates the rows; without it the list is only repainted.
			if (rebuild) BuildRows(true);
			else list.Invalidate();
			RefreshTreeCounts();
		}

		void MarkRead(IEnumerable<Article> arts, bool read, bool rebuild = true)
		{
			bool any = false;
			foreach (Article a in arts) {
				if (a.Is(AF.Read) != read) {
					a.Set(AF.Read, read);
					any = true;
				}
				// Cross-posted copies are marked read elsewhere even when this article was already
				// read.
				if (read && a.Is(AF.Cross)) CrossPosts.MarkRead(a.MsgId);
			}
			// Rows are rebuilt only when a show filter is active, since with All the set of rows
			// does not change.
			if (any) Changed(rebuild && Cfg.Show != ShowFilter.All);
		}

		void MarkAllGroupsRead()
		{
			// Changed is not used here, so each store is marked dirty and recounted in the loop.
			if (!Dialogs.Confirm(this, Lang.T("confirm_allread"))) return;
			foreach (GroupInfo gi in Cfg.Groups.ToList()) {
				GroupStore st = GetStore(gi);
				if (st == null) continue;
				foreach (Article a in st.Articles) {
					if (a.Is(AF.Read)) continue;
					a.Set(AF.Read, true);
					st.Dirty = true;
					if (a.Is(AF.Cross)) CrossPosts.MarkRead(a.MsgId);
				}
				st.UpdateCounts();
			}
			BuildRows(true);
			RefreshTreeCounts();
		}

		void DeleteBodies()
		{
			var withBody = Targets(true).Where(a => a.Is(AF.HasBody)).ToList();
			if (withBody.Count == 0 || cur == null) return;
			foreach (Article a in withBody) {
				a.Set(AF.HasBody, false);
				// A body offset of -1 with length 0 means no stored body.
				a.BodyOff = -1;
				a.BodyLen = 0;
			}
			if (shown != null && withBody.Contains(shown))
				body.ShowInfo(shown, Lang.T("body_notretrieved"));
			Changed(false);
			cur.Save();
			// The store is saved before being compacted.
			cur.Compact(false);
		}

		void UnmarkSelected()
		{
			foreach (Article a in Targets(true)) a.Set(AF.Marked, false);
			Changed(false);
		}

		void MarkAvailable()
		{
			foreach (Article a in Targets(true)) a.Set(AF.Unavailable, false);
			Changed(false);
		}

		void ToggleRead()
		{
			var arts = Targets(true);
			if (arts.Count == 0) return;
			// The first target decides for all: if it is unread, every target becomes read.
			MarkRead(arts, !arts[0].Is(AF.Read), false);
		}

		void MarkThreadRead()
		{
			Article a = FocusedArticle;
			if (a == null) return;
			// The whole thread from its root is marked read, then focus moves to the next thread
			// with unread articles.
			MarkRead(a.Root.Subtree(), true, false);
			NextUnreadThread();
		}

		void MarkGroupRead(bool read)
		{
			if (cur == null) return;
			MarkRead(cur.Articles, read, true);
			// Marking read always rebuilds, even with the All filter or when no flag changed.
			if (read) BuildRows(true);
		}

		void ToggleFlag(AF flag)
		{
			var arts = Targets(true);
			if (arts.Count == 0) return;
			bool on = !arts[0].Is(flag);
			foreach (Article a in arts) a.Set(flag, on);
			Changed(false);
		}

		void ToggleThreadFlag(AF flag, bool whole = true)
		{
			Article focused = FocusedArticle;
			if (focused == null) return;
			bool wasUnread = !focused.Is(AF.Read);
			// With whole set each selected article stands for its thread root, and Distinct keeps
			// each thread once.
			var heads = Targets(true).Select(x => whole ? x.Root : x).Distinct().ToList();
			// The new state comes from the focused article or its root, not from each target.
			bool on = !(whole ? focused.Root : focused).Is(flag);
			foreach (Article head in heads) {
				foreach (Article a in head.Subtree()) {
					a.Set(flag, on);
					// Watch and ignore exclude each other
					if (on) a.Set(flag == AF.Watch ? AF.Ignore : AF.Watch, false);
					// Ignoring a thread also marks all of its articles read.
					if (on && flag == AF.Ignore) a.Set(AF.Read, true);
					// Watching marks unread articles without a body for retrieval.
					if (on && flag == AF.Watch && !a.Is(AF.HasBody) && !a.Is(AF.Read)) a.Set(AF.Marked, true);
				}
			}
			// Ignore always skips ahead when the option is on; another flag skips only when the
			// focused article was unread and had no body.
			bool skip = on && Cfg.WatchIgnoreSkips && (flag == AF.Ignore || wasUnread && !focused.Is(AF.HasBody));
			// The next unread is looked for from the focused row before the rebuild drops it.
			Changed(!skip);
			if (skip) { NextUnread(); BuildRows(true); }
		}

		void ShowFullThread()
		{
			Article a = FocusedArticle;
			if (a == null || cur == null) return;
			// Calling this again on the same thread turns the whole-thread view off.
			fullThread = fullThread == a.Root ? null : a.Root;
			if (a.Root.Children != null) a.Root.Set(AF.Expanded, true);
			BuildRows(true);
			SelectArticle(a);
		}

		void DeleteSelected()
		{
			var arts = Targets(true);
			if (arts.Count == 0 || cur == null) return;
			// The focused index is kept so focus lands on the same position, clamped to the last
			// row.
			int row = list.FocusedRow;
			if (shown != null && arts.Contains(shown)) {
				shown = null;
				body.Clear();
			}
			cur.Remove(arts);
			BuildRows(false);
			if (rows.Count > 0) list.FocusedRow = Math.Min(row, rows.Count - 1);
			RefreshTreeCounts();
		}

		// === Navigation ==================================================

		IEnumerable<Article> ThreadOrder()
		{
			if (cur == null) yield break;
			// Unthreaded, the order is just the listed rows; threaded, it covers every sorted
			// root's subtree, collapsed or filtered out, so callers test Pass through IsUnread.
			if (!Cfg.Threaded) {
				foreach (Row r in rows) yield return r.A;
				yield break;
			}
			var roots = cur.Roots.ToList();
			roots.Sort(SortComparer());
			foreach (Article root in roots)
				foreach (Article a in root.Subtree())
					yield return a;
		}

		bool IsUnread(Article a) => !a.Is(AF.Read) && !a.Is(AF.Ignore) && Pass(a);

		void SelectArticle(Article a)
		{
			if (a == null) return;
			// A collapsed thread is expanded first so the article has a row to select.
			if (Cfg.Threaded && a.Parent != null && !a.Root.Is(AF.Expanded)) {
				a.Root.Set(AF.Expanded, true);
				cur.Dirty = true;
				BuildRows(true);
			}
			int idx = rows.FindIndex(r => r.A == a);
			// An article with no row is left unselected.
			if (idx < 0) return;
			list.FocusedRow = idx;
			list.EnsureVisibleCentered(idx);
		}

		void NextUnread()
		{
			var order = ThreadOrder().ToList();
			Article focused = FocusedArticle;
			int start = focused == null ? -1 : order.IndexOf(focused);
			// Searches after the focused article, then wraps to the start; with 10 articles and
			// focus at 6, it checks 7 to 9, then 0 to 5.
			for (int i = start + 1; i < order.Count; i++)
				if (IsUnread(order[i])) { SelectArticle(order[i]); return; }
			for (int i = 0; i < Math.Max(0, start); i++)
				if (IsUnread(order[i])) { SelectArticle(order[i]); return; }
			// No unread article here moves on to another group.
			NextUnreadGroup();
		}

		void NextUnreadThread()
		{
			var order = ThreadOrder().ToList();
			Article focused = FocusedArticle;
			Article root = focused?.Root;
			// Does not wrap, and skips articles in the focused article's thread.
			for (int i = (focused == null ? -1 : order.IndexOf(focused)) + 1; i < order.Count; i++)
				if (order[i].Root != root && IsUnread(order[i])) { SelectArticle(order[i]); return; }
			NextUnreadGroup();
		}

		void NextUnreadBody()
		{
			bool Ok(Article a) => IsUnread(a) && a.Is(AF.HasBody);

			var order = ThreadOrder().ToList();
			int start = FocusedArticle == null ? -1 : order.IndexOf(FocusedArticle);
			for (int i = start + 1; i < order.Count; i++)
				if (Ok(order[i])) { SelectArticle(order[i]); return; }
			for (int i = 0; i < Math.Max(0, start); i++)
				if (Ok(order[i])) { SelectArticle(order[i]); return; }

			// Group nodes are the children of the top-level tree nodes.
			var nodes = tree.Nodes.Cast<TreeNode>().SelectMany(s => s.Nodes.Cast<TreeNode>()).ToList();
			int here = nodes.FindIndex(n => cur != null && n.Tag == cur.Info);
			// With no group open (here is -1) every group is looked at, else every other one.
			for (int step = 1; step <= nodes.Count - (here < 0 ? 0 : 1); step++) {
				// Example: here 3 with 5 groups checks 4, 0, 1, 2; here -1 checks 0 to 4.
				GroupInfo gi = nodes[(here + step + nodes.Count) % nodes.Count].Tag as GroupInfo;
				if (gi == null || gi.Unread == 0) continue;
				GroupStore st = GetStore(gi);
				// Takes the first matching article in store order, without applying Pass.
				Article target = st?.Articles.FirstOrDefault(a => !a.Is(AF.Read) && !a.Is(AF.Ignore) && a.Is(AF.HasBody));
				if (target == null) continue;
				SelectGroupNode(gi);
				// Rows are rebuilt and the article selected only if selecting the node opened this
				// store.
				if (cur == st) {
					if (!Pass(target)) fullThread = target.Root;
					BuildRows(true);
					list.Focus();
					SelectArticle(target);
				}
				return;
			}
			SetMessage(Lang.T("msg_nounreadbody"));
		}

		void NextUnreadGroup()
		{
			// With this option on, leaving a group marks all of it read first.
			if (cur != null && Cfg.SkipMarksGroupRead) MarkRead(cur.Articles, true, false);
			var nodes = tree.Nodes.Cast<TreeNode>().SelectMany(s => s.Nodes.Cast<TreeNode>()).ToList();
			int here = nodes.FindIndex(n => n.Tag is GroupInfo g && cur != null && g == cur.Info);
			for (int step = 1; step <= nodes.Count; step++) {
				TreeNode node = nodes[(here + step + nodes.Count) % nodes.Count];
				// Only groups with unread articles other than the current one qualify.
				if (node.Tag is GroupInfo gi && gi.Unread > 0 && (cur == null || gi != cur.Info)) {
					tree.SelectedNode = node;
					list.Focus();
					// Selecting the tree node is expected to open the group, so ThreadOrder then
					// walks it.
					Article first = ThreadOrder().FirstOrDefault(IsUnread);
					if (first != null) SelectArticle(first);
					return;
				}
			}
			SetMessage(Lang.T("msg_nounread"));
		}

		void MoveRow(int delta)
		{
			if (rows.Count == 0) return;
			// Moves by delta, clamped to the first and last row.
			list.FocusedRow = Math.Max(0, Math.Min(rows.Count - 1, list.FocusedRow + delta));
		}

		void ReadNext()
		{
			// Pages down through the shown body first, and moves on only when it cannot page
			// further.
			if (shown != null && body.PageDown()) return;
			NextUnread();
		}

		void CyclePane(bool back)
		{
			var panes = new Control[] { tree, list, body.Box };
			int idx = Array.FindIndex(panes, p => p.ContainsFocus);
			// With no pane focused, counting starts at the tree, so moving forward goes to the
			// list.
			Control next = panes[((idx < 0 ? 0 : idx) + (back ? -1 : 1) + panes.Length) % panes.Length];
			if (zoomed != null && !zoomed.Contains(next) && zoomed != next) return;
			next.Focus();
		}

		void GoPane(int n)
		{
			Control target;
			switch (n) {
				case 1: target = tree; break;
				case 2: target = list; break;
				// Any number other than 1 or 2 targets the body.
				default: target = body.Box; break;
			}
			if (zoomed != null && !zoomed.Contains(target) && zoomed != target) ToggleZoom(zoomed);
			target.Focus();
		}

		void LaunchUrl(bool copyOnly)
		{
			var m = body.FindUrl();
			if (m == null) {
				SetMessage(Lang.T("msg_nourl"));
				return;
			}
			// Trailing punctuation is stripped so a link at the end of a sentence works.
			string text = m.Value.TrimEnd('.', ',', ';', ':', ')', ']', '>', '\'', '!', '?');
			string url = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + text : text;
			body.Box.Select(m.Index, text.Length);
			// A clipboard failure stops only a copy-only request; opening the link goes on.
			try { Clipboard.SetText(url); } catch (Exception ex) { if (copyOnly) { SetMessage(ex.Message); return; } }
			if (copyOnly) {
				SetMessage(string.Format(Lang.T("msg_urlcopied"), url));
				return;
			}
			// Links that are not absolute, or that point at files or UNC paths, are refused.
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.IsFile || uri.IsUnc) {
				SetMessage(Lang.T("msg_nourl"));
				return;
			}
			try { Process.Start(uri.AbsoluteUri); }
			catch (Exception e) { Dialogs.Error(this, e.Message); }
		}

		// === Post / Mail =================================================

		ServerConfig CurServer => cur?.Server ?? (tree.SelectedNode?.Tag as ServerConfig) ?? Cfg.Servers.FirstOrDefault();

		bool CheckIdentity()
		{
			if (!string.IsNullOrWhiteSpace(Cfg.IdentityFor(CurServer, cur?.Info.Name).Email)) return true;
			Dialogs.Error(this, Lang.T("msg_noidentity"));
			// Opens the options at page 2, then checks again whether an email address is now set.
			ShowOptions(2);
			return !string.IsNullOrWhiteSpace(Cfg.IdentityFor(CurServer, cur?.Info.Name).Email);
		}

		void PostNew()
		{
			ServerConfig srv = CurServer;
			if (srv == null || !CheckIdentity()) return;
			new ComposeForm(srv, cur?.Info.Name ?? "", "", "", "", "", null).Show(this);
		}

		void FollowUp() => FollowUp(true);

		void FollowUp(bool quote)
		{
			Article a = FocusedArticle;
			if (a == null || cur == null || !CheckIdentity()) return;
			string raw = cur.ReadBody(a);
			if (raw == null) {
				Dialogs.Error(this, Lang.T("msg_needbody"));
				return;
			}
			ParsedArticle parsed = Mime.Parse(raw);
			string groups = parsed.Header("Followup-To");
			// A Followup-To of "poster" is replaced by the article's Newsgroups, and an empty
			// result falls back to the open group.
			if (groups.Length == 0 || groups.Equals("poster", StringComparison.OrdinalIgnoreCase))
				groups = parsed.Header("Newsgroups");
			if (groups.Length == 0) groups = cur.Info.Name;

			string subject = a.Subject;
			// Replies get "Re: " once; a subject already starting with it is kept as is.
			if (!subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase))
				subject = "Re: " + Mime.NormalizeSubjectKeepCase(subject);

			// Keep the References header within bounds by dropping the oldest ids after the first
			string refs = (parsed.Header("References") + " " + a.MsgId).Trim();
			var ids = refs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			while (string.Join(" ", ids).Length > 900 && ids.Count > 2) ids.RemoveAt(1);
			refs = string.Join(" ", ids);

			// Selected text in the shown body is quoted instead of the full article text.
			string quoted = Quote(shown == a && body.Current != null && body.Box.SelectionLength > 0
				? body.Box.SelectedText.Replace("\r", "")
				: parsed.Text);
			// Placeholders in the attribution template are filled from the article and the open
			// group.
			string attribution = (string.IsNullOrEmpty(Cfg.Attribution) ? Lang.T("attribution_default") : Cfg.Attribution)
				.Replace("{name}", a.Author)
				.Replace("{date}", a.Date.ToLocalTime().ToString("g"))
				.Replace("{email}", Mime.FromAddress(a.From))
				.Replace("{subject}", a.Subject)
				.Replace("{group}", cur.Info.Name);
			// Without quoting, the reply starts with empty text.
			string text = quote ? attribution + "\r\n" + quoted + "\r\n\r\n" : "";
			new ComposeForm(cur.Server, groups, subject, refs, text, "", null).Show(this);
		}

		public void SendOutbox()
		{
			var queued = Outbox.Queued().ToList();
			if (queued.Count == 0) {
				SetMessage(Lang.T("msg_outboxempty"));
				return;
			}
			// Each queued item is sent in turn with false as the second argument.
			foreach (OutboxItem item in queued) SendOutboxItem(item, false);
		}
	}
}
