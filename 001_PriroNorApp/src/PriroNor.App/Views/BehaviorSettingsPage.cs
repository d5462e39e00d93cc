/*
 * Edits the behaviour rules (stages, violation degrees, violation types, remedial actions and
 * positive practices) in one editable grid whose columns are rebuilt for each tab. Loading
 * cascades: ReloadStagesAsync refills the stage list, then ReloadDegreesAsync refills the degree
 * list for that stage and the remote flag, then ReloadGridAsync fills the grid for the tab and the
 * selected stage or degree. Each step opens its own context from the factory and disposes it. The
 * shared _binding flag marks changes made by code, so combo events don't start a second reload and
 * grid edits aren't recorded. _dirty collects the rows the user changed, and SaveAsync sends only
 * those.
 */
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Services.Behavior;

namespace PriroNor.App.Views;

/// <summary>
/// إعدادات لائحة السلوك: المراحل، ودرجات المخالفات، والمخالفات، والإجراءات العلاجية،
/// والممارسات الإيجابية — تُحرَّر في الجدول مباشرة ثم تُحفظ.
/// </summary>
public sealed class BehaviorSettingsPage : SrPage
{
    /// <summary>
    /// Indexes of the tabs, in the order the AddTab calls below add them. Tab is compared with
    /// these values, so reordering the tabs means reordering these too.
    /// </summary>
    private const int Stages = 0, Degrees = 1, Types = 2, Actions = 3, Positive = 4;

    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly Func<PriroNorDbContext, BehaviorService> _serviceFactory;
    private readonly Func<PriroNorDbContext, BehaviorSeeder> _seederFactory;

    private readonly SrTabStrip _tabs;
    private readonly SrComboBox _stage;
    private readonly CheckBox _remote;
    private readonly SrComboBox _degree;
    private readonly SrButton _deleteType;
    private readonly SrDataGridView _grid;
    private readonly SrLabel _status;
    /// <summary>
    /// Rows whose cells the user changed since the last load. It is cleared on every grid reload,
    /// so unsaved edits are dropped when the tab, stage or degree changes.
    /// </summary>
    private readonly HashSet<DataGridViewRow> _dirty = [];
    /// <summary>
    /// True while the code itself fills the combos or the grid. The handlers check it so they
    /// ignore the change events this produces.
    /// </summary>
    private bool _binding;

    public BehaviorSettingsPage(Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, BehaviorService> serviceFactory,
        Func<PriroNorDbContext, BehaviorSeeder> seederFactory)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;
        _seederFactory = seederFactory;
        PageTitle = "إعدادات المخالفات";
        PageDescription = "لائحة السلوك والمواظبة: الدرجات والمخالفات والإجراءات والممارسات الإيجابية";

        _tabs = new SrTabStrip { Dock = DockStyle.Top };
        _tabs.AddTab("المراحل", SrIcon.Building);
        _tabs.AddTab("الدرجات", SrIcon.Sort);
        _tabs.AddTab("المخالفات", SrIcon.Warning);
        _tabs.AddTab("الإجراءات العلاجية", SrIcon.Checklist);
        _tabs.AddTab("الممارسات الإيجابية", SrIcon.Check);

        var bar = new PageToolbar();
        _stage = bar.AddFilter("المرحلة", 200);
        _remote = new CheckBox { Text = "التعليم عن بُعد", AutoSize = true, Margin = new Padding(0, 10, 16, 0) };
        bar.Controls.Add(_remote);
        _degree = bar.AddFilter("الدرجة", 280);
        var save = bar.AddButton("حفظ التعديلات", SrIcon.Save, SrButtonVariant.Primary, AccentRole.Success);
        _deleteType = bar.AddButton("حذف المخالفة", SrIcon.Trash, SrButtonVariant.Secondary, AccentRole.Danger);
        var restore = bar.AddButton("استعادة اللائحة الافتراضية", SrIcon.Wand, SrButtonVariant.Ghost);

