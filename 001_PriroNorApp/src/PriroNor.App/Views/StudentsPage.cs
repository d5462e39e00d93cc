/*
 * Shows students from a database in a grid that can be filtered, sorted and exported to Excel.
 * Each load opens a new context from the factory and disposes it when done. The filters cascade
 * from school to system, then to grade and section, then to classroom. The `_suspendReload` flag
 * stops a refill of one list from firing the change handlers of the others. Typing in the search
 * box and changing the other filters go through a debounced reload that cancels any earlier
 * pending one.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services;

namespace PriroNor.App.Views;

/// <summary>الطلاب — شاشة رئيسية لعرض الطلاب وتصفيتهم وتصدير بياناتهم.</summary>
public sealed class StudentsPage : SrPage
{
    /// <summary>
    /// Called once for each load or refill, so no context lives longer than a single operation.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;

    private readonly SrTextBox _search;
    private readonly SrComboBox _schoolFilter;
    private readonly SrComboBox _systemFilter;
    private readonly SrComboBox _gradeFilter;
    private readonly SrComboBox _sectionFilter;
    private readonly SrComboBox _classroomFilter;
    private readonly SrComboBox _sortMode;
    private readonly CheckBox _showWithdrawn;

    private readonly SrDataGridView _grid;
    private readonly SrLabel _summary;
    private readonly SrButton _export;

    /// <summary>
    /// Belongs to the newest pending debounced reload. QueueReload cancels it and replaces it on
    /// each call.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// True while filter lists are being refilled. Fill changes SelectedIndex, which would
    /// otherwise start nested refills and reloads, so the handlers and QueueReload return early
    /// while it is set.
    /// </summary>
    private bool _suspendReload;

    public StudentsPage(Func<PriroNorDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        PageTitle = "الطلاب";
        PageDescription = "تصفية وعرض الطلاب حسب المدرسة والنظام والصف والقسم والفصل";

        var toolbar = new PageToolbar();
        _search = toolbar.AddSearch("ابحث بالاسم أو رقم الهوية…", 240);
        _schoolFilter = toolbar.AddFilter("كل المدارس", 200);
        _systemFilter = toolbar.AddFilter("كل الأنظمة", 150);
        _gradeFilter = toolbar.AddFilter("كل الصفوف", 160);
        _sectionFilter = toolbar.AddFilter("كل الأقسام", 150);
        _classroomFilter = toolbar.AddFilter("كل الفصول", 120);
        _sortMode = toolbar.AddFilter("الترتيب", 170);
        _sortMode.Items.AddRange(new object[]
        {
            new SortItem(StudentSortMode.NoorOrder, "ترتيب نور"),
            new SortItem(StudentSortMode.Alphabetical, "هجائي"),
            new SortItem(StudentSortMode.SeatNumber, "رقم الجلوس")
        });
        // Index 0 is NoorOrder, which falls to the default arm of Sort.
        _sortMode.SelectedIndex = 0;
        _showWithdrawn = new CheckBox
        {
            Text = "إظهار المطويّ قيدهم",
            Checked = false,
            AutoSize = true,
            Margin = new Padding(0, 10, 10, 8)
        };
        toolbar.Controls.Add(_showWithdrawn);
        var refresh = toolbar.AddButton("تحديث", SrIcon.Refresh);
        _export = toolbar.AddButton("تصدير Excel", SrIcon.FileExcel, accent: AccentRole.Secondary);

        _grid = new SrDataGridView { Dock = DockStyle.Fill };
        _summary = new SrLabel
        {
            Dock = DockStyle.Bottom,
            Role = SrTextRole.Small,
            AutoSize = false,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft
        };

        var card = new SrCard { Dock = DockStyle.Fill, Padding = new Padding(14) };
        card.Controls.Add(_grid);
        card.Controls.Add(_summary);

        Controls.Add(card);
        Controls.Add(toolbar);

        // School and system changes rebuild the lists that depend on them. A grade change rebuilds
        // only classrooms. Section, classroom, sort, withdrawn and search changes go straight to
        // the debounced reload.
        _search.InnerTextBox.TextChanged += (_, _) => QueueReload();
        _schoolFilter.SelectedIndexChanged += async (_, _) => await OnSchoolChangedAsync();
        _systemFilter.SelectedIndexChanged += async (_, _) => await OnSystemChangedAsync();
        _gradeFilter.SelectedIndexChanged += async (_, _) => await OnGradeChangedAsync();
        _sectionFilter.SelectedIndexChanged += (_, _) => QueueReload();
        _classroomFilter.SelectedIndexChanged += (_, _) => QueueReload();
        _sortMode.SelectedIndexChanged += (_, _) => QueueReload();
        _showWithdrawn.CheckedChanged += (_, _) => QueueReload();
        refresh.Click += async (_, _) => await ReloadFiltersAndDataAsync();
        _export.Click += OnExportClicked;
    }

    /// <summary>
    /// Rebuilds every filter list and the grid each time the page is activated. Fill keeps any
    /// selection that still exists.
    /// </summary>
    public override Task OnActivatedAsync(CancellationToken ct = default) => ReloadFiltersAndDataAsync(ct);

    private async Task ReloadFiltersAndDataAsync(CancellationToken ct = default)
    {
        // The flag is cleared in finally, and ReloadAsync runs after it, so the grid still loads
        // with the current selections even if filter loading failed.
        _suspendReload = true;
        try
        {
            await using var db = _dbFactory();

            // Takes schools from the students themselves, so only schools that have students are
            // listed. The Arabic ordering is applied in memory after the query.
            var schools = await db.Students.AsNoTracking().Where(s => s.School != null)
                .Select(s => new FilterItem(s.SchoolId, s.School!.Name))
                .Distinct().ToListAsync(ct);
            Fill(_schoolFilter, "كل المدارس", schools.OrderBy(s => s.Label, ArabicNameComparer.Instance).ToList());

            await LoadDependentFiltersAsync(db, ct);
        }
        catch (Exception ex)
        {
            _summary.Text = "تعذّر تحميل قوائم التصفية: " + ex.Message;
        }
        finally
        {
            _suspendReload = false;
        }

        await ReloadAsync(ct);
    }

    /// <summary>الفصول المحصورة في المدرسة والنظام والصف المختارين.</summary>
    private async Task LoadClassroomsAsync(PriroNorDbContext db, CancellationToken ct)
    {
        // A selected Id of 0 means "all", so that level adds no predicate.
        var scoped = db.Students.AsNoTracking();
        int schoolId = Selected(_schoolFilter);
        int systemId = Selected(_systemFilter);
        int gradeId = Selected(_gradeFilter);
        if (schoolId > 0)
            scoped = scoped.Where(s => s.SchoolId == schoolId);
        if (systemId > 0)
            scoped = scoped.Where(s => s.EduSystemId == systemId);
        if (gradeId > 0)
            scoped = scoped.Where(s => s.GradeId == gradeId);
        var q = scoped.Where(s => s.Classroom != null);

        var items = await q.Select(s => new FilterItem(s.ClassroomId!.Value, s.Classroom!.Name))
            .Distinct().ToListAsync(ct);
        // Classroom names that parse as integers come first in numeric order, for example "2"
        // before "10". Other names get int.MaxValue, so they follow and are ordered by the Arabic
        // comparer.
        Fill(_classroomFilter, "كل الفصول",
            items.OrderBy(x => int.TryParse(x.Label, out var n) ? n : int.MaxValue)
                .ThenBy(x => x.Label, ArabicNameComparer.Instance).ToList());
    }

    private async Task OnSchoolChangedAsync()
    {
        // Returns during a programmatic refill. Sets the flag itself so its own refill does not
        // re-enter this handler or the others.
        if (_suspendReload) return;
        _suspendReload = true;
        try
        {
            await using var db = _dbFactory();
            await LoadDependentFiltersAsync(db, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _summary.Text = "تعذّر تحميل قوائم التصفية: " + ex.Message;
        }
        finally
        {
            _suspendReload = false;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Reruns the whole dependent refill, including the system list. Fill keeps the chosen system
    /// by Id, so the selection survives.
    /// </summary>
    private async Task OnSystemChangedAsync()
    {
        if (_suspendReload) return;
        _suspendReload = true;
        try
        {
            await using var db = _dbFactory();
            await LoadDependentFiltersAsync(db, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _summary.Text = "تعذّر تحميل قوائم التصفية: " + ex.Message;
        }
        finally
        {
            _suspendReload = false;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Grade narrows only the classroom list. The section list is left as it was.
    /// </summary>
    private async Task OnGradeChangedAsync()
    {
        if (_suspendReload) return;
        _suspendReload = true;
        try
        {
            await using var db = _dbFactory();
            await LoadClassroomsAsync(db, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _summary.Text = "تعذّر تحميل قوائم التصفية: " + ex.Message;
        }
        finally
        {
            _suspendReload = false;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Order matters here. The system list is filled first, and Selected then reads the selection
    /// after Fill. If the old system is not in the new school, it falls back to 0, so grades and
    /// sections cover every system in that school. Classrooms come last because they read the new
    /// grade selection.
    /// </summary>
    private async Task LoadDependentFiltersAsync(PriroNorDbContext db, CancellationToken ct)
    {
        int schoolId = Selected(_schoolFilter);

        var inSchool = db.Students.AsNoTracking();
        if (schoolId > 0)
            inSchool = inSchool.Where(s => s.SchoolId == schoolId);

        var systems = await inSchool.Where(s => s.EduSystem != null)
            .Select(s => new FilterItem(s.EduSystemId!.Value, s.EduSystem!.Name))
            .Distinct().ToListAsync(ct);
        var systemItems = systems.OrderBy(x => x.Label, ArabicNameComparer.Instance).ToList();
        Fill(_systemFilter, "كل الأنظمة", systemItems);

        int systemId = Selected(_systemFilter);
        var scoped = inSchool;
        if (systemId > 0)
            scoped = scoped.Where(s => s.EduSystemId == systemId);

        var grades = await scoped.Where(s => s.Grade != null)
            .Select(s => new { s.GradeId, Name = s.Grade!.Name, s.Grade!.SortOrder })
            .Distinct().ToListAsync(ct);
        // Grades follow Grade.SortOrder, not their names. SortOrder is part of the projection so
        // it is still available after Distinct.
        var gradeItems = grades.OrderBy(x => x.SortOrder)
            .Select(g => new FilterItem(g.GradeId!.Value, g.Name)).ToList();

        var sections = await scoped.Where(s => s.Section != null)
            .Select(s => new FilterItem(s.SectionId!.Value, s.Section!.Name))
            .Distinct().ToListAsync(ct);
        var sectItems = sections.OrderBy(x => x.Label, ArabicNameComparer.Instance).ToList();

        Fill(_gradeFilter, "كل الصفوف", gradeItems);
        Fill(_sectionFilter, "كل الأقسام", sectItems);

        await LoadClassroomsAsync(db, ct);
    }

    /// <summary>
    /// Rebuilds the list with an "all" entry of Id 0 at index 0 and reselects the previous Id if it
    /// is still present. For example, if Id 7 was selected and now sits at index 3, index 3 is
    /// selected. If it is gone, index 0 is selected.
    /// </summary>
    private static void Fill(SrComboBox combo, string allLabel, List<FilterItem> items)
    {
        int prev = (combo.SelectedItem as FilterItem)?.Id ?? 0;
        combo.Items.Clear();
        combo.Items.Add(new FilterItem(0, allLabel));
        foreach (var item in items) combo.Items.Add(item);
        int idx = 0;
        for (int i = 1; i < combo.Items.Count; i++)
            if (combo.Items[i] is FilterItem fi && fi.Id == prev) { idx = i; break; }
        combo.SelectedIndex = idx;
    }

    /// <summary>
    /// Returns 0 both for the "all" entry and when nothing is selected. Callers treat only values
    /// above 0 as a filter.
    /// </summary>
    private static int Selected(SrComboBox combo) => (combo.SelectedItem as FilterItem)?.Id ?? 0;

    /// <summary>
    /// Debounce: each call cancels the previous token, so only the last change within 280 ms
    /// reaches ReloadAsync. The same token is passed on, so a newer change also cancels a query
    /// that is already running.
    /// </summary>
    private void QueueReload()
    {
        if (_suspendReload) return;
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(280, token);
                // Catches a cancellation that arrives just as the delay finishes, which Task.Delay
                // would not throw for.
                if (token.IsCancellationRequested) return;
                // The delay runs on a pool thread. BeginInvoke moves the reload onto the UI thread
                // because ReloadAsync touches controls, and it needs a window handle to exist.
                if (IsHandleCreated)
                    BeginInvoke(async () => await ReloadAsync(token));
            }
            catch (TaskCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// Applies each non-zero filter. It hides inactive students unless the checkbox is ticked,
    /// matches the trimmed search term as a substring of the name, national ID or barcode, and
    /// returns at most 10000 rows. A cancellation exits silently. Other errors are shown in the
    /// summary.
    /// </summary>
    private async Task ReloadAsync(CancellationToken ct = default)
    {
        try
        {
            _summary.Text = "جارٍ التحميل…";
            await using var db = _dbFactory();

            var q = db.Students.AsNoTracking();

            int schoolId = Selected(_schoolFilter);
            if (schoolId > 0) q = q.Where(s => s.SchoolId == schoolId);
            int systemId = Selected(_systemFilter);
            if (systemId > 0) q = q.Where(s => s.EduSystemId == systemId);
            int gradeId = Selected(_gradeFilter);
            if (gradeId > 0) q = q.Where(s => s.GradeId == gradeId);
            int sectionId = Selected(_sectionFilter);
            if (sectionId > 0) q = q.Where(s => s.SectionId == sectionId);
            int classroomId = Selected(_classroomFilter);
            if (classroomId > 0) q = q.Where(s => s.ClassroomId == classroomId);

            if (!_showWithdrawn.Checked)
                q = q.Where(s => s.IsActive);

            string term = _search.Text.Trim();
            if (term.Length > 0)
            {
                q = q.Where(s => s.FullName.Contains(term) || s.NationalId.Contains(term)
                                 || (s.Barcode != null && s.Barcode.Contains(term)));
            }

            // A missing system, grade, section or classroom becomes an empty string, and a missing
            // grade gets GradeOrder 0.
            var rows = await q.Select(s => new StudentRow(
                s.SortOrder, s.NationalId, s.FullName,
                s.School!.Name,
                s.EduSystem != null ? s.EduSystem.Name : "",
                s.Grade != null ? s.Grade.Name : "",
                s.Grade != null ? s.Grade.SortOrder : 0,
                s.Section != null ? s.Section.Name : "",
                s.Classroom != null ? s.Classroom.Name : "",
                s.Nationality, s.SeatNumber, s.EnrollmentStatus, s.RegistrationStatus)
            ).Take(10000).ToListAsync(ct);

            var sorted = Sort(rows);
            BindGrid(sorted);

            // Counts the whole Students table and ignores every filter and the withdrawn flag. So
            // 40 matching rows out of 500 students shows "40 of 500", and hitting the cap can show
            // "10000 of 12500".
            int total = await db.Students.CountAsync(ct);
            _summary.Text = sorted.Count == total ? $"إجمالي الطلاب: {total}" : $"معروض {sorted.Count} من {total}";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _summary.Text = "تعذّر تحميل الطلاب: " + ex.Message;
        }
    }

    /// <summary>
    /// Alphabetical sorts by school, grade order, classroom, then name. SeatNumber puts students
    /// without a seat last through int.MaxValue. Any other mode sorts by school, grade, classroom,
    /// then the stored Order.
    /// </summary>
    private List<StudentRow> Sort(List<StudentRow> rows)
    {
        return (_sortMode.SelectedItem as SortItem)?.Mode switch
        {
            StudentSortMode.Alphabetical => rows
                .OrderBy(r => r.School, ArabicNameComparer.Instance)
                .ThenBy(r => r.GradeOrder)
                .ThenBy(r => r.Classroom, ArabicNameComparer.Instance)
                .ThenBy(r => r.FullName, ArabicNameComparer.Instance)
                .ToList(),

            StudentSortMode.SeatNumber => rows
                .OrderBy(r => r.SeatNumber ?? int.MaxValue)
                .ThenBy(r => r.FullName, ArabicNameComparer.Instance)
                .ToList(),

            _ => rows
                .OrderBy(r => r.School, ArabicNameComparer.Instance)
                .ThenBy(r => r.GradeOrder)
                .ThenBy(r => r.Classroom, ArabicNameComparer.Instance)
                .ThenBy(r => r.Order).ToList()
        };
    }

    /// <summary>
    /// Columns are looked up by StudentRow property names. If the grid produced no columns, no
    /// headers are set.
    /// </summary>
    private void BindGrid(List<StudentRow> rows)
    {
        _grid.DataSource = rows;
        if (_grid.Columns.Count == 0) return;
        Header("NationalId", "رقم الهوية", 100);
        Header("FullName", "اسم الطالب", 210);
        Header("School", "المدرسة", 150);
        Header("System", "النظام", 80);
        Header("Grade", "الصف", 96);
        Header("Section", "القسم", 96);
        Header("Classroom", "الفصل", 54);
        Header("SeatNumber", "الجلوس", 62);
        Header("EnrollmentStatus", "سجل الطالب", 106);
        Header("RegistrationStatus", "حالة القيد", 78);
        // These stay in the row only for sorting and are not shown.
        foreach (var hidden in new[] { "Order", "GradeOrder", "Nationality" })
            if (_grid.Columns.Contains(hidden)) _grid.Columns[hidden].Visible = false;
    }

    /// <summary>
    /// Skips unknown columns without error. The width serves as both the minimum width and the fill
    /// weight, so columns share extra space in proportion to it.
    /// </summary>
    private void Header(string name, string caption, int width)
    {
        if (!_grid.Columns.Contains(name)) return;
        _grid.Columns[name].HeaderText = caption;
        _grid.Columns[name].MinimumWidth = width;
        _grid.Columns[name].FillWeight = width;
    }

    private void OnExportClicked(object? sender, EventArgs e)
    {
        // Exports only what the grid currently shows, after filtering, the 10000-row cap and
        // sorting.
        if (_grid.Rows.Count == 0)
        {
            SrDialog.Warning(FindForm(), "لا توجد بيانات", "لا توجد صفوف معروضة لتصديرها. غيّر التصفية أو استورد بيانات أولاً.");
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Filter = "ملف Excel (*.xlsx)|*.xlsx",
            FileName = $"الطلاب-{DateTime.Now:yyyy-MM-dd}.xlsx"
        };
        // Cancelling the dialog ends the export without writing anything.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            GridExporter.ToExcel(_grid, dlg.FileName, "الطلاب");
            SrDialog.Success(FindForm(), "تم التصدير", $"صُدِّر {_grid.Rows.Count} طالباً.", dlg.FileName);
        }
        catch (Exception ex)
        {
            SrDialog.Error(FindForm(), "تعذّر التصدير", ex.Message);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes only the current token source.
        if (disposing) _searchCts?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Property names double as grid column names in BindGrid. Renaming one makes Header skip that
    /// column without any error.
    /// </summary>
    private sealed record StudentRow(int Order, string NationalId, string FullName, string School,
        string System, string Grade, int GradeOrder, string Section, string Classroom,
        string? Nationality, int? SeatNumber, string EnrollmentStatus, string RegistrationStatus);

    /// <summary>عنصر في قائمة تصفية.</summary>
    private sealed record FilterItem(int Id, string Label)
    {
        /// <summary>
        /// The combo box shows this label. Id is used only for lookups.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record SortItem(StudentSortMode Mode, string Label)
    {
        public override string ToString() => Label;
    }

    private enum StudentSortMode { NoorOrder, Alphabetical, SeatNumber }
}
