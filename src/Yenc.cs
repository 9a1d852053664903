/*
 * Provides a table-driven CRC-32, a yEnc decoder fed one line at a time, a yEnc part encoder and a
 * uuencode decoder fed one line at a time. Both decoders read header and trailer lines as Latin-1
 * text, write decoded bytes straight to the stream passed to their constructor, and count those
 * bytes in Written. YEncDecoder runs each decoded block through its own Crc32, then checks the
 * byte count and CRC against the =yend trailer in Ok. EncodePart writes the header lines, then the
 * body from EncodeLines, then a trailer whose pcrc32 comes from Crc32.Compute, in the form that
 * Keywords and Feed parse back.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace Matahari
{
    /// <summary>Incremental CRC-32 (IEEE, the zlib/PNG/zip polynomial).</summary>
    public sealed class Crc32
    {
        /// <summary>
        /// Built once and shared by every instance.
        /// </summary>
        static readonly uint[] Table = MakeTable();
        /// <summary>
        /// The register starts as all ones, and Value inverts it on the way out; a fresh instance
        /// therefore has Value 0.
        /// </summary>
        uint crc = 0xFFFFFFFFu;

        /// <summary>
        /// Each entry is the byte after eight shift steps with the reflected polynomial, so Update
        /// can fold in a whole byte with one table lookup.
        /// </summary>
        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        public void Update(byte[] b, int off, int len)
        {
            uint c = crc;
            // Folds in b[off] through b[off+len-1] in order; off+len must not pass the end of b.
            for (int i = off; i < off + len; i++)
                c = Table[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            crc = c;
        }
        public void Update(byte b) { crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8); }
        /// <summary>
        /// Reading Value leaves the register as it is, so updates can continue after a read.
        /// </summary>
        public uint Value { get { return crc ^ 0xFFFFFFFFu; } }
        /// <summary>Back to the initial state; read Value first, since Reset forgets it.</summary>
        public void Reset() { crc = 0xFFFFFFFFu; }

        /// <summary>
        /// A negative len means from off to the end of b: for a 10-byte array with off 4, six bytes
        /// are hashed.
        /// </summary>
        public static uint Compute(byte[] b, int off = 0, int len = -1)
        {
            var c = new Crc32();
            c.Update(b, off, len < 0 ? b.Length - off : len);
            return c.Value;
        }

        /// <summary>CRC of a whole file, read sequentially.</summary>
        public static uint ComputeFile(string path)
        {
            var c = new Crc32();
            var buf = new byte[64 * 1024];
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) c.Update(buf, 0, n);
            }
            return c.Value;
        }
    }
    public sealed class YEncDecoder
    {
        private readonly Stream output;
        private readonly Crc32 crc = new Crc32();
        /// <summary>
        /// inData is true from =ybegin until =yend; ended makes Feed ignore every later line.
        /// </summary>
        private bool inData, ended;

        public YEncDecoder(Stream output) { this.output = output; }

        public bool Found { get; private set; }
        public uint ComputedCrc { get { return crc.Value; } }
        public string Name = "";
        /// <summary>
        /// A value of -1 means the keyword was absent or not a whole number.
        /// </summary>
        public long Size = -1, Begin = -1, End = -1, EndSize = -1;
        public int Part, Total;
        public long Written;
        public uint? PartCrc, FileCrc;

        /// <summary>
        /// Fails until a =ybegin and a =yend have both been fed, and fails when the trailer size
        /// differs from Written. If pcrc32 is present, it alone decides. A crc32 without pcrc32 is
        /// checked only when Total is at most 1. So part 2 of 5 that carries only crc32 passes
        /// without any CRC check.
        /// </summary>
        public bool Ok
        {
            get
            {
                if (!Found || !ended) return false;
                if (EndSize >= 0 && EndSize != Written) return false;
                if (PartCrc.HasValue) return PartCrc.Value == crc.Value;
                if (FileCrc.HasValue && Total <= 1) return FileCrc.Value == crc.Value;
                return true;
            }
        }
        public bool Ended { get { return ended; } }

        /// <summary>
        /// Given " part=1 size=500 name=my file.bin" after the keyword, name becomes "my file.bin",
        /// and only the text before it is split into part and size. Keys ignore case, and a
        /// repeated key keeps its last value.
        /// </summary>
        public static Dictionary<string, string> Keywords(string line, string keyword)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string rest = line.Substring(keyword.Length);
            // name= takes the rest of the line and may contain spaces
            var m = Regex.Match(rest, @"(?:^|\s)name=(.*)$");
            if (m.Success) { d["name"] = m.Groups[1].Value.Trim(); rest = rest.Substring(0, m.Index); }
            foreach (Match kv in Regex.Matches(rest, @"(\w+)=(\S*)"))
                d[kv.Groups[1].Value] = kv.Groups[2].Value;
            return d;
        }

        /// <summary>
        /// Returns -1 when the key is missing or its value does not parse as an integer.
        /// </summary>
        static long L(Dictionary<string, string> d, string k)
        {
            string v;
            long r;
            return d.TryGetValue(k, out v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : -1;
        }
        /// <summary>
        /// Parses bare hex digits, such as "a1b2c3d4"; returns null when the key is missing or the
        /// value does not parse.
        /// </summary>
        static uint? H(Dictionary<string, string> d, string k)
        {
            string v;
            uint r;
            return d.TryGetValue(k, out v) && uint.TryParse(v.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) ? r : (uint?)null;
        }

        /// <summary>
        /// Scratch buffer kept across Feed calls; it is written out whenever it fills and again at
        /// the end of each line.
        /// </summary>
        private readonly byte[] outBuf = new byte[16384];

        /// <summary>Feed one line (no CRLF). Data lines are un-dot-stuffed bytes.</summary>
        public void Feed(byte[] line)
        {
            // After =yend, every line is dropped, including a second =ybegin.
            if (ended) return;
            if (line.Length >= 2 && line[0] == '=' && line[1] == 'y')
            {
                string tag = NntpConnection.Latin1.GetString(line);
                if (tag.StartsWith("=ybegin "))
                {
                    var h = Keywords(tag, "=ybegin");
                    Found = true;
                    inData = true;
                    string name;
                    Name = h.TryGetValue("name", out name) ? name : "";
                    Size = L(h, "size");
                    // A missing or negative part or total becomes 0.
                    Part = (int)Math.Max(0, L(h, "part"));
                    Total = (int)Math.Max(0, L(h, "total"));
                    return;
                }
                else if (tag.StartsWith("=ypart "))
                {
                    var h = Keywords(tag, "=ypart");
                    Begin = L(h, "begin");
                    End = L(h, "end");
                    return;
                }
                else if (tag.StartsWith("=yend"))
                {
                    var h = Keywords(tag, "=yend");
                    // This size is compared with Written in Ok.
                    EndSize = L(h, "size");
                    PartCrc = H(h, "pcrc32");
                    FileCrc = H(h, "crc32");
                    ended = true;
                    inData = false;
                    output.Flush();
                    return;
                }
            }
            // Lines before =ybegin, and lines after =yend, produce no output.
            if (!inData) return;
            // decode in blocks - a generic Stream's WriteByte pays the out-of-line call and the bounds check
            // on EVERY byte, and this runs over every line of every body the client downloads.
            int n = 0;
            for (int i = 0; i < line.Length; i++)
            {
                byte c = line[i];
                // Stray CR and LF bytes are skipped rather than decoded.
                if (c == 13 || c == 10) continue;
                if (c == (byte)'=')
                {
                    // A lone '=' at the end of the line is dropped. An escaped byte first loses
                    // 64, then loses 42 like any other byte; for example "=}" gives 0x7D-64-42 =
                    // 0x13. All byte arithmetic wraps, so '!' (33) decodes to 247.
                    if (++i >= line.Length) break;
                    c = (byte)(line[i] - 64);
                }
                c -= 42;
                outBuf[n++] = c;
                // A full buffer goes through the CRC before it is written, so ComputedCrc covers
                // exactly the bytes in Written.
                if (n == outBuf.Length) { crc.Update(outBuf, 0, n); output.Write(outBuf, 0, n); Written += n; n = 0; }
            }
            if (n > 0) { crc.Update(outBuf, 0, n); output.Write(outBuf, 0, n); Written += n; }
        }
    }
    /// <summary>yEnc encoder, escaping the bytes the decoder's rules require.</summary>
    public static class YEnc
    {
        /// <summary>
        /// Adds 42 to each byte, wrapping, and writes CRLF once col reaches lineLen. Because col
        /// counts output characters, an escape that starts at column lineLen-1 makes that line
        /// lineLen+1 long. For example, 0xD6 becomes 0x00, which is written as "=@".
        /// </summary>
        public static void EncodeLines(byte[] data, int off, int len, int lineLen, Stream outp)
        {
            int col = 0;
            for (int i = off; i < off + len; i++)
            {
                byte e = (byte)(data[i] + 42);
                // Tab and space are escaped at the last column, or when they come from the last
                // data byte, so they never end a line. A dot, tab or space is escaped at column 0.
                bool last = col >= lineLen - 1 || i == off + len - 1;
                bool critical = e == 0x00 || e == 0x0A || e == 0x0D || e == (byte)'=';
                bool edge = (e == 0x09 || e == 0x20 || e == (byte)'.') && col == 0;
                bool lastCritical = (e == 0x09 || e == 0x20) && last;
                if (critical || edge || lastCritical)
                {
                    outp.WriteByte((byte)'=');
                    outp.WriteByte((byte)(e + 64));
                    col += 2;
                }
                else
                {
                    outp.WriteByte(e);
                    col++;
                }
                if (col >= lineLen) { outp.WriteByte(13); outp.WriteByte(10); col = 0; }
            }
            // Ends a final partial line; when the data ends exactly at a line break, no second
            // CRLF is added.
            if (col > 0) { outp.WriteByte(13); outp.WriteByte(10); }
        }

        /// <summary>Encode one part as a complete yEnc message (ybegin/ypart/yend).</summary>
        public static byte[] EncodePart(string name, long fileSize, int part, int total,
                                        long begin, byte[] data, int len, uint? fileCrc, int lineLen = 128)
        {
            // Only an initial capacity: about 4% room for escapes, plus space for the header and
            // trailer.
            var ms = new MemoryStream(len * 104 / 100 + 512);
            void W(string s) { var b = NntpConnection.Latin1.GetBytes(s + "\r\n"); ms.Write(b, 0, b.Length); }
            var inv = CultureInfo.InvariantCulture;
            if (total > 1)
            {
                W("=ybegin part=" + part + " total=" + total + " line=" + lineLen + " size=" + fileSize.ToString(inv) + " name=" + name);
                // begin is a zero-based offset, written one-based and inclusive: with begin 0 and
                // len 384000, this writes begin=1 end=384000.
                W("=ypart begin=" + (begin + 1).ToString(inv) + " end=" + (begin + len).ToString(inv));
            }
            else
            {
                W("=ybegin line=" + lineLen + " size=" + fileSize.ToString(inv) + " name=" + name);
            }
            EncodeLines(data, 0, len, lineLen, ms);
            string pcrc = Crc32.Compute(data, 0, len).ToString("x8");
            if (total > 1)
                W("=yend size=" + len + " part=" + part + " pcrc32=" + pcrc + (fileCrc.HasValue && part == total ? " crc32=" + fileCrc.Value.ToString("x8") : ""));
            else
                W("=yend size=" + len + " crc32=" + pcrc);
            return ms.ToArray();
        }
    }

    /// <summary>Classic uuencode decoder, fed one line at a time.</summary>
    public sealed class UUDecoder
    {
        /// <summary>
        /// Matches "begin", a three- or four-digit octal mode, a space, then the name for the rest
        /// of the line.
        /// </summary>
        private static readonly Regex Begin = new Regex(@"^begin [0-7]{3,4} (.+)$", RegexOptions.Compiled);
        private readonly Stream output;
        private readonly bool requireBegin;

        public UUDecoder(Stream output, bool requireBegin) { this.output = output; this.requireBegin = requireBegin; }

        public bool SawBegin;
        public bool SawEnd;
        public string Name = "";
        public long Written;
        public int BadLines;

        public void Feed(byte[] line)
        {
            if (SawEnd) return;
            int n = line.Length;
            while (n > 0 && (line[n - 1] == 13 || line[n - 1] == 10)) n--;
            // The cheap first-byte and length test runs before the regex is tried.
            if (n >= 6 && line[0] == 'b')
            {
                string s = NntpConnection.Latin1.GetString(line, 0, n);
                var m = Begin.Match(s);
                if (m.Success) { SawBegin = true; Name = m.Groups[1].Value.Trim(); return; }
            }
            // With requireBegin set, every line before a begin line is ignored, including "end".
            if (requireBegin && !SawBegin) return;
            if (n == 3 && line[0] == 'e' && line[1] == 'n' && line[2] == 'd') { SawEnd = true; return; }
            if (n == 0) return;
            // The first character gives the byte count as (c-32)&63: 'M' gives 45, while both ' '
            // and '`' give 0, and a line with count 0 is skipped.
            int len = (line[0] - 32) & 63;
            if (len == 0) return;
            // 45 bytes need 15 groups of 4, which is 60 characters. Lines with 58 to 62 characters
            // after the count are accepted; any other line is counted in BadLines and skipped.
            int wanted = ((len + 2) / 3) * 4;
            if (n - 1 < wanted - 2 || n - 1 > wanted + 2) { BadLines++; return; }
            byte[] outBuf = new byte[len];
            int oi = 0;
            for (int p = 1; oi < len && p + 2 <= n; p += 4)
            {
                int a = (line[p] - 32) & 63;
                int b = (line[p + 1] - 32) & 63;
                // Characters missing at the end of a short line count as zero.
                int c = p + 2 < n ? (line[p + 2] - 32) & 63 : 0;
                int d = p + 3 < n ? (line[p + 3] - 32) & 63 : 0;
                // Each group of four 6-bit values gives three bytes, and output stops at len, so
                // padding from the last group is not written.
                if (oi < len) outBuf[oi++] = (byte)((a << 2) | (b >> 4));
                if (oi < len) outBuf[oi++] = (byte)((b << 4) | (c >> 2));
                if (oi < len) outBuf[oi++] = (byte)((c << 6) | d);
            }
            output.Write(outBuf, 0, oi);
            Written += oi;
        }
    }
}
