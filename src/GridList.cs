/*
 * Draws a virtual, owner-drawn list with column headers, a native vertical scrollbar and row
 * selection, and hands each visible cell to the PaintCell delegate. The scroll position top, the
 * focused row, the Shift anchor and the Selected set are shared by every path. RowCount, TopRow,
 * scrollbar messages, the wheel, EnsureVisible and resizes all run ClampTop and then UpdateScroll,
 * so the view and the native bar stay in step. OnPaint lays out column widths first, and the
 * hit-testing helpers read those widths, so hits reflect the latest paint. Mouse and keyboard
 * selection goes through ClickSelect, which raises SelectionChanged; header presses, column drags,
 * the zoom box and header extras raise their own events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>One head button. Enabled, when set, decides whether the button is enabled.</summary>
    public class HeaderButton
    {
        public string Icon, Text, Tip;
        public Action Click;
        public Func<bool> Enabled;
        internal Rectangle Bounds;
        /// <summary>
        /// A null Enabled counts as enabled; otherwise the delegate is called on every read.
        /// </summary>
        internal bool IsEnabled { get { return Enabled == null || Enabled(); } }
    }

    /// <summary>GridList — owner-drawn columned list with its own scrollbar and sortable headers.
    /// Virtual: the cell painter is asked for each visible row only.</summary>
    public class GridList : Control
    {
        /// <summary>
        /// List order is left-to-right drawing order; only the first column with Stretch set is
        /// widened by LayoutColumns.
        /// </summary>
        public readonly List<GridColumn> Columns = new List<GridColumn>();
        /// <summary>
        /// Called once per visible cell with the Graphics clipped to that cell; the last argument
        /// is true only when the row is selected and the control has focus.
        /// </summary>
        public CellPainter PaintCell;
        public bool MultiSelect = true, ShowZoom = true;
        /// <summary>
        /// Holds row indices; being a set, a row is never listed twice, and the RowCount setter
        /// drops indices that no longer exist.
        /// </summary>
        public SortedSet<int> Selected = new SortedSet<int>();
        /// <summary>
        /// Index into Columns of the header that shows the sort arrow; -1 shows none.
        /// </summary>
        public int SortColumn = -1;
        /// <summary>
        /// Reset to false before RowMouseDown is raised; a handler that sets it true stops that
        /// click from changing the selection.
        /// </summary>
        public bool SuppressSelect;
        public bool ShowFocusAlways;
        /// <summary>
        /// Chooses the arrow direction drawn on the SortColumn header: pointing down when true, up
        /// when false.
        /// </summary>
        public bool SortDesc;
        int rowCount;
        public int RowCount
        {
            get { return rowCount; }
            set
            {
                // Shrinking trims the state without raising SelectionChanged: going from 10 to 5
                // rows turns focus 7 into 4 and selection {2,6,8} into {2}; a count of 0 sets
                // focus to -1.
                rowCount = value;
                Selected.RemoveWhere(i => i >= rowCount);
                if (focus >= rowCount) focus = rowCount - 1;
                // The Shift anchor is kept inside the list the same way.
                if (anchor >= rowCount) anchor = rowCount - 1;
                ClampTop(); UpdateScroll(); Invalidate();
            }
        }

        /// <summary>
        /// focus and anchor use -1 for no row; anchor is where a Shift range starts; top is the
        /// index of the first visible row.
        /// </summary>
        int focus = -1, anchor = -1, top;
        public int FocusedRow
        {
            get { return focus; }
            set
            {
                // Collapses the selection to this single row and resets the anchor; a negative
                // value clears the selection. SelectionChanged is raised even when nothing
                // changed.
                focus = value; anchor = value;
                Selected.Clear(); if (value >= 0) Selected.Add(value);
                EnsureVisible(value); Invalidate();
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Moves focus without raising SelectionChanged, so programmatic corrections
        /// stay silent. Passing a selection list restores it in one go.</summary>
        public void SetFocusSilent(int row, IEnumerable<int> sel = null)
        {
            focus = row; anchor = row;
            Selected.Clear();
            // Indices in sel outside 0..rowCount-1 are dropped; when sel is given, row itself is
            // not added unless sel contains it. The view is not scrolled to the row.
            if (sel != null) { foreach (int i in sel) if (i >= 0 && i < rowCount) Selected.Add(i); }
            else if (row >= 0) Selected.Add(row);
            Invalidate();
        }

        public event EventHandler SelectionChanged;
        public event EventHandler<int> RowActivated;
        public event EventHandler<GridColumn> HeaderClicked;
        public event EventHandler<GridColumn> HeaderExtraClicked;
        public event EventHandler ZoomClicked;
        public event MouseEventHandler RowMouseDown;

        public int TopRow
        {
            get { return top; }
            set { top = value; ClampTop(); UpdateScroll(); Invalidate(); }
        }

        public GridList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
        }

        protected override CreateParams CreateParams
        {
            // The bar is requested at window creation so that UpdateScroll has a native bar to
            // configure.
            get { CreateParams cp = base.CreateParams; cp.Style |= 0x00200000; return cp; } // WS_VSCROLL
        }

        /// <summary>
        /// Takes the taller of a font-based and an icon-based height and is recomputed on every
        /// read.
        /// </summary>
        public int RowHeight { get { return Math.Max(Font.Height + Theme.D(3), Theme.IconSize + Theme.D(1)); } }
        public int HeaderHeight { get { return Theme.UiFont.Height + Theme.D(6); } }
        int Edge { get { return 2; } }

        /// <summary>
        /// Counts only rows that fit completely, never fewer than one: a client height of 300 with
        /// a header of 20 and rows of 18 gives (300-20-4)/18 = 15.
        /// </summary>
        public int VisibleRows { get { return Math.Max(1, (ClientSize.Height - HeaderHeight - Edge * 2) / RowHeight); } }

        public void SelectAll()
        {
            Selected.Clear();
            for (int i = 0; i < rowCount; i++) Selected.Add(i);
            Invalidate();
            // Focus and anchor are left where they were.
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        #region scrolling

        [DllImport("user32.dll")] static extern int SetScrollInfo(IntPtr h, int bar, ref SCROLLINFO si, bool redraw);
        [StructLayout(LayoutKind.Sequential)]
        struct SCROLLINFO
        {
            public int cbSize, fMask, nMin, nMax, nPage, nPos, nTrackPos;
        }

        /// <summary>
        /// Keeps top within 0..rowCount-VisibleRows, with 0 winning when the list is shorter than a
        /// page: 100 rows and 15 visible allow up to 85, while 5 rows give Min -10 and then Max 0.
        /// </summary>
        void ClampTop() { top = Math.Max(0, Math.Min(top, rowCount - VisibleRows)); }

        void UpdateScroll()
        {
            if (!IsHandleCreated || Environment.OSVersion.Platform != PlatformID.Win32NT) return;   // no user32 elsewhere
            SCROLLINFO si = new SCROLLINFO();
            si.cbSize = Marshal.SizeOf(typeof(SCROLLINFO));
            si.fMask = 0x0001 | 0x0002 | 0x0004 | 0x0008; // RANGE|PAGE|POS|DISABLENOSCROLL
            // With nMax as the last row index and nPage as the page size, the bar's largest
            // position is rowCount-VisibleRows, the same limit ClampTop enforces.
            si.nMin = 0; si.nMax = Math.Max(0, rowCount - 1); si.nPage = VisibleRows; si.nPos = top;
            SetScrollInfo(Handle, 1 /*SB_VERT*/, ref si, true);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0115) // WM_VSCROLL
            {
                // The low word of WParam carries the scroll request code.
                int code = (int)m.WParam & 0xffff;
                int old = top;
                switch (code)
                {
                    case 0: top--; break;            // LINEUP
                    case 1: top++; break;            // LINEDOWN
                    // Page requests move by a whole page of rows; ClampTop later keeps the result
                    // in range.
                    case 2: top -= VisibleRows; break;
                    case 3: top += VisibleRows; break;
                    case 4: case 5:                  // THUMBPOSITION / THUMBTRACK
                        SCROLLINFO si = new SCROLLINFO();
                        si.cbSize = Marshal.SizeOf(typeof(SCROLLINFO));
                        si.fMask = 0x0010;           // TRACKPOS
                        GetScrollInfo(Handle, 1, ref si);
                        // The track position from GetScrollInfo is a full int, whereas the message
                        // only carries a 16-bit position.
                        top = si.nTrackPos; break;
                    case 6: top = 0; break;
                    // Jumping past the end is allowed because ClampTop pulls it back to the last
                    // full page.
                    case 7: top = rowCount; break;
                }
                ClampTop();
                // The bar and paint are only refreshed when the position really moved.
                if (top != old) { UpdateScroll(); Invalidate(); }
                // The message is not passed on, so the default handling never runs for the
                // vertical bar.
                return;
            }
            base.WndProc(ref m);
        }

        [DllImport("user32.dll")] static extern bool GetScrollInfo(IntPtr h, int bar, ref SCROLLINFO si);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // UpdateScroll does nothing before the handle exists, so the current range and
            // position are pushed to the bar here.
            UpdateScroll();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A new height changes VisibleRows, so top must be re-clamped; the repaint itself
            // comes from the ResizeRedraw style.
            ClampTop(); UpdateScroll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Integer division means deltas under 120 scroll nothing. A delta of 120 with 3 lines
            // per notch moves top up 3; a delta of -240 moves it down 6.
            top -= (e.Delta / 120) * SystemInformation.MouseWheelScrollLines;
            ClampTop(); UpdateScroll(); Invalidate();
        }

        public void EnsureVisible(int row)
        {
            if (row < 0) return;
            // Scrolls as little as possible: a row above the view becomes the first row, and a row
            // below it becomes the last, so with top 0, 15 visible and row 20, top becomes 6.
            if (row < top) top = row;
            else if (row >= top + VisibleRows) top = row - VisibleRows + 1;
            ClampTop(); UpdateScroll(); Invalidate();
        }

        /// <summary>Puts the row in the middle of the view.</summary>
        public void EnsureVisibleCentered(int row)
        {
            if (row < 0) return;
            // Only scrolls when the row is outside the view: row 50 with 15 visible sets top to
            // 43, and ClampTop limits that near either end.
            if (row < top || row >= top + VisibleRows) top = row - VisibleRows / 2;
            ClampTop(); UpdateScroll(); Invalidate();
        }

        #endregion

        #region layout

        /// <summary>
        /// The zoom box is square, as wide as the header is tall, and is taken from the right edge.
        /// </summary>
        int ZoomW { get { return ShowZoom ? HeaderHeight : 0; } }

        void LayoutColumns()
        {
            int fixedW = Columns.Where(c => !c.Stretch).Sum(c => c.Width);
            int avail = ClientSize.Width - Edge * 2 - ZoomW;
            GridColumn stretch = Columns.FirstOrDefault(c => c.Stretch);
            foreach (GridColumn c in Columns) c.ActualWidth = c.Width;
            // The stretch column gets the space left after the fixed columns, but never less than
            // its minimum. With 476 pixels available and 300 fixed, it gets 176; when space runs
            // out, columns run past the right edge and are skipped when painted.
            if (stretch != null) stretch.ActualWidth = Math.Max(Theme.D(60), avail - fixedW);
        }

        Rectangle ColRect(int i)
        {
            int x = Edge;
            // There is no horizontal scrolling, so x is simply the sum of the widths before column
            // i.
            for (int k = 0; k < i; k++) x += Columns[k].ActualWidth;
            return new Rectangle(x, Edge, Columns[i].ActualWidth, HeaderHeight);
        }

        int HitColumn(int x)
        {
            int cx = Edge;
            for (int i = 0; i < Columns.Count; i++)
            {
                if (x >= cx && x < cx + Columns[i].ActualWidth) return i;
                cx += Columns[i].ActualWidth;
            }
            return -1;
        }

        int HitResize(int x)
        {
            int cx = Edge;
            for (int i = 0; i < Columns.Count; i++)
            {
                cx += Columns[i].ActualWidth;
                if (Math.Abs(x - cx) <= Theme.D(3) && !Columns[i].Stretch) return i;
                // For a stretch column's right border, the column after it is returned encoded as
                // -(i+2), so the value is never -1. A stretch column at index 1 gives -3, which
                // OnMouseDown decodes to column 2; the border of a stretch column that is last
                // gives no hit.
                if (Math.Abs(x - cx) <= Theme.D(3) && Columns[i].Stretch && i + 1 < Columns.Count) return -(i + 2);
            }
            return -1;
        }

        public int RowAt(int y)
        {
            int y0 = y - Edge - HeaderHeight;
            if (y0 < 0) return -1;
            // Header clicks give -1 above; y past the last row gives -1 here.
            int r = top + y0 / RowHeight;
            return r >= rowCount ? -1 : r;
        }

        public Rectangle RowRect(int row)
        {
            // Rows above top get a negative y; the rectangle is not clipped to the view.
            return new Rectangle(Edge, Edge + HeaderHeight + (row - top) * RowHeight, ClientSize.Width - Edge * 2, RowHeight);
        }

        public GridColumn ColumnAt(int x)
        {
            int i = HitColumn(x);
            return i < 0 ? null : Columns[i];
        }

        /// <summary>The cell's rectangle for drawing overlays.</summary>
        public Rectangle CellRect(int row, GridColumn c)
        {
            Rectangle rr = RowRect(row);
            // The column is found by its position in Columns, so c has to be one of them.
            Rectangle cr = ColRect(Columns.IndexOf(c));
            return new Rectangle(cr.X, rr.Y, cr.Width, rr.Height);
        }

        #endregion

        #region painting

        protected override void OnPaint(PaintEventArgs e)
        {
            // Widths are laid out before anything else, because both the cells and the headers use
            // ActualWidth.
            LayoutColumns();
            Graphics g = e.Graphics;
            Palette p = Theme.P;
            using (SolidBrush b = new SolidBrush(p.Window)) g.FillRectangle(b, ClientRectangle);

            int rh = RowHeight;
            int y = Edge + HeaderHeight;
            // Stops at the last row or the bottom edge, so a partly visible row at the bottom is
            // still drawn.
            for (int i = top; i < rowCount && y < ClientSize.Height; i++)
            {
                bool sel = Selected.Contains(i);
                Rectangle rr = new Rectangle(Edge, y, ClientSize.Width - Edge * 2, rh);
                // Without focus, selected rows use the inactive colour instead of the highlight.
                if (sel) using (SolidBrush b = new SolidBrush(Focused ? p.Highlight : p.InactiveSel)) g.FillRectangle(b, rr);
                int x = Edge;
                foreach (GridColumn c in Columns)
                {
                    Rectangle cr = new Rectangle(x, y, c.ActualWidth, rh);
                    // Cells lying entirely left or right of the client area are not sent to the
                    // painter.
                    if (cr.Right > 0 && cr.Left < ClientSize.Width)
                    {
                        // Clipping to the cell, narrowed to the paint region, keeps the painter's
                        // output inside the cell.
                        g.SetClip(Rectangle.Intersect(cr, e.ClipRectangle));
                        if (PaintCell != null) PaintCell(g, i, c, cr, sel && Focused);
                        g.ResetClip();
                    }
                    x += c.ActualWidth;
                }
                // The focus rectangle is drawn only while the control has focus, in colours that
                // contrast with whether the row is selected.
                if (i == focus && Focused) ControlPaint.DrawFocusRectangle(g, rr, sel ? p.HighlightText : p.WindowText, sel ? p.Highlight : p.Window);
                y += rh;
            }

            // Headers.
            int hx = Edge;
            for (int i = 0; i < Columns.Count; i++)
            {
                GridColumn c = Columns[i];
                Rectangle hr = new Rectangle(hx, Edge, c.ActualWidth, HeaderHeight);
                DrawHeaderButton(g, hr, c, i);
                hx += c.ActualWidth;
            }
            // Filler right of the last header.
            Rectangle corner = new Rectangle(hx, Edge, ClientSize.Width - Edge - hx - ZoomW, HeaderHeight);
            if (corner.Width > 0)
            {
                using (SolidBrush b = new SolidBrush(p.Face)) g.FillRectangle(b, corner);
                Theme.Bevel(g, corner, true, false);
            }
            if (ShowZoom)
            {
                Rectangle zr = new Rectangle(ClientSize.Width - Edge - ZoomW, Edge, ZoomW, HeaderHeight);
                PaneHeader.DrawZoomBox(g, zr, false);
            }
            Theme.ClientEdge(g, ClientRectangle);
        }

        void DrawHeaderButton(Graphics g, Rectangle r, GridColumn c, int i)
        {
            Palette p = Theme.P;
            using (SolidBrush b = new SolidBrush(p.Face)) g.FillRectangle(b, r);
            // The header is drawn raised unless it is the one currently held down by the mouse.
            Theme.Bevel(g, r, pressedHeader != i, false);
            Rectangle r2 = Rectangle.Inflate(r, -Theme.D(4), 0);
            // The pressed header's contents shift one pixel down and to the right.
            if (pressedHeader == i) r2.Offset(1, 1);
            int sortW = 0;
            if (SortColumn == i)
            {
                // The triangle is 2w wide and centred at ax in the header's left padding; it
                // points down when SortDesc is set.
                int w = Theme.D(4), ax = r2.Left + w, ay = r.Top + r.Height / 2;
                Point[] tri = SortDesc
                    ? new Point[] { new Point(ax - w, ay - w / 2), new Point(ax + w, ay - w / 2), new Point(ax, ay + w / 2 + 1) }
                    : new Point[] { new Point(ax - w, ay + w / 2), new Point(ax + w, ay + w / 2), new Point(ax, ay - w / 2 - 1) };
                using (SolidBrush b = new SolidBrush(p.Shadow)) g.FillPolygon(b, tri);
                // The label starts after the arrow and its gap.
                sortW = w * 2 + Theme.D(4);
            }
            Rectangle tr = new Rectangle(r2.Left + sortW, r2.Top, r2.Width - sortW, r2.Height);
            TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            if (c.Extra != null)
            {
                // Label at natural width, the extra right beside it; clicking the extra
                // raises HeaderExtraClicked.
                int tw = TextRenderer.MeasureText(g, c.Text, Theme.UiBold).Width;
                TextRenderer.DrawText(g, c.Text, Theme.UiBold,
                    new Rectangle(tr.Left, tr.Top, Math.Min(tw, tr.Width), tr.Height), p.FaceText, f);
                // The width is zero when the column is too narrow, and then no icon or extra text
                // is drawn.
                Rectangle er = ExtraRect(i);
                if (er.Width > 0)
                {
                    Bitmap ib = Icons.Get("find", Theme.IconSize);
                    g.DrawImage(ib, er.Left, r.Top + (r.Height - ib.Height) / 2, ib.Width, ib.Height);
                    TextRenderer.DrawText(g, c.Extra, Theme.UiFont,
                        new Rectangle(er.Left + ib.Width + Theme.D(3), r.Top, er.Width - ib.Width - Theme.D(3), r.Height),
                        p.FaceText, f);
                }
            }
            else
                TextRenderer.DrawText(g, c.Text, Theme.UiBold, tr, p.FaceText, f | (c.RightAlign ? TextFormatFlags.Right : 0));
        }

        Rectangle ExtraRect(int i)
        {
            GridColumn c = Columns[i];
            if (c.Extra == null) return Rectangle.Empty;
            Rectangle cc = ColRect(i);
            // The label measure plus padding must match what DrawHeaderButton lays out, since
            // OnMouseDown uses this same rectangle to hit the extra.
            int lblW = TextRenderer.MeasureText(c.Text, Theme.UiBold).Width + Theme.D(28);
            int extW = TextRenderer.MeasureText(c.Extra, Theme.UiFont).Width + Theme.IconSize + Theme.D(8);
            int x = cc.Left + lblW;
            // The width is clipped to what is left inside the column, and never goes below zero.
            return new Rectangle(x, cc.Top, Math.Max(0, Math.Min(extW, cc.Right - x - Theme.D(2))), cc.Height);
        }

        #endregion

        #region mouse

        /// <summary>
        /// resizeCol is -1 except while a column border is being dragged; a negative resizeStartW
        /// marks an inverted drag.
        /// </summary>
        int resizeCol = -1, resizeStartX, resizeStartW;
        /// <summary>
        /// Index of the header held down by the mouse; it draws pressed until the mouse is
        /// released.
        /// </summary>
        int pressedHeader = -1;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Y < Edge + HeaderHeight)
            {
                if (e.Button != MouseButtons.Left) return;
                // The zoom box is tested first, so it takes clicks even where a border or column
                // lies underneath.
                if (ShowZoom && e.X >= ClientSize.Width - Edge - ZoomW)
                {
                    if (ZoomClicked != null) ZoomClicked(this, EventArgs.Empty);
                    return;
                }
                int r = HitResize(e.X);
                if (r != -1)
                {
                    // Decodes the HitResize result; the negative form -(i+2) becomes column i+1.
                    resizeCol = r >= 0 ? r : -r - 1;
                    resizeStartX = e.X;
                    resizeStartW = Columns[resizeCol].Width;
                    if (r < -1) resizeStartW = -resizeStartW; // column right of the stretch is inverted — drag right shrinks
                    // Capturing the mouse keeps move and release events coming while the pointer
                    // is outside the control.
                    Capture = true; return;
                }
                int i = HitColumn(e.X);
                if (i >= 0)
                {
                    // The optional extra on a column's header is its own target, so it
                    // takes the click itself rather than participating in the sort.
                    if (ExtraRect(i).Contains(e.Location))
                    {
                        if (HeaderExtraClicked != null) HeaderExtraClicked(this, Columns[i]);
                        return;
                    }
                    // No sort happens here; HeaderClicked waits for OnMouseUp.
                    pressedHeader = i; Capture = true; Invalidate();
                }
                return;
            }
            // Cleared on every row click so an earlier handler's choice does not carry over.
            SuppressSelect = false;
            if (RowMouseDown != null) RowMouseDown(this, e);
            if (SuppressSelect) return;
            int row = RowAt(e.Y);
            if (row < 0) return;
            // Right-clicking inside the selection keeps all selected rows and only moves focus,
            // without raising SelectionChanged.
            if (e.Button == MouseButtons.Right && Selected.Contains(row))
            {
                focus = row; Invalidate(); return;
            }
            ClickSelect(row, ModifierKeys);
        }

        void ClickSelect(int row, Keys mods)
        {
            // The range runs from the anchor to the clicked row, and the anchor stays put: with
            // anchor 3, Shift-click 7 gives {3..7}, and a later Shift-click on 1 gives {1,2,3}.
            // Ctrl+Shift adds the range to the current selection.
            if (MultiSelect && (mods & Keys.Shift) != 0 && anchor >= 0)
            {
                if ((mods & Keys.Control) == 0) Selected.Clear();
                for (int i = Math.Min(anchor, row); i <= Math.Max(anchor, row); i++) Selected.Add(i);
                focus = row;
            }
            else if (MultiSelect && (mods & Keys.Control) != 0)
            {
                // Ctrl toggles the row and moves the anchor to it.
                if (!Selected.Remove(row)) Selected.Add(row);
                focus = row; anchor = row;
            }
            else
            {
                // Without MultiSelect, every click takes this plain single-row path.
                Selected.Clear(); Selected.Add(row); focus = row; anchor = row;
            }
            EnsureVisible(row); Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (resizeCol >= 0 && Capture)
            {
                int dx = e.X - resizeStartX;
                // The width is set from the drag start, with a minimum. In the inverted case, a
                // start width of 100 dragged 30 pixels right becomes 70, while the stretch column
                // absorbs the difference at the next layout.
                Columns[resizeCol].Width = resizeStartW >= 0 ? Math.Max(Theme.D(20), resizeStartW + dx) : Math.Max(Theme.D(20), -resizeStartW - dx);
                Invalidate(); return;
            }
            // The split cursor shows over any border that HitResize would accept.
            if (e.Y < Edge + HeaderHeight && HitResize(e.X) != -1) Cursor = Cursors.VSplit;
            else Cursor = Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (resizeCol >= 0)
            {
                resizeCol = -1; Capture = false;
                // ColumnsResized is raised once, at the end of a drag, not on every move.
                if (ColumnsResized != null) ColumnsResized(this, EventArgs.Empty);
                return;
            }
            if (pressedHeader >= 0)
            {
                int i = HitColumn(e.X);
                int was = pressedHeader; pressedHeader = -1; Capture = false; Invalidate();
                // A header counts as clicked only if the release happens over the same header and
                // inside the header band; releasing elsewhere cancels it.
                if (i == was && e.Y < Edge + HeaderHeight && HeaderClicked != null) HeaderClicked(this, Columns[was]);
            }
        }

        public event EventHandler ColumnsResized;

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // Double-clicks in the header band never activate a row.
            if (e.Y < Edge + HeaderHeight) return;
            int row = RowAt(e.Y);
            if (row >= 0 && e.Button == MouseButtons.Left && RowActivated != null) RowActivated(this, row);
        }

        /// <summary>
        /// Repainting is needed because the selection colour and the focus rectangle depend on
        /// Focused.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        #endregion

        #region keyboard

        protected override bool IsInputKey(Keys k)
        {
            switch (k & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                case Keys.Prior: case Keys.Next: case Keys.Home: case Keys.End:
                    // Claiming these keys makes them reach OnKeyDown instead of moving focus to
                    // another control.
                    return true;
            }
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            int row = -1;
            switch (e.KeyCode)
            {
                case Keys.Up: row = focus - 1; break;
                case Keys.Down: row = focus + 1; break;
                // Paging moves one row less than a page, so the old edge row stays in view.
                case Keys.Prior: row = focus - VisibleRows + 1; break;
                case Keys.Next: row = focus + VisibleRows - 1; break;
                case Keys.Home: row = 0; break;
                case Keys.End: row = rowCount - 1; break;
                case Keys.Return: if (focus >= 0 && RowActivated != null) RowActivated(this, focus); e.Handled = true; return;
                default: base.OnKeyDown(e); return;
            }
            // With no rows nothing moves; otherwise the target is clamped, so Up with no focus
            // (focus -1 gives -2) lands on row 0.
            if (rowCount == 0) return;
            row = Math.Max(0, Math.Min(rowCount - 1, row));
            // Ctrl alone moves focus and scrolls without touching the selection or anchor. Shift,
            // with or without Ctrl, is passed on as Shift only, so the range replaces the
            // selection; other keys select just the row.
            if (e.Control && !e.Shift) { focus = row; EnsureVisible(row); Invalidate(); }
            else ClickSelect(row, e.Shift ? Keys.Shift : 0);
            e.Handled = true;
        }

        #endregion
    }
}
