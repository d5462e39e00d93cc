/*
 * Shows one day's attendance summaries from the database in a grid, filtered by status, with rows
 * coloured by status, a totals line and Excel export. The constructor builds the toolbar and the
 * card and fills the status filter. It then routes date changes, filter changes and Refresh clicks
 * to LoadAsync, which page activation also runs. Each load opens its own context, binds a list of
 * AttendanceRow records, renames the columns and writes the totals. Cell formatting then reads
 * each bound row's hidden StatusId to pick colours.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;

namespace PriroNor.App.Views;

/// <summary>ملخص الحضور اليومي المستورد من أجهزة البصمة والباركود.</summary>
public sealed class AttendancePage : SrPage
{
    /// <summary>
    /// Called once per load. Each context it returns is disposed when that LoadAsync call ends.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly DateTimePicker _date;
    private readonly SrComboBox _statusFilter;
    private readonly SrDataGridView _grid;
    private readonly SrLabel _summary;

    public AttendancePage(Func<PriroNorDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        PageTitle = "الحضور والانصراف";
        PageDescription = "ملخّص الحضور اليومي المستورد من أجهزة البصمة والباركود";

        var toolbar = new PageToolbar();
        _date = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 150, Height = 38, Margin = new Padding(0, 0, 8, 8), Value = DateTime.Today };
        toolbar.Controls.Add(_date);
        _statusFilter = toolbar.AddFilter("كل الحالات", 160);
        var refreshButton = toolbar.AddButton("تحديث", SrIcon.Refresh);
        var exportButton = toolbar.AddButton("تصدير Excel", SrIcon.ExcelOut, SrButtonVariant.Outline);

        _grid = new SrDataGridView { Dock = DockStyle.Fill };
        _summary = new SrLabel { Dock = DockStyle.Bottom, Role = SrTextRole.Caption, AutoSize = false, Height = 30, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

        var card = new SrCard { Dock = DockStyle.Fill, Padding = new Padding(14) };
        card.Controls.Add(_grid);
        card.Controls.Add(_summary);

        Controls.Add(card);
        Controls.Add(toolbar);

        // Runs before the handlers below are attached, so setting SelectedIndex to 0 does not
        // start a load. The first load comes from OnActivatedAsync.
        FillStatusFilter();
        _date.ValueChanged += async (_, _) => await LoadAsync();
        _statusFilter.SelectedIndexChanged += async (_, _) => await LoadAsync();
        refreshButton.Click += async (_, _) => await LoadAsync();
        exportButton.Click += (_, _) => Export();
        _grid.CellFormatting += OnCellFormatting;
    }

    /// <summary>
    /// Ids 1 to 5 are compared with the integer value of AttendanceStatus in LoadAsync, so each id
    /// filters correctly only if it equals that status's enum number. Id 0 means no filter.
    /// </summary>
    private void FillStatusFilter()
    {
        _statusFilter.Items.Clear();
        _statusFilter.Items.Add(new StatusItem(0, "كل الحالات"));
        _statusFilter.Items.Add(new StatusItem(1, "حاضر"));
        _statusFilter.Items.Add(new StatusItem(2, "غائب"));
        _statusFilter.Items.Add(new StatusItem(3, "مستأذن"));
        _statusFilter.Items.Add(new StatusItem(4, "متأخر"));
        _statusFilter.Items.Add(new StatusItem(5, "خروج بدون إذن"));
        _statusFilter.SelectedIndex = 0;
    }

    public override Task OnActivatedAsync(CancellationToken ct = default) => LoadAsync(ct);

    private async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            _summary.Text = "جارٍ التحميل…";
            var day = DateOnly.FromDateTime(_date.Value);
            // With nothing selected, or an item that is not a StatusItem, the id falls back to 0
            // and every status is shown.
            var statusId = _statusFilter.SelectedItem is StatusItem f ? f.Id : 0;
            await using var db = _dbFactory();
            var summaries = db.AttendanceSummaries
                .AsNoTracking()
                .Where(a => a.Date == day);
            // For example, choosing the Late item (id 4) keeps only summaries whose Status casts
            // to 4.
            if (statusId > 0)
                summaries = summaries.Where(a => (int)a.Status == statusId);
            // Rows are sorted by the stored PersonName, even where the displayed name comes from
            // the linked student. A summary with no student and no PersonName shows the
            // unknown-person label. The status text is built by StatusName inside the final Select
            // projection, so that call is evaluated on the client.
            var rows = await summaries
                .OrderBy(a => a.PersonName)
                .Select(a => new AttendanceRow(
                    a.DeviceUserNumber,
                    a.Student != null ? a.Student.FullName : (a.PersonName ?? "غير معروف"),
                    a.Student != null ? (a.Student.NationalId ?? "") : "",
                    a.CheckIn,
                    a.CheckOut,
                    (int)a.Status,
                    StatusName(a.Status),
                    a.LateMinutes,
                    a.EarlyLeaveMinutes,
                    a.WorkMinutes,
                    a.Notes))
                .ToListAsync(ct);

            // Columns exist only after binding, so the headers are set afterwards. Header skips
            // any column name that binding did not produce.
            _grid.DataSource = rows;
            Header("DeviceUserNumber", "رقم الجهاز", 90);
            Header("Name", "الاسم", 240);
            Header("NationalId", "رقم الهوية", 120);
            Header("CheckIn", "الحضور", 110);
            Header("CheckOut", "الانصراف", 110);
            Header("StatusName", "الحالة", 120);
            Header("LateMinutes", "دقائق التأخير", 100);
            Header("EarlyLeaveMinutes", "خروج مبكر", 100);
            Header("WorkMinutes", "دقائق العمل", 100);
            Header("Notes", "ملاحظات", 180);
            // StatusId stays on the record because OnCellFormatting needs it for colouring. Only
            // its column is hidden.
            if (_grid.Columns.Contains("StatusId"))
                _grid.Columns["StatusId"]!.Visible = false;

            // With no rows, the message shows the date and the counts are skipped.
            if (rows.Count == 0)
            {
                _summary.Text = $"لا توجد سجلات حضور بتاريخ {day:yyyy/MM/dd}.";
                return;
            }

            // Only present, absent and late are counted. Excused and leave-without-permission rows
            // appear only in the total. For example, 10 rows with 6 present, 2 absent, 1 late and
            // 1 excused show total 10, present 6, absent 2, late 1.
            var present = rows.Count(r => r.StatusId == (int)Domain.Enums.AttendanceStatus.Present);
            var absent = rows.Count(r => r.StatusId == (int)Domain.Enums.AttendanceStatus.Absent);
            var late = rows.Count(r => r.StatusId == (int)Domain.Enums.AttendanceStatus.Late);
            _summary.Text = $"الإجمالي {rows.Count} — حاضر {present}، غائب {absent}، متأخر {late}.";
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, replaces the summary text. The grid keeps
            // whatever it was last bound to.
            _summary.Text = "تعذّر تحميل الحضور: " + ex.Message;
        }
    }

    /// <summary>نص توضيحي لحالة الحضور.</summary>
    private static string StatusName(Domain.Enums.AttendanceStatus status) => status switch
    {
        Domain.Enums.AttendanceStatus.Present => "حاضر",
        Domain.Enums.AttendanceStatus.Absent => "غائب",
        Domain.Enums.AttendanceStatus.Excused => "مستأذن",
        Domain.Enums.AttendanceStatus.Late => "متأخر",
        Domain.Enums.AttendanceStatus.LeaveWithoutPermission => "خروج بدون إذن",
        _ => "غير محدد",
    };

    /// <summary>تلوين خلايا الصفوف بحسب حالة الحضور من ألوان <see cref="ThemeManager"/> الحالية.</summary>
    private void OnCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header cells (index -1) and rows not bound to an AttendanceRow keep their default style.
        if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not AttendanceRow row)
            return;
        // Every cell in a row gets the same status colour. The theme is read on each formatting
        // pass, so a theme change shows on the next repaint.
        e.CellStyle!.BackColor = ThemeManager.Current.AttendanceColor(row.StatusId);
        e.CellStyle.ForeColor = ThemeManager.Current.TextPrimary;
    }

    /// <summary>
    /// The width serves both as a minimum and as a relative fill weight. Under fill sizing, Name
    /// (240) gets twice the share of NationalId (120).
    /// </summary>
    private void Header(string name, string caption, int width)
    {
        if (!_grid.Columns.Contains(name)) return;
        var col = _grid.Columns[name]!;
        col.HeaderText = caption;
        col.MinimumWidth = width;
        col.FillWeight = width;
    }

    private void Export()
    {
        // Checks the rows in the grid, so it exports what is displayed, not a fresh query.
        if (_grid.Rows.Count == 0) { _summary.Text = "لا توجد بيانات لتصديرها."; return; }
        using var dlg = new SaveFileDialog
        {
            Filter = "ملف Excel (*.xlsx)|*.xlsx",
            FileName = $"الحضور-{_date.Value:yyyy-MM-dd}.xlsx",
        };
        // Cancelling the dialog returns without changing the summary.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            GridExporter.ToExcel(_grid, dlg.FileName, "الحضور");
            _summary.Text = "تم التصدير إلى " + dlg.FileName;
        }
        catch (Exception ex) { _summary.Text = "تعذّر التصدير: " + ex.Message; }
    }

    /// <summary>عنصر قائمة التصفية: رقم الحالة + النص المعروض.</summary>
    private sealed record StatusItem(int Id, string Label)
    {
        /// <summary>
        /// Gives the combo box its display text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>صف معروض في الشبكة. <c>StatusId</c> عمود مخفيّ للتلوين.</summary>
    private sealed record AttendanceRow(int DeviceUserNumber, string Name, string NationalId, DateTime? CheckIn, DateTime? CheckOut, int StatusId, string StatusName, int LateMinutes, int EarlyLeaveMinutes, int WorkMinutes, string? Notes);
}
