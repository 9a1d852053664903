/*
 * Turns raw news/mail articles into readable text and builds encoded header values, wrapped lines
 * and normalized subjects for outgoing posts and threading. Parse splits the head from the body,
 * unfolds and decodes the headers, then DecodeEntity walks the MIME tree recursively. It appends
 * text to one shared StringBuilder and records attachment names on the ParsedArticle. Decoded
 * payload bytes are carried as strings through the shared Latin1 encoding until DecodeRaw chooses
 * a charset for them. Two exception types carry NNTP failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Matahari
{
    public static class Mime
    {
        /// <summary>
        /// QpDecode and base64 results are turned back into strings with this encoding, and
        /// DecodeRaw turns them back into bytes with it, so the charset decision is made only once.
        /// </summary>
        static readonly Encoding Latin1 = NntpConnection.Latin1;
        /// <summary>
        /// throwOnInvalidBytes makes GetString throw on malformed UTF-8, and DecodeRaw uses that
        /// exception as its test for whether the bytes are UTF-8.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Group 1 is the charset (possibly with a *language suffix), group 2 is B or Q, and group
        /// 3 is the payload; a payload containing '?' does not match and stays raw.
        /// </summary>
        static readonly Regex EncWord = new Regex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", RegexOptions.Compiled);

        // ---- charset / encoded-word ------------------------------------

        public static Encoding GetEnc(string charset)
        {
            // Returns null rather than throwing, so callers can chain fallbacks with ??.
            if (string.IsNullOrEmpty(charset)) return null;
            // For example, " \"UTF8\" " becomes "utf8" here and "utf-8" on the next line.
            charset = charset.Trim().Trim('"').ToLowerInvariant();
            if (charset == "utf8") charset = "utf-8";
            // Because these labels are widened to windows-1252, DecodeRaw treats them as weak and
            // tries UTF-8 before trusting them.
            if (charset == "iso-8859-1" || charset == "us-ascii" || charset == "ascii")
                charset = "windows-1252";  // lenient superset
            try { return Encoding.GetEncoding(charset); }
            catch { return null; }
        }

        // Decode 8-bit text whose byte-level wire encoding is unknown.
        // Try UTF-8 strictly; fall back to the declared/default charset.
        public static string DecodeRaw(string raw, string charset)
        {
            // Pure ASCII, including the empty string, needs no charset work and is returned
            // unchanged.
            if (raw.All(c => c < 128)) return raw;
            var bytes = Latin1.GetBytes(raw);
            var enc = GetEnc(charset);
            // Explicit non-Latin-1 charset (utf-8, iso-8859-2, ...): honour it.
            // A "charset=windows-1252" label is too often a mislabel for bytes
            // Outlook wrote in UTF-8, so check UTF-8 first in that case.
            if (enc != null && enc.CodePage != 1252 && enc.CodePage != 28591)
                return enc.GetString(bytes);
            // Reached for windows-1252 or ISO-8859-1 labels, and for a missing or unknown charset;
            // invalid UTF-8 throws and the empty catch falls through.
            try { return StrictUtf8.GetString(bytes); }
            catch { }
            // Fallback order is declared charset, configured default, then windows-1252; bytes C3
            // A9 already became "é" as UTF-8 above, while a lone E9 fails UTF-8 and lands here as
            // "é".
            return (enc ?? GetEnc(Cfg.DefaultCharset) ?? Encoding.GetEncoding(1252)).GetString(bytes);
        }

        public static string DecodeHeader(string raw)
        {
            // Null or empty input yields "" rather than null.
            if (string.IsNullOrEmpty(raw)) return "";
            // Without encoded words, the whole header is 8-bit text whose charset DecodeRaw
            // guesses.
            if (raw.IndexOf("=?", StringComparison.Ordinal) < 0) return DecodeRaw(raw, null);

            // RFC-2184 continuations: =?utf-8?q?..?=*0*=\n =?utf-8?q?..?=*1*=
            raw = Regex.Replace(raw, @"(\?=)\s+(=\?)", "$1$2");

            var sb = new StringBuilder();
            int pos = 0;
            // pos marks the end of the last consumed match, so the plain text between words goes
            // through DecodeRaw; whitespace between adjacent encoded words was removed just above,
            // so "=?..?= =?..?=" joins without a space.
            foreach (Match m in EncWord.Matches(raw))
            {
                if (m.Index > pos) sb.Append(DecodeRaw(raw.Substring(pos, m.Index - pos), null));
                string cs = m.Groups[1].Value;
                // Drops an RFC 2231 language suffix, so "utf-8*en" becomes "utf-8".
                int sp = cs.IndexOf('*');
                if (sp >= 0) cs = cs.Substring(0, sp);
                // An unknown charset falls back to UTF-8 rather than dropping the word.
                var enc = GetEnc(cs) ?? Encoding.UTF8;
                // Malformed base64 or any decode error makes the catch append the encoded word
                // verbatim, so nothing is lost.
                try
                {
                    byte[] bytes;
                    // In Q words, underscores stand for spaces and are replaced before hex
                    // decoding; header mode keeps a bare '=' as a literal.
                    if (m.Groups[2].Value.ToUpperInvariant() == "B")
                        bytes = Convert.FromBase64String(PadB64(m.Groups[3].Value));
                    else
                        bytes = QpDecode(m.Groups[3].Value.Replace('_', ' '), true);
                    sb.Append(enc.GetString(bytes));
                }
                catch { sb.Append(m.Value); }
                // Advances past the match so the next gap starts after this encoded word.
                pos = m.Index + m.Length;
            }
            // Text after the last encoded word is decoded the same way as the gaps.
            if (pos < raw.Length) sb.Append(DecodeRaw(raw.Substring(pos), null));
            return sb.ToString();
        }

        static string PadB64(string s)
        {
            // Adds the '=' padding that some senders omit; a 6-character payload gets two '=' so
            // Convert.FromBase64String accepts it.
            s = s.Trim();
            while (s.Length % 4 != 0) s += "=";
            return s;
        }

        /// <summary>
        /// Returns raw bytes; characters above 255 become '?', and header mode disables soft line
        /// breaks.
        /// </summary>
        public static byte[] QpDecode(string s, bool header = false)
        {
            var ms = new MemoryStream(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // "=C3" yields byte 0xC3 and skips both hex digits.
                if (c == '=' && i + 2 < s.Length && IsHex(s[i + 1]) && IsHex(s[i + 2]))
                {
                    ms.WriteByte((byte)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else if (c == '=' && !header)
                {
                    // soft line break
                    if (i + 1 < s.Length && s[i + 1] == '\n') { i++; continue; }
                    // A CRLF soft break is removed the same way as the LF form above.
                    if (i + 2 < s.Length && s[i + 1] == '\r' && s[i + 2] == '\n') { i += 2; continue; }
                    // A '=' as the very last character is treated as a soft break and dropped.
                    if (i == s.Length - 1) continue; // "trailing =" line break
                    // Any other '=' not followed by two hex digits is kept literally.
                    ms.WriteByte((byte)c);
                }
                else ms.WriteByte((byte)(c < 256 ? c : '?'));
            }
            return ms.ToArray();
        }

        static bool IsHex(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

        // ---- addresses & dates -----------------------------------------

        public static string FromName(string from)
        {
            from = from.Trim();
            // "Name" <addr> | Name <addr> | addr (Name) | addr
            var m = Regex.Match(from, @"^""?([^""<]*?)""?\s*<([^>]*)>");
            // Handles the "Name <addr>" forms; an empty name, as in "<a@b>", falls back to the
            // address.
            if (m.Success) { var n = m.Groups[1].Value.Trim(); return n.Length > 0 ? n : m.Groups[2].Value; }
            m = Regex.Match(from, @"^(\S+@\S+)\s*\((.*)\)\s*$");
            // Handles the "addr (Name)" form, returning the address when the parentheses are
            // empty.
            if (m.Success) return m.Groups[2].Value.Trim().Length > 0 ? m.Groups[2].Value.Trim() : m.Groups[1].Value;
            // When neither form matches, the trimmed input is returned as the name.
            return from;
        }

        public static string FromAddress(string from)
        {
            var m = Regex.Match(from, @"<([^>]+)>");
            if (m.Success) return m.Groups[1].Value.Trim();
            m = Regex.Match(from, @"(\S+@\S+)");
            return m.Success ? m.Groups[1].Value.Trim('(', ')', '"') : from.Trim();
        }

        /// <summary>
        /// Tried in order by TryParseExact; zzz expects "+hh:mm", which is why ParseDate inserts a
        /// colon, and single-letter d, H, m and s accept one or two digits.
        /// </summary>
        static readonly string[] DateFormats = {
            "ddd, d MMM yyyy H:m:s zzz", "d MMM yyyy H:m:s zzz",
            "ddd, d MMM yy H:m:s zzz",  "d MMM yy H:m:s zzz",
            "ddd, d MMM yyyy H:m zzz",  "d MMM yyyy H:m zzz",
            "ddd, d MMM yyyy H:m:s",    "d MMM yyyy H:m:s"
        };

        /// <summary>
        /// Named zone abbreviations mapped to numeric offsets; ParseDate treats any other
        /// alphabetic suffix as +0000.
        /// </summary>
        static readonly Dictionary<string, string> Zones =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"GMT","+0000"},{"UT","+0000"},{"UTC","+0000"},{"Z","+0000"},
            {"EST","-0500"},{"EDT","-0400"},{"CST","-0600"},{"CDT","-0500"},
            {"MST","-0700"},{"MDT","-0600"},{"PST","-0800"},{"PDT","-0700"},
            {"CET","+0100"},{"CEST","+0200"},{"MET","+0100"},{"MEST","+0200"},
            {"BST","+0100"},{"EET","+0200"},{"EEST","+0300"},{"WET","+0000"},
            {"WEST","+0100"},{"JST","+0900"}
        };

        /// <summary>
        /// Returns a UTC DateTime, or DateTime.MinValue for blank or unparseable input.
        /// </summary>
        public static DateTime ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DateTime.MinValue;
            // Removes parenthesised comments, such as a zone name trailing a numeric offset.
            s = Regex.Replace(s, @"\(.*?\)", "").Trim();
            s = Regex.Replace(s, @"\s+", " ");
            // A trailing word of one to five letters is a zone name; a final "PST" becomes
            // "-0800", which the colon step then turns into "-08:00".
            var zm = Regex.Match(s, @"\s([A-Za-z]{1,5})$");
            if (zm.Success && Zones.TryGetValue(zm.Groups[1].Value, out var off))
                s = s.Substring(0, zm.Index) + " " + off;
            else if (zm.Success)
                s = s.Substring(0, zm.Index) + " +0000";
            // "+0100" becomes "+01:00" to fit the zzz specifier.
            s = Regex.Replace(s, @"([+-]\d\d)(\d\d)$", "$1:$2");
            // Parse as DateTimeOffset so the instant is absolute; DateTime
            // returns Kind=Local with the date already shifted, which loses
            // the source timezone and flips the date near midnight.
            if (DateTimeOffset.TryParseExact(s, DateFormats,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var dtos))
                return dtos.UtcDateTime;
            // The general parser covers layouts not listed in DateFormats and still assumes UTC
            // when no offset is given.
            if (DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out dtos))
                return dtos.UtcDateTime;
            return DateTime.MinValue;
        }

        // ---- MIME tree parsing -----------------------------------------

        internal static List<KeyValuePair<string, string>> ParseHeaderBlock(string block)
        {
            var list = new List<KeyValuePair<string, string>>();
            string cur = null;
            var val = new StringBuilder();
            // Lines starting with a space or tab are folded continuations joined with one space; a
            // continuation before any header is dropped, and duplicate headers keep their order.
            foreach (var line in block.Split('\n'))
            {
                string l = line.TrimEnd('\r');
                if (l.Length > 0 && (l[0] == ' ' || l[0] == '\t'))
                {
                    if (cur != null) val.Append(' ').Append(l.Trim());
                    continue;
                }
                // The previous header is emitted when a new non-continuation line begins.
                if (cur != null) list.Add(new KeyValuePair<string, string>(cur, val.ToString()));
                cur = null; val.Clear();
                int c = l.IndexOf(':');
                // c > 0 requires a non-empty name; a line without a colon ends the current header
                // and is otherwise ignored.
                if (c > 0) { cur = l.Substring(0, c).Trim(); val.Append(l.Substring(c + 1).Trim()); }
            }
            if (cur != null) list.Add(new KeyValuePair<string, string>(cur, val.ToString()));
            return list;
        }

        /// <summary>
        /// Returns the first case-insensitive match; a missing header gives the default pair with a
        /// null Value, which ?? turns into "".
        /// </summary>
        internal static string Get(List<KeyValuePair<string, string>> h, string n)
            => h.FirstOrDefault(x => x.Key.Equals(n, StringComparison.OrdinalIgnoreCase)).Value ?? "";

        /// <summary>
        /// The "(?:^|;)" anchor makes the name match only at the start or after a semicolon, so
        /// Param(ct, "name") does not hit "filename"; 'charset="utf-8"' yields utf-8, and an empty
        /// quoted value yields "".
        /// </summary>
        internal static string Param(string headerValue, string param)
        {
            var m = Regex.Match(headerValue,
                @"(?:^|;)\s*" + param + @"\s*=\s*(""([^""]*)""|[^;\s]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            return m.Groups[2].Success && m.Groups[2].Value.Length > 0
                ? m.Groups[2].Value : m.Groups[1].Value.Trim('"');
        }

        /// <summary>
        /// Uses whichever blank line comes first, CRLF or LF; for "A: b\n\nbody", i is -1 and j is
        /// 4, so head is "A: b" and body is "body", while input without a blank line is all head.
        /// </summary>
        internal static void SplitHead(string raw, out string head, out string body)
        {
            int i = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int skip = 4;
            int j = raw.IndexOf("\n\n", StringComparison.Ordinal);
            if (i < 0 || (j >= 0 && j < i)) { i = j; skip = 2; }
            if (i < 0) { head = raw; body = ""; return; }
            head = raw.Substring(0, i);
            body = raw.Substring(i + skip);
        }

        public static ParsedArticle Parse(string raw)
        {
            var r = new ParsedArticle();
            SplitHead(raw, out var head, out var body);
            // Raw headers are kept with LF line ends only.
            r.RawHeaders = head.Replace("\r\n", "\n");

            var top = ParseHeaderBlock(head);
            // Decoded values are for display; DecodeEntity reads the undecoded list, so parameters
            // such as boundary come from the raw values.
            foreach (var kv in top)
                r.Headers.Add(new KeyValuePair<string, string>(kv.Key, DecodeHeader(kv.Value)));

            var sb = new StringBuilder();
            // Depth 0 marks the top-level entity, which DecodeEntity never turns into an
            // attachment when it is text.
            DecodeEntity(top, body, sb, r, 0);
            // Trailing newlines and spaces are trimmed from the assembled text.
            r.Text = sb.ToString().Replace("\r\n", "\n").TrimEnd('\n', ' ');
            return r;
        }

        static void DecodeEntity(List<KeyValuePair<string, string>> hdr, string body, StringBuilder sb, ParsedArticle pa, int depth)
        {
            string ct = Get(hdr, "Content-Type");
            // A missing Content-Type defaults to text/plain.
            string type = ct.Length == 0 ? "text/plain" : ct.Split(';')[0].Trim().ToLowerInvariant();
            string cte = Get(hdr, "Content-Transfer-Encoding").Trim().ToLowerInvariant();
            string disp = Get(hdr, "Content-Disposition");
            // The Content-Disposition filename wins over the Content-Type name; either may be
            // encoded words.
            string fileName = DecodeHeader(Param(disp, "filename"));
            if (fileName.Length == 0) fileName = DecodeHeader(Param(ct, "name"));

            // Nesting is capped: at depth 8 a multipart is not texty, so it falls through and is
            // listed as an attachment.
            if (type.StartsWith("multipart/") && depth < 8)
            {
                string boundary = Param(ct, "boundary");
                // Without a boundary, the body is shown unsplit.
                if (boundary.Length == 0) { sb.Append(body); return; }
                var parts = SplitMultipart(body, boundary);
                // multipart/alternative: pick the best alternative
                if (type == "multipart/alternative")
                {
                    // The first text/plain alternative wins, otherwise the first part; OrderBy is
                    // stable, so the original order breaks ties, and an empty list gives a null
                    // Item1 and appends nothing.
                    var pick = parts.Select(p => { SplitHead(p, out var ph, out var pb); return (ParseHeaderBlock(ph), pb); })
                                    .OrderBy(p => Get(p.Item1, "Content-Type").ToLowerInvariant().Contains("text/plain") ? 0 : 1)
                                    .FirstOrDefault();
                    if (pick.Item1 != null) DecodeEntity(pick.Item1, pick.Item2, sb, pa, depth + 1);
                    return;
                }
                bool first = true;
                foreach (var p in parts)
                {
                    SplitHead(p, out var ph, out var pb);
                    // Consecutive parts are separated by a newline unless the buffer already ends
                    // in a blank line.
                    if (!first && sb.Length > 0 && !sb.ToString().EndsWith("\n\n")) sb.Append("\n");
                    DecodeEntity(ParseHeaderBlock(ph), pb, sb, pa, depth + 1);
                    first = false;
                }
                return;
            }

            // message/rfc822 is shown as text rather than parsed further.
            bool texty = type.StartsWith("text/") || type == "message/rfc822";
            bool isAttach = disp.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase);
            // Non-text types always become placeholders; a text part does so only if it is marked
            // attachment, is named, and is nested, so a single-part text article is always shown.
            if (!texty || (isAttach && fileName.Length > 0 && depth > 0))
            {
                string name = fileName.Length > 0 ? fileName : type;
                pa.Attachments.Add(name);
                sb.Append("\n[" + Lang.T("attachment") + ": " + name + " (" + type + ")]\n");
                return;
            }

            string payload = body;
            // Decoded bytes stay as a Latin1 string so that DecodeRaw can recover them and pick
            // the charset.
            if (cte == "quoted-printable") payload = Latin1.GetString(QpDecode(body));
            else if (cte == "base64")
            {
                // Removes line breaks and other non-base64 characters first; if decoding still
                // fails, the original body is kept.
                try { payload = Latin1.GetString(Convert.FromBase64String(Regex.Replace(body, @"[^A-Za-z0-9+/=]", ""))); }
                catch { }
            }
            string text = DecodeRaw(payload, Param(ct, "charset"));
            if (type == "text/html") text = HtmlToText(text);
            // Reflowing runs after HTML conversion, on the final text.
            if (Param(ct, "format").Equals("flowed", StringComparison.OrdinalIgnoreCase))
                text = Unflow(text, Param(ct, "delsp").Equals("yes", StringComparison.OrdinalIgnoreCase));
            // Binaries posted in-line: "begin 644 x.jar" ... "end" (uuencode) and =ybegin (yEnc)
            text = StripBinaries(text, pa);
            // Text is appended directly, so the parent's separators decide the spacing between
            // parts.
            sb.Append(text);
        }

        /// <summary>
        /// Lines before the first delimiter (the preamble) are dropped because cur is still null;
        /// each kept line gets an LF, so CRLF bodies come out with LF.
        /// </summary>
        internal static List<string> SplitMultipart(string body, string boundary)
        {
            var parts = new List<string>();
            string delim = "--" + boundary;
            var lines = body.Split('\n');
            StringBuilder cur = null;
            foreach (var line in lines)
            {
                string l = line.TrimEnd('\r');
                if (l.StartsWith(delim))
                {
                    if (cur != null) parts.Add(cur.ToString());
                    // The closing delimiter ends the scan, and any epilogue is ignored.
                    if (l.StartsWith(delim + "--")) { cur = null; break; }
                    cur = new StringBuilder();
                }
                else cur?.Append(l).Append('\n');
            }
            // A final part with no closing delimiter is still kept.
            if (cur != null) parts.Add(cur.ToString());
            return parts;
        }

        // RFC 3676 format=flowed reassembly
        static string Unflow(string text, bool delsp)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var sb = new StringBuilder();
            string pending = null;
            int pqLevel = -1;
            foreach (var line in lines)
            {
                int level = 0;
                while (level < line.Length && line[level] == '>') level++;
                string rest = line.Substring(level);
                if (rest.StartsWith(" ")) rest = rest.Substring(1); // space-stuffing
                // A trailing space marks a flowed line; the signature separator "-- " is excluded.
                bool flowed = rest.EndsWith(" ") && rest != "-- ";
                // Lines are joined only at equal quote depth; when the depth changes, the pending
                // text is emitted as its own line.
                if (pending != null && level == pqLevel)
                    rest = pending + rest;
                else if (pending != null)
                    sb.Append(new string('>', pqLevel)).Append(pqLevel > 0 ? " " : "")
                      .Append(pending.TrimEnd()).Append('\n');
                pending = null;
                // With delsp, the space that exists only for flowing is removed: "Hello " plus
                // "world" gives "Hello world" normally but "Helloworld" with delsp=yes; output is
                // re-prefixed as "> text".
                if (flowed) { pending = delsp ? rest.Substring(0, rest.Length - 1) : rest; pqLevel = level; }
                else sb.Append(new string('>', level)).Append(level > 0 ? " " : "").Append(rest).Append('\n');
            }
            // Flushes a flowed line left pending at the end of the text.
            if (pending != null)
                sb.Append(new string('>', pqLevel)).Append(pqLevel > 0 ? " " : "")
                  .Append(pending.TrimEnd()).Append('\n');
            return sb.ToString();
        }

        static string StripBinaries(string text, ParsedArticle pa)
        {
            // A quick substring test skips the line-by-line scan for most texts.
            if (text.IndexOf("begin ", StringComparison.Ordinal) < 0 &&
                text.IndexOf("=ybegin", StringComparison.Ordinal) < 0) return text;
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var sb = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                // A uuencode header has a 3- or 4-digit octal mode followed by a name; the yEnc
                // match takes everything after name=.
                var m = Regex.Match(lines[i], @"^begin [0-7]{3,4} (.+)$");
                var ym = Regex.Match(lines[i], @"^=ybegin .*name=(.+)$");
                if (m.Success || ym.Success)
                {
                    string endMark = m.Success ? "end" : "=yend";
                    int j = i + 1;
                    while (j < lines.Length && !lines[j].StartsWith(endMark)) j++;
                    // Without a matching end marker, the lines stay as ordinary text.
                    if (j < lines.Length)
                    {
                        string name = (m.Success ? m.Groups[1].Value : ym.Groups[1].Value).Trim();
                        pa.Attachments.Add(name);
                        sb.Append("[" + Lang.T("attachment") + ": " + name + "]\n");
                        // Setting i to j also skips the end line, because the loop increments past
                        // it.
                        i = j;
                        continue;
                    }
                }
                sb.Append(lines[i]).Append('\n');
            }
            return sb.ToString();
        }

        static string HtmlToText(string html)
        {
            // Script and style elements are removed with their contents before the generic tag
            // strip.
            html = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            html = Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</tr>|</li>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<[^>]+>", "");
            // Entities are decoded last, so a decoded "&lt;" is not mistaken for a tag.
            return System.Net.WebUtility.HtmlDecode(html);
        }

        // ---- encoding for outgoing -------------------------------------

        static bool NeedsEncoding(string s) => s.Any(c => c > '~' || (c < ' ' && c != '\t'));

        /// <summary>
        /// Only runs of words that need encoding are encoded, or every word when whole is true;
        /// ASCII-only input returns unchanged.
        /// </summary>
        public static string EncodeHeader(string s, bool whole = false)
        {
            if (!NeedsEncoding(s)) return s;
            // split into words, encode maximal runs of non-ASCII words (every word when whole)
            var words = s.Split(' ');
            var outp = new List<string>();
            var run = new List<string>();

            // Cuts the run into chunks of at most 45 UTF-8 bytes (60 base64 characters); while the
            // next byte is a continuation byte (10xxxxxx), take shrinks so no character is split.
            void Flush()
            {
                if (run.Count == 0) return;
                string joined = string.Join(" ", run);
                byte[] b = Encoding.UTF8.GetBytes(joined);
                int off = 0;
                var parts = new List<string>();
                while (off < b.Length)
                {
                    int take = Math.Min(45, b.Length - off);
                    while (off + take < b.Length && (b[off + take] & 0xC0) == 0x80) take--;
                    parts.Add("=?UTF-8?B?" + Convert.ToBase64String(b, off, take) + "?=");
                    off += take;
                }
                outp.Add(string.Join(" ", parts));
                run.Clear();
            }
            foreach (var w in words)
            {
                // Empty words inside a run stay in it, so extra spaces are kept in the encoded
                // text.
                if (NeedsEncoding(w) || whole) run.Add(w);
                else if (run.Count > 0 && w.Length == 0) run.Add(w);
                else { Flush(); outp.Add(w); }
            }
            Flush();
            return string.Join(" ", outp);
        }

        public static string FormatFrom(string name, string email)
        {
            if (string.IsNullOrWhiteSpace(name)) return email;
            string n = name.Trim();
            // An ASCII name holding specials is quoted with inner quotes escaped; a non-ASCII name
            // holding them is encoded whole, so none of them stands bare.
            bool specials = Regex.IsMatch(n, @"[()<>@,;:\\"".\[\]]");
            // An ASCII name with specials is quoted, and its inner quotes are escaped.
            if (!NeedsEncoding(n) && specials)
                n = "\"" + n.Replace("\"", "\\\"") + "\"";
            // Specials force whole-name encoding for non-ASCII names; a plain ASCII name passes
            // through unchanged.
            return EncodeHeader(n, specials) + " <" + email + ">";
        }

        public static string Wrap(string text, int width)
        {
            // Widths below 20 leave the text unwrapped.
            if (width < 20) return text;
            var sb = new StringBuilder();
            foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
            {
                // The signature separator keeps its trailing space, which TrimEnd would remove.
                if (para == "-- ") { sb.Append(para).Append('\n'); continue; }
                // Short lines and quoted lines are never rewrapped.
                if (para.Length <= width || para.StartsWith(">"))
                {
                    sb.Append(para.TrimEnd()).Append('\n');
                    continue;
                }
                string rest = para;
                while (rest.Length > width)
                {
                    // Breaks at the last space at or before width, otherwise at the first space
                    // after it; a line with no space stays long.
                    int sp = rest.LastIndexOf(' ', width);
                    if (sp <= 0) sp = rest.IndexOf(' ', width);
                    if (sp <= 0) break;
                    sb.Append(rest.Substring(0, sp).TrimEnd()).Append('\n');
                    rest = rest.Substring(sp + 1);
                }
                sb.Append(rest.TrimEnd()).Append('\n');
            }
            // Guarantees exactly one trailing newline.
            return sb.ToString().TrimEnd('\n') + "\n";
        }

        /// <summary>
        /// Rotates ASCII letters only, so applying it twice restores the input.
        /// </summary>
        public static string Rot13(string s)
        {
            var c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                char ch = c[i];
                if (ch >= 'a' && ch <= 'z') c[i] = (char)('a' + (ch - 'a' + 13) % 26);
                else if (ch >= 'A' && ch <= 'Z') c[i] = (char)('A' + (ch - 'A' + 13) % 26);
            }
            return new string(c);
        }

        public static string NormalizeSubjectKeepCase(string s)
        {
            s = s.Trim();
            while (true)
            {
                // Strips repeated reply prefixes, so "Re: AW: Re[2]: x" becomes "x".
                var m = Regex.Match(s, @"^(re|aw|r|sv|vs|antw|rif)\s*(\[\d+\])?\s*:\s*", RegexOptions.IgnoreCase);
                if (!m.Success) break;
                s = s.Substring(m.Length);
            }
            return s;
        }

        /// <summary>
        /// Lower-cased, prefix-free form used for comparing subjects.
        /// </summary>
        public static string NormalizeSubject(string s)
            => NormalizeSubjectKeepCase(s).Trim().ToLowerInvariant();
    }

    public class NntpException : Exception
    {
        /// <summary>
        /// Integer code carried alongside the message.
        /// </summary>
        public int Code;
        public NntpException(int code, string msg) : base(msg) { Code = code; }
    }

    public class PostUncertainException : Exception
    {
        public PostUncertainException(string msg, Exception inner) : base(msg, inner) { }
    }
}
