using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Matahari
{
    /// <summary>Backup and restore of the data folder.
    /// The archive holds every data file under its UTF-8 name plus a manifest that lists each
    /// file's size and SHA-256. A backup replaces an older archive only after it reads back whole.
    /// A restore is scheduled and applied at the next start, with the current files set aside first.</summary>
    public static class Backup
    {
        public const string Manifest = "matahari-backup.txt";
        const string PendingFile = "restore-pending.txt";
        public const string SafetyPrefix = "_before-restore-";

        public class Summary { public int Files; public long Bytes; public string Version = "", Date = ""; public List<string> Problems = new List<string>(); }

        /// <summary>What is backed up: everything in the data folder except programs, temporary and
        /// partial files, folders set aside by earlier restores and a few per-machine files.</summary>
        public static List<string> DataFiles(string dataDir)
        {
            string root = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var list = new List<string>();
            foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(root.Length);
                string top = rel.Split(Path.DirectorySeparatorChar)[0], ext = Path.GetExtension(f).ToLowerInvariant();
                if (top.StartsWith(SafetyPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (ext == ".exe" || ext == ".dll" || ext == ".config" || ext == ".pdb" ||
                    ext == ".tmp" || ext == ".new" || ext == ".seg" || ext == ".zip") continue;
                if (rel.Contains(".damaged-") || rel.EndsWith(".matahari-part", StringComparison.OrdinalIgnoreCase)) continue;
                // Of the downloads folder only the .job journals are kept, not the downloaded files.
                if (top.Equals("downloads", StringComparison.OrdinalIgnoreCase) && ext != ".job") continue;
                if (rel.Equals(PendingFile, StringComparison.OrdinalIgnoreCase) ||
                    rel.Equals("crash.log", StringComparison.OrdinalIgnoreCase) ||
                    rel.Equals("spell.txt", StringComparison.OrdinalIgnoreCase) ||
                    rel.Equals("portable", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(rel);
            }
            return list.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The ini's Password= values emptied, for a backup taken without passwords.</summary>
        public static string StripPasswords(string ini)
        {
            return Regex.Replace(ini, "(?m)^(Password=).*$", "$1");
        }

        static string Sha(Stream s)
        {
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        public static Summary Create(string dataDir, string zipPath, bool withPasswords,
            Action<int, int> progress = null)
        {
            var files = DataFiles(dataDir);
            string part = zipPath + ".matahari-part";
            // The manifest is built as the entries are written and added to the archive last.
            var man = new StringBuilder();
            man.Append("Matahari backup\r\nVersion: ").Append(Program.Version)
               .Append("\r\nDate: ").Append(DateTime.Now.ToString("s", CultureInfo.InvariantCulture))
               .Append("\r\nPasswords: ").Append(withPasswords ? "yes" : "no").Append("\r\n\r\n");
            int done = 0;
            using (var fs = new FileStream(part, FileMode.Create, FileAccess.ReadWrite))
            {
                using (var arc = new ZipArchive(fs, ZipArchiveMode.Create, true, System.Text.Encoding.UTF8))
                {
                    foreach (string rel in files)
                    {
                        progress?.Invoke(++done, files.Count);
                        string src = Path.Combine(dataDir, rel);
                        byte[] data;
                        try
                        {
                            using (var fsIn = new FileStream(src, FileMode.Open, FileAccess.Read,
                                       FileShare.Read | FileShare.Write | FileShare.Delete))
                            using (var ms = new MemoryStream())
                            {
                                if (fsIn.Length > 2L * 1024 * 1024 * 1024) throw new IOException("file too large");
                                fsIn.CopyTo(ms);
                                data = ms.ToArray();
                            }
                        }
                        catch (FileNotFoundException) { continue; } // logs rotate between listing and reading
                        if (!withPasswords && rel.Equals("Matahari.ini", StringComparison.OrdinalIgnoreCase))
                            data = System.Text.Encoding.UTF8.GetBytes(StripPasswords(System.Text.Encoding.UTF8.GetString(data)));
                        var e = arc.CreateEntry(rel.Replace(Path.DirectorySeparatorChar, '/'), CompressionLevel.Optimal);
                        e.LastWriteTime = File.GetLastWriteTime(src);
                        using (var os = e.Open()) os.Write(data, 0, data.Length);
                        using (var ms = new MemoryStream(data)) man.Append(rel.Replace(Path.DirectorySeparatorChar, '/'))
                            .Append('\t').Append(data.Length).Append('\t').Append(Sha(ms)).Append("\r\n");
                    }
                    using (var w = new StreamWriter(arc.CreateEntry(Manifest).Open(), new UTF8Encoding(false)))
                        w.Write(man.ToString());
                }
                fs.Flush(true);
            }
            // Nothing replaces the old archive unless the new one reads back whole.
            var summary = Verify(part);
            if (summary.Problems.Count > 0)
            {
                try { File.Delete(part); } catch { }
                throw new IOException(Lang.T("backup_verifyfailed") + "\n" +
                                      string.Join("\n", summary.Problems.Take(10)));
            }
            if (File.Exists(zipPath)) File.Delete(zipPath);
            File.Move(part, zipPath);
            return summary;
        }

        /// <summary>Read the archive and check every entry's size and hash against the manifest,
        /// and that the manifest and the archive agree on what is in it.</summary>
        public static Summary Verify(string zipPath)
        {
            var s = new Summary();
            using (var arc = ZipFile.OpenRead(zipPath))
            {
                var man = arc.GetEntry(Manifest);
                if (man == null) { s.Problems.Add(Lang.T("backup_nomanifest")); return s; }
                var seen = new Dictionary<string, (long, string)>(StringComparer.OrdinalIgnoreCase);
                using (var r = new StreamReader(man.Open(), Encoding.UTF8))
                {
                    string line; bool inList = false;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (!inList)
                        {
                            if (line.Length == 0) inList = true;
                            else if (line.StartsWith("Version: ")) s.Version = line.Substring(9);
                            else if (line.StartsWith("Date: ")) s.Date = line.Substring(6);
                            continue;
                        }
                        var p = line.Split('\t');
                        long len;
                        if (p.Length == 3 && long.TryParse(p[1], out len)) seen[p[0]] = (len, p[2]);
                    }
                }
                foreach (var e in arc.Entries)
                {
                    if (e.FullName == Manifest) continue;
                    string rel;
                    if (!SafeRelative(e.FullName, out rel)) { s.Problems.Add(Lang.T("backup_unsafe") + " " + e.FullName); continue; }
                    (long, string) want;
                    if (!seen.TryGetValue(e.FullName, out want)) { s.Problems.Add(Lang.T("backup_unlisted") + " " + e.FullName); continue; }
                    long n; string h;
                    using (var es = e.Open()) using (var ms = new MemoryStream()) { es.CopyTo(ms); n = ms.Length; ms.Position = 0; h = Sha(ms); }
                    if (n != want.Item1 || h != want.Item2) s.Problems.Add(Lang.T("backup_damaged") + " " + e.FullName);
                    s.Files++; s.Bytes += n; seen.Remove(e.FullName);
                }
                foreach (var missing in seen.Keys) s.Problems.Add(Lang.T("backup_missingfile") + " " + missing);
            }
            return s;
        }

        static bool SafeRelative(string name, out string rel)
        {
            rel = name.Replace('/', Path.DirectorySeparatorChar);
            if (rel.Length == 0 || rel[0] == Path.DirectorySeparatorChar || rel.Contains(":")) return false;
            return rel.Split(Path.DirectorySeparatorChar).All(p => p.Length > 0 && p != ".." && p != ".");
        }

        // === restore ===

        /// <summary>Record that the next start should restore this archive; its full path is kept
        /// in a file in the data folder.</summary>
        public static void ScheduleRestore(string dataDir, string zipPath)
        {
            File.WriteAllText(Path.Combine(dataDir, PendingFile), Path.GetFullPath(zipPath), Encoding.UTF8);
        }

        /// <summary>Apply a pending restore to this data folder. Returns a message for the user,
        /// or null when nothing was pending.</summary>
        public static string ApplyPendingRestore(string dataDir)
        {
            string pendingFile = Path.Combine(dataDir, PendingFile);
            if (!File.Exists(pendingFile)) return null;
            string zip = File.ReadAllText(pendingFile, Encoding.UTF8).Trim();
            File.Delete(pendingFile);
            if (!File.Exists(zip)) return Lang.T("restore_nofile") + " " + zip;
            var v = Verify(zip);
            if (v.Problems.Count > 0)
                return Lang.T("restore_refused") + "\n" + string.Join("\n", v.Problems.Take(10));
            // Set the current ones aside first rather than overwriting them.
            string root = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string aside = Path.Combine(root, SafetyPrefix + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var set = new List<string>();
            bool extracting = false;
            try
            {
                foreach (string rel in DataFiles(dataDir))
                {
                    string dest = Path.Combine(aside, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Move(Path.Combine(root, rel), dest);
                    set.Add(rel);
                }
                extracting = true;
                using (var arc = ZipFile.OpenRead(zip))
                    foreach (var e in arc.Entries)
                    {
                        if (e.FullName == Manifest) continue;
                        string rel;
                        if (!SafeRelative(e.FullName, out rel)) throw new IOException(Lang.T("backup_unsafe") + " " + e.FullName);
                        string dest = Path.GetFullPath(Path.Combine(root, rel));
                        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException(Lang.T("backup_unsafe") + " " + e.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (var es = e.Open()) using (var fsO = new FileStream(dest, FileMode.Create, FileAccess.Write)) es.CopyTo(fsO);
                    }
                return string.Format(Lang.T("restore_done"), v.Files, v.Date, aside);
            }
            catch (Exception ex)
            {
                // Put the old set back rather than leaving a half-restored folder. Until extraction
                // starts the files still in place are originals, so only restored ones are deleted.
                try
                {
                    if (extracting) foreach (string rel in DataFiles(dataDir)) try { File.Delete(Path.Combine(root, rel)); } catch { }
                    foreach (string rel in set) { string d = Path.Combine(root, rel); Directory.CreateDirectory(Path.GetDirectoryName(d)); File.Move(Path.Combine(aside, rel), d); }
                    try { Directory.Delete(aside, true); } catch { }
                    return Lang.T("restore_failed") + "\n" + ex.Message;
                }
                catch (Exception ex2) { return Lang.T("restore_failed") + "\n" + ex.Message + "\n" + string.Format(Lang.T("restore_manual"), aside) + "\n" + ex2.Message; }
            }
        }
    }
}
