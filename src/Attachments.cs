/*
 * Finds attachments in a raw news article and decodes them on request, and groups multi-part
 * binary posts by subject. List and Extract both drive one recursive walk. Walk splits the
 * top-level headers from the body, WalkEntity descends into multipart parts and reports non-text
 * or named attachment parts, and InlineBinaries scans plain text bodies for yEnc and uuencoded
 * blocks. Each find goes to a visitor as an info record plus a decode callback, and the visitor
 * returns true to stop the walk. SubjectInfo parses subject lines, and BinarySet.Build uses it to
 * collect articles into sets keyed by sender and subject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Matahari
{
    /// <summary>
    /// Describes one found attachment. Size stays -1 when unknown, Part and Total are filled only
    /// from yEnc headers, and CrcOk is null when no CRC was checked.
    /// </summary>
    public class AttachmentInfo
    {
        public string Name = "";
        public string MimeType = "";
        public long Size = -1;
        public BinKind Kind;
        public bool Complete = true;
        public int Part, Total;
        public bool? CrcOk;
        public override string ToString() { return Name; }
    }

    public static class Attachments
    {
        /// <summary>
        /// Collects the info of every attachment without decoding any; the visitor always returns
        /// false, so the walk runs to the end.
        /// </summary>
        public static List<AttachmentInfo> List(string raw)
        {
            var res = new List<AttachmentInfo>();
            Walk(raw, delegate(AttachmentInfo info, Action<Stream> decode) { res.Add(info); return false; });
            return res;
        }

        /// <summary>
        /// Decodes the attachment at the zero-based position index, counted in the same visiting
        /// order that List returns, writes it to output and stops the walk. Returns null and writes
        /// nothing when index is negative or past the last attachment.
        /// </summary>
        public static AttachmentInfo Extract(string raw, int index, Stream output)
        {
            AttachmentInfo found = null;
            int i = 0;
            Walk(raw, delegate(AttachmentInfo info, Action<Stream> decode)
            {
                if (i++ == index)
                {
                    decode(output);
                    found = info;
                    return true;
                }
                return false;
            });
            return found;
        }

        private static void Walk(string raw, Func<AttachmentInfo, Action<Stream>, bool> visit)
        {
            string head, body;
            Mime.SplitHead(raw, out head, out body);
            WalkEntity(Mime.ParseHeaderBlock(head), body, visit, 0);
        }

        /// <summary>
        /// Text bodies are turned back into bytes with this encoding, and yEnc and uuencoded lines
        /// are fed to their decoders through it.
        /// </summary>
        private static readonly Encoding Latin1 = NntpConnection.Latin1;

        /// <summary>
        /// Handles one MIME entity and returns true once the visitor has asked to stop, so every
        /// level of the recursion unwinds at once. A missing Content-Type counts as text/plain. The
        /// file name comes from the Content-Disposition filename parameter, or else from the
        /// Content-Type name parameter.
        /// </summary>
        private static bool WalkEntity(List<KeyValuePair<string, string>> hdr, string body,
            Func<AttachmentInfo, Action<Stream>, bool> visit, int depth)
        {
            string ctypeRaw = Mime.Get(hdr, "Content-Type");
            string ctype = ctypeRaw.Length == 0 ? "text/plain" : ctypeRaw.Split(';')[0].Trim().ToLowerInvariant();
            string cte = Mime.Get(hdr, "Content-Transfer-Encoding").Trim().ToLowerInvariant();
            string disp = Mime.Get(hdr, "Content-Disposition");
            string fname = Mime.DecodeHeader(Mime.Param(disp, "filename"));
            if (fname.Length == 0) fname = Mime.DecodeHeader(Mime.Param(ctypeRaw, "name"));

            // Nesting is followed only below depth 8; a deeper multipart is handled as a leaf
            // entity. A multipart without a boundary is scanned as text for inline binaries
            // instead.
            if (ctype.StartsWith("multipart/") && depth < 8)
            {
                string b = Mime.Param(ctypeRaw, "boundary");
                if (b.Length == 0) return InlineBinaries(body, visit);
                foreach (string part in Mime.SplitMultipart(body, b))
                {
                    string ph, pb;
                    Mime.SplitHead(part, out ph, out pb);
                    if (WalkEntity(Mime.ParseHeaderBlock(ph), pb, visit, depth + 1)) return true;
                }
                return false;
            }

            bool isText = ctype.StartsWith("text/") || ctype == "message/rfc822";
            bool isAtt = disp.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase);
            // A part is reported when it is not text, or when it is text marked attachment with a
            // file name below the top level. A top-level text body is never reported here, even
            // with an attachment disposition.
            if (!isText || (isAtt && fname.Length > 0 && depth > 0))
            {
                AttachmentInfo info = new AttachmentInfo
                {
                    Name = fname.Length > 0 ? fname : "attachment" + Ext(ctype),
                    Kind = BinKind.Mime,
                    MimeType = ctype
                };
                // Estimates the decoded size from the count of base64 alphabet characters, padding
                // excluded: 8 such characters give 8 * 3 / 4 = 6 bytes.
                if (cte == "base64") info.Size = Regex.Replace(body, @"[^A-Za-z0-9+/]", "").Length * 3L / 4;
                return visit(info, delegate(Stream s)
                {
                    byte[] data;
                    if (cte == "base64")
                    {
                        // Line breaks and other stray characters are stripped before decoding. If
                        // decoding still fails, the undecoded body bytes are written instead.
                        try { data = Convert.FromBase64String(Regex.Replace(body, @"[^A-Za-z0-9+/=]", "")); }
                        catch { data = Latin1.GetBytes(body); }
                    }
                    else if (cte == "quoted-printable") data = Mime.QpDecode(body, false);
                    else
                    {
                        // Unencoded bodies lose one trailing CRLF or LF before being written.
                        string t = body.EndsWith("\r\n") ? body.Substring(0, body.Length - 2) :
                                   body.EndsWith("\n") ? body.Substring(0, body.Length - 1) : body;
                        data = Latin1.GetBytes(t);
                    }
                    s.Write(data, 0, data.Length);
                });
            }

            // Base64 or quoted-printable text parts are not scanned; only unencoded text bodies
            // are searched for begin lines.
            if (cte == "base64" || cte == "quoted-printable") return false;
            return InlineBinaries(body, visit);
        }

        /// <summary>
        /// Picks an extension for an unnamed part from its media type; unlisted types get .bin.
        /// </summary>
        private static string Ext(string type)
        {
            switch (type)
            {
                case "image/jpeg": return ".jpg";
                case "image/png": return ".png";
                case "image/gif": return ".gif";
                case "application/pdf": return ".pdf";
                case "application/zip": return ".zip";
                default: return ".bin";
            }
        }

        /// <summary>
        /// Scans a body line by line and reports each yEnc or uuencoded block as it is found. The
        /// substring check skips the split when neither marker occurs. After each block the scan
        /// resumes past its end line, so lines inside a block are not taken as new begins.
        /// </summary>
        private static bool InlineBinaries(string body, Func<AttachmentInfo, Action<Stream>, bool> visit)
        {
            if (body.IndexOf("=ybegin", StringComparison.Ordinal) < 0 &&
                body.IndexOf("begin ", StringComparison.Ordinal) < 0) return false;
            string[] lines = body.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i];
                if (l.StartsWith("=ybegin "))
                {
                    // The block runs to the next =yend line. When none follows, end equals
                    // lines.Length, and the block is incomplete and runs to the last line.
                    int end = i + 1;
                    while (end < lines.Length && !lines[end].StartsWith("=yend")) end++;
                    var kw = YEncDecoder.Keywords(l, "=ybegin");
                    int part, total;
                    long size;
                    string pn;
                    int.TryParse(kw.TryGetValue("part", out pn) ? pn : "0", out part);
                    int.TryParse(kw.TryGetValue("total", out pn) ? pn : "0", out total);
                    // size becomes -1 when the size keyword is missing or not a number.
                    size = kw.TryGetValue("size", out pn) && long.TryParse(pn, out size) ? size : -1;
                    // Only a single-part block with its =yend line counts as complete, so each
                    // part of a multi-part post is reported incomplete.
                    var info = new AttachmentInfo
                    {
                        Name = kw.TryGetValue("name", out pn) ? pn : "yenc.bin",
                        Kind = BinKind.YEnc,
                        Size = size,
                        Part = part,
                        Total = total,
                        Complete = total <= 1 && end < lines.Length
                    };
                    // from and to bound an inclusive range; to is clipped so a missing =yend still
                    // stays inside the array.
                    int from = i, to = Math.Min(end, lines.Length - 1);
                    // A trial decode into Stream.Null checks the CRC and counts the bytes before
                    // the visitor sees the info. For a multi-part post, this part's byte count
                    // replaces the header size, which in yEnc is the whole file's size.
                    var probe = new YEncDecoder(Stream.Null);
                    for (int k = from; k <= to; k++) probe.Feed(Latin1.GetBytes(lines[k]));
                    info.CrcOk = (probe.PartCrc == null && probe.FileCrc == null) ? (bool?)null : probe.Ok;
                    if (total > 1) info.Size = probe.Written;
                    // The callback decodes the same captured line range again, this time into the
                    // caller's stream.
                    if (visit(info, delegate(Stream s)
                    {
                        var d = new YEncDecoder(s);
                        for (int k = from; k <= to; k++) d.Feed(Latin1.GetBytes(lines[k]));
                    })) return true;
                    i = end;
                }
                else
                {
                    Match m = UuBegin.Match(l);
                    if (m.Success)
                    {
                        // A uuencoded block runs from a begin line with a three or four digit
                        // octal mode to a line that is exactly "end". Without that line it is
                        // incomplete.
                        int end = i + 1;
                        while (end < lines.Length && lines[end] != "end") end++;
                        var info = new AttachmentInfo
                        {
                            Name = m.Groups[1].Value.Trim(),
                            Kind = BinKind.UU,
                            Complete = end < lines.Length
                        };
                        int from = i, to = Math.Min(end, lines.Length - 1);
                        if (visit(info, delegate(Stream s)
                        {
                            var d = new UUDecoder(s, true);
                            for (int k = from; k <= to; k++) d.Feed(Latin1.GetBytes(lines[k]));
                        })) return true;
                        i = end;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Group 1 captures the file name after the mode; it is trimmed when used.
        /// </summary>
        private static readonly Regex UuBegin = new Regex(@"^begin [0-7]{3,4} (.+)$",
            RegexOptions.Compiled | RegexOptions.Multiline);
    }

    /// <summary>
    /// Parsed subject line: part counter, guessed file name, and a grouping key in which the
    /// counter is masked, so all parts of one post share the key.
    /// </summary>
    public class SubjectInfo
    {
        public int Part, Total;
        public string FileName = "";
        public string Key = "";
        public bool YEnc;

        public bool IsBinary
        {
            // yEnc subjects need only a counter or a file name. Others need a file name and more
            // than one part, so "pic.jpg (1/1)" without yEnc is not binary.
            get { return YEnc ? (Total > 0 || FileName.Length > 0) : (Total > 1 && FileName.Length > 0); }
        }

        /// <summary>
        /// Matches counters such as (3/12) or [ 3 / 12 ], up to five digits per number.
        /// </summary>
        private static readonly Regex Counter = new Regex(@"[\(\[]\s*(\d{1,5})\s*/\s*(\d{1,5})\s*[\)\]]",
            RegexOptions.Compiled);
        /// <summary>
        /// A quoted name with an extension of 1 to 7 characters; it takes priority over bare
        /// tokens.
        /// </summary>
        private static readonly Regex Quoted = new Regex("\"([^\"]+\\.[A-Za-z0-9]{1,7})\"",
            RegexOptions.Compiled);
        /// <summary>
        /// Bare name.ext tokens that end at whitespace, a quote, a closing bracket or the end of
        /// the subject.
        /// </summary>
        private static readonly Regex Token = new Regex(@"([^\s""\[\]\(\)<>|]+\.[A-Za-z0-9]{1,6})(?=[\s""\]\)]|$)",
            RegexOptions.Compiled);

        public static SubjectInfo Parse(string subject)
        {
            SubjectInfo s = new SubjectInfo();
            if (string.IsNullOrEmpty(subject)) return s;
            s.YEnc = subject.IndexOf("yenc", StringComparison.OrdinalIgnoreCase) >= 0;
            MatchCollection cols = Counter.Matches(subject);
            string key = subject;
            if (cols.Count > 0)
            {
                // The last counter is used. A valid one (total above zero, part not above total)
                // becomes "(#/total)" in the key, so "x.rar (3/12)" and "x.rar (4/12)" share
                // "x.rar (#/12)". An invalid one resets Part and Total to 0 and stays in the key.
                Match last = cols[cols.Count - 1];
                int.TryParse(last.Groups[1].Value, out s.Part);
                int.TryParse(last.Groups[2].Value, out s.Total);
                if (s.Total > 0 && s.Part <= s.Total)
                    key = subject.Substring(0, last.Index) + "(#/" + s.Total + ")" + subject.Substring(last.Index + last.Length);
                else s.Part = s.Total = 0;
            }

            Match q = Quoted.Match(subject);
            if (q.Success) { s.FileName = q.Groups[1].Value.Trim(); }
            else
            {
                string best = "";
                foreach (Match m in Token.Matches(subject))
                {
                    string t = m.Groups[1].Value.Trim('.', '-');
                    if (t.Contains("://") || t.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Regex.IsMatch(t, @"\.(\d+)$") &&
                        !Regex.IsMatch(t, @"\.(r\d\d|\d{3}|7z\.\d+|part\d+)$", RegexOptions.IgnoreCase)) continue;
                    best = t;
                }
                s.FileName = best;
            }
            s.Key = key.Trim().ToLowerInvariant();
            return s;
        }
    }

    /// <summary>
    /// One multi-part binary from one sender. Parts maps each part number to the distinct articles
    /// seen for it, and the first article of each list is the one that counts for size and
    /// segments.
    /// </summary>
    public class BinarySet
    {
        public string Key = "";
        public string FileName = "";
        public string Author = "";
        public int Total;
        public bool YEnc;
        public DateTime Date;
        public readonly SortedDictionary<int, List<Article>> Parts = new SortedDictionary<int, List<Article>>();

        /// <summary>
        /// Counts only the first article per part, so duplicates don't inflate the size.
        /// </summary>
        public long Bytes { get { return Parts.Values.Sum(delegate(List<Article> l) { return l[0].Bytes; }); } }
        /// <summary>
        /// Counts part numbers within 1..Total, with Total taken as at least 1; part 0 and numbers
        /// past Total are ignored.
        /// </summary>
        public int Present { get { return Parts.Keys.Count(delegate(int p) { return p >= 1 && p <= Math.Max(1, Total); }); } }
        public List<int> Missing
        {
            get
            {
                // For example, Total 4 with parts 1, 2 and 4 present gives [3].
                return Enumerable.Range(1, Math.Max(1, Total))
                    .Where(delegate(int p) { return !Parts.ContainsKey(p); }).ToList();
            }
        }
        public int Duplicates { get { return Parts.Values.Sum(delegate(List<Article> l) { return l.Count - 1; }); } }
        public bool HeadersComplete { get { return Missing.Count == 0; } }
        /// <summary>
        /// Yields each part number from 1 upward, in sorted order, with its first article. Part 0
        /// is left out, but numbers above Total are kept.
        /// </summary>
        public IEnumerable<ValueTuple<int, Article>> Segments()
        {
            return Parts.Where(delegate(KeyValuePair<int, List<Article>> p) { return p.Key >= 1; })
                        .Select(delegate(KeyValuePair<int, List<Article>> p) { return ValueTuple.Create(p.Key, p.Value[0]); });
        }
        public override string ToString() { return FileName; }

        public static Dictionary<string, BinarySet> Build(IEnumerable<Article> articles)
        {
            var dict = new Dictionary<string, BinarySet>();
            foreach (Article a in articles)
            {
                SubjectInfo si = SubjectInfo.Parse(a.Subject);
                // A non-binary subject is still taken when it names a file and the article exceeds
                // Cfg.BinaryInlineKB kilobytes.
                if (!si.IsBinary && !(si.FileName.Length > 0 && a.Bytes > Cfg.BinaryInlineKB * 1024)) continue;

                string key = KeyOf(a, si);
                BinarySet b;
                if (!dict.TryGetValue(key, out b))
                {
                    // The first article seen for a key fixes the name, author, total and yEnc
                    // flag.
                    b = new BinarySet
                    {
                        Key = key, FileName = si.FileName, Author = a.Author,
                        Total = Math.Max(1, si.Total), YEnc = si.YEnc, Date = a.Date
                    };
                    dict[key] = b;
                }
                // Subjects without a valid counter go to part 1; "(0/5)" gives part 0, which
                // Present and Segments leave out.
                int pn = si.Total > 0 ? si.Part : 1;
                List<Article> list;
                if (!b.Parts.TryGetValue(pn, out list)) b.Parts[pn] = list = new List<Article>();
                // The same message id is stored once; different ids for one part pile up as
                // duplicates, and the set's date tracks the newest article.
                if (!list.Any(delegate(Article x) { return x.MsgId == a.MsgId; })) list.Add(a);
                if (a.Date > b.Date) b.Date = a.Date;
            }
            return dict;
        }

        public static string KeyOf(Article a, SubjectInfo si)
        {
            // Sender address, a tab, then the subject key, all lowercased, so one subject from two
            // senders forms two sets.
            return (Mime.FromAddress(a.From) + "\t" + si.Key).ToLowerInvariant();
        }
    }
}
