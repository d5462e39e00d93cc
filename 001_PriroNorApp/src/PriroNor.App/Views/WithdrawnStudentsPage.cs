/*
 * Lists withdrawn students, filters them in memory as the user types, and reinstates the selected
 * rows after a confirmation dialog. Each load and each reinstatement opens its own database
 * context from the factory, builds the lifecycle service over it, and disposes it when done.
 * `_all` holds the last loaded list and `_shown` the filtered subset that `Bind` rebuilds the grid
 * from. Each row's `Tag` carries its candidate, which is how a selection maps back to student ids.
 * After a successful reinstatement the list is reloaded, so reinstated students drop out of it.
 */
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services.Import;

namespace PriroNor.App.Views;

/// <summary>
/// Reinstates students who had been withdrawn (طيّ القيد). Their records are kept
/// intact until this screen puts them back.
///
/// Seat numbers do not come back on their own, so the page says plainly that committee
/// distribution must be redone after reinstating.
/// </summary>
public sealed class WithdrawnStudentsPage : SrPage
{
    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly Func<PriroNorDbContext, StudentLifecycleService> _serviceFactory;
    private readonly SrTextBox _search;
    private readonly SrDataGridView _grid;
    private readonly SrLabel _status;
    private readonly SrButton _reinstate;
    /// <summary>
    /// True while `Bind` rebuilds the grid, so selection events raised by clearing and adding rows
    /// do not toggle the reinstate button.
    /// </summary>
    private bool _binding;

    /// <summary>
    /// When the search box is empty, `_shown` is the same list instance as `_all`, not a copy.
    /// </summary>
    private List<WithdrawalCandidate> _all = [];
    private List<WithdrawalCandidate> _shown = [];

    public WithdrawnStudentsPage(
        Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, StudentLifecycleService> serviceFactory)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;

        PageTitle = "المطويّ قيدهم";
        PageDescription = "طلاب غابوا عن الكشف فطُوي قيدهم — سجلّاتهم محفوظة";

        // ---- Toolbar. -------------------------------------------------------
        var bar = new PageToolbar();
        _search = bar.AddSearch("ابحث بالاسم أو رقم الهوية", 300);
        _reinstate = bar.AddButton("إعادة القيد", SrIcon.UserPlus, SrButtonVariant.Filled, AccentRole.Success);
        var selectAll = bar.AddButton("تحديد الكل", SrIcon.CheckDouble, SrButtonVariant.Outline, AccentRole.Primary);
        var refresh = bar.AddButton("تحديث", SrIcon.ArrowsRotate, SrButtonVariant.Text, AccentRole.Primary);
        // Stays disabled until at least one row is selected.
        _reinstate.Enabled = false;

