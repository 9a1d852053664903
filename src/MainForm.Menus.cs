/*
 * Builds the main window's menu bar and the table of single-key commands. BuildMenus empties
 * menuStates and singleKeys and creates a new MenuStrip. It fills the strip with top-level menus
 * made by the TopMenu, Sub, MI and Sep helpers, passing MI a text key, a command delegate and,
 * where needed, a shortcut or a displayed key label, an icon name, and enabled and state delegates
 * that read form fields and Cfg. The filter, sort and UI zoom submenus are generated first from
 * enum values and Theme.ZoomSteps. Last, singleKeys is filled with plain or lightly modified keys
 * bound to the commands whose letter labels the menus display.
 */
namespace Matahari;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public partial class MainForm : Form
{
    // -------------------------------------------------------------- menus
    private void BuildMenus()
    {
        // Both tables are emptied so that a repeated call to BuildMenus starts from nothing.
        // Otherwise entries from an earlier build would remain next to the new ones.
        menuStates.Clear();
        singleKeys.Clear();
        // Padding is scaled through Theme.D, giving two units left and one unit top and bottom,
        // and none on the right.
        menu = new MenuStrip { Dock = DockStyle.Top, Font = Theme.UiFont, Padding = new Padding(Theme.D(2), Theme.D(1), 0, Theme.D(1)) };
        // One radio-style item is made for every ShowFilter value, in enum order. The text key is
        // "show_" plus the lowercased value name, so a value named X would use "show_x". The state
        // delegate compares Cfg.Show with that value, so the item whose filter is active reports
        // true.
        var showItems = Enum.GetValues(typeof(ShowFilter)).Cast<ShowFilter>().Select(f =>
            MI("show_" + f.ToString().ToLowerInvariant(), () => SetFilter(f), state: () => Cfg.Show == f))
            .ToArray();
        // The column items change only the sort key and keep the current direction by passing
        // Cfg.SortDesc. The ascending and descending items below keep Cfg.Sort and change only the
        // direction.
        var colItems = new List<ToolStripItem>();
        // Only these five keys are offered, in this order, rather than every SortKey value.
        foreach (var k in new[] { SortKey.Status, SortKey.Lines, SortKey.Subject, SortKey.Author, SortKey.Date })
            colItems.Add(MI("col_" + k.ToString().ToLowerInvariant(), () => SetSort(k, Cfg.SortDesc), state: () => Cfg.Sort == k));
        colItems.Add(Sep());
        // The ascending and descending states are exact opposites, so exactly one of the two
        // reports as checked at any time.
        colItems.Add(MI("m_ascending", () => SetSort(Cfg.Sort, false), state: () => !Cfg.SortDesc));
        colItems.Add(MI("m_descending", () => SetSort(Cfg.Sort, true), state: () => Cfg.SortDesc));
        colItems.Add(Sep());
        // The threaded toggle flips Cfg.Threaded and then calls BuildRows(true), so the message
        // rows are rebuilt in the new layout at once.
        colItems.Add(MI("m_threaded", () => { Cfg.Threaded = !Cfg.Threaded; BuildRows(true); }, state: () => Cfg.Threaded));

        // These zoom items pass Keys.None with a display string, so the menu shows "Ctrl++" and
        // similar labels without binding a shortcut here. Zoom in is disabled once Theme.Zoom
        // reaches the last entry of ZoomSteps, and zoom out is disabled at the first entry. Each
        // bound has a 0.001 tolerance so that float rounding does not leave the item enabled at
        // the limit.
        var uiZoomItems = new List<ToolStripItem>
        {
            MI("m_zoomin", () => ZoomStep(1), Keys.None, "Ctrl++", enabled: () => Theme.Zoom < Theme.ZoomSteps.Last() - 0.001f),
            MI("m_zoomout", () => ZoomStep(-1), Keys.None, "Ctrl+-", enabled: () => Theme.Zoom > Theme.ZoomSteps[0] + 0.001f),
            MI("m_zoomreset", () => SetZoom(1), Keys.None, "Ctrl+0"),
            Sep()
        };
        // One item is added per zoom step after the separator, so the list matches Theme.ZoomSteps
        // entry for entry.
        foreach (var step in Theme.ZoomSteps)
        {
            // The click and state lambdas both capture this iteration's step value.
            float s = step;
            // No text key is given, because the label is set directly on the next line. The state
            // is true when the current zoom is within 0.001 of this step, which tolerates float
            // error in the stored zoom.
            var item = MI(null!, () => SetZoom(s), state: () => Math.Abs(Theme.Zoom - s) < 0.001f);
            // The step is shown as a whole percentage in invariant culture. For example, 1.25 ×
            // 100 = 125 gives "125 %", and a float such as 90.00001 is rounded by the "0" format
            // to "90 %".
            item.Text = (s * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %";
            uiZoomItems.Add(item);
        }

        menu.Items.AddRange([
            TopMenu("m_file",
                MI("m_save", SaveMessage, Keys.Control | Keys.S, null, "save", HasShown),
                MI("m_print", PrintMessage, Keys.Control | Keys.P, null, "print", HasShown),
                Sep(),
                MI("m_importnzb", () => ImportNzb()),
                MI("m_exportnzb", () => ExportNzb(), enabled: HasGroup),
                Sep(),
                MI("m_exporteml", ExportEml, enabled: HasSel),
                MI("m_importeml", ImportEml, enabled: HasGroup),
                Sep(),
                MI("m_backup", CreateBackup),
                MI("m_restore", RestoreBackup),
                MI("m_exportcfg", ExportConfig),
                MI("m_verify", VerifyArchive),
                Sep(),
                Sub("m_purgecompact",
                    MI("m_purge", () => PurgeGroup(false), enabled: HasGroup),
                    MI("m_purgeall", PurgeAll),
                    Sep(),
                    MI("m_compactall", CompactAll)),
                Sep(),
                MI("m_offline", ToggleOffline, state: () => Tasks.Offline),
                Sep(),
                MI("m_exit", Close)),
            TopMenu("m_edit",
                MI("m_copy", CopySel, Keys.Control | Keys.C, null),
                MI("m_delete", DeleteSelected, key: Lang.T("key_del"), icon: "cross", enabled: HasSel),
                Sep(),
                MI("m_find", () => Find(false), Keys.Control | Keys.F, null, "find"),
                MI("m_findnext", () => Find(true), Keys.F3, null),
                Sep(),
                MI("m_findglobal", () => FindGlobal(false), Keys.Control | Keys.G, null),
                MI("m_findglobalnext", () => FindGlobal(true), key: "G"),
                MI("m_search", ShowSearch, Keys.Control | Keys.Shift | Keys.F, null, "find"),
                Sep(),
                MI("m_rot13", Rot13, Keys.Control | Keys.Shift | Keys.D3, null, enabled: HasShown),
                MI("m_selectall", SelectAll, Keys.Control | Keys.A, null)),
            TopMenu("m_view",
                MI("m_zoom", ZoomFocused, key: "Z", state: () => zoomed != null),
                Sep(),
                MI("m_wordwrap", CmdToggleWrap, key: "O", state: () => Cfg.WordWrap),
                MI("m_hidequoted", CmdToggleHideQuoted, key: "Q", state: () => Cfg.HideQuoted),
                MI("m_fullheaders", CmdToggleHeaders, key: "H", state: () => Cfg.FullHeaders),
                MI("m_raw", CmdToggleRaw, Keys.Control | Keys.R, null, state: () => body.Raw),
                MI("m_fixedfont", () => { Cfg.FixedFont = !Cfg.FixedFont; body.Render(); }, state: () => Cfg.FixedFont),
                MI("m_colorquotes", () => { Cfg.ColorQuotes = !Cfg.ColorQuotes; body.Render(); }, state: () => Cfg.ColorQuotes),
                Sep(),
                Sub("m_show", showItems),
                MI("m_fullthread", ShowFullThread, key: "*", icon: null, enabled: HasSel, state: () => fullThread != null),
                MI("m_expandall", () => ExpandAll(true), key: "Shift++", icon: null, enabled: HasGroup),
                MI("m_collapseall", () => ExpandAll(false), key: "Shift+-", icon: null, enabled: HasGroup),
                Sub("m_sortby", colItems.ToArray()),
                Sep(),
                Sub("m_uizoom", uiZoomItems.ToArray()),
                MI("m_toolbar", () => { Cfg.ShowToolbar = !Cfg.ShowToolbar; tool.Visible = Cfg.ShowToolbar; }, state: () => Cfg.ShowToolbar),
                MI("m_statusbar", () => { Cfg.ShowStatusBar = !Cfg.ShowStatusBar; status.Visible = Cfg.ShowStatusBar; }, state: () => Cfg.ShowStatusBar),
                Sep(),
                Sub("m_language",
                    MI("lang_en", () => SetLanguage("en"), state: () => Lang.Current == "en"),
                    MI("lang_it", () => SetLanguage("it"), state: () => Lang.Current == "it")),
                Sub("m_theme",
                    MI("theme_light", () => SetTheme(false), state: () => !Cfg.Dark),
                    MI("theme_dark", () => SetTheme(true), state: () => Cfg.Dark))),
            TopMenu("m_action",
                MI("m_post", PostNew, key: "P", icon: "post"),
                MI("m_followup", FollowUp, key: "F, R", icon: "followup", enabled: HasSel),
                MI("m_cancelmsg", CancelArticle, enabled: () => FocusedArticle?.Is(AF.Mine) ?? false),
                Sep(),
                MI("m_getnew", CmdGetNewGroup, Keys.F5, null, "getgroup", () => TreeGroup != null),
                MI("m_getnewall", GetNewAll, Keys.Control | Keys.H, null, "getall"),
                Sub("m_getheaders",
                    MI("m_getallheaders", CmdGetAllHeaders, Keys.Control | Keys.Shift | Keys.G, null, enabled: () => TreeGroup != null),
                    MI("m_sample", SampleHeaders, enabled: () => TreeGroup != null),
                    MI("m_catchup", CmdCatchUp, enabled: () => TreeGroup != null)),
                Sep(),
                MI("m_retrievemarked", RetrieveMarked, Keys.Control | Keys.M, null, "bodies"),
                MI("m_retrievesel", RetrieveSelected, enabled: HasSel),
                MI("m_retrieveunread", RetrieveAllUnread, enabled: HasGroup),
                MI("m_cancelretrieval", UnmarkSelected, enabled: HasSel),
                Sep(),
                MI("m_sendoutbox", SendOutbox, enabled: () => Outbox.QueuedCount > 0),
                Sep(),
                MI("m_refreshlist", () => { var s = CurServer; if (s != null) ShowDirectory(s, true); }),
                MI("m_stop", StopTasks, key: "Esc", icon: "stop", enabled: () => Tasks.Busy),
                MI("m_disconnect", () => { Tasks.DisconnectAll(); UpdateStatus(); })),
            TopMenu("m_navigate",
                MI("m_back", () => GoHistory(-1), key: Lang.T("key_backspace"), icon: "left", enabled: () => historyPos > 0),
                MI("m_forward", () => GoHistory(1), key: "Shift+" + Lang.T("key_backspace"), icon: null, enabled: () => historyPos < history.Count - 1),
                Sep(),
                MI("m_readnext", ReadNext, key: Lang.T("key_space"), icon: null),
                MI("m_nextunread", NextUnread, key: "N", icon: "nextunread"),
                MI("m_nextunreadthread", NextUnreadThread, key: "T"),
                MI("m_nextunreadbody", NextUnreadBody, key: "B"),
                Sep(),
                MI("m_nextunreadgroup", NextUnreadGroup, key: "S"),
                Sep(),
                MI("m_prevmsg", () => MoveRow(-1), key: "U"),
                MI("m_nextmsg", () => MoveRow(1), key: "D"),
                Sep(),
                MI("m_expand", () => ExpandFocused(true), key: "+", enabled: HasSel),
                MI("m_collapse", () => ExpandFocused(false), key: "-", enabled: HasSel),
                Sep(),
                Sub("m_urlactions",
                    MI("m_launchurl", () => LaunchUrl(false), Keys.Control | Keys.U, null, enabled: HasShown),
                    MI("m_copyurl", () => LaunchUrl(true), Keys.Control | Keys.Shift | Keys.U, null, enabled: HasShown)),
                Sep(),
                MI("m_nextpane", () => CyclePane(false), key: "Tab")),
            TopMenu("m_group",
                MI("m_groupprops", ShowGroupProps, key: "Alt+" + Lang.T("key_enter"), enabled: HasGroup),
                Sep(),
                MI("m_directory", CmdDirectory, Keys.Control | Keys.Shift | Keys.N, null, "book"),
                MI("m_unsubscribe", Unsubscribe, enabled: () => tree.SelectedNode?.Tag is GroupInfo || cur != null),
                Sep(),
                MI("m_markallread", () => MarkGroupRead(true), Keys.Control | Keys.Shift | Keys.R, null, enabled: HasGroup),
                MI("m_markallunread", () => MarkGroupRead(false), enabled: HasGroup),
                MI("m_markallgroupsread", MarkAllGroupsRead),
                MI("m_applyrules", ApplyRulesNow),
                Sep(),
                MI("m_empty", () => PurgeGroup(true), enabled: HasGroup)),
            TopMenu("m_message",
                MI("m_markretrieve", () => ToggleFlag(AF.Marked), key: "M", icon: "mark", enabled: HasSel, state: () => FocusedArticle?.Is(AF.Marked) ?? false),
                MI("m_markavailable", MarkAvailable, enabled: () => FocusedArticle?.Is(AF.Unavailable) ?? false),
                Sep(),
                MI("m_watch", () => ToggleThreadFlag(AF.Watch, true), key: "W", icon: "watch", enabled: HasSel, state: () => FocusedArticle?.Is(AF.Watch) ?? false),
                MI(Cfg.IgnoreSubthread ? "m_ignoresub" : "m_ignore", () => CmdIgnore(false), key: "I", icon: "ignore", enabled: HasSel, state: () => FocusedArticle?.Is(AF.Ignore) ?? false),
                MI(Cfg.IgnoreSubthread ? "m_ignore" : "m_ignoresub", () => CmdIgnore(true), key: "Shift+I", icon: null, enabled: HasSel),
                MI("m_keep", () => ToggleFlag(AF.Keep), key: "K", icon: "keep", enabled: HasSel, state: () => FocusedArticle?.Is(AF.Keep) ?? false),
                Sep(),
                MI("m_ruleauthor", () => RuleFromMessage(true), enabled: HasSel),
                MI("m_rulesubject", () => RuleFromMessage(false), enabled: HasSel),
                Sep(),
                MI("m_delete", DeleteSelected, key: Lang.T("key_del"), icon: "cross", enabled: HasSel),
                MI("m_deletebody", DeleteBodies, Keys.Control | Keys.Delete, null, enabled: () => HasSel() && Targets(true).Any(a => a.Is(AF.HasBody))),
                Sep(),
                MI("m_downloadbin", DownloadSelected, Keys.Control | Keys.Shift | Keys.D, null, "bodies", HasSel),
                Sep(),
                MI("m_markread", () => MarkRead(Targets(true), true, false), key: "X", icon: "check", enabled: HasSel),
                MI("m_markunread", () => MarkRead(Targets(true), false, false), key: "X", icon: null, enabled: HasSel),
                MI("m_markthreadread", MarkThreadRead, key: "Shift+X", icon: null, enabled: HasSel),
                Sep(),
                MI("m_source", ViewSource, enabled: HasShown)),
            TopMenu("m_tools",
                MI("m_options", () => ShowOptions(), key: null, icon: "options"),
                MI("m_servers", ShowServers),
                MI("m_rules", () => ShowRules(), Keys.Control | Keys.Shift | Keys.L, null),
                MI("m_wizard", RunWizard),
                Sep(),
                MI("m_directory", CmdDirectory, key: null, icon: "book"),
                Sep(),
                MI("m_outbox", ShowOutbox),
                MI("m_taskmanager", ShowTaskManager, Keys.Control | Keys.Shift | Keys.T, null),
                MI("m_downloads", ShowDownloads, Keys.Control | Keys.J, null),
                MI("m_log", ShowLog)),
            TopMenu("m_window",
                MI("m_layout1", () => SetLayout(1), Keys.Control | Keys.D1, null, state: () => Cfg.Layout == 1),
                MI("m_layout2", () => SetLayout(2), Keys.Control | Keys.D2, null, state: () => Cfg.Layout == 2),
                MI("m_layout3", () => SetLayout(3), Keys.Control | Keys.D3, null, state: () => Cfg.Layout == 3)),
            TopMenu("m_help",
                MI("m_guide", () => HelpForm.ShowTopic(), Keys.F1, icon: "help"),
                MI("m_gettingstarted", () => HelpForm.ShowTopic("start")),
                MI("m_keys", ShowKeys),
                Sep(),
                MI("m_about", () => Dialogs.About(this)))
        ]);

        // -------------------------------------------------------- menu keys
        void K(Keys key, Action a) => singleKeys[key] = a;

        // K writes through the dictionary indexer, so a key registered twice keeps the last action
        // instead of throwing. These bindings mirror the key labels shown in the menus above.
        K(Keys.Space, ReadNext);
        K(Keys.N, NextUnread);
        // Ctrl+N, Ctrl+T and Ctrl+B run the same commands as N, T and B.
        K(Keys.Control | Keys.N, NextUnread);
        K(Keys.T, NextUnreadThread);
        K(Keys.Control | Keys.T, NextUnreadThread);
        K(Keys.B, NextUnreadBody);
        K(Keys.Control | Keys.B, NextUnreadBody);
        K(Keys.S, NextUnreadGroup);
        // G runs CmdFindGlobalNext, while the menu item with the "G" label calls FindGlobal(true).
        K(Keys.G, CmdFindGlobalNext);
        K(Keys.U, () => MoveRow(-1));
        K(Keys.D, () => MoveRow(1));
        // Period and comma are extra keys for moving down and up one row, alongside D and U.
        K(Keys.OemPeriod, () => MoveRow(1));
        K(Keys.Oemcomma, () => MoveRow(-1));
        K(Keys.P, PostNew);
        // Both F and R start a follow-up, matching the "F, R" label on the menu item.
        K(Keys.F, FollowUp);
        K(Keys.R, FollowUp);
        // X alone toggles the read state. For that reason both the mark-read and mark-unread menu
        // items display "X".
        K(Keys.X, ToggleRead);
        K(Keys.Shift | Keys.X, MarkThreadRead);
        // W watches the thread through ToggleThreadFlag, while K and M below toggle a flag only on
        // the affected article through ToggleFlag.
        K(Keys.W, () => ToggleThreadFlag(AF.Watch, true));
        K(Keys.I, () => CmdIgnore(false));
        K(Keys.Shift | Keys.I, () => CmdIgnore(true));
        K(Keys.K, () => ToggleFlag(AF.Keep));
        K(Keys.M, () => ToggleFlag(AF.Marked));
        K(Keys.Z, ZoomFocused);
        K(Keys.O, CmdToggleWrap);
        K(Keys.Q, CmdToggleHideQuoted);
        K(Keys.H, CmdToggleHeaders);
        K(Keys.Delete, DeleteSelected);
        // These are the numeric keypad plus and minus keys. Unshifted they expand or collapse the
        // focused thread, and with Shift they act on all threads, as the "+", "-", "Shift++" and
        // "Shift+-" labels indicate.
        K(Keys.Add, () => ExpandFocused(true));
        K(Keys.Subtract, () => ExpandFocused(false));
        K(Keys.Shift | Keys.Add, () => ExpandAll(true));
        K(Keys.Shift | Keys.Subtract, () => ExpandAll(false));
        // Keypad multiply shows the full thread, and keypad divide also collapses every thread.
        K(Keys.Multiply, ShowFullThread);
        K(Keys.Divide, () => ExpandAll(false));
        // The top-row digits 1 to 3 and keypad digits 1 to 3 move focus to a pane. The Ctrl+1 to
        // Ctrl+3 menu shortcuts choose a window layout instead.
        K(Keys.D1, () => GoPane(1));
        K(Keys.D2, () => GoPane(2));
        K(Keys.D3, () => GoPane(3));
        K(Keys.NumPad1, () => GoPane(1));
        K(Keys.NumPad2, () => GoPane(2));
        K(Keys.NumPad3, () => GoPane(3));
        // Backspace and Alt+Left step back in history, while Shift+Backspace and Alt+Right step
        // forward. The menu uses historyPos to enable these only when a step in that direction
        // exists.
        K(Keys.Back, () => GoHistory(-1));
        K(Keys.Alt | Keys.Left, () => GoHistory(-1));
        K(Keys.Shift | Keys.Back, () => GoHistory(1));
        K(Keys.Alt | Keys.Right, () => GoHistory(1));
        K(Keys.Alt | Keys.Enter, ShowGroupProps);
        // Escape goes to CmdEscape. The Stop menu item only displays "Esc" as its label.
        K(Keys.Escape, CmdEscape);
    }
}
