/*
 * Handles the main form's work on posts and their files: printing the shown post, listing binary
 * sets and inline attachments, queueing downloads, NZB import and export, zip extraction, PAR2
 * checks and saving stores. SetsOf builds a BinarySet map per GroupStore and caches it against the
 * store's Version; SetOf and ShowAttachments read that map. ShowAttachments turns sets and inline
 * attachments into rows whose actions lead to StartSetDownload, SaveInline or OpenInline, and the
 * last two decode through DecodeTo. Downloads.Changed calls back into OnDownloadsChanged, which
 * refreshes both the status label and the attachment pane so row states follow job progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Matahari
{
    public partial class MainForm : Form
    {
        #region Printing
        /// <summary>
        ///  Print the shown post.
        /// </summary>
        private void PrintMessage()
        {
            // Printing needs both the body pane's current content and the shown article; if either
            // is missing, nothing happens.
            if (body.Current == null || shown == null) return;
            string doc = "From: " + shown.From + "\nSubject: " + shown.Subject +
                         "\nDate: " + shown.Date.ToLocalTime().ToString("f") + "\n\n" + body.Current.Text;
            // The PrintPage handler captures this queue and every page shares it, so each page
            // starts at whatever line the previous page left at the head.
            var lines = new Queue<string>(doc.Split('\n'));
            using (var pd = new PrintDocument())
            {
                pd.DocumentName = shown.Subject;
                using (var dlg = new PrintDialog { Document = pd, UseEXDialog = true })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // Print runs the PrintPage handler before it returns, so the font can be
                    // disposed right after the call.
                    var font = new Font(Cfg.FixedFont ? "Courier New" : "Arial", 10);
                    pd.PrintPage += (s, ev) =>
                    {
                        // y starts at the top margin; lineh is one line of this font, used as the
                        // smallest step so that blank lines still take vertical space.
                        float y = ev.MarginBounds.Top, lineh = font.GetHeight(ev.Graphics);
                        var fmt = new StringFormat(StringFormatFlags.LineLimit);
                        while (lines.Count > 0)
                        {
                            string line = lines.Peek();
                            // An empty line is measured as a space so it gets a real height;
                            // measuring wraps the text to the margin width, and LineLimit keeps
                            // partial rows out.
                            SizeF sz = ev.Graphics.MeasureString(line.Length == 0 ? " " : line, font, ev.MarginBounds.Width, fmt);
                            // A line that does not fit stays queued and is printed first on the
                            // next page; one taller than a whole page is printed cut at its foot.
                            if (y + sz.Height > ev.MarginBounds.Bottom && y > ev.MarginBounds.Top) break;
                            ev.Graphics.DrawString(line, font, Brushes.Black,
                                new RectangleF(ev.MarginBounds.Left, y, ev.MarginBounds.Width, sz.Height), fmt);
                            // The step is the larger of one line and the wrapped height; a line
                            // that wraps to three rows of 15.5 advances y by 46.5.
                            y += Math.Max(lineh, sz.Height);
                            lines.Dequeue();
                        }
                        // PrintPage is raised again while lines remain, each time continuing from
                        // the queue.
                        ev.HasMorePages = lines.Count > 0;
                    };
                    // A printing failure is shown as an error dialog, so the font is still
                    // disposed afterwards.
                    try { pd.Print(); } catch (Exception ex) { Dialogs.Error(this, ex.Message); }
                    font.Dispose();
                }
            }
        }
        #endregion
        #region Downloads and attachments
        /// <summary>
        /// Loads saved jobs and subscribes to their changes. dlTimer refreshes the status only
        /// while some job is running. saveTimer re-kicks the queue when the app is online and an
        /// active job still has pending segments.
        /// </summary>
        private void InitDownloads()
        {
            Downloads.Load();
            Downloads.Changed += OnDownloadsChanged;
            dlTimer.Tick += (s, e) => { if (Downloads.Jobs.Any(j => j.State == DlState.Running)) UpdateDownloadStatus(); };
            dlTimer.Start();
            saveTimer.Tick += (s, e) => { if (!Tasks.Offline && Downloads.Jobs.Any(j => j.Active && j.Pending > 0)) Downloads.Kick(); };
            AllowDrop = true;
            DragEnter += (s, e) =>
            {
                // The Copy effect is set only when at least one dropped path ends in .nzb;
                // otherwise the effect is left as it was.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Any(x => x.EndsWith(".nzb", StringComparison.OrdinalIgnoreCase)))
                    e.Effect = DragDropEffects.Copy;
            };
            DragDrop += (s, e) =>
            {
                // In a mixed drop, non-.nzb files are skipped; each .nzb file is passed by path,
                // so ImportNzb shows no open dialog.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                    foreach (var f in files.Where(x => x.EndsWith(".nzb", StringComparison.OrdinalIgnoreCase)))
                        ImportNzb(f);
            };
        }
        private void StartupChecks()
        {
            // RecoverInterrupted returns how many outbox items it recovered; only a nonzero count
            // leads to a message and to verification.
            int recovered = Outbox.RecoverInterrupted();
            if (recovered > 0)
            {
                SetMessage(string.Format(Lang.T("msg_recovered"), recovered));
                // Verification is scheduled only when online, and only for Uncertain items whose
                // server is still configured; others are left as they are.
                if (!Tasks.Offline)
                    foreach (var pending in Outbox.All().Where(i => i.State == OutState.Uncertain))
                    {
                        var s = Cfg.Server(pending.ServerId);
                        if (s != null) Posting.ScheduleVerify(pending, s);
                    }
            }
            // Active jobs left over from the last run are resumed right away.
            if (Downloads.Jobs.Any(j => j.Active)) Downloads.Kick();
            UpdateDownloadStatus();
            if (Program.RestoreMessage != null)
            {
                // The message is cleared before it is shown, so it appears once; BeginInvoke
                // delays the dialog until the message loop is running.
                string msg = Program.RestoreMessage;
                Program.RestoreMessage = null;
                BeginInvoke((Action)(() => Dialogs.Info(this, msg)));
            }
        }
        private void OnDownloadsChanged()
        {
            // Change events may still arrive after the form has closed.
            if (IsDisposed) return;
            UpdateDownloadStatus();
            // The attachment pane is rebuilt only when it is visible for a shown article in an
            // open group, so set rows show current job states.
            if (shown != null && cur != null && body.Attach.Visible)
                ShowAttachments(shown, body.RawText);
        }
        private void UpdateDownloadStatus()
        {
            // The label may not exist yet or may already be disposed.
            if (lblDownloads == null || lblDownloads.IsDisposed) return;
            var active = Downloads.Jobs.Where(j => j.Active).ToList();
            if (active.Count == 0) { lblDownloads.Visible = false; return; }
            // The percentage combines all active jobs by bytes: 300 MB done of 1200 MB shows 25.
            // Integer division truncates, and zero wanted bytes shows 0 instead of dividing by
            // zero.
            long want = active.Sum(j => j.TotalBytes), done = active.Sum(j => j.DoneBytes);
            lblDownloads.Text = string.Format(Lang.T("st_downloads"),
                active.Count, want > 0 ? (int)(done * 100 / want) : 0, Util.FormatSize((long)Downloads.BytesPerSecond));
            lblDownloads.Visible = true;
        }
        private Dictionary<string, BinarySet> SetsOf(GroupStore st)
        {
            // A cached entry is reused only while the store's Version equals the value saved with
            // it; any change rebuilds the whole map from all articles.
            if (binCache.TryGetValue(st, out var c) && c.hash == st.Version)
                return c.sets;
            var sets = BinarySet.Build(st.Articles);
            binCache[st] = (st.Version, sets);
            return sets;
        }
        private BinarySet SetOf(GroupStore st, Article a)
        {
            if (st == null || a == null) return null;
            var si = SubjectInfo.Parse(a.Subject);
            // An article qualifies if its subject parses as binary, or if it names a file and
            // exceeds BinaryInlineKB KiB. With 512 that is 524288 bytes, so a 600000-byte article
            // naming a file qualifies.
            if (!si.IsBinary && !(si.FileName.Length > 0 && a.Bytes > Cfg.BinaryInlineKB * 1024)) return null;
            return SetsOf(st).TryGetValue(BinarySet.KeyOf(a, si), out var bs) ? bs : null;
        }
        /// <summary>Whether this article is part of a binary that's worth a set.</summary>
        private static bool IsBigBinary(Article a)
        {
            // Stricter than SetOf: a binary subject counts only when it is multipart or over the
            // size limit. A named file counts once it is over the limit.
            var si = SubjectInfo.Parse(a.Subject);
            return (si.IsBinary && (si.Total > 1 || a.Bytes > Cfg.BinaryInlineKB * 1024)) ||
                   (si.FileName.Length > 0 && a.Bytes > Cfg.BinaryInlineKB * 1024);
        }
        private void ShowAttachments(Article a, string raw)
        {
            var rows = new List<AttachRow>();
            var set = SetOf(cur, a);
            // The set row is shown for multipart sets, or when no raw body is available, since
            // then it is the only way to reach the file.
            if (set != null && (set.Total > 1 || raw == null)) rows.Add(SetRow(set));
            if (raw != null)
            {
                List<AttachmentInfo> list;
                // If parsing fails, the list is empty, and the set row, if any, still shows.
                try { list = Attachments.List(raw); } catch { list = new List<AttachmentInfo>(); }
                // Multipart yEnc pieces are hidden when a multipart set row already covers them.
                // The index i is the attachment's position in this list, and the row actions pass
                // it back to Attachments.Extract.
                for (int i = 0; i < list.Count; i++)
                    if (set == null || set.Total <= 1 || list[i].Kind != BinKind.YEnc || list[i].Total <= 1)
                        rows.Add(InlineRow(raw, i, list[i]));
            }
            body.Attach.SetRows(rows);
        }
        private AttachRow SetRow(BinarySet set)
        {
            var job = Downloads.ForSet(set);
            // Without a file name, the row uses the subject of the first article in the first part
            // list.
            var row = new AttachRow { Name = set.FileName.Length > 0 ? set.FileName : set.Parts.Values.First()[0].Subject, Info = Util.FormatSize(set.Bytes) + ", " + string.Format(Lang.T("lbl_parts"), set.Total) };
            if (job != null)
            {
                // The state text comes from the localized key "dl_" plus the lower-case state
                // name. A percentage is added only while the job is active, so Progress 0.425
                // shows 42%.
                row.State = Lang.T("dl_" + job.State.ToString().ToLowerInvariant()) + (job.Active ? "  " + ((int)(job.Progress * 100)) + "%" : "");
                row.Problem = job.State == DlState.Corrupt || job.State == DlState.Incomplete || job.State == DlState.Failed;
                // Retry is offered only for stopped jobs that did not complete. Open and Folder
                // appear only once the output file exists, and they use the path as it is now.
                if (!job.Active && job.State != DlState.Completed) row.Download = () => { Downloads.Retry(job); ShowDownloads(); };
                if (File.Exists(job.OutPath)) { string p = job.OutPath; row.Open = () => OpenFile(p); row.Folder = () => ShowInFolder(p); }
            }
            else
            {
                int missing = set.Missing.Count;
                // Without a job, the state comes from the missing count; 2 missing of 40 fills
                // set_missing with 2 and 40.
                row.State = missing == 0 ? Lang.T("set_complete") : string.Format(Lang.T("set_missing"), missing, set.Total);
                row.Problem = missing > 0;
                row.Download = () => StartSetDownload(set);
            }
            return row;
        }
        private AttachRow InlineRow(string raw, int index, AttachmentInfo info)
        {
            var row = new AttachRow { Name = info.Name };
            row.Info = (info.Size >= 0 ? Util.FormatSize(info.Size) + ", " : "") + (info.Kind == BinKind.YEnc ? "yEnc" : info.Kind == BinKind.UU ? "uuencode" : info.MimeType);
            // Order of checks: a bad CRC wins, then an incomplete part ("part x of y" if
            // multipart, else truncated), then a verified CRC; otherwise it is complete with no
            // CRC to check.
            row.State = info.CrcOk == false ? Lang.T("att_crcbad") : !info.Complete ? (info.Total > 1 ? string.Format(Lang.T("att_part"), info.Part, info.Total) : Lang.T("att_truncated")) : info.CrcOk == true ? Lang.T("att_crcok") : Lang.T("att_complete");
            row.Problem = info.CrcOk == false || !info.Complete;
            // SaveAs asks for a location; Download writes straight into the download folder.
            row.SaveAs = () => SaveInline(raw, index, info.Name, true);
            row.Download = () => SaveInline(raw, index, info.Name, false);
            row.Open = () => OpenInline(raw, index, info.Name);
            return row;
        }
        /// <summary>Write the decoded attachment atomically; delete the partial file on failure.</summary>
        private string DecodeTo(string raw, int index, string path)
        {
            // Decoding goes to a sibling temp file first, so the target is replaced only once
            // extraction has finished. If Extract returns null, an IOException is thrown. On any
            // failure the temp file is deleted and the original exception is rethrown.
            string tmp = path + ".matahari-part";
            try
            {
                using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                { if (Attachments.Extract(raw, index, f) == null) throw new IOException(Lang.T("err_noattachment")); }
                // File.Move fails when the destination exists, so the old file is removed first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                // The file is tagged through Util.MarkOfTheWeb, with "news:" plus the group name
                // when a group is open.
                Util.MarkOfTheWeb(path, cur != null ? "news:" + cur.Info.Name : null);
                return path;
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }
        private void SaveInline(string raw, int index, string name, bool ask)
        {
            try
            {
                string path;
                // Cancelling the dialog returns quietly. Any error from the dialog, folder
                // creation or decoding ends in one error dialog.
                if (ask)
                {
                    // Only the suggested name is sanitized; the path the user picks is used as
                    // chosen.
                    using (var d = new SaveFileDialog { FileName = Util.SanitizeReceivedName(name), Filter = Lang.T("filter_all") + " (*.*)|*.*", InitialDirectory = Cfg.DownloadFolder })
                    { if (d.ShowDialog(this) != DialogResult.OK) return; path = d.FileName; }
                }
                else
                {
                    Directory.CreateDirectory(Cfg.DownloadFolder);
                    // The received name goes through Util.SafePathIn so the path is built inside
                    // the download folder.
                    path = Util.SafePathIn(Cfg.DownloadFolder, name);
                }
                DecodeTo(raw, index, path);
                SetMessage(string.Format(Lang.T("msg_saved"), path));
            }
            catch (Exception ex) { Dialogs.Error(this, ex.Message); }
        }
        private void OpenInline(string raw, int index, string name)
        {
            // Risky names are refused before decoding, so nothing is written.
            if (Util.IsRiskyFile(name)) { Dialogs.Error(this, string.Format(Lang.T("msg_riskyfile"), Util.SanitizeReceivedName(name))); return; }
            try
            {
                // Each open gets a new subfolder of temp\Matahari named with 8 hex characters, so
                // attachments with the same name do not overwrite files another program may still
                // hold open.
                string dir = Path.Combine(Path.GetTempPath(), "Matahari", Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(dir);
                OpenFile(DecodeTo(raw, index, Util.SafePathIn(dir, name)));
            }
            catch (Exception ex) { Dialogs.Error(this, ex.Message); }
        }
        /// <summary>Open with the default application. Scripts and executables are only shown in their folder.</summary>
        public void OpenFile(string path)
        {
            if (!File.Exists(path)) return;
            // The check is repeated on the final path, so it covers every caller, not just
            // OpenInline; a risky file is shown in Explorer instead of run.
            if (Util.IsRiskyFile(path))
            {
                Dialogs.Error(this, string.Format(Lang.T("msg_riskyfile"), Path.GetFileName(path)));
                ShowInFolder(path);
                return;
            }
            // UseShellExecute hands the file to its associated application.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Dialogs.Error(this, ex.Message); }
        }
        public static void ShowInFolder(string path)
        {
            // "/select," opens Explorer with the file highlighted; launch failures are ignored.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }
        private void StartSetDownload(BinarySet set)
        {
            // Downloads are tied to the open group's server and name, so nothing happens without
            // one.
            if (cur == null) return;
            var existing = Downloads.ForSet(set);
            // An already active job for this set brings up the download window instead of queueing
            // a duplicate.
            if (existing != null && existing.Active) { ShowDownloads(); return; }
            // An incomplete set needs confirmation, which shows the missing and total counts.
            if (set.Missing.Count > 0 && !Dialogs.Confirm(this, string.Format(Lang.T("confirm_dlmissing"), set.Missing.Count, set.Total))) return;
            try
            {
                // Segments are passed as (number, message id, bytes) tuples; a set with no file
                // name is saved as download.bin.
                Downloads.Add(set.FileName.Length > 0 ? set.FileName : "download.bin", cur.Server, cur.Info.Name,
                    set.Segments().Select(p => (p.Item1, p.Item2.MsgId, (long)p.Item2.Bytes)));
                SetMessage(string.Format(Lang.T("msg_dlqueued"), set.FileName));
            }
            catch (Exception ex) { Dialogs.Error(this, ex.Message); }
        }
        private void DownloadSelected()
        {
            if (cur == null) return;
            // SetsOf returns the same instances while the store's Version is unchanged, so
            // Distinct turns many selected articles of one set into one download.
            var sets = Targets(true).Select(a => SetOf(cur, a)).Where(s => s != null).Distinct().ToList();
            if (sets.Count == 0) { SetMessage(Lang.T("msg_nobinaries")); return; }
            foreach (var s in sets) StartSetDownload(s);
        }
        private void ShowDownloads()
        {
            // An open download window is reused; otherwise a new modeless one is opened, owned by
            // this form.
            var d = Application.OpenForms.OfType<TaskManagerForm>().FirstOrDefault();
            if (d != null) { d.ShowDownloads(); d.Activate(); return; }   // reuse the open window
            var dlg = new TaskManagerForm(this, true);
            dlg.Show(this);
        }
        public void ImportNzb(string path = null)
        {
            // A null path shows an open dialog, and cancelling it ends the import.
            if (path == null)
            {
                using (var d = new OpenFileDialog { Filter = "NZB (*.nzb)|*.nzb|" + Lang.T("filter_all") + " (*.*)|*.*" })
                { if (d.ShowDialog(this) != DialogResult.OK) return; path = d.FileName; }
            }
            // Every file in the NZB is queued on the current server, so one must be selected.
            var server = CurServer;
            if (server == null) { Dialogs.Error(this, Lang.T("msg_needserver")); return; }
            try
            {
                var files = Nzb.Parse(path);
                if (files.Count == 0) { Dialogs.Error(this, Lang.T("msg_nzbempty")); return; }
                long total = files.Sum(f => f.Bytes);
                if (!Dialogs.Confirm(this, string.Format(Lang.T("confirm_nzb"), files.Count, Util.FormatSize(total), server))) return;
                int n = 0;
                foreach (var f in files)
                {
                    n++;
                    // n counts every file from 1, named or not; an unnamed third file of show.nzb
                    // becomes show_3.bin. The file's groups are joined with commas.
                    Downloads.Add(f.FileName.Length > 0 ? f.FileName : Path.GetFileNameWithoutExtension(path) + "_" + n + ".bin",
                        server, string.Join(",", f.Groups), f.Segments.Select(x => (x.Number, x.MsgId, x.Bytes)));
                }
                SetMessage(string.Format(Lang.T("msg_nzbqueued"), files.Count));
                ShowDownloads();
            }
            catch (Exception ex) { Dialogs.Error(this, Lang.T("msg_nzbbad") + "\n\n" + ex.Message); }
        }
        private void ExportNzb(IEnumerable<BinarySet> sets = null)
        {
            if (cur == null) return;
            // Sets passed in are used as given; otherwise they come from the selected articles,
            // one per set.
            var list = (sets ?? Targets(true).Select(a => SetOf(cur, a)).Where(s => s != null).Distinct()).ToList();
            // If nothing is selected, every set in the group with at least one part is exported.
            if (list.Count == 0) list = SetsOf(cur).Values.Where(s => s.Parts.Count > 0).ToList();   // export every assembleable set
            if (list.Count == 0) { SetMessage(Lang.T("msg_nobinaries")); return; }
            // The file name is the single set's name, or else the group name, sanitized.
            using (var d = new SaveFileDialog { Filter = "NZB (*.nzb)|*.nzb", FileName = Util.SanitizeReceivedName(list.Count == 1 ? list[0].FileName : cur.Info.Name, "export") + ".nzb" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // FileMode.Create overwrites an existing file at the chosen path.
                    using (var f = new FileStream(d.FileName, FileMode.Create))
                        Nzb.Write(f, list.Select(s => Nzb.FromSet(s, cur.Info.Name)));
                    SetMessage(string.Format(Lang.T("msg_saved"), d.FileName));
                }
                catch (Exception ex) { Dialogs.Error(this, ex.Message); }
            }
        }
        /// <summary>Extract a .zip safely: no paths that escape the folder, bounded size.</summary>
        public void ExtractArchive(string path)
        {
            if (!File.Exists(path)) return;
            // Only zip archives are extracted; any other file is shown in its folder instead.
            if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            { Dialogs.Info(this, Lang.T("msg_onlyzip")); ShowInFolder(path); return; }
            try
            {
                string dest = Path.Combine(Path.GetDirectoryName(path), Util.SanitizeReceivedName(Path.GetFileNameWithoutExtension(path)));
                // An existing folder is never extracted into: "name (2)", "name (3)" and so on are
                // tried until one is free.
                for (int n = 2; Directory.Exists(dest); n++) dest = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (" + n + ")");
                int count = ExtractZip(path, dest);
                SetMessage(string.Format(Lang.T("msg_extracted"), count, dest));
                Process.Start("explorer.exe", "\"" + dest + "\"");
            }
            catch (Exception ex) { Dialogs.Error(this, ex.Message); }
        }
        /// <summary>
        /// The default limit is 20 GiB (20 × 1024³ bytes) of declared uncompressed size for the
        /// whole archive.
        /// </summary>
        public static int ExtractZip(string zipPath, string dest, long maxTotal = 21474836480L)
        {
            // The root ends with a separator, so the StartsWith check cannot match a sibling
            // folder such as "dest2".
            string root = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int count = 0;
            long total = 0;
            using (var z = ZipFile.OpenRead(zipPath))
            {
                foreach (var e in z.Entries)
                {
                    string rel = e.FullName.Replace('/', '\\');
                    // Directory entries are skipped; folders are created as files need them.
                    if (rel.EndsWith("\\")) continue;
                    // Empty and "." components are dropped, and ".." becomes null, which rejects
                    // the whole archive: "a/../b.txt" throws. Every other component is sanitized.
                    var comps = rel.Split('\\').Where(p => p.Length > 0 && p != ".").Select(p => p == ".." ? null : Util.SanitizeReceivedName(p)).ToList();
                    if (comps.Any(p => p == null)) throw new IOException(string.Format(Lang.T("err_unsafezip"), e.FullName));
                    string full = Path.GetFullPath(Path.Combine(new[] { root }.Concat(comps).ToArray()));
                    // A second check on the resolved full path rejects anything that lands outside
                    // the root.
                    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException(string.Format(Lang.T("err_unsafezip"), e.FullName));
                    total += e.Length;
                    // The budget adds up each entry's declared Length. Free space must also exceed
                    // the entry size plus 1 MiB (1048576 bytes).
                    if (total > maxTotal || Util.FreeSpace(root) < e.Length + 1048576) throw new IOException(Lang.T("err_diskfull"));
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    // CreateNew fails if the file exists, so two entries that map to the same
                    // sanitized name throw instead of overwriting.
                    using (var src = e.Open()) using (var outf = new FileStream(full, FileMode.CreateNew, FileAccess.Write))
                        src.CopyTo(outf);
                    Util.MarkOfTheWeb(full);
                    count++;
                }
            }
            return count;
        }
        private string FindPar2(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A .par2 path is used as is; otherwise the file's own folder is searched.
            if (path.EndsWith(".par2", StringComparison.OrdinalIgnoreCase)) return path;
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            // Names containing ".vol" are skipped. Files starting with the stem before its first
            // dot sort first: for movie.part01.rar the stem prefix is "movie", so movie.par2 wins.
            // With no candidates the result is null, and callers fall back to AskPar2.
            return Directory.GetFiles(dir, "*.par2")
                .Where(f => !Path.GetFileName(f).Contains(".vol"))
                .OrderByDescending(f => Path.GetFileName(f).StartsWith(stem.Split('.')[0], StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
        }
        public void Par2Verify(string path, IWin32Window owner)
        {
            string par = FindPar2(path) ?? AskPar2();
            if (par == null) return;
            // Verification runs in the background; Par2.Report formats the result, which is shown
            // as text owned by the given window.
            this.RunBackground(Lang.T("task_par2verify"),
                () => Par2.Report(Par2.Verify(par)),
                r => Dialogs.ShowText(owner, Lang.Title(Lang.T("m_par2verify")) + " - " + Path.GetFileName(par), r));
        }
        public void Par2Repair(string path, IWin32Window owner)
        {
            // Repair needs the external tool at Cfg.Par2Path; if it is missing, an error is shown
            // and options open at page 5.
            if (string.IsNullOrWhiteSpace(Cfg.Par2Path) || !File.Exists(Cfg.Par2Path))
            { Dialogs.Error(this, Lang.T("err_nopar2tool")); ShowOptions(5); return; }
            string par = FindPar2(path) ?? AskPar2();
            if (par == null) return;
            // The confirmation names both the tool and the folder it will work in.
            if (!Dialogs.Confirm(this, string.Format(Lang.T("confirm_par2repair"), Path.GetFileName(Cfg.Par2Path), Path.GetDirectoryName(par)))) return;
            this.RunBackground(Lang.T("task_par2repair"),
                () => Par2.Repair(par, Cfg.Par2Path),
                r => Dialogs.ShowText(owner, Lang.Title(Lang.T("m_par2repair")), r));
        }
        private string AskPar2()
        {
            // Cancelling returns null, which stops the calling verify or repair.
            using (var d = new OpenFileDialog { Filter = "PAR2 (*.par2)|*.par2", InitialDirectory = Cfg.DownloadFolder })
                return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
        }
        #endregion

        #region Stores and rules

        public void SaveStores()
        {
            // One bad save must not lose the rest.
            foreach (var s in stores.Values)
                try { s.Save(); } catch (Exception ex) { Tasks.Log("save " + s.Info.Name + ": " + ex.Message); }
        }
        private void ShowRules(Rule newRule = null)
        {
            // The dialog gets the preview and apply callbacks and an optional rule to start with.
            // Only OK rebuilds the score column and the rows.
            using (var dlg = new RulesForm(RulePreview, ApplyRulesNow, newRule))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                { UpdateScoreColumn(); BuildRows(true); }
        }
        #endregion
    }
}
