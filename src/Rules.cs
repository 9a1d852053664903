/*
 * Keeps one global, ordered list of rules, stores it in an ini file in the data directory, and
 * tests each rule's conditions against an article to set its flags or score. Apply filters the
 * list down to the rules that are active for a store, then walks the articles and reads a body at
 * most once per article, and only when a body condition is tested. RulesForm edits a list built
 * from Clone results and writes it back to Rules.All and to disk only on OK or Apply now.
 * RuleDialog shows one rule as six fixed condition rows and writes them into the rule only after
 * each row passes validation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Matahari {
  // Killfile / score rules.  Each rule is a set of conditions on one article.
  // A group's pattern list decides whether the rule applies there at all,
  // so one global rule-set serves all groups.
  //
  // Rules that need the body are skipped unless bodies are asked for.

  public static class Rules {
    /// <summary>
    /// Load and Commit replace this list as a whole. The list order is the order Apply runs rules
    /// in: an Ignore rule clears Marked, but a MarkRetrieve rule placed after it sets Marked again.
    /// </summary>
    public static List<Rule> All = new List<Rule>();

    static string PathName {
      get { return Path.Combine(Cfg.DataDir, "rules.ini"); } }

    /// <summary>
    /// True if at least one enabled rule has the Score action.
    /// </summary>
    public static bool AnyScore {
      get { return All.Any(r => r.Enabled && r.Action == RuleAction.Score); } }

    // ---------------- persistence ----------------

    public static void Load() {
      All = new List<Rule>();
      var ini = IniFile.Load(PathName);
      // Sections are read as Rule0, Rule1 and so on, and reading stops at the first missing index,
      // so a gap hides every later rule. Save always numbers the sections without gaps.
      for (int i = 0; ini.Data.ContainsKey("Rule" + i); i++) {
        string sec = "Rule" + i;
        var r = new Rule { Name = ini.Get(sec, "Name", ""),
          Enabled = ini.GetBool(sec, "Enabled", true),
          Groups = ini.Get(sec, "Groups", ""),
          MatchAll = ini.GetBool(sec, "MatchAll", true),
          Score = ini.GetInt(sec, "Score", 0) };
        // If the stored name does not parse, TryParse sets Action to the enum's default value. The
        // "Ignore" fallback applies only when the key is missing.
        Enum.TryParse(ini.Get(sec, "Action", "Ignore"), out r.Action);
        // Conditions are read as Cond0, Cond1 and so on until the first missing key. A malformed
        // entry is skipped without ending the loop.
        for (int c = 0; ; c++) {
          string v = ini.Get(sec, "Cond" + c, null);
          if (v == null) break;
          // Splitting into at most three parts lets the value itself contain '|':
          // "Subject|Contains|a|b" gives the value "a|b".
          var parts = v.Split(new[]{'|'}, 3);
          if (parts.Length < 3) continue;
          // An escaped newline or backslash is turned back into a real one here, as Save
          // escapes them.
          var rc = new RuleCond { Value = Regex.Replace(parts[2], @"\\([\\n])", m => m.Groups[1].Value == "n" ? "\n" : "\\") };
          // A condition whose field or operator name is unknown is dropped, and the rest of the
          // rule is kept.
          if (Enum.TryParse(parts[0], out rc.Field) && Enum.TryParse(parts[1], out rc.Op))
            r.Conds.Add(rc);
        }
        All.Add(r);
      }
    }

    public static void Save() {
      // A fresh ini is written, so sections of deleted rules disappear and the remaining rules are
      // renumbered from 0.
      var ini = new IniFile();
      for (int i = 0; i < All.Count; i++) {
        var r = All[i]; string sec = "Rule" + i;
        ini.Set(sec, "Name", r.Name); ini.Set(sec, "Enabled", r.Enabled);
        ini.Set(sec, "Groups", r.Groups); ini.Set(sec, "MatchAll", r.MatchAll);
        ini.Set(sec, "Action", r.Action.ToString()); ini.Set(sec, "Score", r.Score);
        // Backslashes are doubled before newlines are escaped, so the two characters backslash and
        // n are saved as three characters and Load turns them back into backslash and n, not into
        // a newline.
        for (int c = 0; c < r.Conds.Count; c++)
          ini.Set(sec, "Cond" + c, r.Conds[c].Field + "|" + r.Conds[c].Op + "|" +
            r.Conds[c].Value.Replace("\\", "\\\\").Replace("\n", "\\n"));
      }
      ini.Save(PathName);
    }

    // ---------------- matching ----------------

    // "tech.*, !*.german" : any positive match wins unless one of the
    // negated patterns also matched.
    public static bool GroupMatches(string patterns, string group) {
      // A blank pattern list applies the rule to every group.
      if (string.IsNullOrWhiteSpace(patterns)) return true;
      bool pos = false, hasPos = false;
      foreach (string raw0 in patterns.Split(new[]{',', ' ', ';'},
          StringSplitOptions.RemoveEmptyEntries)) {
        string raw = raw0; bool neg = raw.StartsWith("!");
        if (neg) raw = raw.Substring(1); else hasPos = true;
        // Turns a wildcard into an anchored regex: "tech.*" is escaped to "tech\.\*" and becomes
        // "^tech\..*$". The match ignores case.
        string rx = "^" + Regex.Escape(raw).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        if (Regex.IsMatch(group, rx, RegexOptions.IgnoreCase)) {
          // A matching negated pattern vetoes the group at once, wherever it stands in the list.
          if (neg) return false;
          pos = true;
        }
      }
      // With only negated patterns, any group that none of them matched passes: "!*.german"
      // accepts "comp.lang".
      return pos || !hasPos;
    }

    /// <summary>
    /// Tries the invariant culture first so that "1.5" parses everywhere, then the current culture,
    /// for text such as "1,5". Unparsable text counts as 0.
    /// </summary>
    static double Num(string s) {
      double v;
      return double.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out v) ? v :
        double.TryParse(s, out v) ? v : 0;
    }

    // ---------------- evaluation ----------------

    public static bool Test(RuleCond c, Article a, string group, Func<string> body) {
      if (c.Numeric) {
        // An unknown date counts as age 0. Any numeric field other than AgeDays and Lines is
        // compared as Bytes / 1024.
        double v = c.Field == RuleField.AgeDays ?
          (a.Date == DateTime.MinValue ? 0 : (DateTime.UtcNow - a.Date).TotalDays) :
          c.Field == RuleField.Lines ? a.Lines : a.Bytes / 1024.0;
        double n = Num(c.Value);
        switch (c.Op) {
          case RuleOp.Greater: return v > n;
          case RuleOp.Less: return v < n;
          // Is and NotContains allow half a unit of difference: for value 10, Is holds for 9.6 and
          // 10.4 but not for 10.5.
          case RuleOp.Is: return Math.Abs(v - n) < 0.5;
          case RuleOp.NotContains: return Math.Abs(v - n) >= 0.5;
        }
        // StartsWith and Regex also fall through to this comparison.
        return v >= n;   // Contains used as >=
      }
      string s;
      switch (c.Field) {
        // Joining the name with the From header lets Contains hit either the name or the address.
        case RuleField.Author: s = a.Author + " " + a.From; break;
        case RuleField.Address: s = Mime.FromAddress(a.From); break;
        case RuleField.Subject: s = a.Subject; break;
        case RuleField.Group: s = group ?? ""; break;
        case RuleField.MessageId: s = a.MsgId; break;
        case RuleField.References: s = a.Refs; break;
        case RuleField.Body:
          // A null callback or a null body makes any body condition false, NotContains included.
          s = body != null ? body() : null;
          if (s == null) return false;
          break;
        // Fields not listed here are compared against an empty string.
        default: s = ""; break;
      }
      string value = c.Value ?? "";
      switch (c.Op) {
        case RuleOp.Contains: return s.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0;
        case RuleOp.NotContains: return s.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) < 0;
        case RuleOp.Is:
          // For Author, Is also accepts an exact match on the address taken from From.
          return s.Trim().Equals(value.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
            (c.Field == RuleField.Author &&
             Mime.FromAddress(a.From).Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
        case RuleOp.StartsWith:
          // Only the field text is trimmed; leading spaces in the value must match.
          return s.TrimStart().StartsWith(value, StringComparison.CurrentCultureIgnoreCase);
        case RuleOp.Regex:
          // A timeout or an ArgumentException counts as no match, so one bad pattern does not stop
          // evaluation.
          try { return c.Rx.IsMatch(s); }
          catch (RegexMatchTimeoutException) { return false; }
          catch (ArgumentException) { return false; }
      }
      // Greater and Less are false for text fields.
      return false;
    }

    public static bool Matches(Rule r, Article a, string group, Func<string> body) {
      // Disabled rules and rules without conditions never match, and the group filter is checked
      // before any condition.
      if (!r.Enabled || r.Conds.Count == 0 || !GroupMatches(r.Groups, group)) return false;
      // All and Any stop early, so a rule may decide before it reaches a body condition and the
      // body is then never read.
      return r.MatchAll ? r.Conds.All(c => Test(c, a, group, body)) : r.Conds.Any(c => Test(c, a, group, body));
    }

    // Apply all enabled rules of a store.  readBody may be null; the store's
    // own body is read then.  Returns the number of articles that changed.
    public static int Apply(GroupStore st, IEnumerable<Article> arts, bool withBody,
        Func<Article, string> readBody = null) {
      // Rules that need a body are left out unless withBody is set, so a header-only pass never
      // reads bodies.
      var act = All.Where(r => r.Enabled && r.Conds.Count > 0 &&
        GroupMatches(r.Groups, st.Info.Name) && (withBody || !r.NeedsBody)).ToList();
      if (act.Count == 0) return 0;
      int n = 0;
      foreach (var a in arts) {
        // A snapshot of flags and score, used to count changed articles.
        AF before = a.Flags; int sc0 = a.Score;
        bool bodyRead = false; string bodyText = null;
        // Lazy reader shared by all rules for this article. It caches even a null result, and it
        // returns null when the article has no HasBody flag.
        Func<string> body = () => {
          if (!bodyRead) {
            bodyRead = true;
            if (a.Is(AF.HasBody)) {
              string raw = readBody != null ? readBody(a) : st.ReadBody(a);
              bodyText = raw == null ? null : Mime.Parse(raw).Text;
            }
          }
          return bodyText;
        };
        // Scores are summed from zero on each pass and are not added to the stored score.
        int add = 0; bool hit = false;
        foreach (var r in act) {
          if (!Matches(r, a, st.Info.Name, body)) continue;
          switch (r.Action) {
            // Ignore also marks the article read and clears Watch and Marked.
            case RuleAction.Ignore: a.Flags |= AF.Read | AF.Ignore; a.Flags &= ~(AF.Watch | AF.Marked); break;
            case RuleAction.MarkRead: a.Flags |= AF.Read; break;
            // An already ignored article is not watched.
            case RuleAction.Watch:   if (!a.Is(AF.Ignore)) a.Flags |= AF.Watch; break;
            case RuleAction.Keep: a.Flags |= AF.Keep; break;
            case RuleAction.MarkRetrieve: if (!a.Is(AF.HasBody)) a.Flags |= AF.Marked; break;
            case RuleAction.Highlight: a.Flags |= AF.Highlight; break;
            case RuleAction.Score: add += r.Score; hit = true; break;
          }
        }
        // If any active rule scores, the score is overwritten. With +10 and -5 rules both matching
        // it becomes 5, and if neither matches an old score is reset to 0.
        if (hit || act.Any(r => r.Action == RuleAction.Score)) a.Score = add;
        if (a.Flags != before || a.Score != sc0) n++;
      }
      // The store is marked dirty and its counts refreshed only when at least one article changed.
      if (n > 0) { st.Dirty = true; st.UpdateCounts(); }
      return n;
    }

    // Build a rule from an article ("kill this author/subject").  byAuthor
    // uses the exactly-matched address, otherwise the normalized subject.
    public static Rule FromArticle(Article a, string group, bool byAuthor) {
      // Builds a rule but does not add it to All. By author it gives Ignore with an exact address
      // match; otherwise it gives Watch with a Subject Contains condition.
      var r = new Rule{ Groups = group,
        Action = byAuthor ? RuleAction.Ignore : RuleAction.Watch };
      if (byAuthor) {
        r.Name = Lang.T("rule_author") + " " + a.Author;
        r.Conds.Add(new RuleCond { Field = RuleField.Address, Op = RuleOp.Is,
          Value = Mime.FromAddress(a.From) });
      } else {
        string s = Mime.NormalizeSubjectKeepCase(a.Subject);
        r.Name = Lang.T("rule_subject") + " " + s;
        r.Conds.Add(new RuleCond { Field = RuleField.Subject, Op = RuleOp.Contains, Value = s });
      }
      return r;
    }
  }

  // The rules editor: a list of rules, with buttons to add, move, edit and
  // delete rules.
  public class RulesForm : DlgBase {
    const int W = 620, H = 360;
    readonly List<Rule> work;
    readonly GridList grid;
    readonly Func<Rule, string> preview;
    readonly Action applyNow;

    public RulesForm(Func<Rule, string> preview, Action applyNow, Rule newRule) :
        base(Lang.T("dlg_rules"), W, H) {
      this.preview = preview; this.applyNow = applyNow;
      // The form edits Clone results, so Cancel leaves Rules.All as it was.
      work = Rules.All.Select(x => x.Clone()).ToList();
      grid = new GridList { Location = new Point(D(10), D(10)), Size = new Size(D(W - 120), D(H - 54)),
                            MultiSelect = false, ShowZoom = false, Font = Theme.UiFont };
      grid.Columns.Add(new GridColumn { Key = "on", Text = "", Width = D(24) });
      grid.Columns.Add(new GridColumn { Key = "name", Text = Lang.T("col_rulename"), Stretch = true });
      grid.Columns.Add(new GridColumn { Key = "groups", Text = Lang.T("col_rulegroups"), Width = D(140) });
      grid.Columns.Add(new GridColumn { Key = "action", Text = Lang.T("col_ruleaction"), Width = D(120) });
      grid.PaintCell = PaintRow;
      grid.RowActivated += (s, row) => Edit();
      // A click in the first column toggles the rule without opening the editor.
      grid.RowMouseDown += (s, e) => { if (grid.ColumnAt(e.X)?.Key == "on") Toggle(); };
      grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Space) { Toggle(); e.Handled = true; } };
      Controls.Add(grid);
      int x = W - 100, y = 10;
      BT(Lang.T("btn_new"), x, y, 90).Click += (s, e) => New();
      BT(Lang.T("btn_edit"), x, y += 28, 90).Click += (s, e) => Edit();
      BT(Lang.T("btn_delete"), x, y += 28, 90).Click += (s, e) => Delete();
      BT(Lang.T("btn_up"), x, y += 40, 90).Click += (s, e) => MoveRule(-1);
      BT(Lang.T("btn_down"), x, y += 28, 90).Click += (s, e) => MoveRule(1);
      // Apply now saves the list first, so it runs the rules as shown here.
      BT(Lang.T("btn_applynow"), x, y += 40, 90).Click += (s, e) => { Commit(); applyNow?.Invoke(); };
      OkCancel(W, H);
      Reload();
      if (newRule != null)
        Shown += (s, e) => { if (EditRule(newRule)) { work.Add(newRule); Reload(); grid.FocusedRow = work.Count - 1; } };
    }

    void Reload() { grid.RowCount = work.Count; grid.Invalidate(); }
    /// <summary>
    /// Null when no row is focused or the focus is past the end of the list.
    /// </summary>
    Rule Sel { get { return grid.FocusedRow < 0 || grid.FocusedRow >= work.Count ?
        null : work[grid.FocusedRow]; } }
    void Toggle() { if (Sel != null) { Sel.Enabled = !Sel.Enabled; grid.Invalidate(); } }

    void New() {
      var r = new Rule{ Name = Lang.T("new_rule") };
      r.Conds.Add(new RuleCond { Field = RuleField.Author, Op = RuleOp.Contains });
      if (EditRule(r)) { work.Add(r); Reload(); grid.FocusedRow = work.Count - 1; }
    }

    void Edit() {
      var r = Sel; if (r == null) return;
      var copy = r.Clone();
      // The edit is made on a copy, and that copy replaces the list entry only when the dialog
      // returns OK.
      if (EditRule(copy)) { work[work.IndexOf(r)] = copy; Reload(); }
    }

    bool EditRule(Rule r) {
      using (var d = new RuleDialog(r, preview)) return d.ShowDialog(this) == DialogResult.OK;
    }

    void Delete() {
      var r = Sel; if (r == null || !Dialogs.Confirm(this,
        string.Format(Lang.T("confirm_delrule"), r.Name))) return;
      work.Remove(r); Reload();
    }

    void MoveRule(int d) {
      int i = grid.FocusedRow, j = i + d;
      // Moves off either end are ignored: up from row 0 gives j = -1.
      if (i < 0 || j < 0 || j >= work.Count) return;
      Rule t = work[i]; work[i] = work[j]; work[j] = t;
      Reload(); grid.FocusedRow = j;
    }

    void Commit() {
      // Cloning again keeps this form's list and Rules.All as separate lists.
      Rules.All = work.Select(x => x.Clone()).ToList();
      Rules.Save();
    }

    // OK saves the rule-set.

    protected override bool Accept() { Commit(); return true; }

    void PaintRow(Graphics g, int row, GridColumn col, Rectangle r, bool selected) {
      if (row >= work.Count) return;
      Rule x = work[row];
      // Selected rows use highlight text and disabled rules are drawn gray.
      Color c = selected ? Theme.P.HighlightText : x.Enabled ?
        Theme.P.WindowText : Theme.P.GrayText;
      if (col.Key == "on") {
        int s = Math.Min(r.Height - D(4), D(13));
        // The checkbox is centred in the cell and drawn checked when the rule is enabled.
        ControlPaint.DrawCheckBox(g, new Rectangle(r.Left + (r.Width - s) / 2,
          r.Top + (r.Height - s) / 2, s, s), x.Enabled ?
          ButtonState.Checked | ButtonState.Flat : ButtonState.Flat);
        return;
      }
      // An empty group list shows the all-groups label. A score action shows its signed value,
      // such as "+5", while negatives keep their own minus sign.
      string text = col.Key == "name" ? x.Name :
        col.Key == "groups" ? (x.Groups.Length > 0 ? x.Groups : Lang.T("rule_allgroups")) :
        Lang.T("ra_" + x.Action.ToString().ToLowerInvariant()) +
        (x.Action == RuleAction.Score ? " " + (x.Score > 0 ? "+" : "") + x.Score : "");
      TextRenderer.DrawText(g, text, Theme.UiFont,
        new Rectangle(r.Left + D(3), r.Top, r.Width - D(3), r.Height),
        c, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
          TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }


  }

  public class RuleDialog : DlgBase {
    const int W = 560, H = 400, Rows = 6;
    static readonly RuleField[] Fields = (RuleField[])Enum.GetValues(typeof(RuleField));
    static readonly RuleOp[] Ops = (RuleOp[])Enum.GetValues(typeof(RuleOp));
    static readonly RuleAction[] Actions = (RuleAction[])Enum.GetValues(typeof(RuleAction));
    readonly Rule rule;
    readonly TextBox tName, tGroups;
    readonly RadioButton rAll, rAny;
    readonly ComboBox cAction;
    readonly NumericUpDown nScore;
    readonly CheckBox cEnabled;
    /// <summary>
    /// Each of the six condition rows is a field combo, an operator combo and a value box at the
    /// same index.
    /// </summary>
    readonly ComboBox[] cField = new ComboBox[Rows], cOp = new ComboBox[Rows];
    readonly TextBox[] tVal = new TextBox[Rows];

    public RuleDialog(Rule r, Func<Rule, string> preview) : base(Lang.T("dlg_rule"), W, H) {
      rule = r;
      L(Lang.T("lbl_rulename"), 10, 13); tName = TB(130, 10, 420, r.Name);
      L(Lang.T("lbl_rulegroups"), 10, 41); tGroups = TB(130, 38, 200, r.Groups);
      L(Lang.T("note_rulegroups"), 336, 41).ForeColor = Theme.P.GrayText;

      var gb = GB(Lang.T("grp_conditions"), 10, 66, W - 20, 232);
      rAll = RB(Lang.T("opt_matchall"), 12, 20, r.MatchAll, gb);
      rAny = RB(Lang.T("opt_matchany"), 200, 20, !r.MatchAll, gb);
      string[] fn = Fields.Select(f => Lang.T("rf_" + f.ToString().ToLowerInvariant())).ToArray();
      string[] on = Ops.Select(o => Lang.T("ro_" + o.ToString().ToLowerInvariant())).ToArray();
      for (int i = 0; i < Rows; i++) {
        int y = 48 + i * 28;
        var c = i < r.Conds.Count ? r.Conds[i] : null;
        // The field combo starts with a blank entry, so index 0 marks an unused row and the real
        // fields sit one index higher.
        cField[i] = CMB(12, y, 150, (new[]{""}).Concat(fn).ToArray(),
          c == null ? 0 : Array.IndexOf(Fields, c.Field) + 1, gb);
        // The operator combo has no blank entry, so unused rows show the first operator.
        cOp[i] = CMB(168, y, 120, on, c == null ? 0 : Array.IndexOf(Ops, c.Op), gb);
        tVal[i] = TB(294, y, 230, c != null ? c.Value ?? "" : "", gb);
      }
      int ay = 308;
      L(Lang.T("lbl_ruleaction"), 10, ay + 3);
      cAction = CMB(130, ay, 170, Actions.Select(a => Lang.T("ra_" +
        a.ToString().ToLowerInvariant())).ToArray(), Array.IndexOf(Actions, r.Action));
      L(Lang.T("lbl_score"), 312, ay + 3);
      nScore = NUM(380, ay, 70, -9999, 9999, r.Score);
      // The score box is enabled only while Score is the chosen action.
      cAction.SelectedIndexChanged += delegate {
        nScore.Enabled = Actions[cAction.SelectedIndex] == RuleAction.Score; };
      nScore.Enabled = r.Action == RuleAction.Score;

      cEnabled = CB(Lang.T("opt_ruleenabled"), 10, 368, r.Enabled);
      BT(Lang.T("btn_preview"), 150, 367, 100).Click += delegate {
        // Preview collects into a throwaway rule, so an invalid row shows an error and the edited
        // rule stays unchanged.
        var t = new Rule(); if (!Collect(t)) return;
        Dialogs.ShowText(this, Lang.T("btn_preview") + " - " + t.Name,
          preview != null ? preview(t) ?? "" : "", false); };
      OkCancel(W, H);
    }

    bool Collect(Rule r) {
      r.Name = tName.Text.Trim(); r.Groups = tGroups.Text.Trim();
      // Math.Max turns a missing selection (-1) into the first entry.
      r.MatchAll = rAll.Checked; r.Action = Actions[Math.Max(0, cAction.SelectedIndex)];
      r.Score = (int)nScore.Value; r.Enabled = cEnabled.Checked;
      r.Conds.Clear();
      for (int i = 0; i < Rows; i++) {
        // Rows with a blank field are skipped.
        if (cField[i].SelectedIndex <= 0) continue;
        var c = new RuleCond { Field = Fields[cField[i].SelectedIndex - 1],
          Op = Ops[Math.Max(0, cOp[i].SelectedIndex)], Value = tVal[i].Text };
        // Rows with an empty text value are dropped, but numeric rows are kept and compare against
        // 0.
        if (c.Value.Trim().Length == 0 && !c.Numeric) continue;
        string bad = c.Check();
        // The first row that fails Check aborts collection and moves the focus to its value box.
        if (bad != null) { Dialogs.Error(this, Lang.T("rf_" + c.Field.ToString().ToLowerInvariant())
          + ": " + bad); tVal[i].Focus(); return false; }
        r.Conds.Add(c);
      }
      // At least one condition is required, because rules without conditions never match.
      if (r.Conds.Count == 0) { Dialogs.Error(this, Lang.T("msg_rulenocond")); return false; }
      if (r.Name.Length == 0) r.Name = Lang.T("new_rule");
      return true;
    }
    /// <summary>
    /// OK writes the dialog into the rule passed to the constructor and succeeds only when Collect
    /// does.
    /// </summary>
    protected override bool Accept() { return Collect(rule); }
  }
}