        _grid = new SrDataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = false,
            AllowUserToAddRows = true,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
        };
        var card = new SrCard
        {
            Title = "اللائحة",
            Subtitle = "عدّل الخانات أو أضف صفاً في آخر الجدول، ثم اضغط «حفظ التعديلات»",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 64, 12, 12),
        };
        card.Controls.Add(_grid);

        _status = new SrLabel
        {
            Dock = DockStyle.Bottom,
            Role = SrTextRole.Hint,
            AutoSize = false,
            Height = 44,
            TextAlign = ContentAlignment.MiddleRight,
        };

        Controls.Add(card);
        Controls.Add(_status);
        Controls.Add(bar);
        Controls.Add(_tabs);

        _tabs.SelectedIndexChanged += async (_, _) => await ReloadGridAsync();
        // Ignored while Fill repopulates the stage list, because ReloadStagesAsync already goes on
        // into ReloadDegreesAsync.
        _stage.SelectedIndexChanged += async (_, _) => { if (!_binding) await ReloadDegreesAsync(); };
        // Not guarded by _binding: nothing here sets the remote flag from code, so every change
        // comes from the user.
        _remote.CheckedChanged += async (_, _) => await ReloadDegreesAsync();
        _degree.SelectedIndexChanged += async (_, _) => { if (!_binding) await ReloadGridAsync(); };
        // Events for RowIndex -1 are ignored. The row object itself is kept, and SaveAsync later
        // skips rows that have since been removed from the grid.
        _grid.CellValueChanged += (_, e) => { if (!_binding && e.RowIndex >= 0) _dirty.Add(_grid.Rows[e.RowIndex]); };
        save.Click += async (_, _) => await SaveAsync();
        _deleteType.Click += async (_, _) => await DeleteTypeAsync();
        restore.Click += async (_, _) => await RestoreDefaultsAsync();
    }

    /// <summary>
    /// Every activation reloads from the stages down. The previous stage and degree stay selected
    /// where their ids still exist.
    /// </summary>
    public override Task OnActivatedAsync(CancellationToken ct = default) => ReloadStagesAsync(ct);

    private int Tab => _tabs.SelectedIndex;
    /// <summary>
    /// 0 means no stage is selected, as when the list is empty. The reload and save steps test for
    /// it.
    /// </summary>
    private int StageId => _stage.SelectedItem is Item s ? s.Id : 0;
    private int DegreeId => _degree.SelectedItem is Item d ? d.Id : 0;

    // ───────────────────────────── data

    private async Task ReloadStagesAsync(CancellationToken ct = default)
    {
        var keep = StageId;
        await using var db = _dbFactory();
        var stages = await _serviceFactory(db).GetStagesAsync(ct);
        Fill(_stage, stages.Select(s => new Item(s.Id, s.Name)), keep);
        await ReloadDegreesAsync(ct);
    }

    private async Task ReloadDegreesAsync(CancellationToken ct = default)
    {
        var keep = DegreeId;
        await using var db = _dbFactory();
        // With no stage, no query is made and the degree list is emptied. That in turn leaves the
        // grid empty on the degree, type and action tabs.
        List<ViolationDegree> degrees = StageId == 0 ? [] : await _serviceFactory(db).GetDegreesAsync(StageId, _remote.Checked, ct);
        Fill(_degree, degrees.Select(d => new Item(d.Id, $"الدرجة {d.Number}: {d.Title}")), keep);
        await ReloadGridAsync(ct);
    }

    private async Task ReloadGridAsync(CancellationToken ct = default)
    {
        // The stage and remote filters apply only to tabs whose rows depend on a stage. The degree
        // filter applies only to types and actions, and deleting only to types.
        _stage.Enabled = _remote.Enabled = Tab is Degrees or Types or Actions;
        _degree.Enabled = Tab is Types or Actions;
        _deleteType.Enabled = Tab == Types;

        _binding = true;
        try
        {
            _dirty.Clear();
            _grid.CurrentCell = null;
            _grid.AllowUserToAddRows = false; // Mono builds the new row from the columns present when it appears
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            // Every tab puts the hidden Id column first. Each Rows.Add therefore passes the id
            // first, then the values in the order of that tab's Columns call.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });

            await using var db = _dbFactory();
            var service = _serviceFactory(db);
            switch (Tab)
            {
                case Stages:
                    Columns(("Name", "المرحلة", 300), ("Sort", "الترتيب", 80));
                    foreach (var s in await service.GetStagesAsync(ct)) _grid.Rows.Add(s.Id, s.Name, s.SortOrder);
                    break;
                case Degrees:
                    Columns(("Number", "رقم الدرجة", 90), ("Title", "العنوان", 300), ("Deduction", "الحسم", 90));
                    if (StageId > 0)
                        foreach (var d in await service.GetDegreesAsync(StageId, _remote.Checked, ct))
                            _grid.Rows.Add(d.Id, d.Number, d.Title, d.DefaultDeduction);
                    break;
                case Types:
                    // On this tab a blank deduction is saved as null, not 0 as on the other tabs.
                    Columns(("Text", "المخالفة", 400), ("Deduction", "الحسم (فارغ = حسم الدرجة)", 120), ("Sort", "الترتيب", 80));
                    if (DegreeId > 0)
                        foreach (var t in await service.GetTypesAsync(DegreeId, ct)) _grid.Rows.Add(t.Id, t.Text, t.Deduction, t.SortOrder);
                    break;
                case Actions:
                    Columns(("Order", "الترتيب", 70), ("Title", "الإجراء", 260), ("Details", "التفاصيل", 300), ("Deduction", "الحسم", 80));
                    if (DegreeId > 0)
                        foreach (var a in await service.GetActionsAsync(DegreeId, ct)) _grid.Rows.Add(a.Id, a.Order, a.Title, a.Details, a.Deduction);
                    break;
                case Positive:
                    Columns(("Text", "الممارسة", 400), ("Points", "الدرجة المضافة", 110), ("Sort", "الترتيب", 80));
                    foreach (var p in await service.GetPositiveActionsAsync(ct)) _grid.Rows.Add(p.Id, p.Text, p.Points, p.SortOrder);
                    break;
            }
            // The placeholder row added here is why the count below subtracts one. If loading
            // fails, adding rows stays switched off.
            _grid.AllowUserToAddRows = true;
            Note($"{_grid.Rows.Count - 1} عنصراً.");
        }
        catch (Exception ex)
        {
            // On a failed load the grid keeps whatever columns and rows were added before the
            // error.
            Note("تعذّر تحميل اللائحة: " + ex.Message, error: true);
        }
        finally
        {
            _binding = false;
        }
    }

    private async Task SaveAsync()
    {
        // Commits the cell being edited, so its value raises CellValueChanged and reaches _dirty
        // before the rows are read.
        _grid.EndEdit();
        // && binds tighter than ||. Degrees need a stage, types and actions need a degree, and
        // stages and positive practices need neither.
        if (Tab is Degrees && StageId == 0 || Tab is Types or Actions && DegreeId == 0)
        {
            Note(Tab == Degrees ? "اختر المرحلة أولاً." : "اختر الدرجة أولاً.", warning: true);
            return;
        }

        var saved = 0;
        var errors = new List<string>();
        await using (var db = _dbFactory())
        {
            var service = _serviceFactory(db);
            // Rows removed from the grid (Index -1) and the empty placeholder are skipped.
            // Ordering by index keeps the error messages in grid order.
            foreach (var row in _dirty.Where(r => r.Index >= 0 && !r.IsNewRow).OrderBy(r => r.Index).ToList())
            {
                // A blank Id reads as 0, which is what rows typed into the placeholder row carry.
                var id = Int(row, "Id");
                // Int turns blank or unreadable numbers into 0, and Dec turns them into null.
                // Degrees, actions and positive practices then use 0, while types pass null on.
                // For example, a degree deduction typed as "abc" is sent as 0.
                Result<int> result = Tab switch
                {
                    Stages => await service.SaveStageAsync(id, CellText(row, "Name"), Int(row, "Sort")),
                    Degrees => await service.SaveDegreeAsync(id, StageId, Int(row, "Number"), CellText(row, "Title"), _remote.Checked, Dec(row, "Deduction") ?? 0),
                    Types => await service.SaveTypeAsync(id, DegreeId, CellText(row, "Text"), Dec(row, "Deduction"), Int(row, "Sort")),
                    Actions => await service.SaveActionAsync(id, DegreeId, Int(row, "Order"), CellText(row, "Title"), CellText(row, "Details"), Dec(row, "Deduction") ?? 0),
                    _ => await service.SavePositiveActionAsync(id, CellText(row, "Text"), Dec(row, "Points") ?? 0, Int(row, "Sort")),
                };
                if (result.IsFailure)
                {
                    errors.Add($"الصف {row.Index + 1}: {result.Error}");
                    continue;
                }
                saved++;
                _binding = true;
                // The returned id is written into the row under _binding, so the write isn't
                // recorded as a new edit. A later save of the same row then passes this id instead
                // of 0.
                row.Cells["Id"].Value = result.Value;
                _binding = false;
                _dirty.Remove(row);
            }
        }

        // الصفوف المرفوضة تبقى في الجدول ليصحّحها المستخدم.
        if (errors.Count > 0)
        {
            Note($"حُفظ {saved}، وتعذّر {errors.Count} — " + string.Join("  ", errors), error: true);
            return;
        }
        // Stage and degree edits change the names shown in the stage and degree lists, so those
        // tabs reload from the stages down. The other tabs only refill the grid.
        if (Tab is Stages or Degrees) await ReloadStagesAsync();
        else await ReloadGridAsync();
        // saved is 0 when no row was dirty, for example when Save is pressed right after loading.
        Note(saved == 0 ? "لا تعديلات لحفظها." : $"حُفظ {saved} عنصراً.", success: saved > 0);
    }

    private async Task DeleteTypeAsync()
    {
        var row = _grid.CurrentRow;
        // A row whose Id is 0 has never been saved, so there is nothing to delete.
        if (Tab != Types || row is null || row.IsNewRow || Int(row, "Id") == 0)
        {
            Note("اختر مخالفة محفوظة من الجدول أولاً.", warning: true);
            return;
        }
        // With danger set, MessageDialog gives the dialog no Enter default, so deleting takes a
        // click on the red button.
        if (!SrDialog.Confirm(FindForm(), "حذف مخالفة", $"ستُحذف «{CellText(row, "Text")}» من اللائحة.",
                "المخالفة المسجّلة على طلاب لا تُحذف.", danger: true))
            return;

        await using (var db = _dbFactory())
        {
            var result = await _serviceFactory(db).DeleteTypeAsync(Int(row, "Id"));
            if (result.IsFailure)
            {
                Note(result.Error!, error: true);
                return;
            }
        }
        await ReloadGridAsync();
        Note("حُذفت المخالفة.", success: true);
    }

    private async Task RestoreDefaultsAsync()
    {
        if (!SrDialog.Confirm(FindForm(), "استعادة اللائحة الافتراضية", "يُعاد ما نقص من اللائحة الافتراضية.",
                "ما أضفته أو عدّلته يبقى كما هو.", danger: false))
            return;

        await using (var db = _dbFactory())
        {
            var result = await _seederFactory(db).RestoreDefaultsAsync();
            if (result.IsFailure)
            {
                Note(result.Error!, error: true);
                return;
            }
        }
        // The seeder may add stages and degrees, so the whole cascade reloads, not just the grid.
        await ReloadStagesAsync();
        Note("استُعيدت اللائحة الافتراضية.", success: true);
    }

    // ───────────────────────────── ui

    private void Columns(params (string Name, string Header, int Weight)[] columns)
    {
        foreach (var (name, header, weight) in columns)
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = weight });
    }

    /// <summary>
    /// Selects the item whose id is keepId if it is present, else the first item, else nothing. For
    /// example, keeping stage 5 after it was deleted falls back to the first stage.
    /// </summary>
    private void Fill(SrComboBox combo, IEnumerable<Item> items, int keepId)
    {
        // Set while the items are swapped, so the combo's SelectedIndexChanged handler doesn't
        // reload in the middle of the fill.
        _binding = true;
        combo.Items.Clear();
        foreach (var item in items) combo.Items.Add(item);
        var keep = combo.Items.Cast<Item>().FirstOrDefault(i => i.Id == keepId);
        combo.SelectedItem = keep ?? (combo.Items.Count > 0 ? combo.Items[0] : null);
        _binding = false;
    }

    /// <summary>
    /// A null cell becomes an empty string, and surrounding spaces are trimmed before the value is
    /// saved or parsed.
    /// </summary>
    private static string CellText(DataGridViewRow row, string column) => row.Cells[column].Value?.ToString()?.Trim() ?? string.Empty;

    private static int Int(DataGridViewRow row, string column) => int.TryParse(CellText(row, column), out var n) ? n : 0;

    /// <summary>
    /// decimal.TryParse follows the current culture, so which decimal separator is accepted depends
    /// on it.
    /// </summary>
    private static decimal? Dec(DataGridViewRow row, string column) => decimal.TryParse(CellText(row, column), out var n) ? n : null;

    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        // When more than one flag is passed, error wins over warning and warning wins over
        // success.
        _status.ForeColor = error ? ThemeManager.Current.Danger
            : warning ? ThemeManager.Current.Warning
            : success ? ThemeManager.Current.Success
            : ThemeManager.Current.TextPrimary;
    }

    private sealed record Item(int Id, string Label)
    {
        /// <summary>
        /// The combo boxes show Label as the item's text.
        /// </summary>
        public override string ToString() => Label;
    }
}
