/*
 * Lists the outbox jobs read from disk in a grid, shows help or error text for the focused job,
 * and lets the user send queued jobs, re-post or delete the selected jobs, or edit one job.
 * Sending is passed to the main form. While the window is open it listens to Outbox.Changed and
 * rereads the whole list each time. Because of this, grid row indices always point into the
 * current items list, and every stored index is checked against that list before it is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Matahari
{
public class OutboxForm : Form
{
    readonly MainForm main;
    readonly Label info;
    readonly GridList grid = new GridList();
    /// <summary>
    /// Grid row N paints items[N]. Reload replaces this list as a whole.
    /// </summary>
    List<OutboxItem> items = new List<OutboxItem>();

    public OutboxForm(MainForm m)
    {
        main = m;
        Text = Lang.Title(Lang.T("m_outbox"));
        Font = Theme.UiFont; Icon = Icons.AppIcon; AutoScaleMode = AutoScaleMode.None;
        Size = new Size(Theme.D(680), Theme.D(340)); MinimumSize = new Size(Theme.D(460), Theme.D(200));
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;

        grid.Dock = DockStyle.Fill; grid.ShowZoom = false;
        grid.Columns.Add(new GridColumn { Key = "state", Text = Lang.T("col_state"), Width = Theme.D(90) });
        grid.Columns.Add(new GridColumn { Key = "subject", Text = Lang.T("col_subject"), Stretch = true });
        grid.Columns.Add(new GridColumn { Key = "groups", Text = Lang.T("hdr_newsgroups"), Width = Theme.D(150) });
        grid.Columns.Add(new GridColumn { Key = "date", Text = Lang.T("col_date"), Width = Theme.D(110) });
        grid.PaintCell = PaintRow;
        grid.RowActivated += (s, r) => EditSelected();
        grid.SelectionChanged += (s, e) => ShowError();

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Theme.D(36), Padding = new Padding(Theme.D(6), Theme.D(6), 0, 0), FlowDirection = FlowDirection.LeftToRight };
        Action<string, Action> B = (key, cb) =>
        {
            var b = new Button { Text = Lang.T(key), AutoSize = true, MinimumSize = new Size(Theme.D(90), Theme.D(23)), Margin = new Padding(0, 0, Theme.D(6), 0) };
            b.Click += (s, e) => cb();
            bottom.Controls.Add(b);
        };
        B("btn_sendqueued", () => main.SendOutbox());
        B("btn_verifyresend", VerifyResend);
        B("btn_edit", EditSelected);
        B("btn_delete", DeleteSelected);
        var close = new Button { Text = Lang.T("btn_close"), AutoSize = true, MinimumSize = new Size(Theme.D(90), Theme.D(23)), Margin = new Padding(0, 0, Theme.D(6), 0) };
        close.Click += (s, e) => Close();
        bottom.Controls.Add(close);
        CancelButton = close;

        info = new Label { Dock = DockStyle.Bottom, Height = Theme.D(34), Padding = new Padding(Theme.D(6), Theme.D(3), Theme.D(6), 0), AutoEllipsis = true };
        Controls.Add(grid); Controls.Add(info); Controls.Add(bottom);

        Outbox.Changed += Reload;
        // Outbox.Changed is a static event. Without this line it would keep the closed form alive
        // and keep calling Reload on it.
        FormClosed += (s, e) => Outbox.Changed -= Reload;
        // The first fill happens on Load, after the theme is applied.
        Load += (s, e) => { Theme.Apply(this); Reload(); };
        HandleCreated += (s, e) => Theme.TitleBar(this);
    }

    // The outbox can change (sent, deleted, moved to uncertain) while the
    // form is open: always reload from disk.
    void Reload()
    {
        // Changed is posted to the UI thread and can arrive after the form has closed.
        if (IsDisposed) return;
        items = Outbox.All();
        // RowCount is updated before the repaint, so PaintRow never sees more rows than items
        // holds.
        grid.RowCount = items.Count;
        grid.Invalidate();
        // After a reload the focused row may point at a different job, so its text is rebuilt.
        ShowError();
    }
    void ShowError()
    {
        OutboxItem it = Sel;
        // Failed jobs always show the bracketed Error, even when it is empty. For jobs with
        // attachments, the second number counts Done entries that start with "f".
        info.Text = it == null ? ""
            : it.State == OutState.Uncertain ? Lang.T("out_uncertain_help") + (it.Error.Length > 0 ? "  [" + it.Error + "]" : "")
            : it.State == OutState.Failed ? Lang.T("out_failed_help") + "  [" + it.Error + "]"
            : it.Attach.Count > 0 ? string.Format(Lang.T("out_attachinfo"), it.Attach.Count, it.Done.Count(d => d.StartsWith("f")))
            : "";
    }

    OutboxItem Sel
    {
        // FocusedRow can be -1, or past the end after a reload has shrunk the list. Both cases
        // give null.
        get { return grid.FocusedRow < 0 || grid.FocusedRow >= items.Count ? null : items[grid.FocusedRow]; }
    }
    void EditSelected()
    {
        OutboxItem it = Sel; if (it == null) return;
        // While the job is no longer a normal queued job (Uncertain,
        // Sending, or with per-part progress already made), Edit is not allowed —
        // otherwise already-posted parts could be posted a second time.
        if (it.State == OutState.Uncertain || it.State == OutState.Sending || it.Done.Count > 0)
        {
            Dialogs.Error(this, Lang.T("out_cantedit"));
            return;
        }
        // If the job's server id no longer resolves, the first configured server is used. With no
        // servers at all, nothing opens.
        ServerConfig sc = Cfg.Server(it.ServerId) ?? Cfg.Servers.FirstOrDefault();
        if (sc == null) return;
        new ComposeForm(sc, it.Groups, it.Subject, it.References, it.Body, it.Followup, it).Show(main);
    }
    /// <summary>Re-posts the selected jobs (drafts excluded). Uncertain jobs
    /// need explicit user confirmation because the server may already have
    /// accepted them.</summary>
    void VerifyResend()
    {
        // Selected indices can be stale after a reload, so they are bounded by items. Drafts are
        // skipped.
        List<OutboxItem> jobs = grid.Selected.Where(i => i < items.Count).Select(i => items[i])
            .Where(i => i.State != OutState.Draft).ToList();
        if (jobs.Count == 0) return;
        // One confirmation covers the whole batch if any job is Uncertain. Declining posts none of
        // them.
        if (jobs.Any(i => i.State == OutState.Uncertain) && !Dialogs.Confirm(this, Lang.T("confirm_verifyresend"))) return;
        foreach (OutboxItem it in jobs) main.SendOutboxItem(it, true);
    }
    void DeleteSelected()
    {
        // The jobs are captured before any deletion. Each Delete raises Changed and reloads items,
        // so the indices would otherwise shift.
        List<OutboxItem> sel = grid.Selected.Where(i => i < items.Count).Select(i => items[i]).ToList();
        if (sel.Count == 0 || !Dialogs.Confirm(this, Lang.T("confirm_deleteout"))) return;
        foreach (OutboxItem it in sel) Outbox.Delete(it);
    }

    void PaintRow(Graphics g, int row, GridColumn col, Rectangle r, bool selected)
    {
        // Guards against a paint for a row that the last reload removed.
        if (row >= items.Count) return;
        OutboxItem it = items[row];
        Color fg = selected ? Theme.P.HighlightText
                  : it.State == OutState.Draft ? Theme.P.GrayText
                  : it.State == OutState.Uncertain || it.State == OutState.Failed ? Theme.P.Watched
                  : Theme.P.WindowText;
        // The label key comes from the state name, e.g. Uncertain gives "out_uncertain". Any
        // column key not matched here paints the saved time in the current culture's short format.
        string text = col.Key == "state" ? Lang.T("out_" + it.State.ToString().ToLowerInvariant())
                    : col.Key == "subject" ? it.Subject + (it.Attach.Count > 0 ? "  [" + it.Attach.Count + " " + Lang.T("out_files") + "]" : "")
                    : col.Key == "groups" ? it.Groups
                    : it.Saved.ToString("g");
        // NoPrefix stops an "&" in a subject from being drawn as a mnemonic underline.
        TextRenderer.DrawText(g, text, Theme.UiFont, new Rectangle(r.Left + Theme.D(3), r.Top, r.Width - Theme.D(3), r.Height), fg,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}
}
