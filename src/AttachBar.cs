/*
 * Shows attachment rows in a grid, with a right-docked panel of four action buttons, and stays
 * hidden while there are no rows. SetRows replaces the list, keeps the focus in range, sets the
 * bar's height for one to three visible rows and refreshes the buttons. The buttons, the Enter key
 * and row activation all run delegates of the row that Sel picks at that moment. ApplyTheme
 * repaints with Theme colours. ApplyZoom re-reads the Theme sizes and ends by calling SetRows, so
 * the height follows the new row height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>One row of the attachment bar. An action left null is not offered for the row.</summary>
    public class AttachRow
    {
        public string Name = "", Info = "", State = "";
        public bool Problem;
        /// <summary>
        /// Any of these may be null: the matching button is then disabled, and Default passes over
        /// it.
        /// </summary>
        public Action Download, SaveAs, Open, Folder;
    }

    /// <summary>The reading pane's attachments on a grid, with buttons for the selected row's actions.</summary>
    public class AttachBar : Panel, IThemed
    {
        public AttachBar()
        {
            // Starts hidden; SetRows makes it visible once it holds at least one row.
            Visible = false;
            Padding = new Padding(0, Theme.D(2), 0, Theme.D(2));

            grid.Columns.Add(new GridColumn { Key = "name", Text = Lang.T("col_attachment"), Stretch = true });
            grid.Columns.Add(new GridColumn { Key = "info", Text = Lang.T("col_size"), Width = Theme.D(115) });
            grid.Columns.Add(new GridColumn { Key = "state", Text = Lang.T("col_state"), Width = Theme.D(150) });
            grid.PaintCell = PaintRow;
            // Activating a row and pressing Enter (below) both run the same default action as
            // Default.
            grid.RowActivated += (s, r) => Default();
            grid.SelectionChanged += (s, e) => UpdateButtons();
            grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                Default();
                e.Handled = true;
            };

            // Creates a Theme-sized button, adds it to the flow panel in call order and wires its
            // click to the given action. The lambdas passed in read Sel at click time, so they act
            // on whatever row is focused then.
            Button B(string key, Action a)
            {
                var b = new Button { Text = Lang.T(key), Width = Theme.D(96), Height = Theme.D(22),
                                     Margin = new Padding(Theme.D(4), 0, Theme.D(2), Theme.D(2)) };
                b.Click += (s, e) => a();
                buttons.Controls.Add(b);
                return b;
            }
            bDownload = B("btn_download", () => Sel?.Download?.Invoke());
            bSave     = B("btn_saveas", () => Sel?.SaveAs?.Invoke());
            bOpen     = B("btn_open", () => Sel?.Open?.Invoke());
            bFolder   = B("btn_folder", () => Sel?.Folder?.Invoke());
            // ButtonsWidth leaves room for two buttons and their margins on each line, so with
            // WrapContents the four buttons wrap into two lines of two.
            buttons.Width = ButtonsWidth;

            // The Fill grid is added before the right-docked panel, so the panel takes its width
            // first and the grid fills what is left.
            Controls.Add(grid);
            Controls.Add(buttons);
        }

        public Control Grid { get { return grid; } }
        public void SetRows(System.Collections.Generic.List<AttachRow> list)
        {
            // A null list counts as empty, which hides the bar below.
            rows = list ?? new System.Collections.Generic.List<AttachRow>();
            grid.RowCount = rows.Count;
            // When the old focus index does not fit the new list, focus goes to row 0 through
            // SetFocusSilent, and UpdateButtons is called explicitly afterwards.
            if (rows.Count > 0 && (grid.FocusedRow < 0 || grid.FocusedRow >= rows.Count))
                grid.SetFocusSilent(0, new int[1]);
            // The visible row count is clamped to 1..3: 0 rows is sized as 1 and 7 rows as 3, so
            // any rows past three scroll inside the grid.
            int visible = Math.Min(3, Math.Max(1, rows.Count)), need = grid.HeaderHeight + visible * grid.RowHeight + Theme.D(10);
            // Never lower than the two rows of buttons beside the grid.
            int min = 2 * (Theme.D(22) + Theme.D(2)) + Theme.D(8);
            // The height never drops below min, which is two button lines of D(22) plus D(2)
            // margin each, plus D(8).
            Height = Math.Max(need, min);
            Visible = rows.Count > 0;
            UpdateButtons();
            grid.Invalidate();
        }

        /// <summary>
        /// Uses the focused row when it is in range. With no valid focus, a single-row list still
        /// yields that row, so its buttons work. Otherwise it yields null, which disables every
        /// button and makes Default do nothing.
        /// </summary>
        AttachRow Sel { get { return grid.FocusedRow < 0 || grid.FocusedRow >= rows.Count ? (rows.Count == 1 ? rows[0] : null) : rows[grid.FocusedRow]; } }

        void Default()
        {
            var a = Sel; if (a == null) return;
            // Open is tried first, then Download, then SaveAs; Folder is never the default action.
            var f = a.Open ?? a.Download ?? a.SaveAs;
            if (f != null) f();
        }

        void UpdateButtons()
        {
            var a = Sel;
            bDownload.Enabled = a != null && a.Download != null;
            bSave.Enabled = a != null && a.SaveAs != null;
            bOpen.Enabled = a != null && a.Open != null;
            bFolder.Enabled = a != null && a.Folder != null;
        }

        static int ButtonsWidth { get { return 2 * (Theme.D(96) + Theme.D(6)) + Theme.D(4); } }

        public void ApplyTheme()
        {
            BackColor = Theme.P.Face;
            buttons.BackColor = Theme.P.Face;
            grid.Invalidate();
        }

        public void ApplyZoom()
        {
            foreach (Button b in buttons.Controls)
            {
                // Every control in the flow panel is a Button made by the constructor, so the cast
                // holds; their sizes and font are set again from Theme.
                b.Width = Theme.D(96); b.Height = Theme.D(22); b.Font = Theme.UiFont;
            }
            buttons.Width = ButtonsWidth;
            // Columns 1 and 2 are info and state; the stretched name column takes what remains.
            grid.Columns[1].Width = Theme.D(115); grid.Columns[2].Width = Theme.D(150);
            // SetRows remeasures the one-to-three visible rows.
            SetRows(rows);
        }

        readonly Button bDownload, bSave, bOpen, bFolder;
        /// <summary>
        /// MultiSelect is off, so FocusedRow is the only selection that Sel and UpdateButtons need.
        /// </summary>
        readonly GridList grid = new GridList { Dock = DockStyle.Fill, ShowZoom = false, MultiSelect = false };
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        System.Collections.Generic.List<AttachRow> rows = new System.Collections.Generic.List<AttachRow>();

        /// <summary>Paints one cell: the name with a document icon in Theme.IconSize, and the state
        /// column in the Problem colour when the row is not selected.</summary>
        void PaintRow(Graphics g, int row, GridColumn col, Rectangle r, bool selected)
        {
            // Skips row indexes past the current list.
            if (row >= rows.Count) return;
            var a = rows[row];
            // Selected rows use highlight text in every column. Otherwise only the state cell of a
            // row with Problem set takes the Watched colour.
            var ink = selected ? Theme.P.HighlightText
                                  : (a.Problem && col.Key == "state") ? Theme.P.Watched : Theme.P.WindowText;
            // Any column key other than name or info shows State.
            string text = col.Key == "name" ? a.Name : col.Key == "info" ? a.Info : a.State;
            if (col.Key == "name")
            {
                int s = Theme.IconSize;
                g.DrawImage(Icons.Get("doc", s), r.Left + Theme.D(3), r.Top + (r.Height - s) / 2, s, s);
                // The text rectangle is moved right past the icon plus a small gap, and made
                // narrower by the same amount.
                r = new Rectangle(r.Left + s + Theme.D(4), r.Top, r.Width - s - Theme.D(4), r.Height);
            }
            TextRenderer.DrawText(g, text, Theme.UiFont, new Rectangle(r.Left + Theme.D(3), r.Top, r.Width - Theme.D(3), r.Height),
                ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
