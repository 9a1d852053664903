/*
 * Runs an NNTP client session over one TCP connection, wrapped in TLS either from the start or
 * after STARTTLS. Connect performs the handshake in a fixed order: greeting, CAPABILITIES,
 * optional STARTTLS with a fresh capability query, MODE READER when needed, then AUTHINFO login.
 * Every command goes through Cmd, which writes one CRLF line and reads a status line; on a 480
 * reply with credentials set, it logs in, reselects the current group and resends once. Multi-line
 * replies are read by ReadBlock on top of ReadLineBytes, which share one receive buffer and its
 * cursors, so reads must stay strictly sequential.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Matahari
{
    public sealed class NntpConnection : IDisposable
    {
        /// <summary>
        /// buf holds bytes read from the stream, bufPos is the next unread byte and bufLen the
        /// count filled, so the bytes in [bufPos, bufLen) are pending; the cursors are cleared
        /// before STARTTLS switches the stream.
        /// </summary>
        TcpClient tcp; Stream stream; readonly byte[] buf = new byte[65536]; int bufPos, bufLen;
        /// <summary>
        /// The credentials are kept so Cmd can log in again on a 480 reply; ct is the token from
        /// Connect, checked before each command and each buffer refill.
        /// </summary>
        string user, pass; CancellationToken ct;
        public Action<string> Log;
        /// <summary>
        /// Consulted only when the chain has errors and the thumbprint does not match
        /// TrustedThumbprint; its result decides whether the TLS handshake goes on, and when it is
        /// null such certificates are refused.
        /// </summary>
        public Func<X509Certificate2, SslPolicyErrors, bool> TrustCertificate;
        public string TrustedThumbprint;
        /// <summary>
        /// Code page 28591 maps each byte 0 to 255 to the same code point, so protocol text and
        /// article bytes round-trip byte for byte.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Default cap of 64 MiB on the reply bytes Article and Body accept; larger replies are
        /// drained and then raise an error.
        /// </summary>
        public const long MaxArticleBytes = 64L * 1024 * 1024;

        public string Host { get; private set; }
        public string Greeting { get; private set; } = "";
        public bool PostingAllowed { get; private set; }
        public bool Connected => tcp != null && tcp.Connected;
        public string CurrentGroup { get; private set; }
        public DateTime LastUsed { get; private set; }

        /// <summary>
        /// Holds each capability keyword plus keyword:argument entries, and lookups ignore case.
        /// </summary>
        public HashSet<string> Capabilities { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool CapabilitiesKnown { get; private set; }
        public string TlsInfo { get; private set; } = "";
        public bool Secure => stream is SslStream;
        public X509Certificate2 Certificate { get; private set; }

        // ---- connect ----
        public void Connect(ServerConfig s, string password, int timeoutMs, CancellationToken token)
        {
            // Username and password are passed only when the config enables login; otherwise both
            // are null and no AUTHINFO is sent.
            Connect(s.Host, s.Port, s.Security, s.Login ? s.User : null, s.Login ? password : null,
                    s.AllowPlainAuth, s.TrustedCert, timeoutMs, token);
        }

        /// <summary>
        /// On return the greeting, capabilities, posting permission and login are settled. Socket
        /// problems and timeouts raise IOException, and protocol refusals raise NntpException with
        /// the server's code or a locally chosen one.
        /// </summary>
        public void Connect(string host, int port, Security security, string user, string pass,
                            bool allowPlainAuth, string trustedThumb, int timeoutMs, CancellationToken token)
        {
            ct = token;
            Host = host; this.user = user; this.pass = pass; TrustedThumbprint = trustedThumb;

            tcp = new TcpClient { NoDelay = true, ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
            var ar = tcp.BeginConnect(host, port, null, null);
            // Cancelling the token during the wait closes the socket, which ends the pending
            // connect; the registration is dropped once the connect is finished.
            using (token.Register(() => { try { tcp.Close(); } catch { } }))
            {
                // The same timeout bounds this connect wait and each later send and receive.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    tcp.Close();
                    throw new IOException("Connection timeout: " + host + ":" + port);
                }
                // EndConnect rethrows any socket error from the attempt, including one caused by a
                // cancellation close.
                tcp.EndConnect(ar);
            }
            stream = tcp.GetStream();

            // With implicit TLS the handshake comes before the greeting, which is then read
            // through the encrypted stream.
            if (security == Security.Tls)
                StartTls();

            var (code, text) = ReadStatus();
            Log?.Invoke("< " + code + " " + text);
            // 200 means posting allowed and 201 means not; any other greeting ends the connect.
            if (code != 200 && code != 201) throw new NntpException(code, text);
            Greeting = text;
            PostingAllowed = code == 200;

            QueryCapabilities();

            bool wantUser = !string.IsNullOrEmpty(user);

            // RFC 4642: STARTTLS must not be offered after login
            if (!Secure && (security == Security.StartTls || (wantUser && !allowPlainAuth && Capabilities.Contains("STARTTLS"))))
            {
                // The upgrade runs when STARTTLS was requested, or when a login is wanted, plain
                // auth is disallowed and the server offers STARTTLS. A requested STARTTLS that a
                // known capability list lacks fails with 580 before anything is sent; with an
                // unknown list the command is tried anyway.
                if (!Capabilities.Contains("STARTTLS") && security == Security.StartTls && CapabilitiesKnown)
                    throw new NntpException(580, Lang.T("err_starttlsnotoffered"));
                var (c1, t1) = Cmd("STARTTLS", false);
                if (c1 != 382) throw new NntpException(c1, Lang.T("err_starttlsnotoffered") + " (" + c1 + " " + t1 + ")");
                // Buffered plaintext after the 382 reply is discarded so the TLS handshake reads
                // only fresh bytes from the socket.
                bufPos = bufLen = 0;
                StartTls();
                // The list is rebuilt after the upgrade, so later checks such as AUTHINFO:USER see
                // what the server offers over TLS.
                QueryCapabilities();
            }

            // Only MODE READER reports the real posting permission (200/201).
            bool needReader = !CapabilitiesKnown || !Capabilities.Contains("READER") ||
                              Capabilities.Contains("MODE-READER");
            // MODE READER is sent when capabilities are unknown, when READER is absent or when
            // MODE-READER is listed; a 200 or 201 reply overrides PostingAllowed from the
            // greeting. A 480 without credentials fails the connect, while with credentials the
            // login below follows.
            if (needReader)
            {
                int mr = Cmd("MODE READER", false).code;
                if (mr == 200) PostingAllowed = true;
                else if (mr == 201) PostingAllowed = false;
                if (mr == 480 && !wantUser)
                    throw new NntpException(480, Lang.T("err_authrequired"));
            }

            if (wantUser)
            {
                // Without TLS and without permission for plaintext auth, login is refused locally
                // with 483 before any credentials are sent.
                if (!Secure && !allowPlainAuth)
                    throw new NntpException(483, Lang.T("err_plainauth"));
                Authenticate();
            }
            LastUsed = DateTime.Now;
        }

        /// <summary>
        /// Wraps the current stream in an SslStream that checks the name against Host, allows only
        /// TLS 1.2 and 1.3 and checks revocation; all later reads and writes use the encrypted
        /// stream.
        /// </summary>
        void StartTls()
        {
            var ssl = new SslStream(stream, false, ValidateCert);
            ssl.AuthenticateAsClient(Host, null, SslProtocols.Tls12 | SslProtocols.Tls13, true);
            stream = ssl;
            TlsInfo = ssl.SslProtocol + ", " + ssl.CipherAlgorithm + " " + ssl.CipherStrength + " bit";
            Log?.Invoke("< TLS " + TlsInfo);
        }

        /// <summary>
        /// Accepts a certificate on a clean chain, then on a case-insensitive match of its
        /// thumbprint with TrustedThumbprint, then if TrustCertificate agrees. Certificate is
        /// recorded before any decision, so callers can show it even after a refused handshake.
        /// </summary>
        bool ValidateCert(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (cert == null) return false;
            var c2 = new X509Certificate2(cert);
            Certificate = c2;
            if (errors == SslPolicyErrors.None) return true;
            if (!string.IsNullOrEmpty(TrustedThumbprint) &&
                string.Equals(c2.Thumbprint, TrustedThumbprint, StringComparison.OrdinalIgnoreCase)) return true;
            Log?.Invoke("< certificate not trusted: " + errors + " " + c2.Subject);
            return TrustCertificate != null && TrustCertificate(c2, errors);
        }

        // ---- capabilities / auth ----
        void QueryCapabilities()
        {
            // The set is replaced before sending, so a server that does not answer 101 leaves it
            // empty with CapabilitiesKnown false.
            Capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var (code, _) = Cmd("CAPABILITIES", false);
            CapabilitiesKnown = code == 101;
            if (!CapabilitiesKnown) return;
            ReadBlock(l =>
            {
                var t = Latin1.GetString(l).Trim();
                if (t.Length == 0) return;
                var parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // The first token is the keyword and each further token is stored as
                // keyword:token, so the line AUTHINFO USER SASL adds AUTHINFO, AUTHINFO:USER and
                // AUTHINFO:SASL.
                Capabilities.Add(parts[0]);
                if (parts[0].Equals("MODE-READER", StringComparison.OrdinalIgnoreCase))
                    Capabilities.Add("MODE-READER");
                for (int i = 1; i < parts.Length; i++)
                    Capabilities.Add(parts[0] + ":" + parts[i]);
            });
            // Only bare keywords are logged, leaving out the keyword:argument entries.
            Log?.Invoke("< capabilities: " + string.Join(" ", new List<string>(Capabilities) is var lst ? lst.FindAll(x => !x.Contains(":")).ToArray() : null));
        }

        /// <summary>
        /// Sends AUTHINFO USER, then AUTHINFO PASS only on a 381 request; 281 at either step is
        /// success, 483 is reported as the plain-auth error and any other code as login failure.
        /// Both commands run with auth retry off, so a 480 cannot recurse back here.
        /// </summary>
        void Authenticate()
        {
            if (string.IsNullOrEmpty(user)) throw new NntpException(480, Lang.T("err_authrequired"));
            // When AUTHINFO is listed without its USER argument on a plaintext link, only a note
            // is logged and the attempt still goes ahead.
            if (!Secure && pass != null && pass.Length > 0 && CapabilitiesKnown &&
                Capabilities.Contains("AUTHINFO") && !Capabilities.Contains("AUTHINFO:USER"))
            {
                Log?.Invoke("< server does not advertise AUTHINFO USER on this connection, trying anyway");
            }
            var (c, t) = Cmd("AUTHINFO USER " + user, false, true);
            if (c == 381) (c, t) = Cmd("AUTHINFO PASS " + pass, false, true);
            if (c == 483) throw new NntpException(c, Lang.T("err_plainauth") + " (" + c + " " + t + ")");
            if (c != 281) throw new NntpException(c, Lang.T("err_authfailed") + ": " + c + " " + t);
            Log?.Invoke("< authenticated");
        }

        // ---- disposal ----
        public void Dispose()
        {
            // QUIT is sent without waiting for a reply; each step swallows its own exceptions so
            // the later steps still run, and the fields are nulled so a second call does nothing.
            try { if (stream != null && tcp.Connected) WriteLine("QUIT"); } catch { }
            try { stream?.Dispose(); } catch { }
            try { tcp?.Close(); } catch { }
            tcp = null; stream = null;
        }

        // ---- wire ----
        void WriteLine(string s)
        {
            // Rejecting CR and LF keeps a caller-supplied value such as a group name or message id
            // from splitting into a second command.
            if (s.IndexOf('\r') >= 0 || s.IndexOf('\n') >= 0) throw new ArgumentException("Line break in command");
            var b = Latin1.GetBytes(s + "\r\n");
            stream.Write(b, 0, b.Length); stream.Flush();
        }

        // maximum line length to accept (guards against absurd/malicious input)
        byte[] ReadLineBytes(int maxLine = 16 * 1024 * 1024)
        {
            // Returns one line without its LF and any CR just before it, or throws IOException
            // when the peer closes or the line grows past maxLine. Lines inside buf are copied
            // straight out; a MemoryStream is used only when a line spans refills.
            MemoryStream ms = null;
            while (true)
            {
                if (bufPos >= bufLen)
                {
                    // Cancellation is checked only before a blocking read, not while a line is
                    // already buffered.
                    ct.ThrowIfCancellationRequested();
                    bufLen = stream.Read(buf, 0, buf.Length); bufPos = 0;
                    // A read of zero bytes means end of stream; bufLen is reset so the cursors
                    // stay consistent.
                    if (bufLen <= 0) { bufLen = 0; throw new IOException("Connection closed by server"); }
                }
                int nl = Array.IndexOf(buf, (byte)10, bufPos, bufLen - bufPos);
                if (nl >= 0)
                {
                    int n = nl - bufPos;
                    byte[] result;
                    if (ms == null)
                    {
                        // If buf holds abc CR LF from bufPos, nl is 4 bytes on, n is 4, and
                        // dropping the CR leaves the 3 bytes abc.
                        if (n > 0 && buf[nl - 1] == 13) n--; // strip CR
                        result = new byte[n];
                        Buffer.BlockCopy(buf, bufPos, result, 0, n);
                    }
                    else
                    {
                        ms.Write(buf, bufPos, n);
                        result = ms.ToArray();
                        // For a line that spans refills the CR is looked for in the joined bytes,
                        // since it may have arrived at the end of the previous chunk.
                        if (result.Length > 0 && result[result.Length - 1] == 13)
                            Array.Resize(ref result, result.Length - 1);
                    }
                    bufPos = nl + 1;
                    return result;
                }
                if (ms == null) ms = new MemoryStream();
                ms.Write(buf, bufPos, bufLen - bufPos);
                // The length is checked after each chunk, so a line can pass maxLine by up to one
                // buffer before this fails.
                if (ms.Length > maxLine) throw new IOException("Line too long from server");
                bufPos = bufLen;
            }
        }

        (int code, string text) ReadStatus()
        {
            // Status lines are capped at 64 KiB. The code comes from the first three characters,
            // or is 0 when they do not parse or the line is shorter; the text starts after the
            // separating space, so 211 5 1 5 misc gives 211 and 5 1 5 misc.
            var line = Latin1.GetString(ReadLineBytes(64 * 1024));
            int code = 0;
            if (line.Length >= 3) int.TryParse(line.Substring(0, 3), out code);
            return (code, line.Length > 4 ? line.Substring(4) : "");
        }

        (int code, string text) Cmd(string cmd, bool allowAuthRetry = true, bool secret = false)
        {
            ct.ThrowIfCancellationRequested();
            // In secret mode only the first 14 characters are logged, which is exactly AUTHINFO
            // USER or AUTHINFO PASS with its trailing space, so the argument shows as ****.
            Log?.Invoke("> " + (secret ? cmd.Substring(0, Math.Min(cmd.Length, 14)) + "****" : cmd));
            WriteLine(cmd);
            var r = ReadStatus();
            // On 480 with credentials, logs in, reselects a selected group unless this command is
            // itself a GROUP, then resends the command once; a second 480 is returned to the
            // caller unchanged.
            if (r.code == 480 && allowAuthRetry && !string.IsNullOrEmpty(user))
            {
                Authenticate();
                if (CurrentGroup != null && !cmd.StartsWith("GROUP "))
                {
                    var g = CurrentGroup; CurrentGroup = null; Group(g);
                }
                WriteLine(cmd);
                r = ReadStatus();
            }
            Log?.Invoke("< " + r.code + " " + r.text);
            LastUsed = DateTime.Now;
            return r;
        }

        // reads a dot-terminated multi-line response; unstuffs ".."
        // lines beyond maxBytes are drained from the connection and then reported as an error
        void ReadBlock(Action<byte[]> onLine, long maxBytes = long.MaxValue)
        {
            // total counts each unstuffed line plus two bytes for CRLF, matching what Article
            // stores. After an overflow the remaining lines are still read up to the terminating
            // dot so the next reply starts cleanly, and only then is the error raised with the
            // limit in MiB.
            long total = 0; bool overflow = false;
            while (true)
            {
                var l = ReadLineBytes();
                // A lone dot ends the block, and a leading double dot loses one dot, so ..x
                // becomes .x.
                if (l.Length == 1 && l[0] == (byte)'.') break;
                if (l.Length > 1 && l[0] == (byte)'.' && l[1] == (byte)'.')
                {
                    var u = new byte[l.Length - 1];
                    Buffer.BlockCopy(l, 1, u, 0, u.Length);
                    l = u;
                }
                total += l.Length + 2;
                if (total > maxBytes) { overflow = true; continue; }
                onLine(l);
            }
            if (overflow) throw new NntpException(0, string.Format(Lang.T("err_toolarge"), maxBytes / (1024 * 1024)));
        }

        // ---- commands ----
        public (long count, long low, long high) Group(string name)
        {
            // Auth retry is on; the 211 text is count, low and high followed by the name, parsed
            // into the tuple. CurrentGroup is set only after success, and Cmd uses it to reselect
            // after a new login.
            var (code, text) = Cmd("GROUP " + name);
            if (code != 211) throw new NntpException(code, name + ": " + code + " " + text);
            var p = text.Split(' ');
            CurrentGroup = name;
            return (long.Parse(p[0]), long.Parse(p[1]), long.Parse(p[2]));
        }

        /// <summary>
        /// Set once the server rejects OVER with 500 or 501; from then on this connection sends
        /// XOVER directly.
        /// </summary>
        bool overFallback;

        public void Over(long from, long to, Action<string[]> onRow)
        {
            string range = from + "-" + to;
            int code; string text;
            if (!overFallback) { (code, text) = Cmd("OVER " + range); if (code == 500 || code == 501) { overFallback = true; (code, text) = Cmd("XOVER " + range); } }
            else (code, text) = Cmd("XOVER " + range);
            // 420 and 423 are treated as an empty range and return without calling onRow.
            if (code == 423 || code == 420) return;
            if (code != 224) throw new NntpException(code, "OVER: " + code + " " + text);
            // Each overview line is split on tabs into its fields.
            ReadBlock(l => onRow(Latin1.GetString(l).Split('\t')));
        }

        public byte[] Article(string id, long maxBytes = MaxArticleBytes)
        {
            var (code, text) = Cmd("ARTICLE " + id);
            // Replies 420, 423 and 430 give null instead of an exception.
            if (code == 423 || code == 430 || code == 420) return null;
            if (code != 220) throw new NntpException(code, "ARTICLE: " + code + " " + text);
            var ms = new MemoryStream();
            // Lines are rejoined with CRLF, so the result has CRLF endings and no terminating dot.
            ReadBlock(l => { ms.Write(l, 0, l.Length); ms.WriteByte(13); ms.WriteByte(10); }, maxBytes);
            return ms.ToArray();
        }

        public bool Body(string id, Action<byte[]> onLine, long maxBytes = MaxArticleBytes)
        {
            var (code, text) = Cmd("BODY " + id);
            // Returns false for 420, 423 and 430; onLine receives each unstuffed line without its
            // line ending.
            if (code == 423 || code == 430 || code == 420) return false;
            if (code != 222) throw new NntpException(code, "BODY: " + code + " " + text);
            ReadBlock(onLine, maxBytes);
            return true;
        }

        public bool Stat(string msgId)
        {
            var (code, text) = Cmd("STAT " + msgId);
            if (code == 223) return true;
            // 223 means the article exists; 420, 423 and 430 give false and any other reply
            // throws.
            if (code == 430 || code == 423 || code == 420) return false;
            throw new NntpException(code, "STAT: " + code + " " + text);
        }

        public void ListActive(Action<string, long, long, char> onGroup, string wildmat = null)
        {
            // Plain LIST is sent without a wildmat and LIST ACTIVE with one; both must answer 215.
            var (code, text) = Cmd(wildmat == null ? "LIST" : "LIST ACTIVE " + wildmat);
            if (code != 215) throw new NntpException(code, "LIST: " + code + " " + text);
            ReadBlock(l =>
            {
                var parts = Latin1.GetString(l).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Fields are name, high, low and status; lines with fewer than three fields are
                // skipped, unparsable numbers become 0 and a missing status defaults to y.
                if (parts.Length < 3) return;
                long.TryParse(parts[1], out var hi);
                long.TryParse(parts[2], out var lo);
                onGroup(parts[0], hi, lo, parts.Length > 3 && parts[3].Length > 0 ? parts[3][0] : 'y');
            });
        }

        /// <summary>
        /// Returns false instead of throwing when the reply is not 215. Each line splits at its
        /// first space or tab into name and description, and a line that starts with whitespace or
        /// has none is skipped.
        /// </summary>
        public bool ListNewsgroups(Action<string, string> onDesc)
        {
            var (code, _) = Cmd("LIST NEWSGROUPS");
            if (code != 215) return false;
            ReadBlock(l =>
            {
                var t = Latin1.GetString(l);
                int sp = t.IndexOfAny(new[] { ' ', '\t' });
                if (sp <= 0) return;
                onDesc(t.Substring(0, sp), t.Substring(sp).Trim());
            });
            return true;
        }

        public void NewGroups(DateTime sinceUtc, Action<string, long, long, char> onGroup)
        {
            // sinceUtc is formatted as yyyyMMdd HHmmss in invariant culture and tagged GMT, so the
            // caller must pass a UTC value.
            var (code, text) = Cmd("NEWGROUPS " + sinceUtc.ToString("yyyyMMdd HHmmss", CultureInfo.InvariantCulture) + " GMT");
            if (code != 231) throw new NntpException(code, "NEWGROUPS: " + code + " " + text);
            ReadBlock(l =>
            {
                var parts = Latin1.GetString(l).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3) return;
                long.TryParse(parts[1], out var hi);
                long.TryParse(parts[2], out var lo);
                onGroup(parts[0], hi, lo, parts.Length > 3 && parts[3].Length > 0 ? parts[3][0] : 'y');
            });
        }

        // ---- posting (RFC 3977 §6.3.1) ----
        public bool Post(byte[] article)
        {
            // The first phase must answer 340; the whole article is then built in memory and sent
            // in one write.
            var (code, text) = Cmd("POST");
            if (code != 340) throw new NntpException(code, Lang.T("err_postnotallowed") + ": " + code + " " + text);
            try
            {
                var ms = new MemoryStream(article.Length + 1024);
                void Line(int from, int to)
                {
                    // A line that begins with a dot gets a second dot, so the server does not read
                    // it as the terminator.
                    if (to > from && article[from] == (byte)'.') ms.WriteByte((byte)'.');
                    ms.Write(article, from, to - from);
                    ms.WriteByte(13); ms.WriteByte(10);
                }
                int start = 0;
                // Splits on LF and drops a CR just before it, so LF and CRLF input both go out as
                // CRLF; .hi LF is sent as ..hi CR LF. A last line without LF is still sent, and
                // the lone-dot terminator follows.
                for (int i = 0; i < article.Length; i++)
                    if (article[i] == 10) { Line(start, i > start && article[i - 1] == 13 ? i - 1 : i); start = i + 1; }
                if (start < article.Length) Line(start, article.Length);
                ms.WriteByte((byte)'.'); ms.WriteByte(13); ms.WriteByte(10);
                var data = ms.ToArray();
                ct.ThrowIfCancellationRequested();
                stream.Write(data, 0, data.Length); stream.Flush();
                var r = ReadStatus(); code = r.code; text = r.text;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException
                                       || ex is OperationCanceledException || ex is InvalidOperationException)
            {
                // Transport, disposal and cancellation failures while sending or awaiting the
                // final status become PostUncertainException, because the article may already have
                // reached the server.
                throw new PostUncertainException(Lang.T("err_postuncertain") + " (" + ex.Message + ")", ex);
            }
            Log?.Invoke("< " + code + " " + text);
            LastUsed = DateTime.Now;
            if (code == 240) return true;
            // 240 is success, 441 whose text reads as a duplicate returns false, and every other
            // reply throws.
            if (code == 441 && IsDuplicateReply(text)) return false;
            throw new NntpException(code, Lang.T("err_postrejected") + ": " + code + " " + text);
        }

        public static bool IsDuplicateReply(string text)
        {
            // Null text is treated as empty, and the match is a case-insensitive substring search.
            var t = (text ?? "").ToLowerInvariant();
            return t.Contains("duplicate") || t.Contains("already") || t.Contains("435") || t.Contains("exists");
        }

        /// <summary>
        /// Sends DATE without auth retry and ignores the reply; passing through Cmd refreshes
        /// LastUsed.
        /// </summary>
        public void Noop() => Cmd("DATE", false);
    }
}
