/*
 * Keeps one newsgroup's archive on disk as a tab-separated text index, one line per article, plus
 * a body file to which raw bodies are appended and then addressed by offset and length. Load reads
 * the index back, drops lines that fail to parse and repeated Message-IDs, clears body locations
 * that fall outside the body file, and records all of this in a Report. Add, AddLocal, WriteBody,
 * Remove and Verify change the in-memory articles and set Dirty so that Save rewrites the index.
 * Each change to the article set is followed by Rethread, which rebuilds the parent/child tree and
 * Roots. Purge and Compact drop old articles and rewrite the body file through ".new" files and a
 * ".compact" marker, which RecoverCompaction finishes or discards on the next writable Load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Matahari
{
    /// <summary>
    /// The shown members keep Articles, ByMsgId and Roots describing the same set: every add or
    /// remove updates the first two and then calls Rethread.
    /// </summary>
    public class GroupStore
    {
        public readonly ServerConfig Server;
        public readonly GroupInfo Info;

        // newsgroup "high-water" only ever increases by what we fetch
        public long High;
        /// <summary>
        /// Both values come from the index header and are written back there; Purge uses ServerLow
        /// to drop bodiless headers numbered below it.
        /// </summary>
        public long ServerLow, ServerHigh;
        /// <summary>
        /// Add and AddLocal keep this sorted by Num; local articles have Num 0, so they come first,
        /// ordered by date among themselves.
        /// </summary>
        public List<Article> Articles = new List<Article>();
        /// <summary>
        /// Used to skip known Message-IDs in Load, Add and AddLocal, and to resolve References in
        /// Rethread.
        /// </summary>
        public Dictionary<string, Article> ByMsgId = new Dictionary<string, Article>();
        public List<Article> Roots = new List<Article>();
        /// <summary>
        /// Save returns without writing while this is false.
        /// </summary>
        public bool Dirty;
        public int Version;     // bumped on re-thread so views can rebuild
        public Report LastLoad = new Report();

        /// <summary>What the recovery code found this time (shown by Verify and in the status bar).</summary>
        public class Report
        {
            /// <summary>
            /// Recovered is only ever 0 or 1; it is 1 when RecoverCompaction finished an
            /// interrupted swap.
            /// </summary>
            public int BadLines, BadBodies, Duplicates, Recovered;
            public bool HeaderBad;
            /// <summary>
            /// Stays null when no copy was needed or the copy failed.
            /// </summary>
            public string SavedCopy;               // copy of a damaged header, made before save-on-clean
            /// <summary>
            /// Any nonzero counter or the header flag makes the report unclean, which makes a
            /// writable Load mark the store dirty.
            /// </summary>
            public bool Clean => BadLines == 0 && BadBodies == 0 && Duplicates == 0 && !HeaderBad && Recovered == 0;
            /// <summary>
            /// A clean report gives an empty string; 2 bad lines and 1 duplicate give "2 bad lines;
            /// 1 duplicates; ".
            /// </summary>
            public override string ToString() =>
                (HeaderBad ? "header; " : "") +
                (BadLines > 0 ? BadLines + " bad lines; " : "") +
                (BadBodies > 0 ? BadBodies + " bad bodies; " : "") +
                (Duplicates > 0 ? Duplicates + " duplicates; " : "") +
                (Recovered > 0 ? "interrupted compaction completed; " : "");
        }

        /// <summary>
        /// Both files share one base path: the server directory combined with the group name passed
        /// through Util.SafeFileName.
        /// </summary>
        public GroupStore(ServerConfig s, GroupInfo gi)
        {
            Server = s; Info = gi;
            string b = Path.Combine(Cfg.ServerDir(s), Util.SafeFileName(gi.Name));
            idxPath = b + ".idx";
            bodPath = b + ".bod";
        }

        /// <summary>
        /// Lowest positive article number, so local articles with number 0 are ignored; 0 when
        /// there is none. Numbers 0, 17 and 12 give 12.
        /// </summary>
        public long MinNum
        {
            get
            {
                long m = 0;
                foreach (var a in Articles) if (a.Num > 0 && (m == 0 || a.Num < m)) m = a.Num;
                return m;
            }
        }

        public string IndexPath => idxPath;
        public string BodyPath => bodPath;

        /// <summary>
        /// A readOnly load skips compaction recovery, the damaged copy and the Dirty mark, so it
        /// never changes files. All state is cleared first, so repeated loads do not pile up
        /// articles.
        /// </summary>
        public void Load(bool readOnly = false)
        {
            var rep = new Report();
            Articles.Clear(); ByMsgId.Clear(); High = ServerLow = ServerHigh = 0;
            // Runs before the index is opened because it may replace both the index and the body
            // file.
            if (!readOnly) rep.Recovered = RecoverCompaction() ? 1 : 0;

            // Taken after recovery so the bounds check below uses the body file that is actually
            // in place.
            long bodLen = File.Exists(bodPath) ? new FileInfo(bodPath).Length : 0;

            if (File.Exists(idxPath))
            {
                using (var sr = new StreamReader(idxPath, Encoding.UTF8))
                {
                    string line = sr.ReadLine();
                    // Header layout is "NAIDX1", High, ServerLow, ServerHigh; a missing or
                    // unparsable field leaves its value 0.
                    if (line != null && line.StartsWith("NAIDX1"))
                    {
                        var p = line.Split('\t');
                        if (p.Length > 1) long.TryParse(p[1], out High);
                        if (p.Length > 2) long.TryParse(p[2], out ServerLow);
                        if (p.Length > 3) long.TryParse(p[3], out ServerHigh);
                    }
                    else if (line != null) rep.HeaderBad = true;

                    // A first line without the header is parsed as an article line, not lost:
                    // pending feeds it to the loop before the next read. An empty file sets
                    // nothing and loads no articles.
                    string pending = rep.HeaderBad ? line : null;
                    while (pending != null || (line = sr.ReadLine()) != null)
                    {
                        var a = ParseLine(pending ?? line);
                        pending = null;
                        if (a == null) { rep.BadLines++; continue; }   // skip the bad line, keep the rest
                        // A negative location or one reaching past the body file loses its body
                        // but keeps the article. Offset 900 and length 200 in a 1000-byte file
                        // give 1100 > 1000, so the body is cleared.
                        if (a.Is(AF.HasBody) && (a.BodyOff < 0 || a.BodyLen < 0 || a.BodyOff + a.BodyLen > bodLen))
                        {
                            a.Flags &= ~AF.HasBody; a.BodyOff = -1; a.BodyLen = 0; rep.BadBodies++;
                        }
                        // The first line with a Message-ID wins; later ones are counted and
                        // dropped.
                        if (ByMsgId.ContainsKey(a.MsgId)) { rep.Duplicates++; continue; }
                        Articles.Add(a); ByMsgId[a.MsgId] = a;
                    }
                }
                // When the header gave no High, the largest article number stands in.
                if (High == 0 && Articles.Count > 0) High = Articles.Max(x => x.Num);
            }
            // Threading runs once, after every line is in, because References can point to later
            // lines.
            Rethread();
            Dirty = false;
            // On a damaged load the old index is copied aside under a timestamped name before the
            // next Save overwrites it. Bad bodies or duplicates alone mark it dirty but make no
            // copy.
            if (!rep.Clean && !readOnly)
            {
                if (rep.HeaderBad || rep.BadLines > 0)
                {
                    rep.SavedCopy = idxPath + ".damaged-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    // A failed copy leaves SavedCopy null and does not stop the load.
                    try { File.Copy(idxPath, rep.SavedCopy, true); } catch { rep.SavedCopy = null; }
                }
                Dirty = true;               // write the repaired index on the next save
                Tasks.Log("archive " + Info.Name + ": repaired " + rep);
            }
            LastLoad = rep;
        }

        /// <summary>
        /// Field order: number, flags, date ticks, lines, bytes, body offset, body length,
        /// Message-ID, References, From, Subject, Author, then an optional score. Returns null for
        /// fewer than 12 fields, any unparsable number, ticks outside DateTime's range, or an empty
        /// Message-ID.
        /// </summary>
        static Article ParseLine(string line)
        {
            var f = line.Split('\t');
            if (f.Length < 12) return null;
            var ci = CultureInfo.InvariantCulture;
            // Reject anything out of range instead of crashing during load.
            if (!long.TryParse(f[0], NumberStyles.Integer, ci, out long num)) return null;
            if (!int.TryParse(f[1], NumberStyles.Integer, ci, out int f1)) return null;
            // The range check keeps the DateTime constructor below from throwing on bad ticks.
            if (!long.TryParse(f[2], NumberStyles.Integer, ci, out long dt) || dt < 0 || dt > DateTime.MaxValue.Ticks) return null;
            if (!int.TryParse(f[3], NumberStyles.Integer, ci, out int lines)) return null;
            if (!int.TryParse(f[4], NumberStyles.Integer, ci, out int bytes)) return null;
            if (!long.TryParse(f[5], NumberStyles.Integer, ci, out long boff)) return null;
            if (!int.TryParse(f[6], NumberStyles.Integer, ci, out int blen)) return null;
            if (f[7].Length == 0) return null;
            var a = new Article
            {
                Num = num,
                Flags = (AF)f1,
                Date = new DateTime(dt, DateTimeKind.Utc),
                Lines = lines,
                Bytes = bytes,
                BodyOff = boff,
                BodyLen = blen,
                MsgId = f[7], Refs = f[8], From = f[9], Subject = f[10], Author = f[11]
            };
            // The score column is optional, so a 12-field line, or an unparsable score, loads with
            // Score 0.
            if (f.Length > 12) int.TryParse(f[12], NumberStyles.Integer, ci, out a.Score);
            return a;
        }

        // body(a) returns the body location to record - old on a normal save, new inside compaction.
        // Columns can not contain CR/LF/TAB (fields come from the network).
        static string Clean(string s) => s == null ? "" : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>
        /// Builds the whole index as text. The optional body function chooses the offset and length
        /// written for each article; without it the article's current values are used, and Compact
        /// passes one that gives (-1, 0) for articles it did not copy.
        /// </summary>
        string IndexText(Func<Article, (long off, int len)> body = null)
        {
            var b = new StringBuilder(Articles.Count * 160);
            b.Append("NAIDX1\t").Append(High).Append('\t').Append(ServerLow).Append('\t').Append(ServerHigh).Append('\n');
            // Parent comes from the last Rethread, so a reply with the Expanded bit set is written
            // without it, while a root writes its flags unchanged.
            foreach (var a in Articles)
            {
                (long off, int len) p = body != null ? body(a) : (a.BodyOff, a.BodyLen);
                // only a root keeps its Expanded state
                b.Append(a.Num).Append('\t')
                 .Append((int)a.Flags & ~(int)AF.Expanded | (a.Parent == null ? (int)a.Flags & (int)AF.Expanded : 0)).Append('\t')
                 .Append(a.Date.Ticks).Append('\t').Append(a.Lines).Append('\t').Append(a.Bytes).Append('\t')
                 .Append(p.off).Append('\t').Append(p.len).Append('\t')
                 .Append(Clean(a.MsgId)).Append('\t').Append(Clean(a.Refs)).Append('\t').Append(Clean(a.From)).Append('\t')
                 .Append(Clean(a.Subject)).Append('\t').Append(Clean(a.Author)).Append('\t').Append(a.Score).Append('\n');
            }
            return b.ToString();
        }
        /// <summary>
        /// Counts are refreshed only after a successful write; without Dirty nothing happens at
        /// all.
        /// </summary>
        public void Save()
        {
            if (!Dirty) return;
            Util.AtomicWrite(idxPath, Encoding.UTF8.GetBytes(IndexText()));
            Dirty = false;
            UpdateCounts();
        }

        /// <summary>
        /// Unread leaves out both read and ignored articles.
        /// </summary>
        public void UpdateCounts()
        {
            Info.Total = Articles.Count;
            Info.Unread = Articles.Count(a => !a.Is(AF.Read) && !a.Is(AF.Ignore));
        }

        // ---------- fetching ----------
        public static Article FromOverview(string[] f)
        {
            // Fields follow the NNTP overview order: number, subject, from, date, Message-ID,
            // references, bytes, lines, then extra headers. Fewer than 8 fields or an unparsable
            // number give null.
            if (f.Length < 8 || !long.TryParse(f[0], out long num)) return null;
            var from = Mime.DecodeHeader(f[2]);
            var a = new Article
            {
                Num = num,
                Subject = Mime.DecodeHeader(f[1]),
                From = from,
                Author = Mime.FromName(from),
                Date = Mime.ParseDate(f[3]),
                MsgId = f[4].Trim(),
                Refs = f[5].Trim()
            };
            // Unparsable byte or line counts are left at 0.
            int.TryParse(f[6], out a.Bytes);
            int.TryParse(f[7], out a.Lines);
            // A missing Message-ID gets "<number@local>", which Verify accepts without searching
            // the body.
            if (a.MsgId.Length == 0) a.MsgId = "<" + num + "@local>";
            // Each entry containing ':' after "Xref:" counts as one group. "Xref: host a:1 b:2"
            // splits into three words, two of which contain ':', so XrefGroups is 2 and the
            // article is marked cross-posted.
            for (int i = 8; i < f.Length; i++)
                if (f[i].StartsWith("Xref:", StringComparison.OrdinalIgnoreCase))
                {
                    a.XrefGroups = f[i].Substring(5).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Count(x => x.Contains(":"));
                    if (a.XrefGroups > 1) a.Flags |= AF.Cross;
                }
            return a;
        }

        /// <summary>
        /// Returns how many articles were stored. Known Message-IDs are skipped, including a repeat
        /// later in the same list, because ByMsgId is updated as each one goes in.
        /// </summary>
        public int Add(IList<Article> list)
        {
            int added = 0;
            var fresh = new List<Article>();
            foreach (var a in list)
            {
                if (ByMsgId.ContainsKey(a.MsgId)) continue;
                // Own posts arrive already read and marked as mine.
                if (Cfg.IsMyAddress(Mime.FromAddress(a.From))) a.Flags |= AF.Read | AF.Mine;
                // A cross-post is read if CrossRead is on and another group already read it, or if
                // CrossMax is set and the post went to more groups than that.
                if (a.Is(AF.Cross) && ((Cfg.CrossRead && CrossPosts.IsRead(a.MsgId)) ||
                                       (Cfg.CrossMax > 0 && a.XrefGroups > Cfg.CrossMax))) a.Flags |= AF.Read;
                Articles.Add(a); ByMsgId[a.MsgId] = a; added++;
                fresh.Add(a);
                // High only ever grows here.
                if (a.Num > High) High = a.Num;
            }
            if (added > 0)
            {
                // Sorting and threading come before the rules, so Rules.Apply sees the new
                // articles in their threads; a failing rule is logged and does not stop the add.
                Articles.Sort((x, y) => x.Num.CompareTo(y.Num));
                Rethread();
                // rules may need threading, so run them after Rethread and save the flags
                try { Rules.Apply(this, fresh, false); } catch (Exception e) { Tasks.Log("rules: " + e.Message); }
                foreach (var a in list)
                {
                    // Replies take Ignore and Watch from their direct parent, which Rethread has
                    // just set.
                    if (a.Parent == null)                       // root: expand if the option wants it
                    { if (Cfg.ExpandThreads) a.Flags |= AF.Expanded; continue; }
                    var root = a.Parent;
                    // A reply under an ignored article becomes read and ignored.
                    if (root.Is(AF.Ignore)) { a.Flags |= AF.Read | AF.Ignore; continue; }
                    if (root.Is(AF.Watch))
                    {
                        a.Flags |= AF.Watch;
                        // With WatchRetrieve, watched replies without a body are marked so their
                        // bodies get fetched.
                        if (Cfg.WatchRetrieve && !a.Is(AF.HasBody)) a.Flags |= AF.Marked;
                    }
                }
                Dirty = true;
                UpdateCounts();
            }
            return added;
        }

        // ---------- threading (References header, then subject fallback) ----------
        public void Rethread()
        {
            // Every link is reset first, so threading is rebuilt from scratch each time.
            foreach (var a in Articles) { a.Parent = null; a.Children = null; a.Depth = 0; }
            foreach (var a in Articles)
            {
                if (a.Refs.Length == 0) continue;
                // References are tried from last to first, so the nearest known ancestor becomes
                // the parent; IsAncestor refuses a link that would close a loop. With "<a> <b>
                // <c>" and only <a> and <b> known, the parent is <b>.
                var ids = a.Refs.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = ids.Length - 1; i >= 0; i--)
                    if (ByMsgId.TryGetValue(ids[i], out var p) && p != a && !IsAncestor(a, p))
                    { Link(p, a); break; }
            }
            // Fallback: group leftover roots by normalized subject (Re:/Fwd: stripped)
            var bySubj = new Dictionary<string, Article>();
            // Leftover roots are visited oldest first, so the earliest one holding a normalized
            // subject becomes the anchor. A root is attached only if it has References or
            // normalizing changed its subject: "Re: x" with no References joins the older "x",
            // while a second plain "x" stays a root.
            foreach (var a in Articles.Where(x => x.Parent == null).OrderBy(x => x.Date))
            {
                var key = Mime.NormalizeSubject(a.Subject);
                if ((a.Refs.Length > 0 || !key.Equals(a.Subject.Trim(), StringComparison.OrdinalIgnoreCase))
                    && key.Length > 0 && bySubj.TryGetValue(key, out var first) && first != a)
                { Link(first, a); continue; }
                if (key.Length > 0 && !bySubj.ContainsKey(key)) bySubj[key] = a;
            }
            // Lets views tell that the tree was rebuilt.
            Version++;

            // Roots keep Articles order; Finish then sets every depth and each root's ThreadLast.
            Roots = Articles.Where(a => a.Parent == null).ToList();
            foreach (var r in Roots) r.ThreadLast = Finish(r, 0);
        }

        /// <summary>
        /// Walks up from node for at most 500 steps and returns true when candidateAncestor is node
        /// itself or above it; the cap bounds the walk on a very long chain.
        /// </summary>
        static bool IsAncestor(Article candidateAncestor, Article node)
        {
            int safety = 0; Article t = node;
            while (t != null && safety++ < 500) { if (t == candidateAncestor) return true; t = t.Parent; }
            return false;
        }
        /// <summary>
        /// Sets the child's parent and appends it to the parent's child list, creating the list on
        /// first use.
        /// </summary>
        static void Link(Article p, Article c)
        {
            c.Parent = p;
            (p.Children ?? (p.Children = new List<Article>())).Add(c);
        }
        /// <summary>
        /// Depth-first: sets the depth, sorts children by date, and returns the latest date in the
        /// subtree. A root at 10:00 with a child at 12:00 whose own child is at 11:00 returns
        /// 12:00.
        /// </summary>
        static DateTime Finish(Article a, int depth)
        {
            a.Depth = depth;
            DateTime last = a.Date;
            if (a.Children != null)
            {
                a.Children.Sort((x, y) => x.Date.CompareTo(y.Date));
                foreach (var c in a.Children) { var l = Finish(c, depth + 1); if (l > last) last = l; }
            }
            return last;
        }

        // ---------- body storage ----------
        public string ReadBody(Article a)
        {
            // Returns null when no body is recorded.
            if (!a.Is(AF.HasBody) || a.BodyOff < 0) return null;
            // Any failure clears HasBody in memory only; Dirty is not set, so the index keeps the
            // old location until the next save.
            try
            {
                // Sharing ReadWrite lets this read while WriteBody appends to the same file.
                using (var fs = new FileStream(bodPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var buf = new byte[a.BodyLen];
                    fs.Seek(a.BodyOff, SeekOrigin.Begin);
                    int got = 0;
                    // A short read returns only the bytes that were read, without an error.
                    while (got < buf.Length) { int n = fs.Read(buf, got, buf.Length - got); if (n <= 0) break; got += n; }
                    return NntpConnection.Latin1.GetString(buf, 0, got);
                }
            }
            catch { a.Set(AF.HasBody, false); return null; }
        }

        /// <summary>
        /// Appends the raw bytes; in Append mode the starting position is the current end of file,
        /// which becomes the body offset. Marked and Retrieving are cleared because the body is now
        /// here. Only memory changes: the new location reaches the index on the next Save.
        /// </summary>
        public void WriteBody(Article a, byte[] raw)
        {
            using (var fs = new FileStream(bodPath, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                a.BodyOff = fs.Position;
                fs.Write(raw, 0, raw.Length);
            }
            a.BodyLen = raw.Length;
            a.Flags |= AF.HasBody;
            a.Flags &= ~(AF.Marked | AF.Retrieving);
            Dirty = true;
        }

        public void Remove(IEnumerable<Article> items)
        {
            // Working on a set makes each removal a single membership test, and duplicates in
            // items count once.
            var set = new HashSet<Article>(items);
            if (set.Count == 0) return;
            Articles.RemoveAll(set.Contains);
            foreach (var a in set) ByMsgId.Remove(a.MsgId);
            Rethread(); Dirty = true; UpdateCounts();
        }

        // removes articles not kept that are older than the group's read/unread periods,
        // and headers without a body that the server no longer holds
        public int Purge(bool all = false)
        {
            // Keep articles are never purged; all removes every other one. Otherwise age is
            // checked against the group's read or unread limit, where 0 turns that limit off: with
            // PurgeReadDays 30, a read article 31 days old goes. Bodiless headers below ServerLow
            // go too.
            var now = DateTime.UtcNow;
            var gone = Articles.Where(a =>
                !a.Is(AF.Keep) &&
                (all || (
                    (a.Is(AF.Read) && Info.PurgeReadDays > 0 && (now - a.Date).TotalDays > Info.PurgeReadDays)
                    || (!a.Is(AF.Read) && Info.PurgeUnreadDays > 0 && (now - a.Date).TotalDays > Info.PurgeUnreadDays)
                    || (ServerLow > 0 && a.Num < ServerLow && !a.Is(AF.HasBody))))).ToList();
            Remove(gone);
            // Compact then decides for itself whether the freed body space is worth reclaiming.
            Compact();
            return gone.Count;
        }

        // ---------- crash recovery ----------
        readonly string idxPath, bodPath;

        /// <summary>Compact the body file. <paramref name="force"/> compacts even when more than 70% of the file is still in use.</summary>
        public void Compact(bool force = false)
        {
            // Order matters: write the new body file, then the new index, then the marker, then
            // swap the body, then the index. Once the marker exists, a crash at any later point is
            // finished by RecoverCompaction on the next start.
            string newBod = bodPath + ".new", newIdx = idxPath + ".new";
            string marker = bodPath + ".compact";
            try
            {
                if (!File.Exists(bodPath)) return;
                long live = Articles.Where(a => a.Is(AF.HasBody)).Sum(a => (long)a.BodyLen);
                long size = new FileInfo(bodPath).Length;
                // Skips an empty file, and unless forced skips when live bytes exceed 70%: in a 10
                // MB file, 8 MB live is skipped and 6 MB live proceeds.
                if (size == 0 || (!force && live > size * 0.7)) return;
                // Requires the live bytes plus 4 MB (4 << 20 = 4,194,304 bytes) of free space.
                if (Util.FreeSpace(Path.GetDirectoryName(bodPath)) < live + (4 << 20))
                { Tasks.Log("compact " + Info.Name + ": not enough disk space"); return; }

                // Maps each article to its new location; bodies are copied in offset order so the
                // source is read sequentially.
                var moved = new Dictionary<Article, (long off, int len)>();
                using (var src = new FileStream(bodPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var dst = new FileStream(newBod, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                {
                    foreach (var a in Articles.Where(x => x.Is(AF.HasBody)).OrderBy(x => x.BodyOff))
                    {
                        var buf = new byte[a.BodyLen];
                        src.Seek(a.BodyOff, SeekOrigin.Begin);
                        int got = 0; while (got < buf.Length) { int n = src.Read(buf, got, buf.Length - got); if (n <= 0) break; got += n; }
                        // Records the bytes actually read, so a truncated source body is stored
                        // shorter instead of padded.
                        moved[a] = (dst.Position, got);
                        dst.Write(buf, 0, got);
                    }
                    // Forces the new body file to disk before the index and marker that depend on
                    // it are written.
                    dst.Flush(true);
                }
                // new index points at the new body - written to its own file
                File.WriteAllText(newIdx, IndexText(a => moved.TryGetValue(a, out var p) ? p : (-1, 0)), Encoding.UTF8);

                // marker = "new files are complete, finish the swap". If we die here the next start finishes it
                using (var m = new FileStream(marker, FileMode.Create, FileAccess.Write, FileShare.None, 16, FileOptions.WriteThrough))
                { m.WriteByte(0x31); m.Flush(true); }   // '1' = new body + new index ready

                // Other programs (virus scanners, readers) may hold the body file open. Retry the swap for a
                // moment; if it still fails, drop the new files and keep the old ones.
                if (!Retry(() => Swap(newBod, bodPath))) { File.Delete(marker); File.Delete(newBod); File.Delete(newIdx);
                    Tasks.Log("compact " + Info.Name + ": body file busy, skipped"); return; }
                // Memory moves to the new locations only after the body swap has succeeded; any
                // article that still has a body but no entry in moved loses it.
                foreach (var kv in moved) { kv.Key.BodyOff = kv.Value.off; kv.Key.BodyLen = kv.Value.len; }
                foreach (var a in Articles.Where(x => x.Is(AF.HasBody) && !moved.ContainsKey(x)))
                { a.Flags &= ~AF.HasBody; a.BodyOff = -1; a.BodyLen = 0; }
                // Dirty stays set if the index swap fails, so Save writes the same new locations
                // from memory before the marker is removed.
                Dirty = true;
                // A successful swap already put the matching index in place, so Dirty is cleared
                // without saving.
                if (!Retry(() => Swap(newIdx, idxPath)))
                { Save(); File.Delete(newIdx); File.Delete(marker); }
                else { Dirty = false; File.Delete(marker); }
                UpdateCounts();
            }
            catch (Exception ex)
            {
                // With the marker present the new files are left for RecoverCompaction; without it
                // they are partial and deleted.
                Tasks.Log("compact " + Info.Name + ": " + ex.Message);
                if (!File.Exists(marker)) { try { File.Delete(newBod); } catch { } try { File.Delete(newIdx); } catch { } }
            }
        }

        /// <summary>Run an action that fails while another program holds the file open (virus scanners, sync tools).</summary>
        static bool Retry(Action a)
        {
            // Five attempts with waits of 200, 400, 600, 800 and 1000 ms, about 3 s in all; only
            // I/O and access errors are retried, any other exception reaches the caller.
            for (int i = 0; i < 5; i++) { try { a(); return true; } catch (IOException) { System.Threading.Thread.Sleep(200 * (i + 1)); } catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(200 * (i + 1)); } }
            return false;
        }
        /// <summary>
        /// A missing source is a no-op; an existing target is replaced, otherwise the file is
        /// moved.
        /// </summary>
        static void Swap(string from, string to)
        {
            if (!File.Exists(from)) return;
            if (File.Exists(to)) File.Replace(from, to, null); else File.Move(from, to);
        }

        /// <summary>If the app died during compaction, finish the swap it started - or discard the half-written files.</summary>
        bool RecoverCompaction()
        {
            // The marker means both new files were complete, so both swaps are finished. Swap
            // skips a file that is already gone, so a crash after the body swap only finishes the
            // index. Without the marker, ".new" files are discarded, and a lone ".tmp" index is
            // moved into place when the index is missing. Returns true only when a swap was
            // finished.
            string newBod = bodPath + ".new", newIdx = idxPath + ".new", marker = bodPath + ".compact";
            try
            {
                if (File.Exists(marker))     // new files are complete, finish the swap
                { Swap(newBod, bodPath); Swap(newIdx, idxPath); File.Delete(marker); return true; }
                if (File.Exists(newBod)) File.Delete(newBod);     // half-written, throw away
                if (File.Exists(newIdx)) File.Delete(newIdx);
                if (!File.Exists(idxPath) && File.Exists(idxPath + ".tmp")) File.Move(idxPath + ".tmp", idxPath);
            }
            catch (Exception e) { Tasks.Log("recover " + Info.Name + ": " + e.Message); }  // leave the files for next time
            return false;
        }

        // ---------- body integrity check ----------
        public void ReadBodies(IEnumerable<Article> arts, Action<Article, string> onBody, Func<bool> stop = null)
        {
            // Bodies outside the file are skipped, the rest are read in offset order, stop is
            // checked before each body, and one buffer is reused, grown only for bodies larger
            // than 64 KB.
            if (!File.Exists(bodPath)) return;
            using (var fs = new FileStream(bodPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
            {
                long len = fs.Length; byte[] buf = new byte[64 * 1024];
                // Sorted by offset = sequential read, fast on any disk
                foreach (var a in arts.Where(x => x.Is(AF.HasBody) && x.BodyOff >= 0 && x.BodyOff + x.BodyLen <= len).OrderBy(x => x.BodyOff))
                {
                    if (stop != null && stop()) return;
                    if (buf.Length < a.BodyLen) buf = new byte[a.BodyLen];
                    fs.Seek(a.BodyOff, SeekOrigin.Begin); int got = 0;
                    while (got < a.BodyLen) { int n = fs.Read(buf, got, a.BodyLen - got); if (n <= 0) break; got += n; }
                    // got may be less than BodyLen if the file ends early.
                    onBody(a, NntpConnection.Latin1.GetString(buf, 0, got));
                }
            }
        }

        /// <summary>Check every stored body: headers present and matching the index (Message-ID). Invalid bodies lose
        /// their body flag (they will be re-downloaded).</summary>
        public Report Verify(bool repair)
        {
            // Collects bad bodies from the content check and the range check, adds the last load's
            // counters, and with repair clears their bodies and saves at once.
            var rep = new Report();
            var bad = new List<Article>();
            // A body must start with a header line and hold the stored Message-ID inside the first 64 KB.
            ReadBodies(Articles, (a, raw) =>
            {
                // A body starting with a newline gives nl 0, so the whole text is tested as the
                // first line and fails for lacking a ':' after position 0.
                int nl = raw.IndexOf('\n');
                string firstLine = nl > 0 ? raw.Substring(0, nl) : raw;
                // "Path: x" passes; a first line starting with a space or without a colon fails.
                bool headerOk = firstLine.IndexOf(':') > 0 && !firstLine.StartsWith(" ");
                bool idOk = raw.IndexOf(a.MsgId, 0, Math.Min(raw.Length, 64 * 1024), StringComparison.Ordinal) >= 0
                            || a.MsgId.EndsWith("@local>");
                if (!headerOk || !idOk) bad.Add(a);
            });
            // bodies outside the file are found by the index check (offset + length beyond the file)
            long bodLen = File.Exists(bodPath) ? new FileInfo(bodPath).Length : 0;
            // Bodies that ReadBodies skipped for being outside the file are added here, each only
            // once.
            foreach (var a in Articles.Where(x => x.Is(AF.HasBody) && (x.BodyOff < 0 || x.BodyOff + x.BodyLen > bodLen)))
                if (!bad.Contains(a)) bad.Add(a);
            // The load counters are copied so the report covers both the index and the bodies.
            rep.BadBodies = bad.Count;
            rep.BadLines = LastLoad.BadLines;
            rep.HeaderBad = LastLoad.HeaderBad;
            rep.Duplicates = LastLoad.Duplicates;
            rep.Recovered = LastLoad.Recovered;
            if (repair && bad.Count > 0)
            {
                foreach (var a in bad) { a.Flags &= ~AF.HasBody; a.BodyOff = -1; a.BodyLen = 0; }
                Dirty = true; Save();
            }
            return rep;
        }

        /// <summary>Stores a locally composed message as an article of this group, body included.</summary>
        public bool AddLocal(byte[] raw)
        {
            // Without a Message-ID a random "@local" ID is made; an ID already stored returns
            // false and stores nothing.
            var m = Mime.Parse(NntpConnection.Latin1.GetString(raw));
            string id = m.Header("Message-ID").Trim();
            if (id.Length == 0) id = "<" + Guid.NewGuid().ToString("N") + "@local>";
            if (ByMsgId.ContainsKey(id)) return false;
            string from = m.Header("From");
            var a = new Article
            {
                Num = 0,
                MsgId = id,
                Refs = m.Header("References"),
                Subject = m.Header("Subject"),
                From = from,
                Author = Mime.FromName(from),
                Date = Mime.ParseDate(m.Header("Date")),
                Lines = m.Text.Split('\n').Length,
                Bytes = raw.Length,
                Flags = AF.Read | AF.Keep
            };
            // A date that parses to DateTime.MinValue is replaced by the current time.
            if (a.Date == DateTime.MinValue) a.Date = DateTime.UtcNow;
            Articles.Add(a); ByMsgId[id] = a;
            // The body is appended and Dirty set here; the index is not saved by this method.
            WriteBody(a, raw);
            // order by number, then by date (local articles have number 0)
            Articles.Sort((x, y) => x.Num != y.Num ? x.Num.CompareTo(y.Num) : x.Date.CompareTo(y.Date));
            Rethread(); UpdateCounts();
            return true;
        }

        /// <summary>
        /// Errors are ignored, and the in-memory articles are left as they are.
        /// </summary>
        public void DeleteFiles()
        {
            try { File.Delete(idxPath); } catch { }
            try { File.Delete(bodPath); } catch { }
        }
    }
}
