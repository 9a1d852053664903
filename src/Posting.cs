/*
 * Builds the articles for an outbox item, posts them, and keeps a set of read cross-post
 * Message-IDs. Pieces turns an item into an ordered list of named pieces, each holding a derived
 * Message-ID and a builder that makes its bytes only when called. Send runs these pieces in a task
 * job, skips names already in the item's Done set, and saves the item after each piece so that a
 * retry resumes where it stopped. ScheduleVerify fills Done through STAT alone. CrossPosts loads
 * its file on first use under a lock and writes it back only after something new was added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Matahari
{
    /// <summary>Turns an outbox item into articles and posts them: the text as one article, each
    /// attached file yEnc-encoded in parts of PartBytes. Every piece has a Message-ID derived from
    /// the item's, and is recorded in Done once the server has it, so a resend or a verify never
    /// posts a piece twice.</summary>
    public static class Posting
    {
        /// <summary>
        /// Sets both the yEnc line length and the part size: PartBytes is PostPartLines times 128,
        /// so 3000 lines gives 384000 bytes per part.
        /// </summary>
        const int YEncLine = 128;

        /// <summary>The bytes of a file that go into one part.</summary>
        public static long PartBytes => (long)Cfg.PostPartLines * YEncLine;

        /// <summary>
        /// Ceiling division with a floor of one, so an empty file still gets one part. For example,
        /// 1000000 bytes at 384000 per part gives (1000000 + 383999) / 384000 = 3.
        /// </summary>
        public static int PartsFor(long size) => (int)Math.Max(1, (size + PartBytes - 1) / PartBytes);

        public static string NewMessageId(Identity id, ServerConfig s)
        {
            string mail = id?.Email ?? "";
            // Takes the domain after the last '@' and strips a trailing '>' for "Name <a@b>"
            // forms. If that is blank it falls back to the server host, then to a fixed .invalid
            // domain.
            string domain = mail.Contains("@") ? mail.Substring(mail.LastIndexOf('@') + 1).Trim().TrimEnd('>') : "";
            if (domain.Length == 0) domain = string.IsNullOrEmpty(s?.Host) ? "matahari.invalid" : s.Host;
            return "<" + DateTime.UtcNow.Ticks.ToString("x") + "." + Guid.NewGuid().ToString("N").Substring(0, 12) + "@" + domain + ">";
        }

        public static Identity IdentityOf(OutboxItem it, ServerConfig s) => Cfg.IdentityById(it.IdentityId) ?? Cfg.IdentityFor(s, it.Groups);

        /// <summary>One article of an item: its name in Done, its Message-ID and how to build it.</summary>
        public class Piece
        {
            public string Name, MsgId;
            public Func<byte[]> Build;
        }

        /// <summary>The pieces of an item, in posting order. The item gets its Message-ID here
        /// when it has none yet.</summary>
        public static List<Piece> Pieces(OutboxItem it, ServerConfig s)
        {
            var id = IdentityOf(it, s);
            // The new ID is stored on the item, and Send saves the item right away. A later resend
            // or verify therefore derives the same part IDs, which Done and STAT depend on.
            if (it.MsgId.Length == 0) it.MsgId = NewMessageId(id, s);
            var list = new List<Piece>();
            var paths = it.AttachPaths.ToList();
            // A text piece is made when there are no attachments or the body has non-blank text. A
            // files-only item with a blank body posts only parts.
            if (paths.Count == 0 || it.Body.Trim().Length > 0)
                list.Add(new Piece { Name = "text", MsgId = it.MsgId, Build = () => Text(it, id) });
            for (int f = 0; f < paths.Count; f++)
            {
                string path = paths[f];
                long size = new FileInfo(path).Length;
                int total = PartsFor(size);
                for (int p = 1; p <= total; p++)
                {
                    // Names such as "f0p1" index the file by its position in AttachPaths. Entries
                    // in Done only line up while the attachment order and sizes stay the same.
                    string name = "f" + f + "p" + p;
                    // The copy gives each lambda its own part number, because every closure shares
                    // the single for-loop variable p.
                    int part = p;
                    // Inserts the piece name after the '<' of the item's ID, so "<abc@host>"
                    // becomes "<f0p1.abc@host>".
                    string msgId = "<" + name + "." + it.MsgId.Substring(1);
                    list.Add(new Piece { Name = name, MsgId = msgId, Build = () => Part(it, id, msgId, path, size, part, total) });
                }
            }
            return list;
        }

        static StringBuilder Head(OutboxItem it, Identity id, string subject, string msgId)
        {
            var sb = new StringBuilder();
            // Skips blank values, and turns CR and LF into spaces so that a value cannot start a
            // new header line.
            void H(string n, string v) { if (!string.IsNullOrWhiteSpace(v)) sb.Append(n).Append(": ").Append(v.Replace("\r", " ").Replace("\n", " ")).Append("\r\n"); }
            H("From", Mime.FormatFrom(id.FullName, id.Email));
            H("Newsgroups", it.Groups);
            H("Subject", Mime.EncodeHeader(subject));
            H("References", it.References);
            H("Followup-To", it.Followup);
            H("Organization", Mime.EncodeHeader(id.Organization ?? ""));
            H("Message-ID", msgId);
            // Uses UTC with a fixed +0000 offset and the invariant culture, so day and month names
            // are always English.
            H("Date", DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture));
            H("User-Agent", "Matahari/" + Program.Version);
            return sb;
        }

        static byte[] Text(OutboxItem it, Identity id)
        {
            var sb = Head(it, id, it.Subject, it.MsgId);
            // Replaces CRLF with LF first, so existing CRLF pairs are not doubled when every LF
            // becomes CRLF.
            string body = it.Body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // A pure ASCII body is labelled us-ascii/7bit and anything else UTF-8/8bit. Either way
            // the bytes are produced as UTF-8.
            bool ascii = body.All(c => c < 128);
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: text/plain; charset=").Append(ascii ? "us-ascii" : "UTF-8").Append("\r\n");
            sb.Append("Content-Transfer-Encoding: ").Append(ascii ? "7bit" : "8bit").Append("\r\n\r\n");
            sb.Append(body);
            if (!body.EndsWith("\r\n")) sb.Append("\r\n");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        static byte[] Part(OutboxItem it, Identity id, string msgId, string path, long size, int part, int total)
        {
            string name = Path.GetFileName(path);
            // Gives subjects such as 'Pics "a.jpg" yEnc (2/3)'. The appended CRLF leaves an empty
            // line that ends the headers.
            var head = Head(it, id, it.Subject + " \"" + name + "\" yEnc (" + part + "/" + total + ")", msgId).Append("\r\n");
            // The last part is shorter: for 1000000 bytes, part 3 starts at 768000 and holds
            // min(384000, 232000) = 232000 bytes.
            long begin = (part - 1) * PartBytes;
            var data = new byte[(int)Math.Min(PartBytes, size - begin)];
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Seek(begin, SeekOrigin.Begin);
                int got = 0;
                // Read may return fewer bytes than asked, so it loops. A zero read means the file
                // shrank after its size was taken, which raises an IOException.
                while (got < data.Length) { int n = fs.Read(data, got, data.Length - got); if (n <= 0) throw new IOException(string.Format(Lang.T("err_attachmissing"), path)); got += n; }
            }
            // Only the last part gets a CRC, and that CRC covers the whole file. Earlier parts
            // pass null.
            uint? crc = part == total ? Crc32.ComputeFile(path) : (uint?)null;
            var ms = new MemoryStream();
            var h = Encoding.UTF8.GetBytes(head.ToString());
            ms.Write(h, 0, h.Length);
            var y = YEnc.EncodePart(name, size, part, total, begin, data, data.Length, crc, YEncLine);
            ms.Write(y, 0, y.Length);
            return ms.ToArray();
        }

        /// <summary>Posts the pieces not yet done. With verify, a piece the server already holds
        /// (STAT) counts as done instead of being posted again. done runs on the UI thread.</summary>
        public static void Send(OutboxItem it, ServerConfig s, bool verify, Action<PostOutcome, string> done)
        {
            Tasks.Run(s, new Job
            {
                Text = Lang.T("task_post") + " " + it.Subject,
                Interactive = true,
                Run = (c, ctx) =>
                {
                    // Runs inside the job, so attachment sizes are read at send time and a new
                    // Message-ID is saved before any piece is posted.
                    var pieces = Pieces(it, s);
                    it.State = OutState.Sending; it.Error = "";
                    Outbox.Save(it);
                    // PostUncertainException marks the item Uncertain for a later verify, and
                    // NntpException or other errors mark it Failed. Cancellation, IO and socket
                    // errors skip these handlers and reach OnError, which requeues the item.
                    try
                    {
                        foreach (var p in pieces)
                        {
                            // A piece already recorded as done is skipped, so a retry continues
                            // with the first missing piece.
                            if (it.Done.Contains(p.Name)) continue;
                            ctx.Progress(Lang.T("task_post") + " " + it.Subject + " (" + (pieces.IndexOf(p) + 1) + "/" + pieces.Count + ")");
                            // With verify on, a piece the server already holds counts as done
                            // without being posted again.
                            if (!(verify && c.Stat(p.MsgId))) c.Post(p.Build());
                            it.Done.Add(p.Name);
                            // Saves after every piece, so progress survives an interruption
                            // partway through.
                            Outbox.Save(it);
                        }
                    }
                    catch (PostUncertainException e) { End(it, OutState.Uncertain, e.Message); ctx.Ui(() => done(PostOutcome.Uncertain, e.Message)); return; }
                    catch (NntpException e) { End(it, OutState.Failed, e.Message); ctx.Ui(() => done(PostOutcome.Failed, e.Message)); return; }
                    catch (Exception e) when (!(e is OperationCanceledException) && !(e is IOException) && !(e is System.Net.Sockets.SocketException))
                    { End(it, OutState.Failed, e.Message); ctx.Ui(() => done(PostOutcome.Failed, e.Message)); return; }
                    // Reached only when every piece is done. The item then leaves the outbox.
                    Outbox.Delete(it);
                    Tasks.Log("posted " + it.MsgId + " to " + it.Groups);
                    ctx.Ui(() => done(PostOutcome.Posted, ""));
                },
                // Nothing reached the server in doubt (no connection, or stopped): the item stays queued.
                OnError = e => { End(it, OutState.Queued, e is OperationCanceledException ? "" : e.Message); done(PostOutcome.Kept, it.Error); }
            });
        }

        static void End(OutboxItem it, OutState state, string error)
        {
            it.State = state; it.Error = error ?? "";
            // A save failure is only logged, so End never throws from inside the catch handlers.
            try { Outbox.Save(it); } catch (Exception e) { Tasks.Log("outbox: " + e.Message); }
        }

        /// <summary>Asks the server whether every piece of an uncertain item arrived; when all
        /// did, the item is done and leaves the outbox, else it stays uncertain.</summary>
        public static void ScheduleVerify(OutboxItem it, ServerConfig s)
        {
            Tasks.Run(s, new Job
            {
                Text = Lang.T("task_verify") + " " + it.Subject,
                Run = (c, ctx) =>
                {
                    // Pieces reuses the stored Message-ID, so the derived IDs match those posted.
                    // No builder is called here.
                    var pieces = Pieces(it, s);
                    foreach (var p in pieces)
                        if (!it.Done.Contains(p.Name) && c.Stat(p.MsgId)) it.Done.Add(p.Name);
                    // When any piece is still missing, the item is saved with its grown Done set
                    // and keeps its state.
                    if (pieces.All(p => it.Done.Contains(p.Name))) { Outbox.Delete(it); Tasks.Log("verified " + it.MsgId); }
                    else Outbox.Save(it);
                }
            });
        }
    }

    /// <summary>The Message-IDs of cross-posted articles read in any group, so they show read in
    /// their other groups too.</summary>
    public static class CrossPosts
    {
        /// <summary>
        /// Stays null until first access, when the Ids getter loads the file.
        /// </summary>
        static HashSet<string> ids;
        static bool dirty;

        static string PathName => Path.Combine(Cfg.DataDir, "crossposts.txt");

        static HashSet<string> Ids
        {
            get
            {
                if (ids == null)
                {
                    ids = new HashSet<string>(StringComparer.Ordinal);
                    // Empty lines are dropped. A read error is logged and leaves the set empty.
                    try { if (File.Exists(PathName)) ids.UnionWith(File.ReadAllLines(PathName).Where(l => l.Length > 0)); }
                    catch (Exception e) { Tasks.Log("crossposts: " + e.Message); }
                }
                return ids;
            }
        }

        /// <summary>
        /// Locking on the type object covers both the lazy load and every access to the set.
        /// </summary>
        public static bool IsRead(string msgId) { lock (typeof(CrossPosts)) return Ids.Contains(msgId); }

        /// <summary>
        /// HashSet.Add returns false for a duplicate, so re-marking a known ID does not set dirty.
        /// </summary>
        public static void MarkRead(string msgId) { lock (typeof(CrossPosts)) dirty |= Ids.Add(msgId); }

        public static void Save()
        {
            lock (typeof(CrossPosts))
            {
                if (!dirty) return;
                // Writes one ID per line with a trailing newline. The loader drops the empty last
                // line.
                Util.AtomicWrite(PathName, Encoding.UTF8.GetBytes(string.Join("\n", Ids) + "\n"));
                dirty = false;
            }
        }
    }
}
