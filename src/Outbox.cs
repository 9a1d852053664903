using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Matahari
{
// The disk-backed outbox. A draft (or a message that could not be
// delivered) is never lost: it remains as a file in the outbox folder
// below the data directory until it is sent or deliberately deleted.
//
// Format: RFC-5322-style headers, an empty line, the body.
//
// Progress is recorded per part in "Done" together with Error and State,
// so an uncertain article and a partially posted multipart can be resumed,
// retried or verified instead of being posted a second time by accident.
//
// A job sits in "sending" only while a posting actually has the socket; if
// the application dies at that moment the next start moves it to
// "uncertain", because the server may or may not have accepted the last
// command — the client cannot know.
public static class Outbox
{
    /// <summary>
    /// Guards both the folder listing in All and the header-plus-body write in Save, so a reader
    /// never sees a half-built list while Save runs.
    /// </summary>
    static readonly object sync = new object();
    // Queued count is cached and only recomputed after a change.
    static int queuedCount = -1;
    public static event Action Changed;

    static string Dir
    {
        // Creates the folder on every access, so callers never see a missing directory.
        get { string p = Path.Combine(Cfg.DataDir, "outbox"); Directory.CreateDirectory(p); return p; }
    }

    public static List<OutboxItem> All()
    {
        var r = new List<OutboxItem>();
        lock (sync)
            foreach (string f in Directory.GetFiles(Dir, "*.txt").OrderBy(x => x))
            {
                // A file that cannot be read or parsed is left out of the list but stays on disk.
                // A Saved value outside the DateTime range throws here too.
                try { r.Add(Read(f)); } catch { }
            }
        return r;
    }
    static OutboxItem Read(string f)
    {
        // CRLF is folded to LF so the header/body split below finds a single "\n\n".
        string txt = File.ReadAllText(f, System.Text.Encoding.UTF8).Replace("\r\n", "\n");
        int split = txt.IndexOf("\n\n", StringComparison.Ordinal);
        // With no blank line the whole text is header and the body is empty.
        string head = split >= 0 ? txt.Substring(0, split) : txt;
        var it = new OutboxItem { File = f, Body = split >= 0 ? txt.Substring(split + 2) : "" };
        foreach (string line in head.Split('\n'))
        {
            int c = line.IndexOf(':');
            // Only the first colon splits the line, so values may contain colons. Lines with no
            // name before the colon are ignored.
            if (c <= 0) continue;
            string v = line.Substring(c + 1).Trim();
            switch (line.Substring(0, c))
            {
                case "Server": it.ServerId = v; break;
                case "State":
                    // Any State value not listed here, and a missing State header, reads as
                    // Queued, so the job becomes sendable.
                    it.State = v == "draft" ? OutState.Draft
                             : v == "sending" ? OutState.Sending
                             : v == "uncertain" ? OutState.Uncertain
                             : v == "failed" ? OutState.Failed : OutState.Queued;
                    break;
                case "Newsgroups": it.Groups = v; break;
                case "Subject": it.Subject = v; break;
                case "References": it.References = v; break;
                case "Followup-To": it.Followup = v; break;
                case "Message-ID": it.MsgId = v; break;
                case "Identity": it.IdentityId = v; break;
                case "Error": it.Error = v; break;
                case "Attach": if (v.Length > 0) it.Attach.Add(v); break;
                case "Done":
                    foreach (string d in v.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        it.Done.Add(d.Trim());
                    break;
                case "Saved":
                    // Saved holds raw ticks of local time, as written by Save.
                    long t; if (long.TryParse(v, out t)) it.Saved = new DateTime(t); break;
            }
        }
        return it;
    }
    public static IEnumerable<OutboxItem> Queued()
    {
        return All().Where(i => i.State == OutState.Queued);
    }
    public static int QueuedCount
    {
        // -1 marks the cache stale; Touch resets it after every Save and Delete.
        // Counted under the lock, so a Save or Delete cannot reset the cache in between.
        get { lock (sync) { if (queuedCount < 0) queuedCount = Queued().Count(); return queuedCount; } }
    }
    public static int AttentionCount
    {
        // Not cached: every call reads and parses the whole folder.
        get { return All().Count(i => i.State == OutState.Uncertain || i.State == OutState.Failed); }
    }

    static void Touch()
    {
        queuedCount = -1;
        // Checked again inside because subscribers may detach before the queued call runs.
        if (Changed != null) Tasks.Ui(() => { if (Changed != null) Changed(); });
    }

    public static void Save(OutboxItem it)
    {
        lock (sync)
        {
            // The name is fixed once, so later saves of the same item overwrite its file.
            if (it.File == null) it.File = Path.Combine(Dir, Cfg.UniqueTicks().ToString("x") + ".txt");
            it.Saved = DateTime.Now;
            var sb = new System.Text.StringBuilder();
            Action<string, string> H = (n, v) => sb.Append(n).Append(": ").Append(One(v)).Append("\r\n");
            H("Server", it.ServerId);
            // Queued is written as "queued", which Read maps through its default branch.
            H("State", it.State.ToString().ToLowerInvariant());
            H("Newsgroups", it.Groups);
            H("Subject", it.Subject);
            H("References", it.References);
            H("Followup-To", it.Followup);
            // Empty optional fields are not written; on reading, the item keeps its default value.
            if (it.MsgId.Length > 0) H("Message-ID", it.MsgId);
            if (it.IdentityId.Length > 0) H("Identity", it.IdentityId);
            if (it.Error.Length > 0) H("Error", it.Error);
            foreach (string a in it.Attach) H("Attach", a);
            // Part names must not contain commas, since Read splits Done on them.
            if (it.Done.Count > 0) H("Done", string.Join(",", it.Done));
            H("Saved", it.Saved.Ticks.ToString(CultureInfo.InvariantCulture));
            // The blank line ends the headers; the body's line endings become CRLF whatever they
            // were.
            sb.Append("\r\n").Append(it.Body.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Util.AtomicWrite(it.File, System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        }
        Touch();
    }
    // A single header line: control characters would split the message
    // apart; the Error text in particular comes off the network.
    static string One(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }
    public static void Delete(OutboxItem it)
    {
        lock (sync)
        {
            // A failed delete is ignored: the file stays and shows up again on the next reload.
            try { if (it.File != null) File.Delete(it.File); } catch { }
        }
        Touch();
    }

    /// <summary>A job in "sending" is left over from a previous run and is,
    /// beyond doubt, not being posted any more: the worker died with it.
    /// Whether the server has it is unknowable. Move it to Uncertain rather
    /// than trying again.</summary>
    public static int RecoverInterrupted()
    {
        int n = 0;
        // Call only before any posting starts, otherwise a job that a live worker is still sending
        // would be marked Uncertain.
        foreach (OutboxItem it in All().Where(i => i.State == OutState.Sending))
        {
            it.State = OutState.Uncertain;
            it.Error = Lang.T("out_interrupted");
            Save(it);
            n++;
        }
        return n;
    }
}

}