        // ---- Grid. ----------------------------------------------------------
        _grid = new SrDataGridView { Dock = DockStyle.Fill };
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.MultiSelect = true;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        var card = new SrCard
        {
            Title = "الطلاب المطويّ قيدهم",
            Subtitle = "حدّد طالباً أو أكثر ثم اضغط «إعادة القيد»",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 64, 12, 12),
        };
        card.Controls.Add(_grid);

        _status = new SrLabel
        {
            Dock = DockStyle.Bottom,
            Role = SrTextRole.Caption,
            AutoSize = false,
            Height = 46,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "جارٍ التحميل…",
        };

        // The fill card is added first so it is docked last and takes only the space left after
        // the toolbar and the status label claim their edges.
        Controls.Add(card);
        Controls.Add(_status);
        Controls.Add(bar);

        // ---- Events. --------------------------------------------------------
        _search.TextChanged += (_, _) => ApplyFilter();
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        selectAll.Click += (_, _) => { _grid.SelectAll(); UpdateButtons(); };
        refresh.Click += async (_, _) => await ReloadAsync();
        _reinstate.Click += async (_, _) => await ReinstateAsync();
    }

    /// <summary>
    /// Every activation reloads from the database, so the list reflects changes made on other
    /// pages.
    /// </summary>
    public override async Task OnActivatedAsync(CancellationToken ct = default) => await ReloadAsync(ct);

    // ----------------------------------------------------------------------
    private async Task ReloadAsync(CancellationToken ct = default)
    {
        try
        {
            await using var db = _dbFactory();
            var service = _serviceFactory(db);
            _all = await service.GetWithdrawnAsync(ct);
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // On failure `_all` and the grid keep their previous contents; only the status line
            // changes.
            Note("تعذّر تحميل القائمة: " + ex.Message, error: true);
        }
    }

    private void ApplyFilter()
    {
        // A blank or whitespace-only term shows everything. Names match case-insensitively and
        // national ids match ordinally, so " 12 " becomes "12" and matches any id containing those
        // digits.
        var term = _search.Text.Trim();
        _shown = term.Length == 0
            ? _all
            : _all.Where(s => s.FullName.Contains(term, StringComparison.OrdinalIgnoreCase)
                           || s.NationalId.Contains(term, StringComparison.Ordinal)).ToList();
        Bind();
    }

    private void Bind()
    {
        _binding = true;
        try
        {
            // Columns are rebuilt on every bind, so their order must match the argument order of
            // `Rows.Add` below.
            _grid.Columns.Clear();
            AddColumn("Name", "الاسم", 280);
            AddColumn("NationalId", "رقم الهوية", 120);
            AddColumn("Grade", "الصف", 160);
            AddColumn("Classroom", "الفصل", 80);
            AddColumn("Attendance", "سجلات حضور", 110);
            AddColumn("Marks", "درجات", 90);
            AddColumn("WithdrawnAt", "تاريخ الطيّ", 120);

            _grid.Rows.Clear();
            foreach (var s in _shown)
            {
                // `Rows.Add` returns the new row's index, which is used to attach the candidate as
                // the row's tag. Missing grade, classroom or withdrawal date show as a dash, and
                // the date is converted to local time before formatting.
                _grid.Rows[_grid.Rows.Add(
                    s.FullName,
                    s.NationalId,
                    s.Grade ?? "—",
                    s.Classroom ?? "—",
                    s.AttendanceRecords,
                    s.Marks,
                    s.WithdrawnAtUtc?.ToLocalTime().ToString("yyyy/MM/dd") ?? "—")].Tag = s;
            }

            // Clearing the default first-row selection and the current cell keeps reinstatement
            // disabled until the user picks a row.
            _grid.ClearSelection();
            _grid.CurrentCell = null;
        }
        finally { _binding = false; }

        // Runs after `_binding` is reset, so the button reflects the cleared selection.
        UpdateButtons();

        // This tests `_all`, not `_shown`: a search that matches nothing still gets the "0 of N"
        // message.
        if (_all.Count == 0)
        {
            Note("لا يوجد طالب مطويّ قيده. كل الطلاب المسجّلين مستمرّون.", success: true);
            return;
        }

        var keptHistory = _shown.Count(s => s.HasHistory);
        Note(_shown.Count == _all.Count
            ? $"{_all.Count} طالباً مطويّ القيد، منهم {keptHistory} لهم سجلّات محفوظة."
            : $"{_shown.Count} من {_all.Count} مطابقون للبحث.");
    }

    private void AddColumn(string name, string header, int width)
    {
        // With fill sizing the width acts as a relative weight, so the 280 name column gets three
        // and a half times the share of the 80 classroom column.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            ReadOnly = true,
            FillWeight = width,
        });
    }

    private void UpdateButtons()
    {
        if (_binding)
        {
            return;
        }

        _reinstate.Enabled = _grid.SelectedRows.Count > 0;
    }

    /// <summary>
    /// Rows whose tag is not a candidate are dropped rather than failing.
    /// </summary>
    private List<WithdrawalCandidate> Selected() =>
        _grid.SelectedRows.Cast<DataGridViewRow>()
             .Select(r => r.Tag)
             .OfType<WithdrawalCandidate>()
             .ToList();

    private async Task ReinstateAsync()
    {
        var selected = Selected();
        if (selected.Count == 0)
        {
            Note("حدّد طالباً أو أكثر من الجدول أولاً.", warning: true);
            return;
        }

        // The dialog lists at most 40 names; with 55 selected it shows 40 names and a line
        // counting the remaining 15.
        var preview = string.Join(Environment.NewLine,
            selected.Take(40).Select(s => s.FullName + "  (" + s.NationalId + ")"));
        if (selected.Count > 40)
        {
            preview += Environment.NewLine + $"... و{selected.Count - 40} غيرهم.";
        }

        var message = selected.Count == 1
            ? "سيعود «" + selected[0].FullName + "» طالباً مستمراً."
            : $"سيعود {selected.Count} طالباً مستمرّين في الدراسة.";

        // Cancelling returns without touching the status line.
        if (!SrDialog.Confirm(FindForm(), "إعادة القيد", message,
                "سيظهرون من جديد في الشاشات والتقارير، ويدخلون في توزيع اللجان. "
                + "أرقام الجلوس لا تعود تلقائياً — أعد التوزيع بعد إعادة القيد إن كان توزيع اللجان قد تم." + Environment.NewLine + Environment.NewLine + preview,
                danger: false))
        {
            return;
        }

        try
        {
            await using var db = _dbFactory();
            var service = _serviceFactory(db);
            var result = await service.ReinstateAsync(
                selected.Select(s => s.StudentId).ToList());

            // On a failed result the list is not reloaded, so the selection stays as it was.
            if (result.IsFailure)
            {
                Note(result.Error, error: true);
                return;
            }

            // The reload comes before the success note because `Bind` writes its own count
            // message, which would otherwise replace it.
            await ReloadAsync();
            Note(result.Value == 1
                ? "أُعيد قيد «" + selected[0].FullName + "»."
                : $"أُعيد قيد {result.Value} طالباً.", success: true);
        }
        catch (Exception ex)
        {
            Note("تعذّرت إعادة القيد: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// When several flags are set, error wins over warning, and warning over success.
    /// </summary>
    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error
            ? ThemeManager.Current.Danger
            : warning ? ThemeManager.Current.Warning
            : success ? ThemeManager.Current.Success
            : ThemeManager.Current.TextPrimary;
    }
}
