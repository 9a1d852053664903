/*
 * Builds a settings window whose left list switches between six stacked panels, each filled by one
 * Build method from the current Cfg values. Edits stay in the controls, in a working identity list
 * taken through Clone from Cfg.Identities, and in private font strings. Accept stores the shown
 * identity and validates emails and the download folder first. On a failure it selects the
 * offending page, shows an error and returns false. Otherwise it writes every control back into
 * Cfg and sets NewZoom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Matahari {
  // The "Options" settings centre: categories on the left, the page on the
  // right.
  public class OptionsDialog : DlgBase {
    public OptionsDialog(int page) : base(Lang.T("m_options"), W, H) {
      // IntegralHeight off keeps the requested height instead of snapping it to whole rows.
      cats = new ListBox { Location = new Point(D(10), D(10)), Size = new Size(D(130), D(324)),
                           IntegralHeight = false };
      cats.Items.AddRange(new object[] {
        Lang.T("opt_page_general"), Lang.T("opt_page_display"), Lang.T("opt_page_posting"),
        Lang.T("opt_page_groups"), Lang.T("opt_page_nav"), Lang.T("opt_page_binaries") });
      Controls.Add(cats);
      // All six panels share one position and start hidden; the selection handler makes exactly
      // one of them visible.
      for (int i = 0; i < pages.Length; i++) {
        pages[i] = new Panel { Location = new Point(D(150), D(4)),
                               Size = new Size(D(462), D(334)), Visible = false };
        Controls.Add(pages[i]);
      }
      BuildGeneral(pages[0]); BuildDisplay(pages[1]); BuildPosting(pages[2]);
      BuildGroups(pages[3]); BuildNavigation(pages[4]);
      BuildBinaries(pages[5]);
      // Hooked before the initial selection below, so the first page is shown by this same
      // handler.
      cats.SelectedIndexChanged += (s, e) => { for (int i = 0; i < pages.Length; i++)
        pages[i].Visible = i == cats.SelectedIndex; };
      // Clamps the requested page into 0..5, e.g. 9 becomes 5 and -2 becomes 0.
      cats.SelectedIndex = Math.Max(0, Math.Min(pages.Length - 1, page));
      OkCancel(W, H);
    }

    void BuildGeneral(Panel p) {
      GroupBox g = GB(Lang.T("opt_page_general"), 0, 4, 460, 330, p);
      L(Lang.T("lbl_language"), 12, 26, 0, g);
      // "it" selects index 1 and any other language selects English; Accept maps the index back to
      // a code.
      cLang = CMB(160, 22, 150, new[] { "English", "Italiano" }, Lang.Current == "it" ? 1 : 0, g);
      L(Lang.T("lbl_theme"), 12, 54, 0, g);
      cTheme = CMB(160, 50, 150, new[] { Lang.T("theme_light"), Lang.T("theme_dark") },
                   Cfg.Dark ? 1 : 0, g);
      cClassic = CB(Lang.T("opt_classic3d"), 12, 80, Cfg.Classic3D, g, 370);
      cStartup = CB(Lang.T("opt_checkstartup"), 12, 110, Cfg.CheckOnStartup, g, 370);
      L(Lang.T("lbl_checkevery"), 12, 138, 0, g);
      nCheck = NUM(260, 135, 55, 0, 1440, Cfg.CheckMinutes, g);
      L(Lang.T("lbl_minutes0"), 320, 138, 0, g);
      cAutoBody = CB(Lang.T("opt_autobody"), 12, 166, Cfg.AutoRetrieveBody, g, 370);
      cExpand = CB(Lang.T("opt_expand"), 12, 192, Cfg.ExpandThreads, g, 370);
      cPurgeExit = CB(Lang.T("opt_purgeexit"), 12, 218, Cfg.PurgeOnExit, g, 370);
      cConfirmExit = CB(Lang.T("opt_confirmexit"), 12, 244, Cfg.ConfirmExit, g, 370);

      // Interface zoom
      L(Lang.T("lbl_uizoom"), 12, 278, 0, g);
      // Labels each zoom factor as a whole percent, e.g. 1.25f gives "125 %".
      string[] zl = Theme.ZoomSteps.Select(z => (z * 100f).ToString("0") + " %").ToArray();
      // Float factors are matched within 0.001 rather than exactly. If the current zoom is not one
      // of the steps the index is -1, and Accept then leaves NewZoom at Theme.Zoom.
      cZoom = CMB(160, 274, 90, zl,
        Array.FindIndex(Theme.ZoomSteps, z => Math.Abs(z - Theme.Zoom) < 0.001f), g);
      L(Lang.T("note_uizoom"), 258, 278, 0, g).ForeColor = Theme.P.GrayText;
    }

    void BuildNavigation(Panel p) {
      GroupBox nav = GB(Lang.T("opt_page_nav"), 0, 4, 460, 190, p);
      cSkipRead = CB(Lang.T("opt_skipread"), 12, 22, Cfg.SkipMarksGroupRead, nav, 440);
      cWatchSkip = CB(Lang.T("opt_watchskip"), 12, 46, Cfg.WatchIgnoreSkips, nav, 440);
      cIgnoreSub = CB(Lang.T("opt_ignoresub"), 12, 70, Cfg.IgnoreSubthread, nav, 440);
      cMarkOld = CB(Lang.T("opt_markold"), 12, 94, Cfg.MarkOldRead, nav, 440);
      cOfflineMark = CB(Lang.T("opt_offlinemark"), 12, 118, Cfg.OfflineMarks, nav, 440);
      cWatchRetrieve = CB(Lang.T("opt_watchretrieve"), 12, 142, Cfg.WatchRetrieve, nav, 440);
      L(Lang.T("lbl_quotelines"), 12, 167, 0, nav);
      nQuoteLines = NUM(330, 164, 50, 0, 50, Cfg.HideQuotedLines, nav);

      GroupBox cross = GB(Lang.T("grp_crosspost"), 0, 200, 460, 84, p);
      cCross = CB(Lang.T("opt_crossread"), 12, 22, Cfg.CrossRead, cross, 440);
      L(Lang.T("lbl_crossmax"), 12, 51, 0, cross);
      nCrossMax = NUM(330, 48, 50, 0, 99, Cfg.CrossMax, cross);
    }

    // ---------------- Display ----------------
    string fList = Cfg.ListFont, fBody = Cfg.BodyFont, fFixed = Cfg.FixedBodyFont;
    /// <summary>
    /// Labels that show the chosen fonts; the spec strings above them reach Cfg only in Accept.
    /// </summary>
    Label lList, lBody, lFixed;

    void BuildDisplay(Panel p) {
      GroupBox g = GB(Lang.T("grp_fonts"), 0, 4, 460, 130, p);
      // Each setter writes the chosen spec into its field, so a font choice outlives the dialog
      // only through Accept.
      lList = Font(Lang.T("lbl_listfont"), 22, fList, s => fList = s);
      lBody = Font(Lang.T("lbl_bodyfont"), 54, fBody, s => fBody = s);
      lFixed = Font(Lang.T("lbl_fixedfont"), 86, fFixed, s => fFixed = s);

      GroupBox m = GB(Lang.T("grp_message"), 0, 142, 460, 150, p);
      cFixedDefault = CB(Lang.T("m_fixedfont"), 12, 22, Cfg.FixedFont, m, 370);
      cQuotes = CB(Lang.T("m_colorquotes"), 12, 48, Cfg.ColorQuotes, m, 370);
      L(Lang.T("lbl_charset"), 12, 80, 0, m);
      string[] cs = { "windows-1252", "iso-8859-15", "iso-8859-1", "utf-8",
                      "windows-1250", "iso-8859-2", "koi8-r", "windows-1251" };
      // IndexOf gives -1 for a stored charset that is not among the eight listed; the check below
      // then falls back to the first entry.
      cCharset = CMB(200, 76, 150, cs, Array.IndexOf(cs, Cfg.DefaultCharset), m);
      if (cCharset.SelectedIndex < 0) cCharset.SelectedIndex = 0;
      Para(Lang.T("note_charset"), 12, 104, 370, 40, m);

      // The font (family + size) of a group, with a "Choose..." button.
      Label Font(string label, int y, string spec, Action<string> set) {
        L(label, 12, y + 4, 0, g);
        Label val = L(Pretty(spec), 140, y + 4, 160, g);
        BT(Lang.T("btn_change"), 310, y, 80, DialogResult.None, g).Click += (s, e) => {
          using (FontDialog fd = new FontDialog()) {
            fd.Font = Util.ParseFont(spec, Theme.UiFont);
            fd.ShowEffects = false;
            fd.AllowScriptChange = false;
            // Cancel leaves the spec, the field and the label unchanged.
            if (fd.ShowDialog(this) == DialogResult.OK) {
              // The captured parameter is reassigned, so reopening the font dialog starts from the
              // latest pick rather than the initial value.
              spec = Util.FontSpec(fd.Font);
              set(spec);
              val.Text = Pretty(spec);
            }
          }
        };
        return val;
      }
    }

    /// <summary>
    /// Turns "family,size[,x]" into display text: "Tahoma,9" gives "Tahoma, 9pt", and "Tahoma,9,b"
    /// gives "Tahoma, 9pt bold", since any third field counts as bold. A spec with fewer than two
    /// fields is shown as stored.
    /// </summary>
    static string Pretty(string spec) {
      string[] f = spec.Split(',');
      if (f.Length < 2) return spec;
      return f[0] + ", " + f[1] + "pt" + (f.Length > 2 ? " bold" : "");
    }

    // ---------------- Posting ----------------
    ComboBox cIds;
    /// <summary>
    /// Working list: edits, additions and removals touch only these entries until Accept assigns
    /// the list to Cfg.Identities. Index 0 is the base identity, which Delete refuses.
    /// </summary>
    readonly List<Identity> ids = Cfg.Identities.Select(i => i.Clone()).ToList();
    /// <summary>
    /// Identity whose values the text boxes show; null means none is loaded, and StoreIdentity then
    /// does nothing.
    /// </summary>
    Identity curId;
    TextBox tLabel, tName, tEmail, tOrg, tAttr, tSig;
    NumericUpDown nWrap;

    void BuildPosting(Panel p) {
      GroupBox g = GB(Lang.T("grp_identities"), 0, 4, 460, 236, p);
      cIds = CMB(12, 20, 290, new string[0], -1, g);
      Button bNew = BT(Lang.T("btn_new"), 308, 19, 64, DialogResult.None, g);
      Button bDel = BT(Lang.T("btn_delete"), 378, 19, 64, DialogResult.None, g);
      L(Lang.T("lbl_idlabel"), 12, 54, 0, g);
      tLabel = TB(130, 51, 250, "", g);
      L(Lang.T("lbl_name"), 12, 80, 0, g);
      tName = TB(130, 77, 250, "", g);
      L(Lang.T("lbl_email"), 12, 106, 0, g);
      tEmail = TB(130, 103, 250, "", g);
      L(Lang.T("lbl_org"), 12, 132, 0, g);
      tOrg = TB(130, 129, 250, "", g);
      L(Lang.T("lbl_signature"), 12, 158, 0, g);
      tSig = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
                           Location = new Point(D(130), D(156)), Size = new Size(D(310), D(70)),
                           Font = Theme.Font("Courier New", 9f), AcceptsReturn = true };
      g.Controls.Add(tSig);
      cIds.SelectedIndexChanged += (s, e) => {
        // Ignores out-of-range indices, including the -1 seen while the list is rebuilt or during
        // Delete.
        if (cIds.SelectedIndex < 0 || cIds.SelectedIndex >= ids.Count) return;
        // Also after New and Delete, which select the identity they leave shown themselves.
        bDel.Enabled = cIds.SelectedIndex > 0;
        // When the same object is already shown, returning here keeps unsaved typing from being
        // overwritten. New, Delete and RefreshList rely on this because they set curId before
        // selecting.
        if (ReferenceEquals(ids[cIds.SelectedIndex], curId)) return;
        // Saves the previous identity's text before switching, so edits survive moving between
        // entries.
        StoreIdentity();
        curId = ids[cIds.SelectedIndex];
        tLabel.Text = curId.Label; tName.Text = curId.FullName; tEmail.Text = curId.Email;
        tOrg.Text = curId.Organization; tSig.Text = curId.Signature;
      };
      bNew.Click += (s, e) => {
        StoreIdentity();
        // Copies name and organization from the identity shown and leaves email and signature
        // empty.
        Identity ni = new Identity { Id = Cfg.NewId("id"), Label = Lang.T("new_identity"),
          FullName = curId?.FullName ?? "", Organization = curId?.Organization ?? "" };
        // RefreshList selects the new entry; since curId already is that entry, the handler only
        // enables Delete.
        ids.Add(ni); curId = ni; RefreshList();
        tLabel.Text = ni.Label; tName.Text = ni.FullName; tEmail.Text = "";
        tOrg.Text = ni.Organization; tSig.Text = "";
        tEmail.Focus();
      };
      bDel.Click += (s, e) => {
        if (curId == null || ids.IndexOf(curId) <= 0) return;   // the base one stays
        ids.Remove(curId);
        curId = null;
        cIds.SelectedIndex = -1;   // skips the page handling
        // The base becomes current before RefreshList, so its reselection only disables Delete,
        // and the fields are then filled directly.
        curId = ids[0]; RefreshList();
        tLabel.Text = curId.Label; tName.Text = curId.FullName; tEmail.Text = curId.Email;
        tOrg.Text = curId.Organization; tSig.Text = curId.Signature;
      };
      // With curId null, the first selection loads identity 0 instead of storing the empty text
      // boxes into an entry.
      curId = null;   // the index handler is already hooked
      RefreshList();
      // Passing through -1 makes the change event fire for index 0 even when it is already
      // selected, so the handler always runs once for the base.
      if (cIds.Items.Count > 0) { cIds.SelectedIndex = -1; cIds.SelectedIndex = 0; }

      GroupBox c = GB(Lang.T("grp_compose"), 0, 246, 460, 88, p);
      L(Lang.T("lbl_attribution"), 12, 22, 0, c);
      // An empty stored attribution shows the current language's default text, which Accept turns
      // back into empty.
      tAttr = TB(130, 19, 250,
        string.IsNullOrEmpty(Cfg.Attribution) ? Lang.T("attribution_default") : Cfg.Attribution, c);
      L(Lang.T("note_attribution"), 130, 42, 0, c).ForeColor = Theme.P.GrayText;
      L(Lang.T("lbl_wrap"), 12, 64, 0, c);
      nWrap = NUM(130, 61, 55, 0, 998, Cfg.WrapAt, c);
    }

    // Takes the current identity's page back into the objects.
    void StoreIdentity() {
      if (curId == null) return;
      curId.Label = tLabel.Text.Trim();
      curId.FullName = tName.Text.Trim(); curId.Email = tEmail.Text.Trim();
      curId.Organization = tOrg.Text.Trim();
      // Only trailing whitespace is cut from the signature, so its leading spaces survive, unlike
      // the other fields.
      curId.Signature = tSig.Text.TrimEnd();
    }

    void RefreshList() {
      // IndexOf gives -1 for null or a removed entry, which Math.Max turns into 0. Items hold the
      // ToString text in list order, so combo index equals list index.
      int sel = ids.IndexOf(curId);
      cIds.Items.Clear();
      foreach (Identity i in ids) cIds.Items.Add(i.ToString());
      cIds.SelectedIndex = Math.Max(0, sel);
    }

    // ---------------- Binaries ----------------
    TextBox tDlDir, tPar2;
    NumericUpDown nPartLines, nInlineKB, nMaxPost;

    void BuildBinaries(Panel p) {
      GroupBox g = GB(Lang.T("grp_download"), 0, 4, 460, 120, p);
      L(Lang.T("lbl_dldir"), 12, 24, 0, g);
      tDlDir = TB(12, 42, 340, Cfg.DownloadFolder, g);
      BT("...", 358, 41, 30, DialogResult.None, g).Click += (s, e) => {
        // Opens at the typed path; OK replaces the field text.
        using (FolderBrowserDialog fd = new FolderBrowserDialog { SelectedPath = tDlDir.Text })
          if (fd.ShowDialog(this) == DialogResult.OK) tDlDir.Text = fd.SelectedPath;
      };
      L(Lang.T("lbl_inlinekb"), 12, 76, 0, g);
      nInlineKB = NUM(330, 73, 70, 16, 65536, Cfg.BinaryInlineKB, g);
      L("KB", 404, 76, 0, g);

      GroupBox par = GB(Lang.T("grp_par2"), 0, 130, 460, 84, p);
      L(Lang.T("lbl_par2"), 12, 22, 0, par);
      tPar2 = TB(12, 40, 340, Cfg.Par2Path, par);
      BT("...", 358, 39, 30, DialogResult.None, par).Click += (s, e) => {
        using (OpenFileDialog fd = new OpenFileDialog { Filter = "par2 (*.exe)|*.exe" })
          if (fd.ShowDialog(this) == DialogResult.OK) tPar2.Text = fd.FileName;
      };
      L(Lang.T("note_par2"), 12, 64, 0, par).ForeColor = Theme.P.GrayText;

      GroupBox bp = GB(Lang.T("grp_binpost"), 0, 220, 460, 90, p);
      L(Lang.T("lbl_partlines"), 12, 24, 0, bp);
      nPartLines = NUM(330, 21, 70, 100, 20000, Cfg.PostPartLines, bp);
      L(Lang.T("lbl_maxpost"), 12, 52, 0, bp);
      // MaxPostMB is a long; capping it at 100000 before the int cast matches the control's top
      // value.
      nMaxPost = NUM(330, 49, 70, 1, 100000, (int)Math.Min(100000L, Cfg.MaxPostMB), bp);
      L("MB", 404, 52, 0, bp);
    }

    // ---------------- Groups ----------------
    NumericUpDown nDefLimit;
    void BuildGroups(Panel p) {
      GroupBox g = GB(Lang.T("opt_page_groups"), 0, 4, 460, 100, p);
      L(Lang.T("lbl_deflimit"), 12, 26, 0, g);
      nDefLimit = NUM(260, 23, 80, 0, 1000000, Cfg.DefaultHeaderLimit, g);
      Para(Lang.T("note_deflimit"), 12, 54, 370, 40, g);
    }

    protected override bool Accept() {
      // Runs first so the email checks see what is still only typed into the text boxes.
      StoreIdentity();
      // validated before the configuration is touched
      Identity bad = ids.FirstOrDefault(i => i.Email.Length > 0 && !i.Email.Contains("@"));
      if (bad != null) {
        // Switches to Posting and selects the faulty identity so its fields are shown.
        cats.SelectedIndex = 2; cIds.SelectedIndex = ids.IndexOf(bad);
        Dialogs.Error(this, Lang.T("msg_bademail"));
        return false;
      }
      // Every identity after the base needs an email; the base may keep an empty one.
      if (ids.Skip(1).Any(i => i.Email.Length == 0)) {
        cats.SelectedIndex = 2;
        Dialogs.Error(this, Lang.T("msg_identityemail"));
        return false;
      }
      if (tDlDir.Text.Trim().Length > 0) {
        // GetFullPath serves only as a test: an exception for an unusable path keeps the dialog
        // open on Binaries, and the result is discarded.
        try { System.IO.Path.GetFullPath(tDlDir.Text.Trim()); }
        catch {
          cats.SelectedIndex = 5;
          Dialogs.Error(this, Lang.T("msg_baddir"));
          return false;
        }
      }

      // Nothing above this point changes Cfg, so a rejected dialog leaves the configuration as it
      // was.
      Lang.Set(cLang.SelectedIndex == 1 ? "it" : "en");
      Cfg.Language = Lang.Current; Cfg.Dark = cTheme.SelectedIndex == 1;
      Cfg.Classic3D = cClassic.Checked; Cfg.CheckOnStartup = cStartup.Checked;
      Cfg.CheckMinutes = (int)nCheck.Value; Cfg.AutoRetrieveBody = cAutoBody.Checked;
      Cfg.ExpandThreads = cExpand.Checked; Cfg.PurgeOnExit = cPurgeExit.Checked;
      Cfg.ConfirmExit = cConfirmExit.Checked;
      Cfg.ListFont = fList; Cfg.BodyFont = fBody; Cfg.FixedBodyFont = fFixed;
      Cfg.FixedFont = cFixedDefault.Checked; Cfg.ColorQuotes = cQuotes.Checked;
      Cfg.DefaultCharset = (string)cCharset.SelectedItem;
      Cfg.Identities = ids;
      // group or server identities that no longer exist -> base
      foreach (ServerConfig s in Cfg.Servers)
        if (s.IdentityId.Length > 0 && Cfg.IdentityById(s.IdentityId) == null) s.IdentityId = "";
      foreach (GroupInfo gi in Cfg.Groups)
        if (gi.IdentityId.Length > 0 && Cfg.IdentityById(gi.IdentityId) == null) gi.IdentityId = "";
      string dir = tDlDir.Text.Trim();
      // DownloadDir stays empty only if it was empty and the field still holds Cfg.DownloadFolder,
      // ignoring case. Any other text is stored, even that same folder once DownloadDir is set.
      // E.g. DownloadDir "" with the field untouched stays "".
      Cfg.DownloadDir = dir.Equals(Cfg.DownloadFolder, StringComparison.OrdinalIgnoreCase)
        && Cfg.DownloadDir.Length == 0 ? "" : dir;
      Cfg.Par2Path = tPar2.Text.Trim();
      Cfg.PostPartLines = (int)nPartLines.Value;
      Cfg.BinaryInlineKB = (int)nInlineKB.Value;
      Cfg.MaxPostMB = (long)nMaxPost.Value;
      string attr = tAttr.Text.Trim();
      // Lang.Set has already switched the language, so the text is compared with the default in
      // the current language, in English and in Italian. E.g. the Italian default left in the
      // field after switching to English is still stored as "".
      Cfg.Attribution = attr == Lang.T("attribution_default")
        || attr == Lang.TIn("en", "attribution_default")
        || attr == Lang.TIn("it", "attribution_default") ? "" : attr;
      Cfg.WrapAt = (int)nWrap.Value;
      Cfg.DefaultHeaderLimit = (int)nDefLimit.Value;
      Cfg.SkipMarksGroupRead = cSkipRead.Checked;
      Cfg.WatchIgnoreSkips = cWatchSkip.Checked;
      Cfg.IgnoreSubthread = cIgnoreSub.Checked;
      Cfg.MarkOldRead = cMarkOld.Checked;
      Cfg.OfflineMarks = cOfflineMark.Checked;
      Cfg.WatchRetrieve = cWatchRetrieve.Checked;
      Cfg.HideQuotedLines = (int)nQuoteLines.Value;
      Cfg.CrossRead = cCross.Checked;
      Cfg.CrossMax = (int)nCrossMax.Value;
      // Only NewZoom receives the zoom here; Theme is not changed.
      if (cZoom.SelectedIndex >= 0) NewZoom = Theme.ZoomSteps[cZoom.SelectedIndex];
      return true;
    }

    // ---------------- Navigation ----------------
    CheckBox cSkipRead, cWatchSkip, cIgnoreSub, cMarkOld, cOfflineMark, cWatchRetrieve, cCross;
    NumericUpDown nCrossMax, nQuoteLines;

    // ---------------- General ----------------
    ComboBox cLang, cTheme;
    CheckBox cClassic, cStartup, cAutoBody, cExpand, cPurgeExit, cConfirmExit,
             cQuotes, cFixedDefault;
    ComboBox cCharset, cZoom;
    /// <summary>
    /// Starts at the zoom in force when the dialog was built, so it is unchanged when no step is
    /// selected.
    /// </summary>
    public float NewZoom = Theme.Zoom;
    NumericUpDown nCheck;

    /// <summary>
    /// Window size, used both for the base and for OkCancel.
    /// </summary>
    const int W = 620, H = 380;
    readonly ListBox cats;
    /// <summary>
    /// Indices follow the category list: 0 General, 1 Display, 2 Posting, 3 Groups, 4 Navigation, 5
    /// Binaries.
    /// </summary>
    readonly Panel[] pages = new Panel[6];
  }
}
