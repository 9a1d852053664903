/*
 * Shows an article in a read-only rich text box under a pane header and an attachment bar. Show,
 * ShowInfo and Clear set the state (Current, RawText, Rot13), and Render rebuilds the whole box
 * from that state. Theme, zoom and option changes therefore call Render again instead of editing
 * the text. Render turns the article into lines tagged with a color index, and BuildRtf writes
 * them as RTF with a color table taken from the current theme. FindUrl and PageDown work on the
 * rendered box, with PageDown using the native scroll bar on Windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
    public class BodyView : Panel, IThemed
    {
        public readonly PaneHeader Header = new PaneHeader();
        public event EventHandler ZoomClicked;
        public readonly AttachBar Attach = new AttachBar { Dock = DockStyle.Top };
        public readonly RichTextBox Box = new RichTextBox();

        public BodyView()
        {
            Box.Dock = DockStyle.Fill;
            Box.ReadOnly = true;
            Box.DetectUrls = true;
            Box.WordWrap = Cfg.WordWrap;
            Box.BorderStyle = BorderStyle.Fixed3D;
            Box.HideSelection = false;
            Box.ScrollBars = RichTextBoxScrollBars.Vertical;
            Box.LinkClicked += delegate(object s, LinkClickedEventArgs e)
            {
                string link = e.LinkText;
                if (!IsLink(link)) return;
                if (link.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) link = "http://" + link;
                try { System.Diagnostics.Process.Start(link); } catch { }
            };
            Header.Icon = Icons.Get("doc", Theme.IconSize);
            Header.ZoomClicked += delegate(object s, EventArgs e) { if (ZoomClicked != null) ZoomClicked(this, e); };
            // Controls added later are docked first, so Header sits at the top, Attach below it,
            // and Box fills the rest.
            Controls.Add(Box);
            Controls.Add(Attach);
            Controls.Add(Header);
        }

        public void ApplyTheme()
        {
            BackColor = Theme.P.Face;
            Box.BackColor = Theme.P.Window;
            Box.ForeColor = Theme.P.WindowText;
            Theme.Native(Box);
            Header.Invalidate();
            Attach.ApplyTheme();
            // Re-renders because the RTF color table is built from the theme colors.
            if (Current != null) Render();
        }

        /// <summary>
        /// Raw mode always uses the fixed font, with Courier New as the fallback name; otherwise
        /// Cfg.FixedFont chooses.
        /// </summary>
        public Font BodyFont { get { return Theme.Font(Cfg.FixedFont || Raw ? Cfg.FixedBodyFont : Cfg.BodyFont, Cfg.FixedFont || Raw ? "Courier New" : "Arial", 10); } }

        public ParsedArticle Current;
        public string RawText;
        public bool Rot13, Raw;

        public void ApplyZoom()
        {
            Header.Icon = Icons.Get("doc", Theme.IconSize);
            Header.UpdateHeight();
            Attach.ApplyZoom();
            Render();
        }

        public void Clear()
        {
            Current = null;
            RawText = null;
            Header.Text = "";
            Header.Right1 = Header.Right2 = null;
            Header.Invalidate();
            Attach.SetRows(null);
            Box.SelectionLength = 0;
            Box.Clear();
        }

        /// <summary>
        /// Shows a single message line in color index 5. Current is set to null, so later Render
        /// calls leave this text as it is.
        /// </summary>
        public void ShowInfo(Article a, string msg)
        {
            Current = null;
            RawText = null;
            Attach.SetRows(null);
            SetHeader(a);
            Box.SelectionLength = 0;
            Box.Clear();
            Box.Rtf = BuildRtf(new[] { Tuple.Create(msg, 5) }, BodyFont);
        }

        private void SetHeader(Article a)
        {
            if (a == null) { Header.Text = ""; Header.Right1 = Header.Right2 = null; }
            else
            {
                Header.Text = a.Subject;
                Header.Right1 = a.Author;
                // An unset date shows as empty.
                Header.Right2 = a.Date == DateTime.MinValue ? "" : a.Date.ToLocalTime().ToString("g");
            }
            Header.Invalidate();
        }

        /// <summary>
        /// Resets ROT13 for each new article and scrolls back to the top.
        /// </summary>
        public void Show(Article a, ParsedArticle pa, string raw)
        {
            Current = pa;
            RawText = raw;
            Attach.SetRows(null);
            Rot13 = false;
            SetHeader(a);
            Render();
            Box.SelectionStart = 0;
            Box.ScrollToCaret();
        }

        public void Render()
        {
            if (Current == null) return;
            // Mono's box fails when its text is replaced under a selection of several lines.
            Box.SelectionLength = 0;
            if (Box.WordWrap != Cfg.WordWrap) Box.WordWrap = Cfg.WordWrap;
            var lines = new List<Tuple<string, int>>();

            if (Raw && RawText != null)
            {
                // Raw mode shows the decoded source lines in plain color, with no header or quote
                // handling.
                foreach (string l in Mime.DecodeRaw(RawText, null).Replace("\r", "").Split('\n'))
                    lines.Add(Tuple.Create(Rot13 ? Mime.Rot13(l) : l, 1));
                Box.Rtf = BuildRtf(lines, BodyFont);
                return;
            }

            if (Cfg.FullHeaders)
            {
                // Full headers are drawn in gray (index 6), followed by a blank separator line.
                foreach (KeyValuePair<string, string> kv in Current.Headers)
                    lines.Add(Tuple.Create(kv.Key + ": " + kv.Value, 6));
                lines.Add(Tuple.Create("", 0));
            }
            else
            {
                string ng = Current.Header("Newsgroups"), fu = Current.Header("Followup-To");
                // Newsgroups is shown only for cross-posts, detected by a comma.
                if (ng.Contains(",")) lines.Add(Tuple.Create(Lang.T("hdr_newsgroups") + ": " + ng, 6));
                if (fu.Length > 0) lines.Add(Tuple.Create(Lang.T("hdr_followupto") + ": " + fu, 6));
                if (lines.Count > 0) lines.Add(Tuple.Create("", 0));
            }

            string body = Rot13 ? Mime.Rot13(Current.Text) : Current.Text;
            var all = new List<Tuple<string, int, int>>();
            bool sig = false;
            foreach (string ln in body.Split('\n'))
            {
                // From the "-- " line on, every line gets the signature color and quote depth 0.
                if (ln == "-- ") sig = true;
                int depth = 0;
                if (!sig)
                    for (int i = 0; i < ln.Length; i++)
                    {
                        if (ln[i] == '>' || ln[i] == '|') depth++;
                        else if (ln[i] != ' ') break;
                    }
                // Depths cycle through color indexes 2 to 4: depth 1 gives 2, depth 3 gives 4 and
                // depth 4 gives 2 again.
                int cf = sig ? 5 : !Cfg.ColorQuotes || depth == 0 ? 1 : 1 + ((depth - 1) % 3 + 1);
                all.Add(Tuple.Create(ln, cf, depth));
            }
            for (int i = 0; i < all.Count; i++)
            {
                if (Cfg.HideQuoted && all[i].Item3 > 0)
                {
                    int j = i;
                    while (j < all.Count && (all[j].Item3 > 0 || (all[j].Item1.Trim().Length == 0 && j + 1 < all.Count && all[j + 1].Item3 > 0))) j++;
                    var s = all.GetRange(i, j - i);
                    int keep = Math.Max(0, Cfg.HideQuotedLines);
                    int quoted = s.Count(x => IsQuote(x.Item1));
                    // A run is cut only when it has more than keep + 1 lines with real content.
                    // For example, with keep 2 and 5 such lines, lines are shown up to the second
                    // of them, followed by a notice that 3 are hidden.
                    if (quoted > keep + 1)
                    {
                        int k = 0;
                        for (int q = 0; q < s.Count && k < keep; q++)
                        {
                            lines.Add(Tuple.Create(s[q].Item1, s[q].Item2));
                            if (IsQuote(s[q].Item1)) k++;
                        }
                        lines.Add(Tuple.Create(string.Format(Lang.T("body_quotehidden"), quoted - k), 6));
                        // Setting i to j - 1 makes the loop resume at the first line after the
                        // run.
                        i = j - 1;
                        continue;
                    }
                }
                lines.Add(Tuple.Create(all[i].Item1, all[i].Item2));
            }
            Box.Rtf = BuildRtf(lines, BodyFont);
        }

        /// <summary>
        /// True for lines with text beyond quote marks and spaces; a bare "&gt;" does not count.
        /// </summary>
        internal static bool IsQuote(string s) { return s.Trim(' ', '>', '|').Length > 0; }

        /// <summary>
        /// Returns the URL under the caret, else the first one after it, else the first in the
        /// text; null when there is none.
        /// </summary>
        public System.Text.RegularExpressions.Match FindUrl()
        {
            var ms = UrlRx.Matches(Box.Text);
            if (ms.Count == 0) return null;
            int p = Box.SelectionStart;
            System.Text.RegularExpressions.Match next = null;
            foreach (System.Text.RegularExpressions.Match m in ms)
            {
                if (p >= m.Index && p <= m.Index + m.Length) return m;
                if (next == null && m.Index > p) next = m;
            }
            return next ?? ms[0];
        }

        private static readonly System.Text.RegularExpressions.Regex UrlRx = new System.Text.RegularExpressions.Regex(
            @"\b(?:https?|ftp|news|nntp)://[^\s<>""]+|\bwww\.[^\s<>""]+|\bnews:[^\s<>""]+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private static bool IsLink(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            var m = UrlRx.Match(s);
            return m.Success && m.Index == 0 && m.Length == s.Length;
        }

        private static string RtfColor(Color c) { return "\\red" + c.R + "\\green" + c.G + "\\blue" + c.B + ";"; }

        /// <summary>
        /// Color table entries start after an empty default, so index 1 is WindowText, 2 to 4 are
        /// the quote colors, 5 is Sig and 6 is GrayText; index 0 is drawn as 1. \fs takes
        /// half-points, so a 10 pt font gives \fs20.
        /// </summary>
        private static string BuildRtf(IEnumerable<Tuple<string, int>> lines, Font f)
        {
            var pal = Theme.P;
            var sb = new System.Text.StringBuilder();
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fnil\fcharset0 ").Append(f.Name).Append(@";}}");
            sb.Append(@"{\colortbl ;").Append(RtfColor(pal.WindowText))
              .Append(RtfColor(pal.Quote1)).Append(RtfColor(pal.Quote2)).Append(RtfColor(pal.Quote3))
              .Append(RtfColor(pal.Sig)).Append(RtfColor(pal.GrayText)).Append("}");
            sb.Append(@"\viewkind4\uc1\pard\f0\fs").Append((int)Math.Round(f.SizeInPoints * 2)).Append(' ');
            foreach (var ln in lines)
            {
                string text = ln.Item1;
                int col = ln.Item2;
                sb.Append(@"\cf").Append(col == 0 ? 1 : col).Append(' ');
                foreach (char c in text)
                {
                    if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                    else if (c == '\t') sb.Append(@"\tab ");
                    else if (c == '\r') continue;
                    else if (c < 32) sb.Append(' ');
                    else if (c > 127) sb.Append(@"\u").Append((short)c).Append('?');
                    else sb.Append(c);
                }
                sb.Append(@"\par" + "\r\n");
            }
            sb.Append('}');
            return sb.ToString();
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct SCROLLINFO
        {
            public int cbSize;
            public int fMask;
            public int nMin;
            public int nMax;
            public int nPage;
            public int nPos;
            public int nTrackPos;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetScrollInfo(IntPtr h, int bar, ref SCROLLINFO si);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Scrolls one page on Windows only. Returns false when the scroll info can't be read or
        /// the last page is showing: with nMax 999 and nPage 200, nPos 800 gives 1000 &gt; 999, so
        /// nothing happens.
        /// </summary>
        public bool PageDown()
        {
            SCROLLINFO si = new SCROLLINFO
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SCROLLINFO)),
                fMask = 0x17 // SIF_ALL
            };
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || !GetScrollInfo(Box.Handle, 1 /*SB_VERT*/, ref si)) return false;
            if (si.nMax <= 0 || si.nPos + si.nPage > si.nMax) return false;
            SendMessage(Box.Handle, 0x115 /*WM_VSCROLL*/, new IntPtr(3 /*SB_PAGEDOWN*/), IntPtr.Zero);
            return true;
        }
    }
}
