/*
 * A three-step wizard for exam committees: step 1 creates committees and sets their capacities
 * against the count of active students, step 2 spreads each distribution unit's students across
 * the committees, and step 3 computes, edits and applies seat-number starts. Every database
 * operation opens a fresh context from _dbFactory, wraps it in a CommitteeSetupService and
 * disposes it when done, so between calls the page keeps only in-memory row lists that grid edits
 * update and save buttons send back. Tab selection goes through GoToStepAsync, which asks the
 * service whether earlier steps are complete before showing a later step. The _loading flag keeps
 * combo-change handlers from running while the code rebinds lists itself, and every user-facing
 * message goes to the bottom label through Note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services.Committees;
using PriroNor.App.Views.Common;

namespace PriroNor.App.Views;

/// <summary>
/// Three steps, in order: settings, distribution, then seat numbers.
/// Distribution refuses to continue until every row of every distribution
/// unit is finished, and seat numbering refuses to continue until the
/// distribution is complete.
/// </summary>
public sealed class CommitteesPage : SrPage
{
    /// <summary>
    /// Called once per operation; each caller disposes the context it gets with await using, so no
    /// context outlives a single click.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    /// <summary>
    /// Binds a service to the context passed in; every caller pairs it with a context it has just
    /// created.
    /// </summary>
    private readonly Func<PriroNorDbContext, CommitteeSetupService> _serviceFactory;

    /// <summary>
    /// Tab indices 0, 1 and 2 match the three step panels that ShowStep toggles.
    /// </summary>
    private readonly SrTabStrip _steps;
    /// <summary>
    /// All three panels fill the same holder; only their Visible flags decide which step is on
    /// screen.
    /// </summary>
    private readonly Panel _step1, _step2, _step3;
    /// <summary>
    /// Only Note writes this label's text and colour.
    /// </summary>
    private readonly SrLabel _status;
    /// <summary>
    /// Set while LoadCommitteesAsync or LoadUnitsAsync runs; LoadUnitsAsync,
    /// LoadUnitAllocationsAsync and GoToStepAsync return early while it is true.
    /// </summary>
    private bool _loading;

    public CommitteesPage(
        Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, CommitteeSetupService> serviceFactory)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;
        PageTitle = "اللجان والقاعات";
        PageDescription = "إعداد اللجان، توزيع الطلاب، ثم ترقيم الجلوس";

        // Tabs are added in step order, so the selected index can be passed straight to
        // GoToStepAsync and ShowStep.
        _steps = new SrTabStrip { Dock = System.Windows.Forms.DockStyle.Top };
        _steps.AddTab("١ بيانات اللجان", SrIcon.IdCard);
        _steps.AddTab("٢ توزيع الطلاب", SrIcon.Users);
        _steps.AddTab("٣ أرقام الجلوس", SrIcon.Hash);

        _status = new SrLabel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Role = SrTextRole.Bodysmall,
            AutoSize = false,
            Height = 48,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
            Text = "ابدأ بتحديد عدد اللجان.",
        };

        // The Build methods also assign the control fields (_unitKind, _seatMode, _orderMode and
        // the grids), so they must run before those combos are given a selection below.
        _step1 = BuildStep1();
        _step2 = BuildStep2();
        _step3 = BuildStep3();

        var holder = new Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
        };
        // Steps 2 and 3 are built hidden, so step 1 is what shows first.
        holder.Controls.Add(_step3);
        holder.Controls.Add(_step2);
        holder.Controls.Add(_step1);

        // WinForms docks controls from the last added to the first, so the Fill holder is added
        // first to receive only the space left after the top tabs and bottom status label.
        Controls.Add(holder);
        Controls.Add(_status);
        Controls.Add(_steps);

        // Every tab change, including those made by ShowStep, goes through the completeness checks
        // in GoToStepAsync.
        _steps.SelectedIndexChanged += async (_, _) => await GoToStepAsync(_steps.SelectedIndex);

        // The first items give the defaults: grade-based units, sequential seat numbering and
        // alphabetical student order.
        _unitKind.SelectedIndex = 0;
        _seatMode.SelectedIndex = 0;
        _orderMode.SelectedIndex = 0;
    }

    /// <summary>
    /// Reloads committees each time the page is activated, so step 1 reflects the database rather
    /// than earlier in-memory edits.
    /// </summary>
    public override async System.Threading.Tasks.Task OnActivatedAsync(
        System.Threading.CancellationToken ct = default)
    {
        await LoadCommitteesAsync();
    }

    // region: step 1 — committee settings

    private List<CommitteeRow> _committees = [];
    /// <summary>
    /// Accepts typed digits only, through NumericOnly.
    /// </summary>
    private SrTextBox _committeeCount;
    /// <summary>
    /// Shows the active-student count against the sum of capacities in _committees, including edits
    /// not yet saved.
    /// </summary>
    private SrLabel _capacityBalance;
    private SrDataGridView _committeeGrid;

    /// <summary>
    /// Builds the step-1 panel: a toolbar with the count box and two buttons above a card holding
    /// the committee grid and its balance line.
    /// </summary>
    private Panel BuildStep1()
    {
        _committeeCount = new SrTextBox
        {
            PlaceholderText = "عدد اللجان",
            Width = 120,
            Height = 38,
            Margin = new System.Windows.Forms.Padding(0, 0, 8, 8),
        };
        NumericOnly(_committeeCount);
        _capacityBalance = new SrLabel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Role = SrTextRole.Bodysmall,
            AutoSize = false,
            Height = 34,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
        };
        // Grid rows line up one-to-one with _committees; BindCommittees fills it.
        _committeeGrid = NewGrid();

        var bar = new PageToolbar();
        bar.Controls.Add(_committeeCount);
        var create = bar.AddButton("إنشاء اللجان", SrIcon.Add,
            SrButtonVariant.Outlined, AccentRole.Accent);
        var saveCaps = bar.AddButton("حفظ السعات", SrIcon.Save);

        // The subtitle states the rule that CapacitiesAreCompleteAsync checks before step 2 can
        // open.
        var card = new SrCard
        {
            Title = "اللجان وسعاتها",
            Subtitle = "مجموع السعات يجب أن يساوي عدد الطلاب المستمرين تماماً",
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(12, 64, 12, 12),
        };
        // Same docking rule: the Fill grid is added first so the top-docked balance label takes
        // its strip first.
        card.Controls.Add(_committeeGrid);
        card.Controls.Add(_capacityBalance);

        var page = new Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
        };
        page.Controls.Add(card);
        // The toolbar is added after the card so it is docked first and the card fills what
        // remains.
        page.Controls.Add(bar);

        // Create replaces the committee set; Save sends the edited capacities and venues and then
        // tries to move to step 2.
        create.Click += async (_, _) => await CreateCommitteesAsync();
        saveCaps.Click += async (_, _) => await SaveCapacitiesAsync();
        // Edits stay in memory until Save is pressed; OnCommitteeCellEdited validates them and
        // mirrors them into _committees.
        _committeeGrid.CellEndEdit += (_, e) => OnCommitteeCellEdited(e.RowIndex, e.ColumnIndex);
        return page;
    }

    /// <summary>
    /// Loads committees into _committees, rebuilds the grid, pre-fills the count box, then
    /// refreshes the capacity balance.
    /// </summary>
    private async System.Threading.Tasks.Task LoadCommitteesAsync()
    {
        // Raising one of these events mid-bind fires programmatic handlers
        // (e.g. a unit-picker reload) before all combo items exist.
        _loading = true;
        try
        {
            // A new context per load; it is disposed when the try block ends.
            await using var db = _dbFactory();
            // If this throws, _committees keeps its previous contents and the grid is not rebuilt.
            _committees = await _serviceFactory(db).GetCommitteesAsync();
            BindCommittees();
            // Only pre-fill the count once committees already exist, so the
            // first page load doesn't imply "create 0 committees".
            if (_committees.Count > 0)
                _committeeCount.Text = _committees.Count.ToString();
        }
        catch (Exception ex) { Note("تعذّر تحميل اللجان: " + ex.Message, error: true); }
        finally { _loading = false; }

        // Runs after the finally block, so _loading is already cleared, and it runs even when
        // loading failed, using whatever _committees holds.
        await UpdateCapacityBalanceAsync();
    }

    /// <summary>
    /// Columns are recreated on every bind; OnCommitteeCellEdited relies on their order: 0 name
    /// (read-only), 1 capacity, 2 venue.
    /// </summary>
    private void BindCommittees()
    {
        _committeeGrid.Columns.Clear();
        _committeeGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Name", HeaderText = "اللجنة", ReadOnly = true, FillWeight = 220f });
        _committeeGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Capacity", HeaderText = "السعة", FillWeight = 90f });
        _committeeGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Venue", HeaderText = "المقرّ", FillWeight = 260f });

        // Rows are added in list order so grid row i and _committees[i] refer to the same
        // committee.
        _committeeGrid.Rows.Clear();
        foreach (var c in _committees)
            _committeeGrid.Rows.Add(c.Name, c.Capacity, c.Venue ?? "");
    }

    /// <summary>
    /// Copies a finished cell edit into _committees. A bad capacity restores the stored value and
    /// shows a warning, while a venue is taken as typed.
    /// </summary>
    private void OnCommitteeCellEdited(int row, int column)
    {
        // Skips header rows, which report -1, and any row without a matching list entry.
        if (row < 0 || row >= _committees.Count) return;
        var cell = _committeeGrid.Rows[row].Cells[column];

        if (column == 1)
        {
            // Grid cells have no digit filter, so text such as "12a", an empty cell or "-3" all
            // reach this check and restore the stored capacity.
            if (!int.TryParse(cell.Value?.ToString(), out var cap) || cap < 0)
            {
                cell.Value = _committees[row].Capacity;
                Note("سعة اللجنة تُكتب أرقاماً فقط.", warning: true);
                return;
            }
            // Records are replaced with a modified copy rather than changed in place; nothing
            // reaches the database until SaveCapacitiesAsync.
            _committees[row] = _committees[row] with { Capacity = cap };
            // Not awaited; each accepted capacity edit queries the active-student count again to
            // redraw the balance.
            _ = UpdateCapacityBalanceAsync();
        }
        else if (column == 2)
        {
            // A cleared venue cell with a null value stores a null Venue, which BindCommittees
            // shows as an empty string.
            _committees[row] = _committees[row] with { Venue = cell.Value?.ToString() };
        }
    }

    /// <summary>
    /// Compares the database count of active students with the in-memory capacity total. For
    /// example, 300 students and 280 seats give diff 20, shown in red as 20 seats short; 310 seats
    /// give diff -10, shown as 10 over. Only an exact match is green.
    /// </summary>
    private async System.Threading.Tasks.Task UpdateCapacityBalanceAsync()
    {
        try
        {
            await using var db = _dbFactory();
            var service = _serviceFactory(db);
            // Only the student count comes from the database; the capacity total is the unsaved
            // list, so the label tracks edits before they are saved.
            var active = await service.CountActiveStudentsAsync();
            var total = _committees.Sum(c => c.Capacity);
            var diff = active - total;

            // With no active students the warning is shown whatever the capacity total is.
            if (active == 0)
            {
                _capacityBalance.Text = "لا يوجد طلاب مستمرون — استورد كشوف نور أولاً.";
                _capacityBalance.ForeColor = ThemeManager.Current.Warning;
            }
            else
            {
                _capacityBalance.Text =
                    $"الطلاب المستمرون: {active}    " +
                    $"مجموع السعات: {total}    " +
                    (diff == 0 ? "مطابق ✓" :
                     diff > 0 ? $"ينقص {diff} مقعداً" : $"يزيد {-diff} مقعداً");
                _capacityBalance.ForeColor = diff == 0
                    ? ThemeManager.Current.Success
                    : ThemeManager.Current.Danger;
            }
        }
        catch (Exception ex) { _capacityBalance.Text = "تعذّر حساب الأعداد: " + ex.Message; }
    }

    /// <summary>
    /// Validates the count, asks for confirmation, asks the service to create that many committees,
    /// then reloads step 1.
    /// </summary>
    private async System.Threading.Tasks.Task CreateCommitteesAsync()
    {
        // Empty text, zero and numbers too large for int all fail here, since TryParse rejects
        // overflow.
        if (!int.TryParse(_committeeCount.Text.Trim(), out var count) || count <= 0)
        {
            Note("اكتب عدد اللجان بالأرقام.", warning: true);
            return;
        }

        // The dialog uses danger styling only when committees already exist and would be replaced.
        if (!SrDialog.Confirm(FindForm(), "إنشاء اللجان",
            $"سيُنشأ {count} لجنة بأسماء جاهزة.",
            "سيُمسح أي توزيع أو أرقام جلوس سابقة، لأنها مبنية على اللجان الحالية.",
            danger: _committees.Count > 0))
            return;

        await using var db = _dbFactory();
        // On failure the current grid and list stay as they were.
        var result = await _serviceFactory(db).CreateCommitteesAsync(count);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        // Reloading rebinds the grid, resets the count box and recomputes the balance for the new
        // committees.
        await LoadCommitteesAsync();
        Note($"أُنشئت {count} لجنة. حدّد الآن سعة كل لجنة.", success: true);
    }

    /// <summary>
    /// Sends the whole in-memory list, venues included, then requests step 2.
    /// </summary>
    private async System.Threading.Tasks.Task SaveCapacitiesAsync()
    {
        await using var db = _dbFactory();
        var result = await _serviceFactory(db).SaveCapacitiesAsync(_committees);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        Note("حُفظت السعات. انتقل إلى الخطوة الثانية.", success: true);
        // GoToStepAsync re-checks the saved capacities, so a save whose total still mismatches the
        // student count lands back on step 1 with a warning.
        await GoToStepAsync(1);
    }

    // endregion

    // region: step 2 — distribution

    private DistributionUnitKind Kind =>
        _unitKind.SelectedItem is UnitKindItem k ? k.Kind : DistributionUnitKind.ByGrade;

    /// <summary>
    /// Its selection sets Kind, which steps 2 and 3 both pass to the service; with nothing selected
    /// Kind falls back to ByGrade.
    /// </summary>
    private SrComboBox _unitKind;
    /// <summary>
    /// Holds DistributionUnit objects from _units, displayed by their Title.
    /// </summary>
    private SrComboBox _unitPicker;
    private SrLabel _unitBalance;
    /// <summary>
    /// Its rows line up one-to-one with _allocations, and only column 4 (count from this unit) is
    /// editable.
    /// </summary>
    private SrDataGridView _allocationGrid;
    private List<UnitAllocationRow> _allocations = [];
    /// <summary>
    /// Shared by step 2's picker and step 3's seat grid; LoadUnitsAsync, LoadSeatGridAsync and
    /// ComputeSeatStartsAsync each replace it.
    /// </summary>
    private List<DistributionUnit> _units = [];

    /// <summary>
    /// Builds the step-2 panel: kind and unit pickers with auto-fill, save and clear buttons above
    /// the allocation card.
    /// </summary>
    private Panel BuildStep2()
    {
        _unitKind = NewCombo("وحدة التوزيع", 190);
        _unitKind.Items.Add(new UnitKindItem(DistributionUnitKind.ByGrade, "بالصف الدراسي"));
        _unitKind.Items.Add(new UnitKindItem(DistributionUnitKind.ByClassroom, "بالفصل"));

        _unitPicker = NewCombo("اختر الوحدة", 300);
        // Shows each DistributionUnit by its Title property.
        _unitPicker.DisplayMember = "Title";

        _unitBalance = new SrLabel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Role = SrTextRole.Bodysmall,
            AutoSize = false,
            Height = 34,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
        };
        _allocationGrid = NewGrid();

        var bar = new PageToolbar();
        bar.Controls.Add(_unitKind);
        bar.Controls.Add(_unitPicker);
        var autoFill = bar.AddButton("توزيع تلقائي", SrIcon.Loop, SrButtonVariant.Outlined, AccentRole.Accent);
        var save = bar.AddButton("حفظ التوزيع", SrIcon.Save);
        var clear = bar.AddButton("مسح التوزيع", SrIcon.Delete, SrButtonVariant.Outlined, AccentRole.Danger);

        var card = new SrCard
        {
            Title = "توزيع طلاب الوحدة على اللجان",
            Subtitle = "يجب توزيع طلاب الوحدة كاملين قبل الحفظ",
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(12, 64, 12, 12),
        };
        // The Fill grid goes in first so the balance label docks at the top.
        card.Controls.Add(_allocationGrid);
        card.Controls.Add(_unitBalance);

        var page = new Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
            Visible = false,
        };
        page.Controls.Add(card);
        page.Controls.Add(bar);

        // Changing the kind reloads the unit list; changing the unit reloads that unit's
        // allocation rows.
        _unitKind.SelectedIndexChanged += async (_, _) => await LoadUnitsAsync();
        _unitPicker.SelectedIndexChanged += async (_, _) => await LoadUnitAllocationsAsync();
        // Auto-fill changes only the in-memory rows and grid; saving is a separate click.
        autoFill.Click += (_, _) => AutoFillUnit();
        save.Click += async (_, _) => await SaveUnitAsync();
        clear.Click += async (_, _) => await ClearDistributionAsync();
        _allocationGrid.CellEndEdit += (_, e) => OnAllocationCellEdited(e.RowIndex, e.ColumnIndex);
        return page;
    }

    /// <summary>
    /// Fetches units of the current Kind, refills the picker keeping the previous unit where
    /// possible, then loads that unit's allocations.
    /// </summary>
    private async System.Threading.Tasks.Task LoadUnitsAsync()
    {
        if (_loading) return;

        // Keeping the flag set while the picker is refilled stops its SelectedIndexChanged handler
        // from loading allocations for each intermediate selection; one load runs after the
        // finally block.
        _loading = true;
        try
        {
            await using var db = _dbFactory();
            _units = await _serviceFactory(db).GetUnitsAsync(Kind);

            // Remembers the selected unit's Id; 0 when nothing is selected.
            var previous = _unitPicker.SelectedItem is DistributionUnit cur ? cur.Id : 0;
            _unitPicker.Items.Clear();
            foreach (var u in _units) _unitPicker.Items.Add(u);

            // If the old unit is gone, FindIndex returns -1 and Math.Max turns it into 0, so the
            // first unit is selected.
            var index = _units.FindIndex(u => u.Id == previous);
            if (_unitPicker.Items.Count > 0)
                _unitPicker.SelectedIndex = Math.Max(0, index);
        }
        catch (Exception ex) { Note("تعذّر تحميل الوحدات: " + ex.Message, error: true); }
        finally { _loading = false; }

        // Runs once the flag is cleared, so it loads allocations for whatever the picker now
        // shows.
        await LoadUnitAllocationsAsync();
    }

    /// <summary>
    /// Fetches the selected unit's per-committee rows and rebuilds the allocation grid with them.
    /// </summary>
    private async System.Threading.Tasks.Task LoadUnitAllocationsAsync()
    {
        if (_loading) return;
        // With no unit selected, the grid and _allocations keep their previous contents.
        if (_unitPicker.SelectedItem is not DistributionUnit unit) return;

        try
        {
            await using var db = _dbFactory();
            _allocations = await _serviceFactory(db).GetUnitAllocationsAsync(Kind, unit.Id);
        }
        catch (Exception ex) { Note("تعذّر تحميل التوزيع: " + ex.Message, error: true); return; }

        // Column order is fixed: committee, capacity, seats used by other units, free seats, count
        // from this unit (index 4, the only editable one).
        _allocationGrid.Columns.Clear();
        _allocationGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Committee", HeaderText = "اللجنة", ReadOnly = true, FillWeight = 200f });
        _allocationGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Capacity", HeaderText = "سعتها", ReadOnly = true, FillWeight = 80f });
        _allocationGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Others", HeaderText = "شغلها غيرها", ReadOnly = true, FillWeight = 110f });
        _allocationGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Free", HeaderText = "المتاح", ReadOnly = true, FillWeight = 80f });
        _allocationGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Count", HeaderText = "من هذه الوحدة", FillWeight = 120f });

        _allocationGrid.Rows.Clear();
        foreach (var a in _allocations)
            _allocationGrid.Rows.Add(a.CommitteeName, a.Capacity, a.UsedByOtherUnits, a.FreeCapacity, a.StudentCount);

        // Recomputes the unit total after every rebind, so the label matches the rows just loaded.
        UpdateUnitBalance();
    }

    /// <summary>
    /// Accepts a non-negative count for one committee that fits its free seats, otherwise restores
    /// the previous value with a warning.
    /// </summary>
    private void OnAllocationCellEdited(int row, int column)
    {
        // Ignores edits to any column but the editable count column and rows outside the list.
        if (column != 4 || row < 0 || row >= _allocations.Count) return;
        var cell = _allocationGrid.Rows[row].Cells[column];
        var a = _allocations[row];

        if (!int.TryParse(cell.Value?.ToString(), out var v) || v < 0)
        {
            cell.Value = a.StudentCount;
            Note("العدد يُكتب أرقاماً فقط.", warning: true);
            return;
        }
        // Checked per committee against the FreeCapacity loaded with the row: with 12 free, typing
        // 15 is refused and 12 is accepted. Whether the unit total matches is shown only by the
        // balance label.
        if (v > a.FreeCapacity)
        {
            cell.Value = a.StudentCount;
            Note($"«{a.CommitteeName}» لا تتّسع لأكثر من {a.FreeCapacity}.", warning: true);
            return;
        }
        // Stored in memory only; SaveUnitAsync sends the list.
        _allocations[row] = a with { StudentCount = v };
        UpdateUnitBalance();
    }

    /// <summary>
    /// Compares the unit's student count with the sum of this unit's rows. For example, 95 students
    /// with 90 placed shows 5 left; with 100 placed it shows 5 extra. Green only at an exact match.
    /// </summary>
    private void UpdateUnitBalance()
    {
        if (_unitPicker.SelectedItem is not DistributionUnit unit) return;
        var assigned = _allocations.Sum(a => a.StudentCount);
        var diff = unit.StudentCount - assigned;

        _unitBalance.Text =
            $"طلاب «{unit.Title}»: {unit.StudentCount}    " +
            $"وُزّع: {assigned}    " +
            (diff == 0 ? "مكتمل ✓" : diff > 0 ? $"بقي {diff}" : $"زاد {-diff}");
        _unitBalance.ForeColor = diff == 0 ? ThemeManager.Current.Success : ThemeManager.Current.Danger;
    }

    /// <summary>
    /// Distributes the unit's students into committees in grid order until
    /// either the students or the free seats run out. Intentionally greedy —
    /// the result is shown for review, not saved blindly.
    /// </summary>
    private void AutoFillUnit()
    {
        if (_unitPicker.SelectedItem is not DistributionUnit unit) return;

        var remaining = unit.StudentCount;
        for (var i = 0; i < _allocations.Count; i++)
        {
            // For example, 70 students and free seats 30, 30, 30 give 30, 30, 10; with free seats
            // 20, 20 the rows get 20, 20 and 30 students are left over.
            var put = Math.Min(remaining, _allocations[i].FreeCapacity);
            _allocations[i] = _allocations[i] with { StudentCount = put };
            // Writes the grid cell directly rather than rebinding, relying on grid row i matching
            // _allocations[i].
            _allocationGrid.Rows[i].Cells[4].Value = put;
            remaining -= put;
        }
        UpdateUnitBalance();
        // Success colour only when every student is placed; otherwise the warning colour and the
        // leftover count.
        Note(remaining > 0
            ? $"بقي {remaining} طالباً بلا مقعد. راجع سعات اللجان."
            : "وُزّعت الوحدة. اضغط «حفظ التوزيع».", success: remaining == 0, warning: remaining > 0);
    }

    /// <summary>
    /// Sends the selected unit's rows to the service for validation and saving, then reloads the
    /// units to report which are still incomplete.
    /// </summary>
    private async System.Threading.Tasks.Task SaveUnitAsync()
    {
        if (_unitPicker.SelectedItem is not DistributionUnit unit) return;

        await using var db = _dbFactory();
        var result = await _serviceFactory(db).SaveUnitAllocationsAsync(Kind, unit.Id, _allocations);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        // The reload refreshes each unit's IsComplete and keeps the same unit selected, so its
        // saved rows are shown again.
        await LoadUnitsAsync();
        // The message gives the number of incomplete units but names at most three of them.
        var remaining = _units.Where(u => !u.IsComplete).ToList();
        Note(remaining.Count == 0
            ? "اكتمل توزيع كل الوحدات. انتقل إلى الخطوة الثالثة."
            : $"حُفظ «{unit.Title}». بقيت {remaining.Count} وحدة: " +
              string.Join("، ", remaining.Take(3).Select(u => u.Title)),
            success: true);
    }

    /// <summary>
    /// After confirmation, asks the service to clear every unit's distribution, then reloads step
    /// 2.
    /// </summary>
    private async System.Threading.Tasks.Task ClearDistributionAsync()
    {
        if (!SrDialog.Confirm(FindForm(), "مسح التوزيع",
            "سيُمسح توزيع كل الوحدات على اللجان، ومعه أرقام الجلوس.",
            "اللجان وسعاتها تبقى كما هي.", danger: true))
            return;

        await using var db = _dbFactory();
        var result = await _serviceFactory(db).ClearDistributionAsync();
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        // Reloading refreshes the picker and the current unit's rows, which now show the cleared
        // state.
        await LoadUnitsAsync();
        Note("مُسح التوزيع.", success: true);
    }

    // endregion

    // region: step 3 — seat numbering

    private SrComboBox _seatMode;
    /// <summary>
    /// Starting number for sequential mode, limited to typed digits; it starts with the default
    /// that ComputeSeatStartsAsync also falls back to.
    /// </summary>
    private SrTextBox _sequentialStart;
    private SrComboBox _orderMode;
    private SrDataGridView _seatGrid;

    /// <summary>
    /// Builds the step-3 panel: numbering mode and start, compute, ordering mode, reorder and apply
    /// buttons above the seat-start grid.
    /// </summary>
    private Panel BuildStep3()
    {
        _seatMode = NewCombo("طريقة الترقيم", 260);
        _seatMode.Items.Add(new SeatModeItem(SeatStartMode.Sequential, "متسلسل من أول وحدة"));
        _seatMode.Items.Add(new SeatModeItem(SeatStartMode.PerUnit, "مدى مستقل لكل صف"));

        _sequentialStart = new SrTextBox
        {
            PlaceholderText = "بداية الترقيم",
            Text = "1001",
            Width = 110,
            Height = 38,
            Margin = new System.Windows.Forms.Padding(0, 0, 8, 8),
        };
        NumericOnly(_sequentialStart);

        _orderMode = NewCombo("ترتيب الطلاب", 230);
        _orderMode.Items.Add(new OrderModeItem(StudentOrderMode.Arabic, "هجائي (ar-SA)"));
        _orderMode.Items.Add(new OrderModeItem(StudentOrderMode.MoeSchool, "ترتيب نور"));

        _seatGrid = NewGrid();

        var bar = new PageToolbar();
        bar.Controls.Add(_seatMode);
        bar.Controls.Add(_sequentialStart);
        // Buttons sit next to the inputs they use: compute after mode and start, reorder after the
        // ordering combo.
        var compute = bar.AddButton("احسب البدايات", SrIcon.Play, SrButtonVariant.Outlined, AccentRole.Accent);
        bar.Controls.Add(_orderMode);
        var reorder = bar.AddButton("رتّب الطلاب", SrIcon.Sort, SrButtonVariant.Outlined, AccentRole.Info);
        var apply = bar.AddButton("اعتماد أرقام الجلوس", SrIcon.Done);

        var card = new SrCard
        {
            Title = "بدايات أرقام الجلوس",
            Subtitle = "يمكن تعديل أي بداية يدوياً قبل الاعتماد",
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(12, 64, 12, 12),
        };
        card.Controls.Add(_seatGrid);

        var page = new Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
            Visible = false,
        };
        page.Controls.Add(card);
        page.Controls.Add(bar);

        compute.Click += async (_, _) => await ComputeSeatStartsAsync();
        reorder.Click += async (_, _) => await ReorderAsync();
        apply.Click += async (_, _) => await ApplySeatsAsync();
        _seatGrid.CellEndEdit += (_, e) => OnSeatCellEdited(e.RowIndex, e.ColumnIndex);
        return page;
    }

    /// <summary>
    /// Reloads the units for the current Kind, with their stored seat starts, into _units and
    /// rebinds the seat grid.
    /// </summary>
    private async System.Threading.Tasks.Task LoadSeatGridAsync()
    {
        await using var db = _dbFactory();
        _units = await _serviceFactory(db).GetUnitsAsync(Kind);
        BindSeatGrid();
    }

    /// <summary>
    /// Rebuilds the four seat columns from _units; only column 2 (start) can be edited.
    /// </summary>
    private void BindSeatGrid()
    {
        _seatGrid.Columns.Clear();
        _seatGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Unit", HeaderText = "الوحدة", ReadOnly = true, FillWeight = 260f });
        _seatGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Count", HeaderText = "عدد الطلاب", ReadOnly = true, FillWeight = 110f });
        _seatGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "Start", HeaderText = "بداية الجلوس", FillWeight = 120f });
        _seatGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        { Name = "End", HeaderText = "نهايته", ReadOnly = true, FillWeight = 110f });

        _seatGrid.Rows.Clear();
        foreach (var u in _units)
        {
            // A start of 0 means not yet assigned, so the end shows "—". For example, start 1001
            // with 40 students ends at 1040.
            var end = u.SeatStart > 0 ? u.SeatStart + u.StudentCount - 1 : 0;
            _seatGrid.Rows.Add(u.Title, u.StudentCount,
                u.SeatStart, end > 0 ? end.ToString() : "—");
        }
    }

    /// <summary>
    /// Accepts a positive start for one unit, stores it in _units and recomputes that row's end;
    /// other values restore the previous start with a warning.
    /// </summary>
    private void OnSeatCellEdited(int row, int column)
    {
        if (column != 2 || row < 0 || row >= _units.Count) return;
        var cell = _seatGrid.Rows[row].Cells[column];

        if (!int.TryParse(cell.Value?.ToString(), out var v) || v <= 0)
        {
            cell.Value = _units[row].SeatStart;
            Note("بداية رقم الجلوس تُكتب أرقاماً فقط.", warning: true);
            return;
        }
        _units[row] = _units[row] with { SeatStart = v };
        // For example, a start of 2001 for a 25-student unit shows an end of 2025. Ranges of
        // different units are not compared here.
        _seatGrid.Rows[row].Cells[3].Value = (v + _units[row].StudentCount - 1).ToString();
    }

    /// <summary>
    /// Asks the service to compute starts for the chosen mode and replaces _units and the grid with
    /// the result, which stays unsaved until Apply.
    /// </summary>
    private async System.Threading.Tasks.Task ComputeSeatStartsAsync()
    {
        var mode = _seatMode.SelectedItem is SeatModeItem m ? m.Mode : SeatStartMode.Sequential;
        // An empty, zero or unparseable start silently becomes 1001.
        if (!int.TryParse(_sequentialStart.Text.Trim(), out var start) || start <= 0) start = 1001;

        await using var db = _dbFactory();
        var result = await _serviceFactory(db).ComputeSeatStartsAsync(Kind, mode, start);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        // From here on, manual edits change these returned units, and ApplySeatsAsync saves them.
        _units = result.Value!;
        BindSeatGrid();
        Note(mode == SeatStartMode.Sequential
            ? $"أرقام متصلة من {start}. يمكنك تعديل أي بداية قبل الاعتماد."
            : "لكل صف مدى مستقل. يمكنك تعديل أي بداية قبل الاعتماد.", success: true);
    }

    /// <summary>
    /// Asks the service to reorder students of the current Kind with the chosen method;
    /// result.Value is the number of students reordered. The seat grid is not changed.
    /// </summary>
    private async System.Threading.Tasks.Task ReorderAsync()
    {
        var mode = _orderMode.SelectedItem is OrderModeItem m ? m.Mode : StudentOrderMode.Arabic;

        await using var db = _dbFactory();
        var result = await _serviceFactory(db).ReorderStudentsAsync(Kind, mode);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        Note(mode == StudentOrderMode.Arabic
            ? $"رُتّب {result.Value} طالباً هجائياً بالثقافة السعودية (الهمزات محفوظة)."
            : $"رُتّب {result.Value} طالباً بترتيب نور.", success: true);
    }

    /// <summary>
    /// Saves the starts in _units first, then applies seat numbers, both on one service and
    /// context, so the numbering uses any manual edits. If the save fails, nothing is applied.
    /// </summary>
    private async System.Threading.Tasks.Task ApplySeatsAsync()
    {
        await using var db = _dbFactory();
        var service = _serviceFactory(db);

        var save = await service.SaveSeatStartsAsync(Kind, _units);
        if (save.IsFailure) { Note(save.Error, error: true); return; }

        var result = await service.ApplySeatNumbersAsync(Kind);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        // Reloads starts from the database so the grid shows what was stored.
        await LoadSeatGridAsync();
        SrDialog.Success(FindForm(), "اكتمل ترقيم الجلوس",
            $"رُقّم {result.Value!.StudentsNumbered} طالباً على {result.Value.CommitteesUsed} لجنة.",
            "يمكنك الآن طباعة كشوف اللجان وبطاقات الدخول من شاشة التقارير.");
        Note($"رُقّم {result.Value.StudentsNumbered} طالباً.", success: true);
    }

    // endregion

    // region: steps and shared helpers

    private async System.Threading.Tasks.Task GoToStepAsync(int index)
    {
        // A tab clicked mid-load goes back to the step still shown.
        if (_loading) { ShowStep(_step3.Visible ? 2 : _step2.Visible ? 1 : 0); return; }

        // Step 1 needs every committee's capacity before distribution can
        // start, and step 3 needs a finished distribution.
        await using (var db = _dbFactory())
        {
            // One short-lived context serves both checks and is disposed before the step is shown.
            var service = _serviceFactory(db);
            // Both step 2 and step 3 need complete capacities, so clicking tab 3 with a mismatched
            // total lands on step 1, not step 2.
            if (index >= 1 && !await service.CapacitiesAreCompleteAsync())
            {
                Note("أكمل الخطوة الأولى: مجموع السعات يجب أن يساوي عدد الطلاب المستمرين.", warning: true);
                ShowStep(0);
                return;
            }
            // Checked for the Kind currently chosen in step 2.
            if (index == 2 && !await service.DistributionIsCompleteAsync(Kind))
            {
                Note("أكمل الخطوة الثانية: بقيت وحدات لم تُوزَّع بالكامل.", warning: true);
                ShowStep(1);
                return;
            }
        }

        // Data loads after the panel is shown; step 1 is not reloaded here, since OnActivatedAsync
        // and the step-1 buttons do that.
        ShowStep(index);

        if (index == 1) await LoadUnitsAsync();
        else if (index == 2) await LoadSeatGridAsync();
    }

    /// <summary>
    /// Shows exactly one panel and keeps the tab strip in step; the index check avoids selecting a
    /// tab that is already selected.
    /// </summary>
    private void ShowStep(int index)
    {
        _step1.Visible = index == 0;
        _step2.Visible = index == 1;
        _step3.Visible = index == 2;
        if (_steps.SelectedIndex != index) _steps.SelectedIndex = index;
    }

    /// <summary>
    /// Combo item carrying an enum value; ToString supplies the text the combo displays.
    /// </summary>
    private sealed record UnitKindItem(DistributionUnitKind Kind, string Title)
    {
        public override string ToString() => Title;
    }

    private sealed record SeatModeItem(SeatStartMode Mode, string Title)
    {
        public override string ToString() => Title;
    }

    private sealed record OrderModeItem(StudentOrderMode Mode, string Title)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Shared look for the toolbar combos: fixed height and a margin matching the text boxes.
    /// </summary>
    private static SrComboBox NewCombo(string placeholder, int width) => new()
    {
        PlaceholderText = placeholder,
        Width = width,
        Height = 38,
        Margin = new System.Windows.Forms.Padding(0, 0, 8, 8),
    };

    /// <summary>
    /// The grid as a whole is editable, so each column's ReadOnly flag decides which cells can
    /// change; blocking row adds and deletes keeps row count equal to the backing list.
    /// </summary>
    private static SrDataGridView NewGrid() => new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        ReadOnly = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
        EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystrokeOrF2,
    };

    private static void NumericOnly(SrTextBox box) =>
        box.KeyPress += (_, e) =>
        {
            // Control characters such as backspace still pass, so the box can be cleared; any
            // other non-digit keystroke is swallowed.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
        };

    /// <summary>
    /// When several flags are set, error wins over warning, and warning over success; with none set
    /// the normal text colour is used.
    /// </summary>
    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? ThemeManager.Current.Danger
                          : warning ? ThemeManager.Current.Warning
                          : success ? ThemeManager.Current.Success
                          : ThemeManager.Current.TextPrimary;
    }

    // endregion
}
