/*
 * Edits a working list of cloned server configurations: the list box picks a server and the group
 * box on the right shows its fields. On every selection change, Save first writes the form back
 * into the previously selected clone, then LoadSel fills the form from the new one. The loading
 * flag keeps Save and the security handler idle while the code itself fills controls. The test
 * button connects on a background thread, asks on the UI thread about unknown certificates and
 * posts a report back. Cfg.Servers is replaced only in Accept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Matahari
{
    public class ServersDialog : DlgBase
    {
        const int W = 560, H = 430;
        /// <summary>
        /// Clones of Cfg.Servers, so edits, deletions and forgotten certificates do not reach the
        /// stored configuration until Accept copies this list back.
        /// </summary>
        readonly List<ServerConfig> work;
        readonly ListBox lb;
        readonly TextBox tName, tHost, tPort, tUser, tPass;
        readonly ComboBox cSec, cIdentity;
        readonly CheckBox cLogin, cRemember, cPlain;
        readonly NumericUpDown nIdle, nTimeout, nConn;
        readonly Button bTest, bForget;
        /// <summary>
        /// The server whose fields are shown; null when the list is empty or right after a delete
        /// or Refill.
        /// </summary>
        ServerConfig sel;
        /// <summary>
        /// True while the code itself sets control values, so handlers that write back or adjust
        /// the port do nothing.
        /// </summary>
        bool loading;

        public ServersDialog() : base(Lang.T("m_servers"), W, H)
        {
            work = Cfg.Servers.Select(s => s.Clone()).ToList();

            L(Lang.T("lbl_servers"), 10, 10);
            lb = new ListBox { Location = new Point(D(10), D(28)), Size = new Size(D(150), D(330)), IntegralHeight = false };
            Controls.Add(lb);
            var bNew = BT(Lang.T("btn_new"), 10, H - 66, 72);
            var bDel = BT(Lang.T("btn_delete"), 88, H - 66, 72);

            var g = GB(Lang.T("grp_server"), 172, 8, W - 182, H - 50); int y = 21;
            L(Lang.T("lbl_displayname"), 12, y + 3, 0, g); tName = TB(150, y, 210, "", g); y += 28;
            L(Lang.T("lbl_newsserver"), 12, y + 3, 0, g); tHost = TB(150, y, 210, "", g); y += 28;
            L(Lang.T("lbl_security"), 12, y + 3, 0, g);
            // The item order is cast to and from the Security enum in LoadSel and Save, so it must
            // match the enum's values.
            cSec = CMB(150, y, 120, new[] { Lang.T("sec_none"), Lang.T("sec_tls"), Lang.T("sec_tlsstrict") }, 0, g);
            L(Lang.T("lbl_port"), 280, y + 3, 0, g);
            tPort = TB(318, y, 42, "119", g); y += 28;
            cLogin = CB(Lang.T("opt_login"), 12, y + 3, false, g); y += 26;
            L(Lang.T("lbl_username"), 30, y + 3, 0, g); tUser = TB(150, y, 210, "", g); y += 28;
            L(Lang.T("lbl_password"), 30, y + 3, 0, g); tPass = TB(150, y, 210, "", g, true); y += 25;
            cRemember = CB(Lang.T("opt_remember"), 150, y, true, g); y += 22;
            cPlain = CB(Lang.T("opt_plainauth"), 30, y, false, g, 330); y += 29;
            L(Lang.T("lbl_identity"), 12, y + 3, 0, g);
            // Save stores an empty identity id for index 0 and otherwise the id at the same index
            // in Cfg.Identities, so these entries must stay in Cfg.Identities order.
            cIdentity = CMB(150, y, 210, Cfg.Identities.Select(i => i.ToString()).ToArray(), 0, g); y += 30;

            L(Lang.T("lbl_idle"), 12, y + 3, 0, g); nIdle = NUM(285, y, 75, 30, 3600, 300, g); y += 28;
            L(Lang.T("lbl_timeout"), 12, y + 3, 0, g); nTimeout = NUM(285, y, 75, 10, 600, 60, g); y += 28;
            L(Lang.T("lbl_maxconn"), 12, y + 3, 0, g); nConn = NUM(285, y, 75, 1, 8, 2, g); y += 27;

            bTest = BT(Lang.T("btn_testconn"), 12, y, 140, DialogResult.None, g);
            bForget = BT(Lang.T("btn_forgetcert"), 160, y, 200, DialogResult.None, g);

            OkCancel(W, H);

            // Save runs before sel changes, so pending edits land on the server being left rather
            // than the one being opened.
            lb.SelectedIndexChanged += (s, e) => { Save(); sel = lb.SelectedItem as ServerConfig; LoadSel(); };
            bNew.Click += (s, e) =>
            {
                Save();
                // The new server starts with an empty host, which Accept rejects, so the user must
                // fill it before the dialog can close with OK.
                var n = new ServerConfig { Id = Cfg.NewServerId(), Name = "news.example.com", Host = "" };
                work.Add(n); Refill(); lb.SelectedItem = n; tHost.Focus();
            };
            bDel.Click += (s, e) =>
            {
                if (sel == null) return;
                if (!Dialogs.Confirm(this, string.Format(Lang.T("confirm_delserver"), sel))) return;
                // Refill clears the list, which resets sel; selecting index 0 then reloads the
                // form, and with no servers left LoadSel disables every field.
                work.Remove(sel); sel = null; Refill();
                if (work.Count > 0) lb.SelectedIndex = 0; else LoadSel();
            };
            cSec.SelectedIndexChanged += (s, e) =>
            {
                if (loading) return;
                // Only a port still at the default for the other mode is swapped, so a custom port
                // survives: 119 with TLS (index 1) becomes 563, and 563 with none or strict TLS
                // becomes 119.
                if (tPort.Text == "119" && cSec.SelectedIndex == 1) tPort.Text = "563";
                else if (tPort.Text == "563" && cSec.SelectedIndex != 1) tPort.Text = "119";
                EnableLogin();
            };
            cLogin.CheckedChanged += (s, e) => EnableLogin();
            bTest.Click += (s, e) => TestConnection();
            // Clears the thumbprint on the working clone only; reloading disables this button
            // again.
            bForget.Click += (s, e) => { if (sel != null) { sel.TrustedCert = ""; LoadSel(); } };

            Refill();
            if (work.Count > 0) lb.SelectedIndex = 0; else LoadSel();
        }

        void Refill()
        {
            // Clearing can fire SelectedIndexChanged, whose Save then returns early because
            // loading is set, though the handler still nulls sel and runs LoadSel.
            loading = true; lb.Items.Clear();
            foreach (var s in work) lb.Items.Add(s);
            loading = false;
        }

        void EnableLogin()
        {
            bool on = cLogin.Checked && sel != null;
            tUser.Enabled = tPass.Enabled = cRemember.Enabled = on;
            // Plain authentication can be chosen only with security index 0, no encryption.
            cPlain.Enabled = cLogin.Checked && sel != null && cSec.SelectedIndex == 0;
        }

        void LoadSel()
        {
            loading = true;
            bool has = sel != null;
            // User, password, remember and plain-auth controls are left out here because
            // EnableLogin sets them from the login checkbox.
            foreach (var c in new Control[] { tName, tHost, tPort, cSec, cLogin, nIdle, nTimeout, nConn, cIdentity, bTest })
                c.Enabled = has;
            if (sel != null)
            {
                tName.Text = sel.Name; tHost.Text = sel.Host; tPort.Text = sel.Port.ToString();
                cSec.SelectedIndex = (int)sel.Security; cLogin.Checked = sel.Login;
                tUser.Text = sel.User; tPass.Text = sel.Password;
                cRemember.Checked = sel.RememberPassword; cPlain.Checked = sel.AllowPlainAuth;
                int ix = Cfg.Identities.FindIndex(i => i.Id == sel.IdentityId);
                // An identity id that no longer exists gives -1, shown as entry 0.
                cIdentity.SelectedIndex = Math.Max(0, ix);
                // Stored values are clamped into the control's range because NumericUpDown throws
                // on a Value outside Minimum..Maximum; an idle time of 10 shows as 30.
                nIdle.Value = Math.Max(nIdle.Minimum, Math.Min(nIdle.Maximum, sel.IdleSeconds));
                nTimeout.Value = Math.Max(nTimeout.Minimum, Math.Min(nTimeout.Maximum, sel.TimeoutSeconds));
                nConn.Value = Math.Max(nConn.Minimum, Math.Min(nConn.Maximum, sel.MaxConnections));
            }
            // When sel is null, has is false and the thumbprint is never read.
            bForget.Enabled = has && !string.IsNullOrEmpty(sel.TrustedCert);
            EnableLogin();
            loading = false;
        }

        void Save()
        {
            if (sel == null || loading) return;
            sel.Name = tName.Text.Trim(); sel.Host = tHost.Text.Trim();
            // An unparsable or out-of-range port such as "70000" is ignored and the previous port
            // is kept.
            if (int.TryParse(tPort.Text, out int p) && p > 0 && p < 65536) sel.Port = p;
            // Math.Max turns the -1 of no selection into the first enum value.
            sel.Security = (Security)Math.Max(0, cSec.SelectedIndex);
            sel.Login = cLogin.Checked; sel.User = tUser.Text.Trim(); sel.Password = tPass.Text;
            sel.RememberPassword = cRemember.Checked; sel.AllowPlainAuth = cPlain.Checked;
            sel.IdentityId = cIdentity.SelectedIndex > 0 ? Cfg.Identities[cIdentity.SelectedIndex].Id : "";
            sel.IdleSeconds = (int)nIdle.Value; sel.TimeoutSeconds = (int)nTimeout.Value; sel.MaxConnections = (int)nConn.Value;
            // An empty display name falls back to the host.
            if (sel.Name.Length == 0) sel.Name = sel.Host;
            int ix = lb.Items.IndexOf(sel);
            // Reassigning the item makes the list redraw it with the updated text; loading keeps
            // the selection event this may raise from re-entering Save.
            if (ix >= 0) { loading = true; lb.Items[ix] = sel; loading = false; }
        }

        void TestConnection()
        {
            // The form is saved first so the test uses what is on screen.
            Save();
            if (sel == null || sel.Host.Length == 0) { Dialogs.Error(this, Lang.T("msg_needserver")); return; }
            // The worker uses this snapshot, so edits made during the test do not change what it
            // connects with.
            var s = sel.Clone();
            string pass = s.Password;
            // A prompted password is used only for this test and never stored; cancelling the
            // prompt returns null and aborts.
            if (s.Login && string.IsNullOrEmpty(pass))
            {
                var p = Dialogs.InputBox(this, Lang.T("dlg_password"), string.Format(Lang.T("prompt_password"), s.Host, s.User), "", true);
                if (p == null) return;
                pass = p;
            }
            var report = new StringBuilder();
            var log = new StringBuilder();
            bool ok = false;
            UseWaitCursor = true; bTest.Enabled = false;
            var th = new Thread(() =>
            {
                // Log lines arrive from the connection and are locked because the UI thread reads
                // the same builder at the end; the password line is masked.
                var conn = new NntpConnection { Log = l => { lock (log) log.AppendLine(l.StartsWith("> AUTHINFO PASS") ? "> AUTHINFO PASS ****" : l); } };
                conn.TrustCertificate = (cert, errs) =>
                {
                    bool yes = false;
                    // Invoke blocks the worker until the user answers; an accepted thumbprint goes
                    // to both the snapshot and the selected server so it is kept with the
                    // configuration.
                    Invoke(new Action(() =>
                    {
                        yes = Dialogs.Confirm(this, string.Format(Lang.T("cert_ask"), s.Host, errs.ToString(), cert.Subject, cert.Issuer,
                            cert.NotBefore.ToString("d"), cert.NotAfter.ToString("d"), cert.Thumbprint));
                        if (yes) { s.TrustedCert = cert.Thumbprint; sel.TrustedCert = cert.Thumbprint; }
                    }));
                    return yes;
                };
                try
                {
                    // Timeout is at least 10 seconds, in milliseconds: 60 gives 60000, 5 gives
                    // 10000.
                    conn.Connect(s, pass, Math.Max(10, s.TimeoutSeconds) * 1000, CancellationToken.None);
                    ok = true;
                    report.AppendLine(Lang.T("test_ok"));
                }
                catch (Exception ex) { report.AppendLine(Lang.T("test_failed") + " " + ex.Message); }
                report.AppendLine();
                // The report is built even after a failure, from whatever the connection gathered
                // before it stopped.
                report.AppendLine(Lang.T("test_greeting") + " " + conn.Greeting);
                report.AppendLine(Lang.T("test_security") + " " + (conn.Secure ? conn.TlsInfo : Lang.T("test_plain")));
                if (conn.Certificate != null)
                    report.AppendLine(Lang.T("test_cert") + " " + conn.Certificate.Subject + " | "
                        + conn.Certificate.Issuer + " | " + conn.Certificate.NotAfter.ToString("d"));
                report.AppendLine(Lang.T("test_caps") + " " + (conn.CapabilitiesKnown
                    ? string.Join(" ", conn.Capabilities.Where(x => !x.Contains(":")).OrderBy(x => x)) : "-"));
                if (ok) report.AppendLine(Lang.T("test_posting") + " " + Lang.T(conn.PostingAllowed ? "test_yes" : "test_no"));
                // Errors while closing the connection are ignored so the report is still shown.
                try { conn.Dispose(); } catch { }
                // Posted through Tasks.Ui, which still works once this dialog is closed.
                Tasks.Ui(() =>
                {
                    // The dialog may have been closed while the worker ran.
                    if (IsDisposed) return;
                    UseWaitCursor = false; bTest.Enabled = true;
                    // Reloading enables the forget button if a certificate was accepted during the
                    // test.
                    LoadSel();
                    string d;
                    lock (log) d = report + "\r\n" + Lang.T("test_log") + "\r\n" + log;
                    Dialogs.ShowText(this, Lang.T("btn_testconn") + " - " + s.Host, d, true);
                });
            }) { IsBackground = true };
            th.Start();
        }

        /// <summary>
        /// Refuses to close while any server has an empty host; otherwise replaces the contents of
        /// Cfg.Servers in place with the working list.
        /// </summary>
        protected override bool Accept()
        {
            Save();
            if (work.Any(s => s.Host.Length == 0)) { Dialogs.Error(this, Lang.T("msg_needserver")); return false; }
            Cfg.Servers.Clear();
            Cfg.Servers.AddRange(work);
            return true;
        }
    }
}
