using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Matahari
{

// ---------------------------------------------------------------------------
// PAR2 inspection, verification and repair tool interface. Reads the
// packets of a .par2 set, checks each packet with its MD5 and compares the
// downloaded files against the file and slice hashes of the set. Damaged
// files are repaired by the user-selected par2 command-line executable.
// ---------------------------------------------------------------------------
public static class Par2
{
    /// <summary>
    /// Every packet begins with these 8 bytes, followed by the 8-byte packet length.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("PAR2\0PKT");
    /// <summary>
    /// Type fields are 16 bytes with NUL padding, which is trimmed before comparing.
    /// </summary>
    static bool Is(byte[] type, string s) { return Encoding.ASCII.GetString(type).TrimEnd('\0') == s; }

    public class FileEntry
    {
        public byte[] FileId;
        public long Length;
        public byte[] Md5, Md5_16k;
        public int GoodSlices, BadSlices;        // Per-slice verdict (if Main + IFSC were read)
        public string Name = "";
        public List<(byte[] md5, uint crc)> Slices = new List<(byte[], uint)>();
        public string Status = "";
    }
    public class Result
    {
        public long SliceSize;
        public int RecoveryBlocks;
        public List<FileEntry> Files = new List<FileEntry>();
        /// <summary>Sum of damaged or missing slices over all files of the
        /// set. If no per-slice information is present, each broken file
        /// counts as at least one block.</summary>
        public int BadBlocks
        {
            get
            {
                // Worked example: one ok file, one damaged file with 3 bad slices, and a missing
                // file with 10 IFSC slices give 0 + 3 + 10 = 13. A missing file without IFSC
                // slices counts its length in slices, and at least one.
                return Files.Sum(f => f.Status == "ok" ? 0 : f.Status == "missing"
                                       ? Math.Max(f.Slices.Count, SliceSize > 0 ? (int)Math.Max(1, (f.Length + SliceSize - 1) / SliceSize) : 1)
                                       : Math.Max(1, f.BadSlices));
            }
        }
        public bool AllOk
        {
            // A set with no named files never counts as all ok.
            get { return Files.Count > 0 && Files.All(f => f.Status == "ok"); }
        }
        public bool Repairable
        {
            // With 13 bad blocks, 15 recovery blocks make the set repairable and 12 do not.
            get { return !AllOk && RecoveryBlocks >= BadBlocks; }
        }
    }

    /// <summary>Reads all packets of a PAR set: the .par2 index file plus all
    /// .vol files of the same stem (blocks are distributed across volumes).
    /// Recovery blocks are counted only once per exponent.</summary>
    public static Result Read(string par2Path)
    {
        Result res = new Result();
        Dictionary<string, FileEntry> byId = new Dictionary<string, FileEntry>();
        string dir = Path.GetDirectoryName(Path.GetFullPath(par2Path));
        string stem = Path.GetFileNameWithoutExtension(par2Path);
        int vm = stem.IndexOf(".vol", StringComparison.OrdinalIgnoreCase);
        // "movie.vol003+04.par2" gives the stem "movie". vm > 0 keeps a name that starts with
        // ".vol" intact.
        if (vm > 0) stem = stem.Substring(0, vm);
        // Only "movie.par2" and the "movie.vol..." volumes, so "movie2.par2" in the same folder is
        // not read along with "movie.par2".
        List<string> sets = Directory.GetFiles(dir, "*.par2").Where(f => Path.GetFileName(f).Equals(stem + ".par2", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f).StartsWith(stem + ".vol", StringComparison.OrdinalIgnoreCase)).ToList();
        if (!sets.Contains(par2Path, StringComparer.OrdinalIgnoreCase)) sets.Add(par2Path);
        // Shared by all files of the set, so the same exponent in two volumes counts once.
        HashSet<string> seenRecovery = new HashSet<string>();
        foreach (string f in sets)
            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read))
                ReadPackets(fs, res, byId, seenRecovery);
        // Entries seen only through IFSC have no name and are dropped.
        res.Files = byId.Values.Where(x => x.Name.Length > 0).OrderBy(x => x.Name).ToList();
        return res;
    }

    /// <summary>
    /// Byte arrays compare by reference, so the hex text serves as the dictionary key.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }

    static void ReadPackets(Stream s, Result res, Dictionary<string, FileEntry> byId, HashSet<string> seenRecovery)
    {
        byte[] h = new byte[64];
        while (true)
        {
            long at = s.Position;
            if (s.Read(h, 0, 64) < 64) break;
            // No magic here: resume the search one byte later so that junk between packets is
            // skipped.
            if (!h.Take(8).SequenceEqual(Magic)) { s.Position = at + 1; if (!Seek(s)) break; continue; }
            long len = BitConverter.ToInt64(h, 8);
            // A length shorter than the header, not a multiple of 4, or running past the end of
            // the file marks a false match.
            if (len < 64 || len % 4 != 0 || at + len > s.Length) { s.Position = at + 8; if (!Seek(s)) break; continue; }
            byte[] type = new byte[16]; Buffer.BlockCopy(h, 48, type, 0, 16);
            int bodyLen = (int)Math.Min(int.MaxValue, len - 64);
            // For recovery packets only the 4-byte exponent is read. The body is not loaded and
            // the packet hash is not checked.
            if (Is(type, "PAR 2.0\0RecvSlic"))
            {
                byte[] ex = new byte[4]; s.Read(ex, 0, 4);
                uint exp = BitConverter.ToUInt32(ex, 0);
                if (seenRecovery.Add(exp.ToString())) res.RecoveryBlocks++;
                s.Position = at + len;
                continue;
            }
            // Packets over 64 MiB are stepped over without a hash check.
            if (bodyLen > 64 * 1024 * 1024) { s.Position = at + len; continue; } // Do not load unrealistically large packets.
            byte[] body = new byte[bodyLen];
            int rd = 0;
            // A short read means the file is truncated, so reading it stops here.
            while (rd < bodyLen) { int r = s.Read(body, rd, bodyLen - rd); if (r <= 0) return; rd += r; }
            using (MD5 md5 = MD5.Create())
            {
                // The packet hash covers header bytes 32 to 63 (set id and type) plus the body,
                // and is compared with header bytes 16 to 31.
                md5.TransformBlock(h, 32, 32, null, 0);
                md5.TransformFinalBlock(body, 0, body.Length);
                if (!md5.Hash.SequenceEqual(h.Skip(16).Take(16))) { s.Position = at + len; continue; }
            }
            // If several Main packets pass the check, the last one read sets the slice size.
            if (Is(type, "PAR 2.0\0Main")) res.SliceSize = BitConverter.ToInt64(body, 0);
            else if (Is(type, "PAR 2.0\0FileDesc"))
            {
                // Body layout: file id at 0, MD5 at 16, MD5 of the first 16 KiB at 32, length at
                // 48, NUL-padded name from 56.
                byte[] id = body.Take(16).ToArray();
                FileEntry fe = Get(byId, id);
                fe.Md5 = body.Skip(16).Take(16).ToArray();
                fe.Md5_16k = body.Skip(32).Take(16).ToArray();
                fe.Length = BitConverter.ToInt64(body, 48);
                fe.Name = Encoding.UTF8.GetString(body, 56, body.Length - 56).TrimEnd('\0');
            }
            else if (Is(type, "PAR 2.0\0IFSC"))
            {
                byte[] id = body.Take(16).ToArray();
                FileEntry fe = Get(byId, id);
                // The first valid IFSC for a file wins. Entries are 20 bytes (MD5, then CRC32)
                // after the 16-byte id, and a trailing partial entry is ignored.
                if (fe.Slices.Count == 0)
                    for (int i = 16; i + 20 <= body.Length; i += 20)
                        fe.Slices.Add((body.Skip(i).Take(16).ToArray(), BitConverter.ToUInt32(body, i + 16)));
            }
            s.Position = at + len;
        }
    }
    static bool Seek(Stream s)
    {
        int state = 0, b;
        while ((b = s.ReadByte()) >= 0)
        {
            state = b == Magic[state] ? state + 1 : (b == Magic[0] ? 1 : 0);
            // Rewinds to the start of the magic so that the caller reads the full header again.
            if (state == Magic.Length) { s.Position -= Magic.Length; return true; }
        }
        return false;
    }
    static FileEntry Get(Dictionary<string, FileEntry> d, byte[] id)
    {
        // FileDesc and IFSC packets may arrive in either order; whichever comes first creates the
        // entry.
        string k = Hex(id);
        FileEntry fe;
        if (!d.TryGetValue(k, out fe)) { fe = new FileEntry { FileId = id }; d[k] = fe; }
        return fe;
    }

    /// <summary>Check state of downloaded files against the PAR2 MD5
    /// hashes; if IFSC slice checksums are available, damaged slices are
    /// counted as well.</summary>
    public static Result Verify(string par2Path)
    {
        Result res = Read(par2Path);
        string dir = Path.GetDirectoryName(Path.GetFullPath(par2Path));
        foreach (FileEntry fe in res.Files)
        {
            // The name comes from the set and passes through SanitizeReceivedName before it is
            // used as a path in the set's folder.
            string f = Path.Combine(dir, Util.SanitizeReceivedName(fe.Name, "attachment.bin"));
            if (!File.Exists(f)) { fe.Status = "missing"; continue; }
            long len = new FileInfo(f).Length;
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                byte[] whole = md5.ComputeHash(fs);
                // Only a matching length and a matching whole-file MD5 count as ok; every slice
                // then counts as good.
                if (len == fe.Length && fe.Md5 != null && whole.SequenceEqual(fe.Md5)) { fe.Status = "ok"; fe.GoodSlices = fe.Slices.Count; continue; }
                fe.Status = len != fe.Length ? "size" : "damaged";
                // Count damaged slices if IFSC exists.
                if (res.SliceSize <= 0 || fe.Slices.Count == 0
                    || fe.Slices.Count != (fe.Length + res.SliceSize - 1) / res.SliceSize) { fe.BadSlices = 1; continue; }
                fs.Position = 0;
                byte[] buf = new byte[(int)Math.Min(res.SliceSize, 65536)];
                // Shared across slices: once the file ends, the remaining slices hash as zeros and
                // count as bad.
                bool eof = false;
                foreach (var sl in fe.Slices)
                using (MD5 sliceMd5 = MD5.Create())
                {
                    long left = res.SliceSize;
                    while (left > 0)
                    {
                        int n = (int)Math.Min(left, buf.Length);
                        int got = 0;
                        while (!eof && got < n) { int r = fs.Read(buf, got, n - got); if (r <= 0) { eof = true; break; } got += r; }
                        // The last slice may be shorter; it is padded with zeros to the full slice size.
                        Array.Clear(buf, got, n - got);
                        sliceMd5.TransformBlock(buf, 0, n, null, 0);
                        left -= n;
                    }
                    // Slices are hashed in file order, each over exactly SliceSize bytes.
                    sliceMd5.TransformFinalBlock(buf, 0, 0);
                    if (sliceMd5.Hash.SequenceEqual(sl.md5)) fe.GoodSlices++; else fe.BadSlices++;
                }
            }
        }
        return res;
    }

    public static string Report(Result r)
    {
        StringBuilder sb = new StringBuilder();
        foreach (FileEntry f in r.Files)
            sb.AppendLine(Lang.T("par2_" + f.Status) + "  " + f.Name + (f.Status == "damaged" || f.Status == "size"
                ? "  (" + string.Format(Lang.T("par2_slices"), f.BadSlices, f.Slices.Count) + ")" : ""));
        sb.AppendLine();
        sb.AppendLine(r.AllOk ? Lang.T("par2_allok")
            : string.Format(Lang.T(r.Repairable ? "par2_repairable" : "par2_notrepairable"), r.BadBlocks, r.RecoveryBlocks));
        return sb.ToString();
    }

    /// <summary>Starts a repair tool with the set — headless and synchronous,
    /// for the task worker. Returns the console output followed by the
    /// process exit code.</summary>
    public static string Repair(string par2Path, string tool)
    {
        if (string.IsNullOrWhiteSpace(tool) || !File.Exists(tool))
            throw new FileNotFoundException(Lang.T("err_nopar2tool"));
        // "r" is the repair command of the par2 tool; the set path is passed in quotes.
        ProcessStartInfo psi = new ProcessStartInfo(tool, "r \"" + par2Path + "\"")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(par2Path))
        };
        using (Process p = Process.Start(psi))
        {
            // Both pipes are read asynchronously before waiting, so a full stderr buffer cannot
            // block the tool while stdout is being read.
            var o = p.StandardOutput.ReadToEndAsync();
            var e = p.StandardError.ReadToEndAsync();
            p.WaitForExit();
            return o.Result + e.Result + "\r\nexit code " + p.ExitCode;
        }
    }
}

/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch this.
/// </summary>
public class AttachmentException : IOException
{
    public AttachmentException(string m) : base(m) { }
}
}
