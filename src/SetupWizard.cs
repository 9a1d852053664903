/*
 * A five-step first-run wizard gathers server, login, identity and group-list choices and writes
 * them into the first entry of Cfg.Servers and the global identity fields. Build rebuilds the
 * whole window for the current step. Collect must copy the page's control values into the v fields
 * before every rebuild so they survive moving between pages and switching language or theme. Next
 * validates the server page and advances. On the last step Finish applies the values, hands the
 * server to Tasks.Reset, exposes it through Server and DownloadList and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Matahari
{
    public class SetupWizard : DlgBase
    {
        const int W = 400, H = 400;
        /// <summary>
        /// Current page index, from 0 to Steps - 1; the last page turns Next into Finish.
        /// </summary>
        int step; const int Steps = 5;
        Panel page; Button bPrev, bNext, bCancel;

        public ServerConfig Server;
        public bool DownloadList = true;

        /// <summary>
        /// Collected values outlive the controls, which are disposed on every rebuild.
        /// </summary>
        string vHost = "", vUser = "", vPass = "", vEmail = "", vName = "", vOrg = "";
        int vPort = 119; bool vSsl, vLogin, vDownload = true;
        TextBox tHost, tPort, tUser, tPass, tEmail, tName, tOrg;
        CheckBox cSsl; RadioButton rNoLogin, rLogin, rYes, rNo;
        ComboBox cLang, cTheme;

        public SetupWizard() : base("", W, H)
        {
            // An existing first server prefills the server page, and the group list defaults to
            // not downloading again.
            var ex = Cfg.Servers.Count > 0 ? Cfg.Servers[0] : null;
            if (ex != null)
            {
                vHost = ex.Host; vPort = ex.Port; vSsl = ex.Ssl; vLogin = ex.Login;
                vUser = ex.User; vPass = ex.Password; vDownload = false;
            }
            vEmail = Cfg.Email; vName = Cfg.FullName; vOrg = Cfg.Organization;
            Build();
        }

        void Build()
        {
            SuspendLayout();
            // The previous page's controls are let go of, not only taken off.
            var old = new Control[Controls.Count];
            // The array copy lets the loop dispose the controls after the collection has been
            // emptied.
            Controls.CopyTo(old, 0);
            Controls.Clear();
            foreach (Control c in old) c.Dispose();
            Text = Lang.T("wiz_title");
            page = new Panel { Location = new Point(D(10), D(10)), Size = new Size(D(W - 20), D(H - 60)) };
            Controls.Add(page);
            bPrev = BT(Lang.T("btn_prev"), W - 330, H - 36, 75);
            bNext = BT(step == Steps - 1 ? Lang.T("btn_finish") : Lang.T("btn_next"), W - 250, H - 36, 75);
            bCancel = BT(Lang.T("btn_cancel"), W - 170, H - 36, 75, DialogResult.Cancel);
            CancelButton = bCancel; AcceptButton = bNext;
            bPrev.Enabled = step > 0;
            // Collect runs before stepping back so edits on the current page are kept.
            bPrev.Click += (s, e) => { Collect(); step--; Build(); };
            bNext.Click += (s, e) => Next();
            BuildPage();
            ResumeLayout();
            Theme.Apply(this);
        }

        void BuildPage()
        {
            // Group titles use keys wiz_step1 to wiz_step5.
            var g = GB(Lang.T("wiz_step" + (step + 1)), 0, 0, W - 20, H - 60, page);
            int y = 24;
            switch (step)
            {
                case 0:
                    var logo = new PictureBox
                    {
                        Image = Icons.AppImage(D(32)), Location = new Point(D(14), D(y)), Size = new Size(D(32), D(32)),
                        SizeMode = PictureBoxSizeMode.Zoom
                    };
                    g.Controls.Add(logo);
                    L(Lang.T("wiz_welcome"), 60, y + 8, 0, g).Font = Theme.UiBold;
                    Para(Lang.T("wiz_intro"), 14, y + 50, 350, 110, g);
                    L(Lang.T("lbl_language"), 14, y + 172, 0, g);
                    // Index 1 is Italian and anything else English; the same mapping is used when
                    // the selection changes.
                    cLang = CMB(130, y + 168, 150, new[] { "English", "Italiano" }, Lang.Current == "it" ? 1 : 0, g);
                    cLang.SelectedIndexChanged += (s, e) =>
                    {
                        // Values are collected first, then the whole wizard is rebuilt on the same
                        // step in the new language.
                        Collect();
                        Lang.Set(cLang.SelectedIndex == 1 ? "it" : "en");
                        Cfg.Language = Lang.Current;
                        Build();
                    };
                    L(Lang.T("lbl_theme"), 14, y + 202, 0, g);
                    cTheme = CMB(130, y + 198, 150, new[] { Lang.T("theme_light"), Lang.T("theme_dark") }, Cfg.Dark ? 1 : 0, g);
                    cTheme.SelectedIndexChanged += (s, e) =>
                    {
                        Collect();
                        // Rebuilding recreates every control so it picks up the new theme.
                        Theme.Set(cTheme.SelectedIndex == 1);
                        Build();
                    };
                    Para(Lang.T("wiz_pressnext"), 14, y + 240, 350, 30, g);
                    break;

                case 1:
                    Para(Lang.T("wiz_server_intro"), 14, y, 350, 44, g);
                    L(Lang.T("lbl_newsserver"), 14, y + 52, 0, g);
                    tHost = TB(120, y + 49, 230, vHost, g);
                    L(Lang.T("wiz_example"), 120, y + 74, 0, g).ForeColor = Theme.P.GrayText;
                    cSsl = CB(Lang.T("opt_ssl"), 14, y + 96, vSsl, g);
                    L(Lang.T("lbl_port"), 270, y + 98, 0, g);
                    tPort = TB(305, y + 95, 45, vPort.ToString(), g);
                    cSsl.CheckedChanged += (s, e) =>
                    {
                        // Swaps only the default ports, so a custom port is kept when SSL is
                        // toggled.
                        if (tPort.Text == "119" && cSsl.Checked) tPort.Text = "563";
                        else if (tPort.Text == "563" && !cSsl.Checked) tPort.Text = "119";
                    };
                    var gl = GB(Lang.T("grp_login"), 14, y + 124, 340, 70, g);
                    rNoLogin = RB(Lang.T("opt_nologin"), 12, 20, !vLogin, gl);
                    rLogin = RB(Lang.T("opt_login"), 12, 42, vLogin, gl);
                    L(Lang.T("lbl_username"), 14, y + 206, 0, g);
                    tUser = TB(120, y + 203, 230, vUser, g);
                    L(Lang.T("lbl_password"), 14, y + 234, 0, g);
                    tPass = TB(120, y + 231, 230, vPass, g, true);
                    Para(Lang.T("wiz_password_note"), 120, y + 258, 230, 44, g);
                    rLogin.CheckedChanged += (s, e) => SetLogin();
                    // Sets the initial enabled state from the saved login choice.
                    SetLogin();
                    break;

                case 2:
                    var gp = GB(Lang.T("grp_persona"), 14, y, 340, 150, g);
                    Para(Lang.T("wiz_identity_intro"), 12, 20, 310, 30, gp);
                    L(Lang.T("lbl_email"), 12, 58, 0, gp);
                    tEmail = TB(120, 55, 200, vEmail, gp);
                    L(Lang.T("lbl_name"), 12, 86, 0, gp);
                    tName = TB(120, 83, 200, vName, gp);
                    L(Lang.T("lbl_org"), 12, 114, 0, gp);
                    tOrg = TB(120, 111, 200, vOrg, gp);
                    Para(Lang.T("wiz_identity_tip"), 14, y + 162, 340, 60, g);
                    break;

                case 3:
                    Para(Lang.T("wiz_list_intro"), 14, y, 350, 60, g);
                    rYes = RB(Lang.T("opt_list_yes"), 40, y + 70, vDownload, g);
                    rNo = RB(Lang.T("opt_list_no"), 40, y + 94, !vDownload, g);
                    break;

                case 4:
                    var ok = new PictureBox
                    {
                        Image = Icons.Get("check", 32), Location = new Point(D(14), D(y)), Size = new Size(D(32), D(32)),
                        SizeMode = PictureBoxSizeMode.Zoom
                    };
                    g.Controls.Add(ok);
                    L(Lang.T("wiz_done"), 60, y + 8, 0, g).Font = Theme.UiBold;
                    Para(Lang.T("wiz_finish_text"), 14, y + 50, 350, 120, g);
                    break;
            }
        }

        void Collect()
        {
            // Only pages whose controls still exist are read; those of earlier pages are disposed
            // by Build.
            if (tHost != null && !tHost.IsDisposed)
            {
                vHost = tHost.Text.Trim(); vSsl = cSsl.Checked;
                // A failed parse sets vPort to 0, which Finish turns into the default port;
                // stepping back skips the check in Next, so this can happen.
                int.TryParse(tPort.Text, out vPort);
                vLogin = rLogin.Checked; vUser = tUser.Text.Trim(); vPass = tPass.Text;
            }
            if (tEmail != null && !tEmail.IsDisposed)
            {
                vEmail = tEmail.Text.Trim(); vName = tName.Text.Trim(); vOrg = tOrg.Text.Trim();
            }
            if (rYes != null && !rYes.IsDisposed) vDownload = rYes.Checked;
            // References are cleared so the next Collect reads only the page built after this one.
            tHost = null; tEmail = null; rYes = null;
        }

        void Next()
        {
            if (step == 1)
            {
                // Only forward moves from the server page are checked: the host must be non-empty
                // and the port within 1 to 65535.
                if (tHost.Text.Trim().Length == 0
                    || !int.TryParse(tPort.Text, out int p) || p <= 0 || p > 65535)
                {
                    Dialogs.Error(this, Lang.T("msg_needserver"));
                    tHost.Focus();
                    return;
                }
            }
            Collect();
            if (step < Steps - 1) { step++; Build(); }
            else Finish();
        }

        void Finish()
        {
            var s = Cfg.Servers.Count > 0 ? Cfg.Servers[0] : null;
            // If the host or port changed, the display name is reset to the new host instead of
            // keeping the old one.
            bool changedEndpoint = s == null || s.Host != vHost || s.Port != vPort;
            if (s == null) { s = new ServerConfig { Id = Cfg.NewServerId() }; Cfg.Servers.Add(s); }
            s.Host = vHost;
            s.Name = s.Name.Length == 0 || changedEndpoint ? vHost : s.Name;
            // Port 0 maps to 563 with SSL and 119 without.
            s.Port = vPort > 0 ? vPort : (vSsl ? 563 : 119);
            s.Ssl = vSsl; s.Login = vLogin; s.User = vUser; s.Password = vPass;
            // The password is remembered when one was entered or no login is used; login with an
            // empty password is not remembered.
            s.RememberPassword = vPass.Length > 0 || !vLogin;
            Cfg.Email = vEmail; Cfg.FullName = vName; Cfg.Organization = vOrg;
            Tasks.Reset(s);
            Server = s;
            DownloadList = vDownload;
            DialogResult = DialogResult.OK;
            Close();
        }

        void SetLogin()
        {
            tUser.Enabled = tPass.Enabled = rLogin.Checked;
        }
    }
}
