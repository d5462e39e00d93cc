/*
 * Shows four count cards for active students, classrooms, exam committees and today's
 * present-or-late attendance, reloaded from a fresh database context each time the page is
 * activated. Each card keeps its value label in Tag, and the label keeps its accent role in Tag,
 * so SetMetric and ApplyTheme reach them by card index alone. A ResponsiveWatcher switches the
 * grid between one row of four and two rows of two at the Sm breakpoint. OnLoad asks it to
 * re-evaluate once the page is loaded.
 */
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Enums;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Layout;
using PriroNor.Controls.Theming;

namespace PriroNor.App.Shell;

/// <summary>
/// النقطة الرئيسية — بطاقات إحصائية متجاوبة (٤→٢ أعمدة عبر <see cref="ResponsiveWatcher"/>).
/// </summary>
public sealed class DashboardPage : SrPage
{
    private readonly TableLayoutPanel _metrics;
    private readonly ResponsiveWatcher _watcher;
    /// <summary>
    /// Insertion order fixes each metric's index: 0 students, 1 classrooms, 2 committees, 3
    /// attendance. OnActivatedAsync depends on this order.
    /// </summary>
    private readonly List<Controls.SrCard> _cards = new();
    private readonly Func<PriroNorDbContext> _dbFactory;

    public DashboardPage(Func<PriroNorDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        PageTitle = "الرئيسية";
        PageDescription = "نظرة عامة على بيانات المدرسة";

        _metrics = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 140,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0)
        };
        for (int i = 0; i < 4; i++)
            _metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        _metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        AddMetric("الطلاب", "0", AccentRole.Brand);
        AddMetric("الفصول", "0", AccentRole.Info);
        AddMetric("اللجان", "0", AccentRole.Success);
        AddMetric("حضور اليوم", "0", AccentRole.Warning);

        Controls.Add(_metrics);

        _watcher = new ResponsiveWatcher { Target = this };
        _watcher.BreakpointChanged += OnBreakpointChanged;
    }

    private void AddMetric(string title, string value, AccentRole role)
    {
        var card = new Controls.SrCard { Title = title, Dock = DockStyle.Fill, Margin = new Padding(6), Padding = new Padding(18, 52, 18, 14) };
        var valueLabel = new Controls.SrLabel { Text = value, Role = PriroNor.Controls.SrTextRole.Kpi, Dock = DockStyle.Fill, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        // The role is stored on the label in the next line so ApplyTheme can recolor it when the
        // theme changes.
        valueLabel.ForeColor = role.Resolve(ThemeManager.Current).fg;
        valueLabel.Tag = role;
        card.Controls.Add(valueLabel);
        card.Tag = valueLabel;
        _cards.Add(card);
        PlaceCard(card, _cards.Count - 1, _metrics.ColumnCount);
    }

    /// <summary>يملأ المؤشرات من القاعدة عند كل فتح للشاشة.</summary>
    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        // A new context is made per activation and disposed when the method returns; the four
        // counts run one after another on it.
        await using var db = _dbFactory();
        var today = DateOnly.FromDateTime(DateTime.Today);
        SetMetric(0, (await db.Students.CountAsync(s => s.IsActive, ct)).ToString());
        SetMetric(1, (await db.Classrooms.CountAsync(ct)).ToString());
        SetMetric(2, (await db.ExamCommittees.CountAsync(ct)).ToString());
        // Only today's rows with status Present or Late are counted, so absent entries are
        // excluded.
        SetMetric(3, (await db.AttendanceSummaries.CountAsync(a => a.Date == today
            && (a.Status == AttendanceStatus.Present || a.Status == AttendanceStatus.Late), ct)).ToString());
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _watcher.Refresh();
    }

    private void PlaceCard(Controls.SrCard card, int index, int columns)
    {
        // Row-major placement: index 3 goes to row 0, column 3 with four columns, and to row 1,
        // column 1 with two.
        int row = index / columns;
        int col = index % columns;
        // A card already in the grid is moved rather than added again.
        if (_metrics.Controls.Contains(card))
            _metrics.SetCellPosition(card, new TableLayoutPanelCellPosition(col, row));
        else
            _metrics.Controls.Add(card, col, row);
    }

    /// <summary>تحديث قيمة مؤشر بالفهرس.</summary>
    public void SetMetric(int index, string value)
    {
        // An out-of-range index is ignored without error.
        if (index < 0 || index >= _cards.Count) return;
        if (_cards[index].Tag is Controls.SrLabel lbl) lbl.Text = value;
    }

    private void OnBreakpointChanged(object? sender, BreakpointChangedEventArgs e)
    {
        // Only Sm gives two columns; every other breakpoint uses four, and an unchanged count
        // skips the relayout.
        int cols = e.Current == Breakpoint.Sm ? 2 : 4;
        if (_metrics.ColumnCount == cols) return;

        _metrics.SuspendLayout();
        _metrics.ColumnCount = cols;
        _metrics.RowCount = cols == 2 ? 2 : 1;
        // Two rows at 280 give each row the same 140 height as the single-row layout.
        _metrics.Height = cols == 2 ? 280 : 140;
        _metrics.ColumnStyles.Clear();
        for (int i = 0; i < cols; i++)
            _metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
        _metrics.RowStyles.Clear();
        for (int r = 0; r < _metrics.RowCount; r++)
            _metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / _metrics.RowCount));

        // Every card must be re-placed because its cell depends on the new column count.
        for (int i = 0; i < _cards.Count; i++)
            PlaceCard(_cards[i], i, cols);
        _metrics.ResumeLayout();
    }

    public override void ApplyTheme(AppTheme theme)
    {
        base.ApplyTheme(theme);
        foreach (var card in _cards)
        {
            if (card.Tag is Controls.SrLabel lbl && lbl.Tag is AccentRole role)
                lbl.ForeColor = role.Resolve(theme).fg;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The watcher is disposed only on explicit disposal, not from a finalizer.
        if (disposing) _watcher.Dispose();
        base.Dispose(disposing);
    }
}
