/*
 * Holds the program's settings. IniFile parses and writes UTF-8 INI text made of named sections of
 * key=value pairs. The static Cfg class maps that text onto typed fields, onto lists of
 * ServerConfig, Identity and GroupInfo records, and onto a few lookup helpers. Cfg.Load must run
 * first, because it creates Cfg.Ini, which Save and the window-state helpers then write into. Save
 * writes the fields back into that same IniFile, rebuilds the numbered sections from the lists and
 * writes the whole file, so keys Cfg never reads are written back as loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Matahari
{
    /// <summary>An INI file in UTF-8.</summary>
    public class IniFile
    {
        /// <summary>
        /// Section names and keys both compare case-insensitively, so "[general]" and "[General]"
        /// share one dictionary; Save writes sections in this dictionary's enumeration order.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> Data =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing file yields an empty IniFile rather than an exception, so a first run starts
        /// from the defaults held in Cfg's fields.
        /// </summary>
        public static IniFile Load(string path)
        {
            var f = new IniFile();
            if (!File.Exists(path)) return f;
            Dictionary<string, string> cur = null;
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var l = raw.Trim();
                // Trimming first means indented comment lines and lines of only spaces are skipped
                // too.
                if (l.Length == 0 || l[0] == ';') continue;
                // Section merges repeated headers of the same name, in any letter case, into one
                // dictionary; the text between the brackets is kept untrimmed.
                if (l[0] == '[' && l.EndsWith("]")) { cur = f.Section(l.Substring(1, l.Length - 2)); continue; }
                var e = l.IndexOf('=');
                // Splits at the first '=', so "Sig=a=b" stores "a=b" under "Sig"; the key is
                // trimmed, but the value keeps any spaces after '='. A line with no '=', with an
                // empty key such as "=x", or placed before any section header is dropped, and a
                // repeated key keeps its last value.
                if (e > 0 && cur != null) cur[l.Substring(0, e).Trim()] = l.Substring(e + 1);
            }
            return f;
        }

        /// <summary>
        /// Returns the named section, creating and registering an empty one when absent, so Set can
        /// write into a section that did not exist yet.
        /// </summary>
        public Dictionary<string, string> Section(string name)
        {
            Dictionary<string, string> s;
            if (!Data.TryGetValue(name, out s)) Data[name] = s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return s;
        }

        /// <summary>
        /// Returns def when either the section or the key is missing; a present but empty value
        /// comes back as "" rather than def.
        /// </summary>
        public string Get(string sec, string key, string def = "") { Dictionary<string, string> s; string v; return Data.TryGetValue(sec, out s) && s.TryGetValue(key, out v) ? v : def; }
        /// <summary>
        /// Passing null as Get's default makes a missing key fail TryParse, so missing and
        /// unparsable values both give def; the invariant culture keeps parsing independent of the
        /// user's locale.
        /// </summary>
        public int GetInt(string sec, string key, int def = 0) { int v; return int.TryParse(Get(sec, key, null), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def; }
        public long GetLong(string sec, string key, long def = 0) { long v; return long.TryParse(Get(sec, key, null), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def; }
        public bool GetBool(string sec, string key, bool def = false)
        {
            // Only "1" or "true" in any letter case reads as true; any other present text, such as
            // "0", "yes" or "", reads as false, and def applies only when the key is absent.
            var v = Get(sec, key, null);
            return v == null ? def : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Booleans are written as "1"/"0", matching what GetBool accepts; other values use the
        /// invariant culture, so a double 1.5 is written as "1.5" and never "1,5". Carriage returns
        /// are removed and line feeds become a backslash and n, which keeps each value on one line
        /// so Load reads it back as a single key=value line.
        /// </summary>
        public void Set(string sec, string key, object v)
        {
            var s = Section(sec);
            s[key] = v is bool ? ((bool)v ? "1" : "0")
                : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)?.Replace("\r", "").Replace("\n", "\\n");
        }

        /// <summary>
        /// Writes a comment header, then for each section a blank line, "[name]" and its key=value
        /// lines, and passes the UTF-8 bytes to Util.AtomicWrite; values go out exactly as stored.
        /// </summary>
        public void Save(string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("; Matahari configuration");
            foreach (var kv in Data)
            {
                sb.AppendLine().Append('[').Append(kv.Key).AppendLine("]");
                foreach (var e in kv.Value) sb.Append(e.Key).Append('=').AppendLine(e.Value);
            }
            Util.AtomicWrite(path, Encoding.UTF8.GetBytes(sb.ToString()));
        }
    }

    /// <summary>A configured server.</summary>
    public class ServerConfig
    {
        public string Id = "";
        public string Name = "";
        public string Host = "";
        public int Port = 119;
        public Security Security = Security.None;
        public bool Login;
        public string User = "";
        public string Password = "";
        public bool RememberPassword = true;
        public bool AllowPlainAuth;
        public string TrustedCert = "";
        public string IdentityId = "";   // this server's own identity; "" = the default
        /// <summary>
        /// Load clamps MaxConnections to 1..8; IdleSeconds and TimeoutSeconds are read without
        /// bounds.
        /// </summary>
        public int IdleSeconds = 300, TimeoutSeconds = 60, MaxConnections = 2;
        /// <summary>
        /// Stored as UTC ticks; a missing value loads as 0 ticks, which is DateTime.MinValue with
        /// Kind Utc.
        /// </summary>
        public DateTime GroupListDate = DateTime.MinValue;

        /// <summary>
        /// Boolean view over Security, which Save also writes as the Ssl key: setting true selects
        /// Tls, while setting false only turns Tls into None and leaves StartTls or None as they
        /// are.
        /// </summary>
        public bool Ssl
        {
            get { return Security == Security.Tls; }
            set { Security = value ? Security.Tls : (Security == Security.Tls ? Security.None : Security); }
        }

        public override string ToString() { return string.IsNullOrEmpty(Name) ? Host : Name; }
        /// <summary>
        /// Every field is a string, enum, number or DateTime, so the shallow MemberwiseClone gives
        /// a copy that can be edited without changing the original.
        /// </summary>
        public ServerConfig Clone() { return (ServerConfig)MemberwiseClone(); }
    }

    /// <summary>A sender.</summary>
    public class Identity
    {
        public string Id = "";
        public string Label = "";
        public string FullName = "";
        public string Email = "";
        public string Organization = "";
        public string Signature = "";
        /// <summary>
        /// Shows the formatted From text, prefixed by Label and "  -  " only when Label is
        /// non-blank and differs from it, so a label equal to the From text is not shown twice.
        /// </summary>
        public override string ToString()
        {
            var f = Mime.FormatFrom(FullName, Email);
            return string.IsNullOrWhiteSpace(Label) || Label == f ? f : Label + "  -  " + f;
        }
        public Identity Clone() { return (Identity)MemberwiseClone(); }
    }

    /// <summary>
    /// A subscribed group's settings and counters, linked to its server by ServerId matching
    /// ServerConfig.Id; Cfg.Group finds it by that pair with a case-sensitive comparison.
    /// </summary>
    public class GroupInfo
    {
        public string ServerId = "";
        public string Name = "";
        public int Total, Unread;
        public int Sort = -1;         // per group; -1 = the default
        public bool SortDesc;
        public string IdentityId = ""; // this group's own identity
        /// <summary>
        /// Server id "s1f" and group "alt.test" give "s1f/alt.test".
        /// </summary>
        public string Key { get { return ServerId + "/" + Name; } }
        public int HeaderLimit;
        public int PurgeReadDays;
        public int PurgeUnreadDays;
    }

    /// <summary>
    /// Static settings store shared by the whole program; the fields hold built-in defaults until
    /// Load replaces them from the INI file.
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// DataDir and IniPath are not set here and must be assigned before Load, Save or ServerDir
        /// is used.
        /// </summary>
        public static string DataDir, IniPath;
        public static IniFile Ini;

        public static List<ServerConfig> Servers = new List<ServerConfig>();
        public static List<GroupInfo> Groups = new List<GroupInfo>();

        // general
        public static string Language = "";
        public static bool Dark = false;
        public static bool Classic3D = true;
        public static int Layout = 1;
        public static bool ShowToolbar = true, ShowStatusBar = true;
        public static bool CheckOnStartup = true;
        public static int CheckMinutes = 0;
        public static bool AutoRetrieveBody = true;
        public static bool ExpandThreads = false;
        public static bool Threaded = true;
        public static bool FixedFont = false;
        public static bool FullHeaders = false;
        public static bool ColorQuotes = true;
        public static bool ConfirmExit = false;
        public static bool PurgeOnExit = true;

        public static ShowFilter Show = ShowFilter.All;
        public static SortKey Sort = SortKey.Date;
        public static bool SortDesc = false;
        public static int DefaultHeaderLimit = 500;
        public static string DefaultCharset = "windows-1252";
        public static float Zoom = 1.0f;
        public static bool WordWrap = true;
        public static bool HideQuoted = false;
        public static int HideQuotedLines = 2;
        public static bool SkipMarksGroupRead = false;
        public static bool WatchIgnoreSkips = true;
        public static bool IgnoreSubthread = true;
        public static bool MarkOldRead = false;
        public static bool OfflineMarks = true;
        public static bool WatchRetrieve = true;
        public static bool CrossRead = true;
        public static int CrossMax = 0;
        public static string ListFont = "Arial,9", BodyFont = "Arial,10", FixedBodyFont = "Courier New,10";

        // Identities. List[0] is the default.
        public static List<Identity> Identities = new List<Identity> { new Identity { Id = "default" } };
        public static string Attribution = "";
        public static int WrapAt = 72;
        public static bool SpellCheck = true;
        public static string SpellLanguage = "";
        /// <summary>
        /// Relies on Identities never being empty: the initializer holds one entry, and Load always
        /// adds the unnumbered Identity section first.
        /// </summary>
        public static Identity DefaultIdentity { get { return Identities[0]; } }
        /// <summary>
        /// These forward to the default identity and turn null into "", so the default identity's
        /// fields never hold null through them.
        /// </summary>
        public static string FullName { get { return DefaultIdentity.FullName; } set { DefaultIdentity.FullName = value ?? ""; } }
        public static string Email { get { return DefaultIdentity.Email; } set { DefaultIdentity.Email = value ?? ""; } }
        public static string Organization { get { return DefaultIdentity.Organization; } set { DefaultIdentity.Organization = value ?? ""; } }
        public static string Signature { get { return DefaultIdentity.Signature; } set { DefaultIdentity.Signature = value ?? ""; } }

        // binaries
        public static string DownloadDir = "";
        public static string Par2Path = "";
        public static int PostPartLines = 3000, BinaryInlineKB = 256;
        public static long MaxPostMB = 200;

        /// <summary>The folder for downloaded binaries.</summary>
        public static string DownloadFolder
        {
            get
            {
                // A blank or whitespace-only DownloadDir falls back to a fixed subfolder of
                // Downloads in the user's profile; the folder is not created here.
                return string.IsNullOrWhiteSpace(DownloadDir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Matahari")
                    : DownloadDir;
            }
        }

        /// <summary>A message's identity: that of the first of its groups that has one, else the
        /// server's, else the default.</summary>
        public static Identity IdentityFor(ServerConfig s, string groups = null)
        {
            // Find treats a null or empty id as no match, so an unset IdentityId never selects an
            // identity whose Id is empty.
            Identity Find(string id) { return string.IsNullOrEmpty(id) ? null : Identities.FirstOrDefault(i => i.Id == id); }
            // Groups are split on commas and spaces, so "a.b, c.d" checks a.b and then c.d. The
            // first group whose IdentityId names an existing identity wins, and an IdentityId
            // pointing at a removed identity is skipped. Without a server, the group list is
            // ignored.
            if (s != null && !string.IsNullOrEmpty(groups))
                foreach (var g in groups.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var gi = Group(s.Id, g.Trim());
                    var id = gi == null ? null : Find(gi.IdentityId);
                    if (id != null) return id;
                }
            // Next comes the server's own identity, then Identities[0]; with s null only the
            // default can result.
            return Find(s == null ? null : s.IdentityId) ?? DefaultIdentity;
        }
        /// <summary>
        /// Returns null when no identity has that id; the comparison is case-sensitive.
        /// </summary>
        public static Identity IdentityById(string id) { return Identities.FirstOrDefault(i => i.Id == id); }

        /// <summary>Every configured identity counts as "me".</summary>
        public static bool IsMyAddress(string addr)
        {
            if (string.IsNullOrWhiteSpace(addr)) return false;
            // Both sides are trimmed and compared case-insensitively, and identities with a blank
            // Email never match.
            return Identities.Any(i => !string.IsNullOrWhiteSpace(i.Email)
                && i.Email.Trim().Equals(addr.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// The id is the prefix plus the current UTC ticks in hex, made unique by UniqueTicks.
        /// </summary>
        public static string NewId(string prefix) { return prefix + UniqueTicks().ToString("x"); }

        /// <summary>
        /// Last tick value handed out, shared by NewId and NewServerId under ticksSync. With
        /// lastTicks at 1000 and the clock still at 1000, the next value is 1001; with the clock at
        /// 1500, it is 1500. The lock keeps two threads from receiving the same value.
        /// </summary>
        static long lastTicks;
        static readonly object ticksSync = new object();
        /// <summary>
        /// The current UTC ticks, or one past the last value handed out when the clock has not
        /// moved on since, so two ids or names made within one tick still differ.
        /// </summary>
        public static long UniqueTicks() { lock (ticksSync) return lastTicks = Math.Max(DateTime.UtcNow.Ticks, lastTicks + 1); }

        /// <summary>
        /// Set up counts as having at least one server; identities are not considered.
        /// </summary>
        public static bool IsConfigured { get { return Servers.Count > 0; } }

        #region Load / save

        /// <summary>
        /// A missing file or key leaves the built-in default for each setting. Identities is
        /// replaced by a new list, while Servers and Groups are cleared and refilled in place.
        /// </summary>
        public static void Load()
        {
            Ini = IniFile.Load(IniPath);
            const string G = "General";
            Language = Ini.Get(G, "Language", "");
            Dark = Ini.GetBool(G, "Dark", false);
            Classic3D = Ini.GetBool(G, "Classic3D", true);
            Layout = Ini.GetInt(G, "Layout", 1);
            ShowToolbar = Ini.GetBool(G, "Toolbar", true);
            ShowStatusBar = Ini.GetBool(G, "StatusBar", true);
            CheckOnStartup = Ini.GetBool(G, "CheckOnStartup", true);
            CheckMinutes = Ini.GetInt(G, "CheckMinutes", 0);
            AutoRetrieveBody = Ini.GetBool(G, "AutoRetrieveBody", true);
            ExpandThreads = Ini.GetBool(G, "ExpandThreads", false);
            Threaded = Ini.GetBool(G, "Threaded", true);
            FixedFont = Ini.GetBool(G, "FixedFont", false);
            FullHeaders = Ini.GetBool(G, "FullHeaders", false);
            ColorQuotes = Ini.GetBool(G, "ColorQuotes", true);
            ConfirmExit = Ini.GetBool(G, "ConfirmExit", false);
            PurgeOnExit = Ini.GetBool(G, "PurgeOnExit", true);
            Show = (ShowFilter)Ini.GetInt(G, "Show", (int)ShowFilter.All);
            Sort = (SortKey)Ini.GetInt(G, "Sort", (int)SortKey.Date);
            SortDesc = Ini.GetBool(G, "SortDesc", false);
            DefaultHeaderLimit = Ini.GetInt(G, "DefaultHeaderLimit", 500);
            DefaultCharset = Ini.Get(G, "DefaultCharset", "windows-1252");
            float z;
            // An unparsable, zero or negative Zoom falls back to 1.0, so "0" and "abc" both load
            // as 1.
            Zoom = float.TryParse(Ini.Get(G, "Zoom", "1"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z) && z > 0 ? z : 1.0f;
            WordWrap = Ini.GetBool(G, "WordWrap", true);
            HideQuoted = Ini.GetBool(G, "HideQuoted", false);
            HideQuotedLines = Ini.GetInt(G, "HideQuotedLines", 2);

            const string N = "Navigation";
            SkipMarksGroupRead = Ini.GetBool(N, "SkipMarksGroupRead", false);
            WatchIgnoreSkips = Ini.GetBool(N, "WatchIgnoreSkips", true);
            IgnoreSubthread = Ini.GetBool(N, "IgnoreSubthread", true);
            MarkOldRead = Ini.GetBool(N, "MarkOldRead", false);
            OfflineMarks = Ini.GetBool(N, "OfflineMarks", true);
            WatchRetrieve = Ini.GetBool(N, "WatchRetrieve", true);
            CrossRead = Ini.GetBool(N, "CrossRead", true);
            CrossMax = Ini.GetInt(N, "CrossMax", 0);
            // Fonts default to the current field values, so a missing key keeps the built-in font
            // string.
            ListFont = Ini.Get("Fonts", "List", ListFont);
            BodyFont = Ini.Get("Fonts", "Body", BodyFont);
            FixedBodyFont = Ini.Get("Fonts", "Fixed", FixedBodyFont);

            Identities = new List<Identity>();
            // The unnumbered Identity section is always loaded as entry 0 with Id "default", even
            // when absent. Identity1, Identity2 and so on follow until the first missing number,
            // so with Identity1 and Identity3 present only Identity1 is read.
            for (int n = 0; ; n++)
            {
                var sec = n == 0 ? "Identity" : "Identity" + n;
                if (n > 0 && !Ini.Data.ContainsKey(sec)) break;
                Identities.Add(new Identity
                {
                    Id = n == 0 ? "default" : Ini.Get(sec, "Id", "id" + n),
                    Label = Ini.Get(sec, "Label", ""),
                    FullName = Ini.Get(sec, "Name", ""),
                    Email = Ini.Get(sec, "Email", ""),
                    Organization = Ini.Get(sec, "Organization", ""),
                    Signature = Ini.Get(sec, "Signature", "").Replace("\\n", "\r\n"),
                });
            }
            // Attribution and WrapAt live in the default identity's section but are single global
            // settings, not per identity.
            Attribution = Ini.Get("Identity", "Attribution", "");
            WrapAt = Ini.GetInt("Identity", "WrapAt", 72);
            SpellCheck = Ini.GetBool("Compose", "SpellCheck", true);
            SpellLanguage = Ini.Get("Compose", "SpellLanguage", "");

            const string B = "Binaries";
            DownloadDir = Ini.Get(B, "DownloadDir", "");
            Par2Path = Ini.Get(B, "Par2Path", "");
            // PostPartLines is clamped to 100..20000, BinaryInlineKB to at least 16 and MaxPostMB
            // to at least 1, so PostPartLines=50 loads as 100.
            PostPartLines = Math.Max(100, Math.Min(20000, Ini.GetInt(B, "PostPartLines", 3000)));
            BinaryInlineKB = Math.Max(16, Ini.GetInt(B, "BinaryInlineKB", 256));
            MaxPostMB = Math.Max(1, Ini.GetLong(B, "MaxPostMB", 200));

            Servers.Clear();
            // Server sections are read from Server0 upward until the first missing number; Save
            // renumbers them from 0 on every write.
            for (int n = 0; ; n++)
            {
                var sec = "Server" + n;
                if (!Ini.Data.ContainsKey(sec)) break;
                var s = new ServerConfig
                {
                    Id = Ini.Get(sec, "Id", ""), Name = Ini.Get(sec, "Name", ""), Host = Ini.Get(sec, "Host", ""),
                    Port = Ini.GetInt(sec, "Port", 119), Security = (Security)Ini.GetInt(sec, "Security", (int)(Ini.GetBool(sec, "Ssl") ? Security.Tls : Security.None)),
                    Login = Ini.GetBool(sec, "Login"),
                    User = Ini.Get(sec, "User", ""), Password = Unprotect(Ini.Get(sec, "Password", "")),
                    RememberPassword = Ini.GetBool(sec, "RememberPassword", true), TrustedCert = Ini.Get(sec, "TrustedCert", ""),
                    IdentityId = Ini.Get(sec, "Identity", ""),
                    IdleSeconds = Ini.GetInt(sec, "IdleSeconds", 300), TimeoutSeconds = Ini.GetInt(sec, "TimeoutSeconds", 60),
                    MaxConnections = Math.Max(1, Math.Min(8, Ini.GetInt(sec, "MaxConnections", 2))),
                    GroupListDate = new DateTime(Ini.GetLong(sec, "GroupListDate", 0), DateTimeKind.Utc),
                };
                // A Security number outside None..StartTls is reset to None.
                if (s.Security < Security.None || s.Security > Security.StartTls) s.Security = Security.None;
                // Without an AllowPlainAuth key, plain login defaults to allowed only for servers
                // that log in with no security.
                s.AllowPlainAuth = Ini.GetBool(sec, "AllowPlainAuth", s.Login && s.Security == Security.None);
                // A server without an Id gets a fresh one, which reaches the file on the next
                // Save.
                if (string.IsNullOrEmpty(s.Id)) s.Id = NewServerId();
                Servers.Add(s);
            }

            Groups.Clear();
            // Group sections follow the same Group0, Group1 scheme and stop at the first gap.
            for (int n = 0; ; n++)
            {
                var sec = "Group" + n;
                if (!Ini.Data.ContainsKey(sec)) break;
                Groups.Add(new GroupInfo
                {
                    ServerId = Ini.Get(sec, "Server", ""), Name = Ini.Get(sec, "Name", ""),
                    Total = Ini.GetInt(sec, "Total", 0), Unread = Ini.GetInt(sec, "Unread", 0),
                    HeaderLimit = Ini.GetInt(sec, "HeaderLimit", 0),
                    PurgeReadDays = Ini.GetInt(sec, "PurgeReadDays", 0), PurgeUnreadDays = Ini.GetInt(sec, "PurgeUnreadDays", 0),
                    Sort = Ini.GetInt(sec, "Sort", -1), SortDesc = Ini.GetBool(sec, "SortDesc", false),
                    IdentityId = Ini.Get(sec, "Identity", ""),
                });
            }

        }

        /// <summary>
        /// Writes every field into the existing Ini, so Load must have run first; keys Cfg does not
        /// manage stay as loaded.
        /// </summary>
        public static void Save()
        {
            const string G = "General";
            Ini.Set(G, "Language", Language); Ini.Set(G, "Dark", Dark);
            Ini.Set(G, "Classic3D", Classic3D); Ini.Set(G, "Layout", Layout);
            Ini.Set(G, "Toolbar", ShowToolbar); Ini.Set(G, "StatusBar", ShowStatusBar);
            Ini.Set(G, "CheckOnStartup", CheckOnStartup); Ini.Set(G, "CheckMinutes", CheckMinutes);
            Ini.Set(G, "AutoRetrieveBody", AutoRetrieveBody); Ini.Set(G, "ExpandThreads", ExpandThreads);
            Ini.Set(G, "Threaded", Threaded); Ini.Set(G, "FixedFont", FixedFont);
            Ini.Set(G, "FullHeaders", FullHeaders); Ini.Set(G, "ColorQuotes", ColorQuotes);
            Ini.Set(G, "ConfirmExit", ConfirmExit); Ini.Set(G, "PurgeOnExit", PurgeOnExit);
            Ini.Set(G, "Show", (int)Show); Ini.Set(G, "Sort", (int)Sort); Ini.Set(G, "SortDesc", SortDesc);
            Ini.Set(G, "DefaultHeaderLimit", DefaultHeaderLimit); Ini.Set(G, "DefaultCharset", DefaultCharset);
            // "0.##" keeps at most two decimals and drops trailing zeros, so 1.5 is written as
            // "1.5" and 1.0 as "1".
            Ini.Set(G, "Zoom", Zoom.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            Ini.Set(G, "WordWrap", WordWrap); Ini.Set(G, "HideQuoted", HideQuoted);
            Ini.Set(G, "HideQuotedLines", HideQuotedLines);

            const string N = "Navigation";
            Ini.Set(N, "SkipMarksGroupRead", SkipMarksGroupRead); Ini.Set(N, "WatchIgnoreSkips", WatchIgnoreSkips);
            Ini.Set(N, "IgnoreSubthread", IgnoreSubthread); Ini.Set(N, "MarkOldRead", MarkOldRead);
            Ini.Set(N, "OfflineMarks", OfflineMarks); Ini.Set(N, "WatchRetrieve", WatchRetrieve);
            Ini.Set(N, "CrossRead", CrossRead); Ini.Set(N, "CrossMax", CrossMax);
            Ini.Set("Fonts", "List", ListFont); Ini.Set("Fonts", "Body", BodyFont); Ini.Set("Fonts", "Fixed", FixedBodyFont);
            // the numbered Identity sections are removed before writing
            foreach (var stale in Ini.Data.Keys.Where(k => k.StartsWith("Identity") && k.Length > 8 && k.Substring(8).All(char.IsDigit)).ToList())
                Ini.Data.Remove(stale);
            for (int n = 0; n < Identities.Count; n++)
            {
                var id = Identities[n];
                var S = n == 0 ? "Identity" : "Identity" + n;
                // Entry 0's Id is always "default" after Load, so it is not written.
                if (n > 0) Ini.Set(S, "Id", id.Id);
                Ini.Set(S, "Label", id.Label);
                Ini.Set(S, "Name", id.FullName);
                Ini.Set(S, "Email", id.Email);
                Ini.Set(S, "Organization", id.Organization);
                // Both CRLF and lone LF become a backslash and n, the form Load turns back into
                // CRLF.
                Ini.Set(S, "Signature", (id.Signature ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n"));
            }
            Ini.Set("Identity", "Attribution", Attribution);
            Ini.Set("Identity", "WrapAt", WrapAt);
            Ini.Set("Compose", "SpellCheck", SpellCheck); Ini.Set("Compose", "SpellLanguage", SpellLanguage);
            const string B = "Binaries";
            Ini.Set(B, "DownloadDir", DownloadDir); Ini.Set(B, "Par2Path", Par2Path);
            Ini.Set(B, "PostPartLines", PostPartLines); Ini.Set(B, "BinaryInlineKB", BinaryInlineKB);
            Ini.Set(B, "MaxPostMB", MaxPostMB);

            // Every section whose name starts with Server or Group is dropped and rebuilt from the
            // lists, so removed servers and groups disappear and the numbering closes up.
            foreach (var stale in Ini.Data.Keys.Where(k => k.StartsWith("Server") || k.StartsWith("Group")).ToList())
                Ini.Data.Remove(stale);
            for (int n = 0; n < Servers.Count; n++)
            {
                var s = Servers[n];
                var S = "Server" + n;
                Ini.Set(S, "Id", s.Id); Ini.Set(S, "Name", s.Name); Ini.Set(S, "Host", s.Host);
                // Both Ssl and Security are written; Load prefers Security.
                Ini.Set(S, "Port", s.Port); Ini.Set(S, "Ssl", s.Ssl); Ini.Set(S, "Security", (int)s.Security); Ini.Set(S, "Login", s.Login);
                // Without RememberPassword the password is stored empty; with it, Protect encrypts
                // it, and an encryption failure also stores "".
                Ini.Set(S, "User", s.User); Ini.Set(S, "Password", s.RememberPassword ? Protect(s.Password) : "");
                Ini.Set(S, "RememberPassword", s.RememberPassword); Ini.Set(S, "AllowPlainAuth", s.AllowPlainAuth); Ini.Set(S, "TrustedCert", s.TrustedCert); Ini.Set(S, "Identity", s.IdentityId); Ini.Set(S, "IdleSeconds", s.IdleSeconds);
                Ini.Set(S, "TimeoutSeconds", s.TimeoutSeconds); Ini.Set(S, "MaxConnections", s.MaxConnections);
                // Stored as raw ticks; Load reads them back with Kind Utc.
                Ini.Set(S, "GroupListDate", s.GroupListDate.Ticks);
            }
            for (int n = 0; n < Groups.Count; n++)
            {
                var g = Groups[n];
                var S = "Group" + n;
                Ini.Set(S, "Server", g.ServerId); Ini.Set(S, "Name", g.Name);
                Ini.Set(S, "Total", g.Total); Ini.Set(S, "Unread", g.Unread); Ini.Set(S, "HeaderLimit", g.HeaderLimit);
                Ini.Set(S, "PurgeReadDays", g.PurgeReadDays); Ini.Set(S, "PurgeUnreadDays", g.PurgeUnreadDays);
                Ini.Set(S, "Sort", g.Sort); Ini.Set(S, "SortDesc", g.SortDesc); Ini.Set(S, "Identity", g.IdentityId);
            }

            // An exception from writing the file reaches the caller, so a failed save is not taken
            // for a done one.
            Ini.Save(IniPath);
        }

        /// <summary>
        /// The "s" prefix plus the hex of UniqueTicks, so two servers created within one tick still
        /// get different ids.
        /// </summary>
        public static string NewServerId() { return "s" + UniqueTicks().ToString("x"); }

        /// <summary>
        /// Returns null when no server has the id; the comparison is case-sensitive.
        /// </summary>
        public static ServerConfig Server(string id)
        {
            return Servers.FirstOrDefault(s => s.Id == id);
        }

        public static GroupInfo Group(string serverId, string name)
        {
            return Groups.FirstOrDefault(x => x.ServerId == serverId && x.Name == name);
        }

        /// <summary>
        /// Creates DataDir\news\&lt;server id&gt; when needed before returning it, so callers can
        /// write into it directly.
        /// </summary>
        public static string ServerDir(ServerConfig s)
        {
            var d = Path.Combine(DataDir, "news", s.Id);
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Encrypts with ProtectedData in the current-user scope and Base64-encodes the result, so
        /// the stored text is tied to the current Windows user; any error yields "".
        /// </summary>
        private static string Protect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                var b = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(b);
            }
            catch { return ""; }
        }
        /// <summary>
        /// Reverses Protect. Bad Base64, data protected under another user or any other failure
        /// yields "" instead of throwing, so Load continues with an empty password.
        /// </summary>
        private static string Unprotect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        #endregion

        // Window states in the [Window] section.
        public static string GetWindowState(string key) { return Ini.Get("Window", key, ""); }
        /// <summary>
        /// Changes only Ini in memory; the value reaches disk on the next Save.
        /// </summary>
        public static void SetWindowState(string key, string v) { Ini.Set("Window", key, v); }
    }
}
