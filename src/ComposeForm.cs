/*
 * Provides the window for writing a new post or a follow-up and handing it to the outbox or
 * straight to the poster. The constructor builds the toolbar, the menu, the header grid, the
 * attachment list and the body, then wires every button, shortcut and drop onto handlers.
 * CheckBeforeSend guards both SaveLater and Send, and Collect turns the fields into an OutboxItem.
 * Send saves that item as queued before calling Posting.Send, whose callback decides whether the
 * window closes. The attachments list, the original snapshot and the sending, sent and fromOutbox
 * fields are shared between these handlers and OnFormClosing, which uses them to decide whether to
 * ask before discarding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>Composing window for a new post or a follow-up: headers (From identity, Newsgroups, Subject,
    /// Followup-To), a body with spell checking and file attachments. For follow-ups the text comes already quoted.</summary>
    public class ComposeForm : Form
    {
        /// <summary>
        /// Gives the ServerId in Collect, is passed to Posting.Send and is shown in brackets beside
        /// the identity box.
        /// </summary>
        readonly ServerConfig server;
        /// <summary>
        /// Also picks the window title, and becomes an empty string in Collect when null.
        /// </summary>
        readonly string references; // non-empty for a reply
        readonly TextBox tGroups, tSubject, tFollowup;
        readonly SpellTextBox tBody;
        readonly MenuStrip menu;
        readonly ToolStrip tool;
        readonly ToolStripButton bSend;
        readonly ToolStripDropDownButton bSpell;
        /// <summary>
        /// Set once a language is picked from the spelling menu; after that, leaving the groups
        /// field no longer re-guesses the language.
        /// </summary>
        bool langChosen;
        readonly ComboBox cIdentity;
        readonly ListBox lAttach;
        readonly Label lAttachInfo, lAttachCaption;
        Identity identity;
        /// <summary>
        /// Item order here matches the order of lAttach rows, and RemoveAttachments relies on that
        /// to map selected rows to specs.
        /// </summary>
        readonly List<string> attachments = new List<string>(); // specs "path|size"
        /// <summary>
        /// Snapshot of body, subject, groups and attachments joined together; OnFormClosing builds
        /// the same string to tell whether anything was edited.
        /// </summary>
        readonly string original;
        /// <summary>
        /// The item being edited, or the one this form last saved; Collect reuses it, so a second
        /// save overwrites the same outbox entry instead of adding one.
        /// </summary>
        OutboxItem fromOutbox;
        /// <summary>
        /// sending is true while Posting.Send runs and blocks a second send and user closing; sent
        /// is true once the post is handed off and silences the discard prompt.
        /// </summary>
        bool sending, sent;
        readonly Control attachRow;
        /// <summary>
        /// Fixed at construction, unlike fromOutbox, so closing can tell an item that was reopened
        /// apart from one this form saved itself.
        /// </summary>
        bool openedItem;

        /// <summary>
        /// Scales a design-size pixel value through Theme.
        /// </summary>
        static int D(int v) { return Theme.D(v); }

        /// <summary>
        /// A non-null outboxItem means a saved item is reopened: its identity and attachments are
        /// restored, no signature is added and the caret starts at the top.
        /// </summary>
        public ComposeForm(ServerConfig s, string groups, string subject, string refs, string text, string followup, OutboxItem outboxItem = null)
        {
            server = s;
            references = refs;
            fromOutbox = outboxItem;
            openedItem = outboxItem != null;
            // Title reads "new message" or "follow-up" depending on refs, with " - subject"
            // appended only when the subject is non-empty; subject must not be null.
            Text = (string.IsNullOrEmpty(refs) ? Lang.T("dlg_newmsg") : Lang.T("dlg_followup")) + (subject.Length > 0 ? " - " + subject : "");
            Font = Theme.UiFont; AutoScaleMode = AutoScaleMode.None;
            Icon = Icons.AppIcon;
            Size = new Size(D(660), D(560)); MinimumSize = new Size(D(440), D(340));
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;

            tool = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(Theme.IconSize, Theme.IconSize), Padding = new Padding(D(2), D(3), 0, D(3)) };
            bSend = new ToolStripButton(Lang.T("btn_send"), Icons.Get("check", Theme.IconSize)) { ToolTipText = Lang.T("btn_send") + " (Ctrl+Enter)" };
            var bLater = new ToolStripButton(Lang.T("btn_sendlater"), Icons.Get("save", Theme.IconSize)) { ToolTipText = Lang.T("btn_sendlater") + " (Ctrl+L)" };
            var bCancel = new ToolStripButton(Lang.T("btn_cancel"), Icons.Get("cross", Theme.IconSize));
            var bAttach = new ToolStripButton(Lang.T("btn_attach"), Icons.Get("doc", Theme.IconSize)) { ToolTipText = Lang.T("tip_attach") };
            var bRot = new ToolStripButton("ROT-13") { ToolTipText = Lang.T("tip_rot13sel") };
            var bRewrap = new ToolStripButton(Lang.T("btn_rewrap")) { ToolTipText = Lang.T("tip_rewrap") };
            tool.Items.AddRange(new ToolStripItem[] { bSend, bLater, bCancel, new ToolStripSeparator(), bAttach, new ToolStripSeparator(), bRot, bRewrap });
            // When spelling is unavailable, bSpell stays null, and UpdateSpellButton checks for
            // that.
            if (Spell.Available)
            {
                bSpell = new ToolStripDropDownButton(Lang.T("btn_spelling"), Icons.Get("spell", Theme.IconSize)) { ToolTipText = Lang.T("tip_spelling") };
                bSpell.DropDownItems.Add(new ToolStripMenuItem("-")); // placeholder so the arrow shows; real menu built on open
                bSpell.DropDownOpening += (o, e) => FillSpellMenu(bSpell.DropDownItems);
                tool.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), bSpell });
            }
            bSend.Click += (o, e) => Send();
            bLater.Click += (o, e) => SaveLater(false);
            bCancel.Click += (o, e) => Close();
            bAttach.Click += (o, e) => AttachFiles();
            bRot.Click += (o, e) => Rot13();
            bRewrap.Click += (o, e) => Rewrap();

            // Two columns: a fixed, scaled label column and a field column that takes the
            // remaining width.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(D(6), D(6), D(6), D(4)) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, D(90)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Label HL(string t) { return new Label { Text = t, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, D(4), 0, 0) }; }
            TextBox HT(string v) { return new TextBox { Text = v, Dock = DockStyle.Fill, Margin = new Padding(0, D(1), 0, D(2)) }; }
            // A reopened item's stored identity is used first; a missing id, or a new message,
            // falls back to the identity configured for this server and these groups.
            identity = outboxItem != null ? Cfg.IdentityById(outboxItem.IdentityId) : null;
            if (identity == null) identity = Cfg.IdentityFor(s, groups);
            cIdentity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, D(1), 0, D(2)) };
            foreach (var id in Cfg.Identities) cIdentity.Items.Add(id);
            // Selected before the change handler is attached, so the initial choice does not run
            // ChangeIdentity.
            cIdentity.SelectedItem = identity;
            cIdentity.SelectedIndexChanged += (o, e) => ChangeIdentity(cIdentity.SelectedItem as Identity);
            var fromRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Margin = Padding.Empty };
            fromRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fromRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fromRow.Controls.Add(cIdentity, 0, 0);
            fromRow.Controls.Add(new Label { Text = "[" + server + "]", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(D(6), D(4), 0, 0) }, 1, 0);
            tGroups = HT(groups); tSubject = HT(subject); tFollowup = HT(followup);
            grid.Controls.Add(HL(Lang.T("hdr_from")), 0, 0);
            grid.Controls.Add(fromRow, 1, 0);
            grid.Controls.Add(HL(Lang.T("hdr_newsgroups") + ":"), 0, 1); grid.Controls.Add(tGroups, 1, 1);
            grid.Controls.Add(HL(Lang.T("hdr_subject")), 0, 2); grid.Controls.Add(tSubject, 1, 2);
            grid.Controls.Add(HL(Lang.T("hdr_followupto") + ":"), 0, 3); grid.Controls.Add(tFollowup, 1, 3);
            lAttachCaption = HL(Lang.T("hdr_attachments"));
            // Multi-selection lets several attachments be removed at once.
            lAttach = new ListBox { Dock = DockStyle.Fill, Height = D(46), IntegralHeight = false, Margin = new Padding(0, D(1), 0, 0), SelectionMode = SelectionMode.MultiExtended };
            lAttach.KeyDown += (o, e) => { if (e.KeyCode == Keys.Delete) { RemoveAttachments(); e.Handled = true; } };
            // Context menu on the list: attach and remove.
            var attachMenu = new ContextMenuStrip { Renderer = Theme.Renderer };
            attachMenu.Items.Add(Lang.T("m_attach"), null, (o, e) => AttachFiles());
            attachMenu.Items.Add(Lang.T("m_removeattach"), null, (o, e) => RemoveAttachments());
            lAttach.ContextMenuStrip = attachMenu;
            lAttachInfo = new Label { AutoSize = true, Margin = new Padding(0, D(2), 0, D(2)), ForeColor = Theme.P.GrayText };
            var attachRowTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Margin = Padding.Empty };
            attachRowTable.Controls.Add(lAttach, 0, 0);
            attachRowTable.Controls.Add(lAttachInfo, 0, 1);
            grid.Controls.Add(lAttachCaption, 0, 4);
            grid.Controls.Add(attachRowTable, 1, 4);
            attachRow = attachRowTable;
            // Reopened attachment specs keep their saved sizes for display; Collect re-measures
            // the files when saving.
            if (outboxItem != null) attachments.AddRange(outboxItem.Attach);
            // A reopened body already holds whatever was saved, so the signature is only added to
            // fresh messages.
            string sig = outboxItem != null ? "" : SignatureBlock(identity);
            // Line ends are collapsed to \n and then expanded to \r\n, so mixed input such as
            // "a\nb\r\nc" becomes "a\r\nb\r\nc" without doubled \r. MaxLength 0 removes the
            // default character cap.
            tBody = new SpellTextBox
            {
                Multiline = true, AcceptsReturn = true, AcceptsTab = false, ScrollBars = ScrollBars.Vertical, WordWrap = true,
                Dock = DockStyle.Fill, Font = Theme.Font(Cfg.FixedBodyFont, "Courier New", 10.0f),
                Text = (text + sig).Replace("\r\n", "\n").Replace("\n", "\r\n"),
                MaxLength = 0
            };
            if (Spell.Available)
            {
                // The first language is guessed from the groups the window opened with.
                tBody.Language = Spell.LanguageFor(groups);
                tBody.Checking = Cfg.SpellCheck;
                // Re-pick the message language if the editor changes groups later.
                tGroups.Leave += (o, e) => { if (!langChosen) { tBody.Language = Spell.LanguageFor(tGroups.Text); UpdateSpellButton(); } };
                UpdateSpellButton();
            }
            var bodyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(D(6), 0, D(6), D(6)) };
            bodyPanel.Controls.Add(tBody);

            menu = BuildMenu();
            // The fill panel is added first and the menu last, because WinForms docks the
            // last-added control outermost: menu at the top, then toolbar, then header grid, with
            // the body filling the rest.
            Controls.Add(bodyPanel);
            Controls.Add(grid);
            Controls.Add(tool);
            Controls.Add(menu);
            MainMenuStrip = menu;
            // Taken after every field has its starting text, so an untouched window compares equal
            // when it closes.
            original = tBody.Text + tSubject.Text + tGroups.Text + string.Join("|", attachments);
            AllowDrop = true;
            DragEnter += (o, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Dropped files go through the same path as the attach dialog, so folders are refused
            // and duplicates are ignored.
            DragDrop += (o, e) => { var p = e.Data.GetData(DataFormats.FileDrop) as string[]; if (p != null) AddAttachments(p); };
            // Run once here so the attachment caption and row start hidden when the list is empty.
            RefreshAttachments();
            // Focus: the subject when it is empty, else the body right after the quoted text; the groups when empty.
            Load += (o, e) =>
            {
                Theme.Apply(this);
                lAttachInfo.ForeColor = Theme.P.GrayText; // set after Apply, which overwrites ForeColor recursively
                if (tSubject.Text.Length == 0) { tSubject.Focus(); }
                else
                {
                    tBody.Focus();
                    // The caret goes right after the quoted text, before the signature. For
                    // example, text "> hi\n" normalizes to 6 characters, so the caret lands at 6,
                    // just before "\r\n-- \r\n". Math.Min keeps it within the body.
                    int pos = outboxItem != null ? 0 : (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n").Length;
                    tBody.SelectionStart = Math.Min(pos, tBody.TextLength);
                    tBody.SelectionLength = 0;
                    tBody.ScrollToCaret();
                }
                // Runs last, so an empty groups field takes focus even over the subject.
                if (tGroups.Text.Length == 0) tGroups.Focus();
            };
            // Theming the title bar needs the window handle, so it waits for HandleCreated.
            HandleCreated += (o, e) => Theme.TitleBar(this);
        }

        /// <summary>The identity's signature with the "-- " separator line; empty when it has none.</summary>
        static string SignatureBlock(Identity id)
        {
            // For example, a signature "a\nb" becomes "\r\n-- \r\na\r\nb"; a null identity or a
            // blank signature gives "".
            return id != null && !string.IsNullOrWhiteSpace(id.Signature)
                ? "\r\n-- \r\n" + id.Signature.Replace("\r\n", "\n").Replace("\n", "\r\n")
                : "";
        }

        /// <summary>
        /// If the body ends with the old signature block, that block is swapped for the new one. If
        /// there was no old signature and the body has no separator line, the new block is appended
        /// after trimming trailing space. Otherwise the text is kept as edited, but the identity
        /// still changes.
        /// </summary>
        void ChangeIdentity(Identity id)
        {
            if (id == null || ReferenceEquals(id, identity)) return;
            string oldSig = SignatureBlock(identity), text = tBody.Text;
            if (oldSig.Length > 0 && text.EndsWith(oldSig))
                tBody.Text = text.Substring(0, text.Length - oldSig.Length) + SignatureBlock(id);
            else if (oldSig.Length == 0 && text.IndexOf("\r\n-- \r\n", StringComparison.Ordinal) < 0)
                tBody.Text = text.TrimEnd() + SignatureBlock(id);
            identity = id;
        }

        /// <summary>
        /// Edit commands act on whichever text box has focus, header fields included, and fall back
        /// to the body when focus is on the combo box, the list or a button.
        /// </summary>
        TextBoxBase ActiveText()
        {
            return ActiveControl as TextBoxBase ?? tBody;
        }

        /// <summary>
        /// Ctrl+N sends here, and Ctrl+Enter does the same through ProcessCmdKey; Ctrl+A selects
        /// all while Ctrl+Shift+A attaches files.
        /// </summary>
        MenuStrip BuildMenu()
        {
            var m = new MenuStrip { Dock = DockStyle.Top, Font = Theme.UiFont, Padding = new Padding(D(2), D(1), 0, D(1)) };
            var file = MakeMenu("m_file",
                MakeItem("m_sendnow", Send, Keys.N | Keys.Control),
                MakeItem("m_sendlater", () => SaveLater(false), Keys.L | Keys.Control),
                MakeItem("m_savedraft", () => SaveLater(true), Keys.S | Keys.Control),
                new ToolStripSeparator(),
                MakeItem("m_close", Close));
            var edit = MakeMenu("m_edit",
                MakeItem("m_undo", () => ActiveText().Undo(), Keys.Z | Keys.Control),
                new ToolStripSeparator(),
                MakeItem("m_cut", () => ActiveText().Cut(), Keys.X | Keys.Control),
                MakeItem("m_copy", () => ActiveText().Copy(), Keys.C | Keys.Control),
                MakeItem("m_paste", () => ActiveText().Paste(), Keys.V | Keys.Control),
                MakeItem("m_pastequote", PasteAsQuote, Keys.Q | Keys.Control),
                new ToolStripSeparator(),
                MakeItem("m_selectall", () => ActiveText().SelectAll(), Keys.A | Keys.Control),
                new ToolStripSeparator(),
                MakeItem("m_rot13", Rot13, Keys.D3 | Keys.Shift | Keys.Control),
                MakeItem("btn_rewrap", Rewrap),
                new ToolStripSeparator { Visible = Spell.Available },
                new ToolStripMenuItem(Lang.T("btn_spelling")));
            // OfType skips the separators, so the spelling submenu is found only while it stays
            // the last menu item in Edit.
            var spelling = edit.DropDownItems.OfType<ToolStripMenuItem>().Last();
            // The placeholder makes the submenu arrow show; FillSpellMenu replaces it each time
            // the submenu opens.
            spelling.DropDownItems.Add(new ToolStripMenuItem("-"));
            spelling.DropDownOpening += (o, e) => FillSpellMenu(spelling.DropDownItems);
            // Hidden together with the separator above it when spelling is unavailable.
            spelling.Visible = Spell.Available;
            var insert = MakeMenu("m_insert",
                MakeItem("m_insertsig", InsertSignature, Keys.I | Keys.Control),
                MakeItem("m_inserttext", InsertTextFile),
                new ToolStripSeparator(),
                MakeItem("m_attach", AttachFiles, Keys.A | Keys.Control | Keys.Shift),
                MakeItem("m_removeattach", RemoveAttachments));
            var view = MakeMenu("m_view");
            var wrap = MakeItem("m_wordwrap", () => tBody.WordWrap = !tBody.WordWrap);
            var fixedFont = MakeItem("m_fixedfont", () =>
            {
                // The fixed font counts as on when the body's font name equals the configured
                // fixed font; the toggle switches to the proportional body font and back.
                bool fixedOn = tBody.Font.Name == Theme.Font(Cfg.FixedBodyFont, "Courier New", 10.0f).Name;
                tBody.Font = fixedOn ? Theme.Font(Cfg.BodyFont, "Arial", 10.0f) : Theme.Font(Cfg.FixedBodyFont, "Courier New", 10.0f);
            });
            view.DropDownItems.AddRange(new ToolStripItem[] { wrap, fixedFont });
            // Check marks are read from the body each time the menu opens rather than tracked
            // separately.
            view.DropDownOpening += (o, e) => { wrap.Checked = tBody.WordWrap; fixedFont.Checked = tBody.Font.Name == Theme.Font(Cfg.FixedBodyFont, "Courier New", 10.0f).Name; };
            m.Items.AddRange(new ToolStripItem[] { file, edit, insert, view });
            return m;
        }

        void AttachFiles()
        {
            using (var dlg = new OpenFileDialog { Multiselect = true, Filter = Lang.T("filter_all") + " (*.*)|*.*", Title = Lang.Title(Lang.T("m_attach")) })
                if (dlg.ShowDialog(this) == DialogResult.OK) AddAttachments(dlg.FileNames);
        }

        void AddAttachments(IEnumerable<string> files)
        {
            foreach (string path in files)
            {
                // Folders are refused with an error; paths that no longer exist are skipped
                // silently.
                if (Directory.Exists(path)) { Dialogs.Error(this, string.Format(Lang.T("msg_nofolders"), path)); continue; }
                if (!File.Exists(path)) continue;
                string s = OutboxItem.AttachSpec(path);
                // Duplicates are judged by the path part only, ignoring case, so the same file
                // dropped twice is listed once.
                if (!attachments.Any(a => a.Split('|')[0].Equals(s.Split('|')[0], StringComparison.OrdinalIgnoreCase))) attachments.Add(s);
            }
            RefreshAttachments();
        }

        void RemoveAttachments()
        {
            // Removing from the highest index down keeps the remaining indices valid; with rows 1
            // and 3 selected, 3 is removed first, then 1.
            foreach (int i in lAttach.SelectedIndices.Cast<int>().OrderByDescending(x => x).ToList()) attachments.RemoveAt(i);
            RefreshAttachments();
        }

        void RefreshAttachments()
        {
            lAttach.Items.Clear();
            long total = 0; int parts = 0;
            foreach (string spec in attachments)
            {
                var f = spec.Split('|');
                // A spec with no size field, or a non-numeric one, counts as 0 bytes.
                long size = f.Length > 1 && long.TryParse(f[1], out long s) ? s : 0;
                // Parts are summed per file rather than computed from the total, since each file
                // is split on its own.
                total += size; parts += Posting.PartsFor(size);
                lAttach.Items.Add(Path.GetFileName(f[0]) + "   (" + Util.FormatSize(size) + ", " + string.Format(Lang.T("lbl_parts"), Posting.PartsFor(size)) + ")");
            }
            bool any = attachments.Count > 0;
            // The caption and the row are hidden together whenever the list is empty.
            attachRow.Visible = lAttachCaption.Visible = any;
            lAttachInfo.Text = any ? string.Format(Lang.T("lbl_attachtotal"), attachments.Count, Util.FormatSize(total), parts, Util.FormatSize(Posting.PartBytes)) : "";
        }

        void FillSpellMenu(ToolStripItemCollection items)
        {
            // Rebuilt on every opening so the checks show the current state; the toolbar button
            // and the Edit submenu both use this.
            items.Clear();
            // Toggling also stores the choice in Cfg.SpellCheck.
            items.Add(MakeCheck(Lang.T("m_spellcheck"), () => Cfg.SpellCheck = tBody.Checking = !tBody.Checking, tBody.Checking));
            var next = MakeCheck(Lang.T("m_spellnext"), NextSpellingError);
            next.ShortcutKeyDisplayString = "F7"; // handled in ProcessCmdKey
            items.Add(next);
            items.Add(new ToolStripSeparator());
            // Languages are listed by display name, sorted without regard to case.
            foreach (string lang in Spell.Languages.OrderBy(Spell.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                items.Add(MakeCheck(Spell.DisplayName(lang) + "  (" + lang + ")", () =>
                {
                    // Picking a language locks it against later group edits, saves it as the
                    // configured default and turns checking on if it was off.
                    langChosen = true; Cfg.SpellLanguage = lang; tBody.Language = lang;
                    if (!tBody.Checking) Cfg.SpellCheck = tBody.Checking = true;
                    UpdateSpellButton();
                }, lang.Equals(tBody.Language, StringComparison.OrdinalIgnoreCase)));
            }
        }

        void UpdateSpellButton()
        {
            // Shows the current language code, or "-" when none is set.
            if (bSpell != null) bSpell.Text = Lang.T("btn_spelling") + ": " + (tBody.Language ?? "-");
        }

        void NextSpellingError()
        {
            if (!Spell.Available) return;
            if (!tBody.Checking) tBody.Checking = true;
            tBody.Focus();
            // When NextError finds nothing further, the user is told the text is clean of errors.
            if (!tBody.NextError()) Dialogs.Info(this, Lang.T("msg_spellok"));
        }

        void Rot13()
        {
            // Acts on the selection when there is one, otherwise on the whole body; applying it
            // twice restores the text.
            if (tBody.SelectionLength > 0) tBody.SelectedText = Mime.Rot13(tBody.SelectedText);
            else tBody.Text = Mime.Rot13(tBody.Text);
        }

        void Rewrap()
        {
            // Wraps at the configured width, or 72 when that is zero or less, and converts line
            // ends back to \r\n for the text box.
            tBody.Text = Mime.Wrap(tBody.Text, Cfg.WrapAt > 0 ? Cfg.WrapAt : 72).Replace("\n", "\r\n");
        }

        void PasteAsQuote()
        {
            string t;
            // Reading the clipboard can throw when another process holds it; in that case nothing
            // is pasted.
            try { t = Clipboard.GetText(); } catch { return; }
            if (string.IsNullOrEmpty(t)) return;
            // The quoted block replaces any selection and ends with a line break.
            tBody.SelectedText = MainForm.Quote(t) + "\r\n";
            tBody.Focus();
        }

        void InsertSignature()
        {
            // Falls back to the default identity when the combo box has no selection.
            var id = cIdentity.SelectedItem as Identity ?? Cfg.DefaultIdentity;
            if (string.IsNullOrWhiteSpace(id.Signature)) { Dialogs.Info(this, Lang.T("msg_nosignature")); return; }
            tBody.SelectedText = SignatureBlock(id);
        }

        void InsertTextFile()
        {
            using (var dlg = new OpenFileDialog { Filter = Lang.T("filter_text") + " (*.txt)|*.txt|" + Lang.T("filter_all") + " (*.*)|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    byte[] raw = File.ReadAllBytes(dlg.FileName);
                    string text;
                    try { text = new UTF8Encoding(false, true).GetString(raw); }
                    catch { text = Encoding.GetEncoding(Cfg.DefaultCharset).GetString(raw); }
                    tBody.SelectedText = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
                catch (Exception ex) { Dialogs.Error(this, ex.Message); }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true stops further key handling; Escape closes through OnFormClosing, so
            // the discard prompt still applies.
            if (keyData == (Keys.Control | Keys.Enter))
            { Send(); return true; }
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == Keys.F7) { NextSpellingError(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        bool openedFromOutbox { get { return openedItem; } }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user closes are held back while posting; closes for other reasons go through.
            if (sending && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; } // wait for the post to finish
            // The discard prompt appears only when the post was not handed off and the fields
            // differ from the snapshot.
            if (!sent && e.CloseReason == CloseReason.UserClosing && tBody.Text + tSubject.Text + tGroups.Text + string.Join("|", attachments) != original)
            {
                if (!Dialogs.Confirm(this, Lang.T("confirm_discard"))) { e.Cancel = true; return; }
                // A created-here item exists after a Send that failed, because Send saves a queued
                // item before posting.
                if (fromOutbox != null && !openedFromOutbox) Outbox.Delete(fromOutbox); // discard a draft we created here
            }
            base.OnFormClosing(e);
        }

        string Groups
        {
            // Splits on commas, spaces and semicolons and rejoins with commas, so "a.b; c.d ,e"
            // becomes "a.b,c.d,e".
            get { return string.Join(",", tGroups.Text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)); }
        }

        /// <summary>
        /// Checks run in order and the first failure or refused confirmation stops the send:
        /// groups, subject, an identity with an e-mail, own text, quoting ratio, crossposting, then
        /// the attachment checks.
        /// </summary>
        bool CheckBeforeSend()
        {
            string groups = Groups;
            if (groups.Length == 0) { Dialogs.Error(this, Lang.T("msg_needgroups")); tGroups.Focus(); return false; }
            if (tSubject.Text.Trim().Length == 0) { Dialogs.Error(this, Lang.T("msg_needsubject")); tSubject.Focus(); return false; }
            var id = cIdentity.SelectedItem as Identity;
            if (id == null || string.IsNullOrWhiteSpace(id.Email)) { Dialogs.Error(this, Lang.T("msg_noidentity")); return false; }
            // A post that is still only the quoted original is never wanted.
            var body = tBody.Text.Replace("\r\n", "\n").Split('\n');
            // Only the first line that is exactly "-- " splits off the signature; lines after it
            // are ignored.
            int sig = Array.IndexOf(body, "-- ");
            var bodyLines = (sig >= 0 ? body.Take(sig) : body).Where(l => l.Trim().Length > 0).ToList();
            int quoted = bodyLines.Count(l => l.StartsWith(">"));
            // For example, a body of "> a", a blank line and "> b" has 2 non-blank lines, both
            // quoted, so it is refused unless files are attached.
            if (attachments.Count == 0 && (bodyLines.Count == 0 || bodyLines.Count == quoted))
            { Dialogs.Error(this, Lang.T("msg_noowntext")); return false; }
            // Asks when quoted lines outnumber own lines more than four to one: 9 quoted against 2
            // own asks (9 > 8), while 8 against 2 does not.
            if (quoted > (bodyLines.Count - quoted) * 4 && !Dialogs.Confirm(this, Lang.T("confirm_quoted"))) return false;
            // More than five groups counts as a crosspost and needs confirming.
            if (groups.Split(',').Length > 5 && !Dialogs.Confirm(this, Lang.T("confirm_crosspost"))) return false;
            if (attachments.Count > 0)
            {
                // The files are checked again at send time, and their sizes are read from disk
                // rather than from the stored specs.
                foreach (string a in attachments)
                    if (!File.Exists(a.Split('|')[0])) { Dialogs.Error(this, string.Format(Lang.T("err_attachmissing"), a.Split('|')[0])); return false; }
                long total = attachments.Sum(a => new FileInfo(a.Split('|')[0]).Length);
                int parts = attachments.Sum(a => Posting.PartsFor(new FileInfo(a.Split('|')[0]).Length));
                // MaxPostMB is turned into bytes with long arithmetic so large limits do not
                // overflow int.
                if (total > Cfg.MaxPostMB * 1024L * 1024L && !Dialogs.Confirm(this, string.Format(Lang.T("confirm_bigpost"), Util.FormatSize(total), parts)))
                    return false;
                // A group counts as binary when its name contains "binar" or starts with
                // "alt.bin"; all other groups are listed in the warning.
                var textish = groups.Split(',').Where(g => g.IndexOf("binar", StringComparison.OrdinalIgnoreCase) < 0 && !g.StartsWith("alt.bin", StringComparison.OrdinalIgnoreCase)).ToList();
                if (textish.Count > 0 && !Dialogs.Confirm(this, string.Format(Lang.T("confirm_binarytext"), string.Join(", ", textish))))
                    return false;
                // With any attachment, a final confirmation is always asked.
                if (!Dialogs.Confirm(this, string.Format(Lang.T("confirm_binarypost"), attachments.Count, Util.FormatSize(total), parts))) return false;
            }
            return true;
        }

        /// <summary>
        /// Test hook that adds own text ahead of the quote so the checks pass, then queues the
        /// item.
        /// </summary>
        internal void TestSaveLater()
        {
            tBody.Text = "Test reply from the outbox.\r\n" + tBody.Text;
            SaveLater(false);
        }

        internal void TestAttach(string path) { AddAttachments(new[] { path }); }

        internal void TestType(string text)
        {
            tBody.SelectedText = text;
            tBody.Recheck(); // the check now waits for typing pauses; tests need it now
        }

        /// <summary>
        /// Reuses fromOutbox so the same entry is overwritten. Attachment specs are rebuilt from
        /// the current files, and any earlier error text is cleared.
        /// </summary>
        OutboxItem Collect(OutState state)
        {
            var item = fromOutbox ?? new OutboxItem();
            item.ServerId = server.Id;
            item.State = state;
            item.Groups = Groups;
            item.Subject = tSubject.Text.Trim();
            item.References = references ?? "";
            item.Followup = string.Join(",", tFollowup.Text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries));
            item.Body = tBody.Text;
            item.IdentityId = (cIdentity.SelectedItem as Identity)?.Id ?? "";
            item.Attach = attachments.Select(a => OutboxItem.AttachSpec(a.Split('|')[0])).ToList();
            item.Error = "";
            return item;
        }

        void SaveLater(bool draft)
        {
            // Drafts skip the checks; queued items go through the same checks as Send.
            if (!draft && !CheckBeforeSend()) return;
            var item = Collect(draft ? OutState.Draft : OutState.Queued);
            try { Outbox.Save(item); } catch (Exception ex) { Dialogs.Error(this, ex.Message); return; }
            fromOutbox = item;
            sent = true; // keeps OnFormClosing quiet about the now-gone "discard"
            var main = Owner as MainForm;
            // The status message goes to the owner only when it is the main window.
            if (main != null) main.SetMessagePublic(Lang.T(draft ? "msg_draftsaved" : "msg_queued"));
            Close();
        }

        /// <summary>
        /// The item is saved as queued before posting starts, so it is already in the outbox
        /// whatever the network does.
        /// </summary>
        void Send()
        {
            if (sending || !CheckBeforeSend()) return;
            OutboxItem it;
            try { it = Collect(OutState.Queued); Outbox.Save(it); } catch (Exception ex) { Dialogs.Error(this, ex.Message); return; }
            fromOutbox = it;
            sending = true;
            bSend.Enabled = false;
            Cursor = Cursors.AppStarting;
            MainForm owner = Owner as MainForm;
            Posting.Send(it, server, false, (outcome, err) =>
            {
                // Posted, Uncertain and Kept all count as handed off and close the window; any
                // other outcome re-enables Send and keeps the window open. IsDisposed guards the
                // case where the form was closed for a non-user reason while the post ran.
                sending = false;
                switch (outcome)
                {
                    case PostOutcome.Posted:
                        sent = true;
                        if (owner != null) owner.PostedOk(it.Groups);
                        if (!IsDisposed) Close();
                        break;
                    case PostOutcome.Uncertain:
                        sent = true;
                        if (!IsDisposed) { Dialogs.Error(this, Lang.T("msg_postuncertain_long") + "\n\n" + err); Close(); }
                        if (owner != null) owner.SetMessagePublic(Lang.T("msg_postuncertain"));
                        break;
                    case PostOutcome.Kept:
                        sent = true;
                        if (!IsDisposed) { Dialogs.Error(this, Lang.T("msg_postkept_long") + (err.Length > 0 ? "\n\n" + err : "")); Close(); }
                        if (owner != null) owner.SetMessagePublic(Lang.T("msg_postkept"));
                        break;
                    default:
                        if (IsDisposed) break;
                        bSend.Enabled = true;
                        Cursor = Cursors.Default;
                        Dialogs.Error(this, Lang.T("msg_postfailed") + "\n\n" + err);
                        break;
                }
            });
        }

        /// <summary>
        /// A shortcut is set only when one is given, and keyText replaces the shortcut text the
        /// item shows.
        /// </summary>
        internal static ToolStripMenuItem MakeItem(string key, Action a, Keys k = Keys.None, string keyText = null)
        {
            var it = new ToolStripMenuItem(Lang.T(key));
            it.Click += (o, e) => a();
            if (k != Keys.None) it.ShortcutKeys = k;
            if (keyText != null) it.ShortcutKeyDisplayString = keyText;
            return it;
        }

        internal static ToolStripMenuItem MakeMenu(string key, params ToolStripItem[] items)
        {
            var it = new ToolStripMenuItem(Lang.T(key));
            it.DropDownItems.AddRange(items);
            return it;
        }

        /// <summary>
        /// Checkable item with a click action and the theme's menu text colour.
        /// </summary>
        internal static ToolStripMenuItem MakeCheck(string text, Action a, bool chk = false)
        {
            var it = new ToolStripMenuItem(text) { Checked = chk, ForeColor = Theme.P.FaceText };
            it.Click += (o, e) => a();
            return it;
        }
    }
}
