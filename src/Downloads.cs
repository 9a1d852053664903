using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Matahari
{
    // Article download. One DownloadJob = one thing the user asked for: a post, a binary set,
    // a series of episodes, a folder, or a Message-ID that did not arrive. Each job keeps its
    // own list of segments and its own small state file — so a job can be paused, resumed or
    // abandoned without touching any other download, and a crash at any point loses at most the
    // segment that was in flight. Nothing is kept in memory as the whole set at once.
    public static class Downloads
    {
        /// <summary>
        /// Guarded by sync wherever it is read or changed here; Kick, Take, CheckFinished and
        /// ForSet all take the lock before walking it.
        /// </summary>
        public static readonly List<DownloadJob> Jobs = new List<DownloadJob>();
        static readonly object sync = new object();

        public static event Action Changed;
        private static void Notify()
        {
            // Raised on the UI thread through Tasks.Ui, so handlers may touch controls; the null
            // test is repeated there because a handler can detach in between.
            if (Changed != null) Tasks.Ui(delegate { if (Changed != null) Changed(); });
        }

        public static string Root
        {
            get
            {
                // The folder is created on every read, so callers never see it missing even if it
                // was deleted while running.
                string d = Path.Combine(Cfg.DataDir, "downloads");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        // ------------------------------------------------------------------ persistence

        // Load the list on startup. Segments that were mid-flight when the program stopped are
        // reset to pending; segments that already landed on disk are left alone.
        public static void Load()
        {
            lock (sync)
            {
                Jobs.Clear();
                foreach (string file in Directory.GetFiles(Root, "*.job").OrderBy(x => x))
                {
                    try
                    {
                        DownloadJob j = Read(file);
                        // A job stopped mid-transfer or mid-assembly goes back to Queued so Kick
                        // picks it up again; assembly will be started afresh by CheckFinished.
                        if (j.State == DlState.Running || j.State == DlState.Assembling) j.State = DlState.Queued;
                        if (j.State != DlState.Completed)
                            foreach (DlSegment s in j.Segments)
                                if (s.State == 1 && !File.Exists(j.SegPath(s))) s.State = 0;
                        Jobs.Add(j);
                    }
                    catch (Exception ex) { Tasks.Log("download list " + Path.GetFileName(file) + ": " + ex.Message); }
                }
                // Work folders whose job is gone are dead weight.
                foreach (string dir in Directory.GetDirectories(Root))
                {
                    // Compared case-insensitively because Windows paths are; a folder whose job
                    // file failed to load is treated as orphaned and deleted too.
                    if (!Jobs.Any(j => j.WorkDir.Equals(dir, StringComparison.OrdinalIgnoreCase)))
                        try { Directory.Delete(dir, true); } catch { }
                }
            }
        }

        static DownloadJob Read(string file)
        {
            DownloadJob j = new DownloadJob { Id = Path.GetFileNameWithoutExtension(file) };
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                int i = raw.IndexOf('=');
                // Lines with no key, or starting with '=', are skipped, so a stray line never ends
                // the read.
                if (i <= 0) continue;
                string k = raw.Substring(0, i), v = raw.Substring(i + 1);
                switch (k)
                {
                    case "Name": j.Name = v; break;
                    case "Server": j.ServerId = v; break;
                    case "Groups": j.Groups = v; break;
                    case "State": Enum.TryParse(v, out j.State); break;
                    case "Error": j.Error = v; break;
                    case "Out": j.OutPath = v; break;
                    case "Size": long.TryParse(v, out j.Size); break;
                    // Written as eight hex digits by Save; an unparsable value leaves FileCrc
                    // unset, so the assembled file is simply not checked.
                    case "Crc": uint c; if (uint.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out c)) j.FileCrc = c; break;
                    // Stored as DateTime ticks, for example 638000000000000000, to round-trip
                    // without any culture.
                    case "Created": long t; if (long.TryParse(v, out t)) j.Created = new DateTime(t); break;
                    case "Force": j.Force = v == "1"; break;
                    case "Seg":
                        string[] p = v.Split('\t');
                        // Shorter lines are dropped; int.Parse here throws on bad numbers, which
                        // makes Load log and skip the whole job.
                        if (p.Length >= 4)
                        {
                            DlSegment s = new DlSegment
                            {
                                Number = int.Parse(p[0], CultureInfo.InvariantCulture),
                                MsgId = p[1],
                                Bytes = long.Parse(p[2], CultureInfo.InvariantCulture),
                                State = int.Parse(p[3], CultureInfo.InvariantCulture)
                            };
                            // Older four-field lines carry no yEnc offsets; Begin stays 0, which
                            // later makes Assemble concatenate instead of placing by offset.
                            if (p.Length >= 7)
                            { long.TryParse(p[4], out s.Begin); long.TryParse(p[5], out s.End); long.TryParse(p[6], out s.Decoded); }
                            j.Segments.Add(s);
                        }
                        break;
                }
            }
            return j;
        }

        public static void Save(DownloadJob j)
        {
            StringBuilder sb = new StringBuilder();
            Action<string, object> W = (k, v) =>
                sb.Append(k).Append('=').Append(Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
            lock (sync)
            {
                // A removed job keeps no file, even when a worker still finishes one of its pieces.
                if (!Jobs.Contains(j)) return;
                W("Name", j.Name); W("Server", j.ServerId); W("Groups", j.Groups);
                W("State", j.State); W("Error", j.Error); W("Out", j.OutPath);
                W("Size", j.Size); if (j.FileCrc.HasValue) W("Crc", j.FileCrc.Value.ToString("x8"));
                W("Created", j.Created.Ticks); W("Force", j.Force ? "1" : "0");
                foreach (DlSegment s in j.Segments)
                    W("Seg", s.Number + "\t" + s.MsgId + "\t" + s.Bytes + "\t" + s.State + "\t" + s.Begin + "\t" + s.End + "\t" + s.Decoded);
                // Written whole through AtomicWrite so a crash leaves the previous job file, not a
                // half-written one.
                Util.AtomicWrite(Path.Combine(Root, j.Id + ".job"), Encoding.UTF8.GetBytes(sb.ToString()));
            }
        }

        // ------------------------------------------------------------------ control

        public static DownloadJob Add(string name, ServerConfig s, string groups, IEnumerable<(int, string, long)> segs)
        {
            DownloadJob j = new DownloadJob { Id = Cfg.NewId("d"), Name = Util.SanitizeReceivedName(name, "download.bin"), ServerId = s.Id, Groups = groups ?? "" };
            // Sorted by part number and de-duplicated on it, so the first entry for a number wins
            // and later reposts of that number are ignored.
            foreach ((int n, string m, long bytes) in segs.OrderBy(x => x.Item1))
            {
                string id = (m ?? "").Trim(); if (id.Length == 0) continue;
                // Message-IDs are kept in angle brackets, the form BODY expects.
                if (!id.StartsWith("<")) id = "<" + id + ">";
                if (!j.Segments.Any(x => x.Number == n)) j.Segments.Add(new DlSegment { Number = n, MsgId = id, Bytes = bytes });
            }
            // Checked before the job is listed or saved, so an empty request leaves no job file
            // behind.
            if (j.Segments.Count == 0) throw new InvalidOperationException(Lang.T("err_nosegments"));
            lock (sync) Jobs.Add(j);
            Save(j); Notify(); Kick();
            return j;
        }

        public static void Pause(DownloadJob j)
        {
            // Running workers notice the pause because Take only hands out segments of active
            // jobs; a segment already in flight still finishes.
            if (!j.Active) return;
            j.State = DlState.Paused; Save(j); Notify();
        }

        public static void Resume(DownloadJob j)
        {
            if (j.State == DlState.Completed) return;
            j.State = DlState.Queued; j.Error = ""; Save(j); Notify(); Kick();
        }

        // Retry only the pieces that never arrived. serverId may point at a different server.
        public static void Retry(DownloadJob j, string serverId = null)
        {
            // States: 0 pending, 1 on disk, 2 not returned by the server, 3 gone or undecodable.
            // Landed segments are kept.
            foreach (DlSegment s in j.Segments) if (s.State == 2 || s.State == 3) s.State = 0;
            if (serverId != null) j.ServerId = serverId;
            // Force is cleared so a retried job with holes stops as Incomplete again instead of
            // assembling with gaps.
            j.Force = false; Resume(j);
        }

        public static void Remove(DownloadJob j)
        {
            j.State = DlState.Failed;
            // Setting Failed first stops Take from handing out further segments of this job to
            // running workers.
            lock (sync) Jobs.Remove(j);
            try { File.Delete(Path.Combine(Root, j.Id + ".job")); } catch { }
            // The download jobs and the assemble job may still hold the files open for a moment.
            new Thread(delegate () { Thread.Sleep(1500); try { if (Directory.Exists(j.WorkDir)) Directory.Delete(j.WorkDir, true); } catch { } }) { IsBackground = true }.Start();
            Notify();
        }

        public static void ForceAssemble(DownloadJob j)
        {
            j.Force = true; j.State = DlState.Queued; Save(j);
            // With Force set, CheckFinished assembles even with missing pieces, provided nothing
            // is pending or busy.
            CheckFinished(j);
        }

        // ------------------------------------------------------------------ transfer

        // One worker thread per free connection on every server that has waiting segments.
        public static void Kick()
        {
            if (Tasks.Offline) return;
            List<string> servers;
            lock (sync) servers = Jobs.Where(j => j.Active && j.Pending > 0).Select(j => j.ServerId).Distinct().ToList();
            foreach (string sid in servers)
            {
                ServerConfig s = Cfg.Server(sid); if (s == null) continue;
                // A MaxConnections below 1 still gets one connection; each slot is a separate
                // named worker, dl1, dl2 and so on.
                for (int i = 1; i <= (s.MaxConnections < 1 ? 1 : s.MaxConnections); i++)
                {
                    ServerWorker w = Tasks.Worker(s, "dl" + i);
                    // A slot already working or with queued work is skipped, so repeated Kick
                    // calls never stack up pulls.
                    if (w.Current != null || w.Pending > 0) continue;
                    ServerConfig server = s;
                    w.Enqueue(new Job { Text = Lang.T("task_download"), Run = (c, ctx) => Pull(server, c, ctx), OnError = e => { if (!(e is OperationCanceledException)) Tasks.Log("download: " + e.Message); } });
                    Tasks.Offline = false;
                }
            }
        }

        // Hand out the next pending segment of a server. Atomic.
        static (DownloadJob, DlSegment) Take(string serverId)
        {
            lock (sync)
                foreach (DownloadJob j in Jobs.Where(x => x.Active && x.ServerId == serverId))
                {
                    DlSegment s = j.Segments.FirstOrDefault(x => x.State == 0 && !x.Busy);
                    // Busy is set under the lock, so two connections never fetch the same segment.
                    if (s != null) { s.Busy = true; if (j.State == DlState.Queued) j.State = DlState.Running; return (j, s); }
                }
            return (null, null);
        }

        static void Pull(ServerConfig s, NntpConnection c, JobContext ctx)
        {
            string slot = null;
            while (true)
            {
                ctx.Token.ThrowIfCancellationRequested();
                (DownloadJob j, DlSegment seg) = Take(s.Id);
                if (j == null) return;
                try
                {
                    ctx.Progress(Lang.T("task_download") + " " + j.Name + "  " + (int)(j.Progress * 100) + "%");
                    // NNTP has no "open an article by Message-ID into a group" command. BODY <id>
                    // fetches the body regardless of the current group, so the group here only has
                    // to be a valid one for the few servers that insist on one being selected.
                    if (slot == null && j.Groups.Length > 0)
                    {
                        try { c.Group(j.Groups.Split(',')[0].Trim()); slot = j.Groups; }
                        catch (NntpException) { slot = ""; }
                    }
                    Fetch(c, j, seg);
                }
                catch (IOException ioex) when (IsDiskFull(ioex))
                {
                    // Out of space: more connections fetching into the same full disk achieve
                    // nothing. Put everything back, say so once, and stop until the user acts.
                    seg.Busy = false;
                    lock (sync)
                        foreach (DownloadJob job in Jobs.Where(x => x.Active))
                        { job.State = DlState.Paused; job.Error = Lang.T("err_diskfull"); Save(job); }
                    Notify(); break;
                }
                catch (NntpException e) when (e.Code != 400 && e.Code != 480 && e.Code != 502 && e.Code != 503)
                {
                    seg.State = 3; // gone: 430 and friends — never comes back
                    Tasks.Log("download " + seg.MsgId + ": " + e.Message);
                }
                catch { seg.Busy = false; throw; }
                seg.Busy = false;
                Save(j);
                Notify();
                CheckFinished(j);
            }
        }

        static bool IsDiskFull(IOException e)
            => (e.HResult & 0xFFFF) == 0x70 || (e.HResult & 0xFFFF) == 0x27;

        static void Fetch(NntpConnection c, DownloadJob j, DlSegment seg)
        {
            // Collect the raw body, then decode from memory.
            List<byte[]> lines = new List<byte[]>();
            long raw = 0;
            // Counted with two bytes per line for CRLF; the body is capped at 64 MiB (MaxArticleBytes).
            bool ok = c.Body(seg.MsgId, l => { lines.Add(l); raw += l.Length + 2; });
            lock (recent) recent.Enqueue((DateTime.Now, raw));
            if (!ok) { seg.State = 2; return; }

            Directory.CreateDirectory(j.WorkDir);
            string path = j.SegPath(seg), partPath = path + ".tmp";
            bool good;
            using (FileStream fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                // A line beginning "=yb" that is longer than seven bytes marks yEnc; otherwise the
                // body is tried as UUencode.
                bool yenc = lines.Any(l => l.Length > 7 && l[0] == '=' && l[1] == 'y' && l[2] == 'b');
                if (yenc)
                {
                    YEncDecoder d = new YEncDecoder(fs);
                    foreach (byte[] l in lines) d.Feed(l);
                    good = d.Ok;
                    seg.Begin = d.Begin; seg.End = d.End; seg.Decoded = d.Written;
                    lock (sync)
                    {
                        if (d.Size > 0 && j.Size <= 0) j.Size = d.Size;
                        // The whole-file checksum travels in the last part's trailer; it is
                        // recorded here and the assembled file is checked against it.
                        if (d.FileCrc.HasValue && (d.Total <= 1 || d.Part == d.Total)) j.FileCrc = d.FileCrc;
                        if (d.Name.Length > 0 && (j.Name.Length == 0 || j.Name == "download.bin")) j.Name = Util.SanitizeReceivedName(d.Name, "attachment.bin");
                    }
                }
                else
                {
                    // UUencoded postings: detected per segment, and the file name they carry is
                    // adopted for the job exactly as yEnc names are.
                    UUDecoder d = new UUDecoder(fs, false);
                    foreach (byte[] l in lines) d.Feed(l);
                    good = d.Written > 0;
                    seg.Decoded = d.Written;
                    if (d.Name.Length > 0 && (j.Name.Length == 0 || j.Name == "download.bin")) j.Name = Util.SanitizeReceivedName(d.Name, "attachment.bin");
                }
                // Flushed to disk before the rename, so a segment file that exists is complete.
                fs.Flush(true);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(partPath, path);
            // An undecodable body is marked 3, gone, not retried, but its file is still kept.
            seg.State = good ? 1 : 3;
        }

        // ------------------------------------------------------------------ assembly

        static void CheckFinished(DownloadJob j)
        {
            lock (sync)
            {
                // Only the call that takes the job out of Running starts an assemble job.
                if (!Jobs.Contains(j) || j.Pending > 0 || j.Segments.Any(x => x.Busy)) return;
                if (j.State != DlState.Running && j.State != DlState.Queued) return;
                // Also stops when nothing usable landed at all, unless forced.
                if (j.Missing > 0 || j.Segments.All(x => x.State != 1 && x.State != 3))
                    if (!j.Force) { j.State = DlState.Incomplete; j.Error = string.Format(Lang.T("dl_missing"), j.Missing, j.Segments.Count); Save(j); Notify(); return; }
                j.State = DlState.Assembling;
            }
            Save(j); Notify();
            new Thread(() => Assemble(j)) { IsBackground = true, Name = "assemble" }.Start();
        }

        // Write the decoded pieces into one file named as the poster intended, keep yEnc's part
        // boundaries so the result is byte-identical to what the poster encoded, then check it
        // against the whole-file CRC32.
        public static void Assemble(DownloadJob j)
        {
            string partial = null;
            try
            {
                string folder = Cfg.DownloadFolder;
                Directory.CreateDirectory(folder);
                // A segment the server refused (state 3 without a file) has nothing to place.
                var segs = j.Segments.Where(s => s.State == 1 || s.State == 3 && File.Exists(j.SegPath(s))).OrderBy(s => s.Number).ToList();
                // Offsets are used only when every piece has a yEnc Begin and the total size is
                // known; Begin is 1-based.
                bool byBegin = segs.All(s => s.Begin > 0) && j.Size > 0;
                long need = byBegin ? j.Size : segs.Sum(s => new FileInfo(j.SegPath(s)).Length);
                // One extra MiB of headroom; the HRESULT built here is recognised as disk full by
                // its low word 0x70.
                if (Util.FreeSpace(folder) < need + (1 << 20))
                    throw new IOException(Lang.T("err_diskfull"), unchecked((int)0x80070070));
                if (j.OutPath.Length > 0 && File.Exists(j.OutPath) && j.State != DlState.Completed)
                    try { File.Delete(j.OutPath); } catch { }
                string outPath = Util.SafePathIn(folder, j.Name, true);
                partial = outPath + ".matahari-part";
                byte[] buf = new byte[1 << 16];
                using (FileStream o = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    // Pre-sizing leaves holes from missing pieces as zeros at their proper
                    // offsets.
                    if (byBegin) o.SetLength(j.Size);
                    foreach (DlSegment s in segs)
                    {
                        if (byBegin) o.Seek(s.Begin - 1, SeekOrigin.Begin);
                        using (FileStream f = new FileStream(j.SegPath(s), FileMode.Open, FileAccess.Read))
                        {
                            // Data reaching past the declared size is cut off, for example Size
                            // 1000 and Begin 901 allow at most 100 bytes.
                            long left = byBegin ? Math.Max(0, j.Size - (s.Begin - 1)) : long.MaxValue;
                            int r;
                            while ((r = f.Read(buf, 0, buf.Length)) > 0 && left > 0)
                            { int n = (int)Math.Min(r, left); o.Write(buf, 0, n); left -= n; }
                        }
                    }
                    o.Flush(true);
                }
                bool crcBad = false;
                // The CRC is checked only with no pieces missing, since a gap would always fail
                // it.
                if (j.FileCrc.HasValue && j.Missing == 0)
                    crcBad = Crc32.ComputeFile(partial) != j.FileCrc.Value;
                // The file gets its final name only when complete, so a crash leaves just the
                // .matahari-part file.
                File.Move(partial, outPath); partial = null;
                Util.MarkOfTheWeb(outPath, "news:" + j.Groups.Split(',').FirstOrDefault());
                j.OutPath = outPath;
                j.State = j.Missing > 0 ? DlState.Incomplete : (crcBad || j.Damaged > 0) ? DlState.Corrupt : DlState.Completed;
                j.Error = j.State == DlState.Completed ? "" : (j.State == DlState.Incomplete ? string.Format(Lang.T("dl_savedgaps"), j.Missing) : Lang.T(crcBad ? "dl_crcbad" : "dl_damaged"));
                Save(j);
                if (j.State == DlState.Completed)
                    try { Directory.Delete(j.WorkDir, true); } catch { }   // keep them if anything is wrong
                Tasks.Log("Download " + j.State + ": " + outPath);
            }
            catch (Exception e)
            {
                if (partial != null) try { File.Delete(partial); } catch { }
                j.State = DlState.Failed; j.Error = e.Message; Save(j);
                Tasks.Log("Download failed: " + j.Name + ": " + e.Message);
            }
            Notify();
        }

        public static DownloadJob ForSet(BinarySet set)
        {
            // A job is matched to a set by the Message-ID of its first segment.
            lock (sync) return Jobs.FirstOrDefault(j => j.Segments.Count > 0 && set.Segments().Any(p => p.Item2.MsgId == j.Segments[0].MsgId));
        }

        // A sliding 5-second window, updated by every transfer.
        static readonly Queue<(DateTime at, long bytes)> recent = new Queue<(DateTime, long)>();
        public static double BytesPerSecond
        {
            get
            {
                lock (recent)
                {
                    DateTime since = DateTime.Now.AddSeconds(-5);
                    while (recent.Count > 0 && recent.Peek().at < since) recent.Dequeue();
                    // Bytes over the last five seconds divided by 5, for example 10 MB gives 2 MB
                    // per second.
                    return recent.Sum(x => x.bytes) / 5.0;
                }
            }
        }
    }
}
