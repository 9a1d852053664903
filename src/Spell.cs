/*
 * Spell-checks text with Hunspell dictionaries through WeCantSpell. Spell scans the folders once
 * for .dic files that have a matching .aff and maps each name to its path. It picks a dictionary
 * for the groups being posted to, and loads each word list on first use. SpellTextBox checks its
 * text 600 ms after typing stops and keeps the ranges of misspelt words. It draws a red zigzag
 * under them after each paint, and offers suggestions on a right-click or through NextError.
 * Without a dictionary every word counts as right, so nothing is marked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WeCantSpell.Hunspell;

namespace Matahari
{
    /// <summary>Spelling through the Hunspell dictionaries (name.dic + name.aff) found in the
    /// "dict" folder beside the program or in the system's hunspell folder.</summary>
    public static class Spell
    {
        /// <summary>
        /// Word lists by language name. A list that failed to load is stored as null, so it is
        /// tried only once.
        /// </summary>
        static readonly Dictionary<string, WordList> loaded = new Dictionary<string, WordList>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, string> found;

        static Dictionary<string, string> Found
        {
            get
            {
                if (found != null) return found;
                found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The program's own dict folder is scanned first, and a name already found is
                // never replaced, so its dictionaries win over system ones with the same name. A
                // folder that cannot be listed is logged and skipped.
                foreach (string dir in new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dict"), "/usr/share/hunspell" })
                    try
                    {
                        if (!Directory.Exists(dir)) continue;
                        foreach (string dic in Directory.GetFiles(dir, "*.dic"))
                        {
                            string lang = Path.GetFileNameWithoutExtension(dic);
                            // A .dic file without a matching .aff file is ignored.
                            if (File.Exists(Path.ChangeExtension(dic, ".aff")) && !found.ContainsKey(lang)) found[lang] = dic;
                        }
                    }
                    catch (Exception e) { Tasks.Log("spelling: " + e.Message); }
                return found;
            }
        }

        public static bool Available => Found.Count > 0;
        /// <summary>
        /// A sorted copy is made on each read.
        /// </summary>
        public static IEnumerable<string> Languages => Found.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

        public static string DisplayName(string lang)
        {
            // "de_DE" becomes "de-DE" for CultureInfo. An unknown name throws an
            // ArgumentException-derived exception, and the raw name is shown instead.
            try { return CultureInfo.GetCultureInfo(lang.Replace('_', '-')).DisplayName; }
            catch (ArgumentException) { return lang; }
        }

        /// <summary>The dictionary for a language code such as "it": it_IT before it_CH.</summary>
        static string ForCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            // The key is returned in its found casing, not the casing of the given code.
            if (Found.ContainsKey(code)) return Found.Keys.First(k => k.Equals(code, StringComparison.OrdinalIgnoreCase));
            var all = Languages.Where(k => k.StartsWith(code + "_", StringComparison.OrdinalIgnoreCase)).ToList();
            // The preference is code_CODE, then code_US, then the first alphabetically. "it" with
            // it_CH and it_IT gives it_IT. "en" with en_AU, en_GB and en_US gives en_US. "de" with
            // de_AT and de_CH gives de_AT.
            return all.FirstOrDefault(k => k.Equals(code + "_" + code, StringComparison.OrdinalIgnoreCase)) ??
                   all.FirstOrDefault(k => k.Equals(code + "_US", StringComparison.OrdinalIgnoreCase)) ?? all.FirstOrDefault();
        }

        /// <summary>The language a post to these groups is written in: a national hierarchy
        /// (it.*, de.*) picks its own; otherwise the chosen language, then the program's.</summary>
        public static string LanguageFor(string groups)
        {
            foreach (string g in (groups ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only two-letter top-level names are tried, so "it.comp.x" tries "it" while
                // "comp.lang.c" is skipped. The first group with a dictionary decides.
                string top = g.Split('.')[0];
                if (top.Length == 2 && ForCode(top) is string l) return l;
            }
            if (!string.IsNullOrEmpty(Cfg.SpellLanguage) && Found.ContainsKey(Cfg.SpellLanguage)) return Cfg.SpellLanguage;
            // The fallback is the program's language, then English, then any dictionary at all;
            // the result is null when there are none.
            return ForCode(Lang.Current ?? "en") ?? ForCode("en") ?? Languages.FirstOrDefault();
        }

        static WordList Get(string lang)
        {
            if (lang == null || !Found.TryGetValue(lang, out string dic)) return null;
            lock (loaded)
            {
                // Loading happens under the lock, so two threads cannot load the same dictionary
                // twice.
                if (!loaded.TryGetValue(lang, out var w))
                {
                    try { w = WordList.CreateFromFiles(dic); }
                    catch (Exception e) { Tasks.Log("spelling " + lang + ": " + e.Message); w = null; }
                    loaded[lang] = w;
                }
                return w;
            }
        }

        /// <summary>True when the word is spelt right, or when there is no dictionary to tell.</summary>
        public static bool Check(string lang, string word)
        {
            var w = Get(lang);
            // A null language or a missing or failed dictionary counts as correct.
            return w == null || w.Check(word);
        }

        public static IEnumerable<string> Suggest(string lang, string word)
        {
            var w = Get(lang);
            // ToList computes the suggestions here, not later when the caller enumerates them.
            return w == null ? Enumerable.Empty<string>() : w.Suggest(word).ToList();
        }
    }

    /// <summary>The compose body: a text box that underlines misspelt words while Checking is on.</summary>
    public class SpellTextBox : TextBox
    {
        /// <summary>
        /// A word is a letter followed by letters, marks or apostrophes and ending in a letter, or
        /// a single letter. "l'uomo" is one word; digits and hyphens split words.
        /// </summary>
        static readonly Regex Word = new Regex(@"\p{L}[\p{L}\p{M}']*\p{L}|\p{L}", RegexOptions.Compiled);
        readonly Timer pause = new Timer { Interval = 600 };
        readonly List<(int Start, int Length)> errors = new List<(int, int)>();
        bool checking; string language;

        public SpellTextBox()
        {
            pause.Tick += (s, e) => { pause.Stop(); Recheck(); };
            // Each change restarts the timer, so the check runs only after 600 ms without typing,
            // and not at all while checking is off.
            TextChanged += (s, e) => { if (checking) { pause.Stop(); pause.Start(); } };
            // A click outside every flagged range yields the default (0, 0), whose Length of 0
            // opens nothing.
            MouseUp += (s, e) => { if (e.Button == MouseButtons.Right && ErrorAt(GetCharIndexFromPosition(e.Location)) is var er && er.Length > 0) Offer(er); };
            Disposed += (s, e) => pause.Dispose();
        }

        /// <summary>
        /// Either setter rechecks at once; turning checking off clears the errors and repaints.
        /// </summary>
        public bool Checking { get { return checking; } set { checking = value; Recheck(); } }
        public string Language { get { return language; } set { language = value; Recheck(); } }

        /// <summary>The misspelt words as they stand now.</summary>
        public IReadOnlyList<(int Start, int Length)> Errors => errors;

        public void Recheck()
        {
            errors.Clear();
            if (checking && language != null)
            {
                string t = Text;
                foreach (Match m in Word.Matches(t))
                    if (!Spell.Check(language, m.Value.Trim('\''))) errors.Add((m.Index, m.Length));
            }
            Invalidate();
        }

        /// <summary>Selects the next misspelt word after the caret (from the top when none is
        /// left) and offers its suggestions. False when the text has none.</summary>
        public bool NextError()
        {
            if (errors.Count == 0) return false;
            int from = SelectionStart + SelectionLength;
            // The default tuple, with Length 0, means no error lies after the caret, and the
            // search wraps to the first one. With errors at 5 and 20, a caret at 12 selects 20,
            // and a caret at 25 selects 5.
            var e = errors.FirstOrDefault(x => x.Start >= from);
            if (e.Length == 0) e = errors[0];
            Select(e.Start, e.Length);
            ScrollToCaret();
            Offer(e);
            return true;
        }

        (int Start, int Length) ErrorAt(int index) => errors.FirstOrDefault(x => index >= x.Start && index < x.Start + x.Length);

        void Offer((int Start, int Length) e)
        {
            string word = Text.Substring(e.Start, e.Length);
            var menu = new ContextMenuStrip { Renderer = Theme.Renderer };
            foreach (string s in Spell.Suggest(language, word).Take(8))
                menu.Items.Add(s, null, (o, a) => { Select(e.Start, e.Length); SelectedText = s; Recheck(); });
            if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem(Lang.T("spell_nosuggest")) { Enabled = false });
            // The menu opens one font height below the start of the word.
            menu.Show(this, GetPositionFromCharIndex(e.Start) + new Size(0, Font.Height));
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The underlines are drawn after the base painting, so they lie over the finished
            // text.
            if (m.Msg == 0x000F && errors.Count > 0) DrawErrors();   // WM_PAINT
        }

        void DrawErrors()
        {
            using (var g = CreateGraphics())
            using (var pen = new Pen(Color.Red))
                foreach (var e in errors)
                {
                    // The ranges date from the last check, so one that now runs past the end of
                    // the text is skipped.
                    if (e.Start + e.Length > TextLength) continue;
                    Point a = GetPositionFromCharIndex(e.Start), b = GetPositionFromCharIndex(e.Start + e.Length - 1);
                    // A word that wraps across lines, or lies above or below the visible area, is
                    // not underlined.
                    if (a.Y != b.Y || a.Y < 0 || a.Y > ClientSize.Height) continue;
                    // The right edge is the position of the last letter plus that letter's own
                    // width.
                    int right = b.X + TextRenderer.MeasureText(Text.Substring(e.Start + e.Length - 1, 1), Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                    int y = a.Y + Font.Height - 1;
                    // Each step is 2 pixels wide and alternates between y and y + 1. At x = a.X
                    // the line goes down from y to y + 1, and at a.X + 2 it goes back up, drawing
                    // a zigzag.
                    for (int x = a.X; x < right - 1; x += 2)
                        g.DrawLine(pen, x, y + ((x - a.X) / 2 % 2), x + 2, y + ((x - a.X) / 2 % 2 == 0 ? 1 : 0));
                }
        }
    }
}
