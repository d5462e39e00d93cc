/*
 * A WinForms page for keeping teachers and what they teach. Activation loads the subject and
 * classroom lists, then the teacher grid. Picking a grid row copies that teacher into the top
 * toolbar and loads their assignments into the lower grid. `_editingId` decides whether Save adds
 * or updates, and it gates Assign. `_binding` mutes the selection handler while grids are rebuilt.
 * Each data action opens its own context from the factory, calls a service, reports through `Note`
 * and then reloads the grid.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services;
using PriroNor.Services.Import;

namespace PriroNor.App.Views;

/// <summary>
/// Teachers plus what they teach: each teacher carries a weekly load and a set
/// of assignments (subject → possibly one classroom).
/// </summary>
public sealed class TeachersPage : SrPage
{
    /// <summary>
    /// Each call yields a new context; every caller disposes it with `await using`, so no context
    /// outlives one action.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    /// <summary>
    /// Builds a `TeacherService` over whichever context it is given; AssignAsync and UnassignAsync
    /// reuse one context for both their write and the follow-up read.
    /// </summary>
    private readonly Func<PriroNorDbContext, TeacherService> _serviceFactory;
    private readonly Func<PriroNorDbContext, TeacherImportService> _importFactory;

    /// <summary>
    /// `numeric: true` makes NewBox drop typed keys other than digits and control characters.
    /// </summary>
    private readonly SrTextBox _civilId = NewBox("رقم الهوية", 130, numeric: true);
    private readonly SrTextBox _name = NewBox("اسم المعلّم", 240);
    private readonly SrTextBox _jobTitle = NewBox("المسمّى الوظيفي", 160);
    private readonly SrTextBox _phone = NewBox("الجوال", 130);
    private readonly System.Windows.Forms.CheckBox _isActive = new()
    {
        Text = "على رأس العمل",
        AutoSize = true,
        Checked = true,
        Margin = new System.Windows.Forms.Padding(0, 10, 16, 0),
    };
    /// <summary>
    /// Master grid; each row's Tag holds the `TeacherRow` it shows, which OnTeacherSelectedAsync
    /// and DeleteAsync look up in `_teachers`.
    /// </summary>
    private readonly SrDataGridView _grid = NewGrid();

    // ── assignments of the selected teacher ─────────────────────────
    private readonly SrDataGridView _assignments = NewGrid();
    /// <summary>
    /// Built in the constructor rather than inline, alongside the assignment toolbar they are added
    /// to.
    /// </summary>
    private readonly SrComboBox _subject;
    private readonly SrComboBox _classroom;
    private readonly SrTextBox _periods;

    /// <summary>
    /// Single status line; every message goes through `Note`, so a later Note replaces an earlier
    /// one.
    /// </summary>
    private readonly SrLabel _status;
    /// <summary>
    /// 0 means no teacher is loaded, so Save adds a new one and Assign refuses. Any other value is
    /// the Id of the teacher in the form, used by Save to update and by Assign to target.
    /// </summary>
    private int _editingId;
    /// <summary>
    /// True while code rebuilds or clears `_grid`, so SelectionChanged events raised by that work
    /// are ignored instead of loading a teacher.
    /// </summary>
    private bool _binding;

    /// <summary>
    /// Teachers from the last reload; grid row Tags come from this list, and IndexOf matches a Tag
    /// against it.
    /// </summary>
    private List<TeacherRow> _teachers = [];
    /// <summary>
    /// Assignments behind the lower grid, in the same order as its rows.
    /// </summary>
    private List<AssignmentRow> _rows = [];

    public TeachersPage(
        Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, TeacherService> serviceFactory,
        Func<PriroNorDbContext, TeacherImportService> importFactory)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;
        _importFactory = importFactory;

        PageTitle = "المعلّمون";
        PageDescription = "بيانات المعلّمين وإسناد المواد والفصول إليهم";

        var toolbar = new PageToolbar();
        toolbar.Controls.Add(_civilId);
        toolbar.Controls.Add(_name);
        toolbar.Controls.Add(_jobTitle);
        toolbar.Controls.Add(_phone);
        toolbar.Controls.Add(_isActive);
        var save = toolbar.AddButton("حفظ", SrIcon.Save, SrButtonVariant.Primary, AccentRole.Primary);
        var fresh = toolbar.AddButton("جديد", SrIcon.Add, SrButtonVariant.Secondary, AccentRole.Info);
        var delete = toolbar.AddButton("حذف", SrIcon.Remove, SrButtonVariant.Secondary, AccentRole.Danger);
        var template = toolbar.AddButton("إنشاء قالب", SrIcon.Import, SrButtonVariant.Tonal, AccentRole.Gold);
        var import = toolbar.AddButton("استيراد من ملف", SrIcon.Download, SrButtonVariant.Secondary, AccentRole.Gold);

        var master = new SrCard
        {
            Title = "المعلّمون",
            Subtitle = "اختر معلّماً لعرض إسناداته وتعديل بياناته",
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(12, 64, 12, 12),
        };
        master.Controls.Add(_grid);

        _subject = NewCombo("المادة", 220);
        _classroom = NewCombo("الفصل", 220);
        _periods = NewBox("حصص أسبوعية", 120, numeric: true);

        var assignToolbar = new PageToolbar();
        assignToolbar.Controls.Add(_subject);
        assignToolbar.Controls.Add(_classroom);
        assignToolbar.Controls.Add(_periods);
        var assign = assignToolbar.AddButton("إسناد", SrIcon.Plus, SrButtonVariant.Secondary, AccentRole.Primary);
        var unassign = assignToolbar.AddButton("إلغاء الإسناد", SrIcon.Cancel, SrButtonVariant.Secondary, AccentRole.Danger);

        var detail = new SrCard
        {
            Title = "إسنادات المعلّم",
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Height = 300,
            Padding = new System.Windows.Forms.Padding(12, 52, 12, 12),
        };
        detail.Controls.Add(_assignments);
        detail.Controls.Add(assignToolbar);

        _status = new SrLabel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Role = SrTextRole.Caption,
            AutoSize = false,
            Height = 44,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "اكتب رقم هوية المعلّم واسمه ثم اضغط حفظ.",
        };

        // Master is added first and sits at the front of the z-order, so WinForms docks it last
        // and it fills the space left after detail, status and toolbar.
        Controls.Add(master);
        Controls.Add(detail);
        Controls.Add(_status);
        Controls.Add(toolbar);

        save.Click += async (_, _) => await SaveAsync();
        fresh.Click += (_, _) => ClearForm();
        delete.Click += async (_, _) => await DeleteAsync();
        assign.Click += async (_, _) => await AssignAsync();
        unassign.Click += async (_, _) => await UnassignAsync();
        template.Click += (_, _) => WriteTemplate();
        import.Click += async (_, _) => await ImportAsync();
        // SelectionChanged also fires when rows are cleared or re-added, hence the `_binding`
        // guard in the handler.
        _grid.SelectionChanged += async (_, _) => await OnTeacherSelectedAsync();
    }

    public override async System.Threading.Tasks.Task OnActivatedAsync(CancellationToken ct = default)
    {
        // Lookups load before teachers; the two are independent, and a lookup failure is caught,
        // so the teacher grid still loads.
        await LoadLookupsAsync(ct);
        await ReloadAsync(ct);
    }

    /// <summary>
    /// Fills both combo boxes. Subjects are active only, ordered by Code and shown as "Code —
    /// Name". Classrooms follow an Id 0 entry.
    /// </summary>
    private async Task LoadLookupsAsync(CancellationToken ct = default)
    {
        try
        {
            await using var db = _dbFactory();

            var subjects = await db.Subjects
                .AsNoTracking()
                .Where(s => s.IsActive)
                .OrderBy(s => s.Code)
                .Select(s => new Lookup(s.Id, s.Code.ToString() + " — " + s.Name))
                .ToListAsync(ct);

            _subject.Items.Clear();
            foreach (var s in subjects)
            {
                _subject.Items.Add(s);
            }

            // With no active subjects, SelectedIndex stays -1, and AssignAsync then warns instead
            // of calling the service.
            if (_subject.Items.Count > 0)
            {
                _subject.SelectedIndex = 0;
            }

            // "All classes" first, then each classroom by grade order;
            // numeric classroom names are ordered numerically below.
            var classrooms = await db.Classrooms
                .AsNoTracking()
                .Select(c => new
                {
                    c.Id,
                    Title = c.Grade.Name + " / " + c.Name,
                    c.Grade.SortOrder,
                    c.Name,
                })
                .ToListAsync(ct);

            _classroom.Items.Clear();
            // Id 0 is not a classroom; AssignAsync turns any Id <= 0 into a null classroom,
            // meaning the whole grade.
            _classroom.Items.Add(new Lookup(0, "الصف كاملاً"));
            // Sorting runs in memory after ToListAsync, where int.TryParse can run. For names
            // "10", "2" and "B" in one grade the order is 2, 10, B, because non-numeric names get
            // int.MaxValue and go last.
            foreach (var c in classrooms
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => int.TryParse(c.Name, out var n) ? n : int.MaxValue)
                .Select(c => new Lookup(c.Id, c.Title))
                .ToList())
            {
                _classroom.Items.Add(c);
            }

            _classroom.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // The error is shown, but any list already cleared above stays empty.
            Note("تعذّر تحميل المواد والفصول: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Rebuilds the teacher grid's columns and rows from the service, then empties the assignment
    /// grid. It does not reset `_editingId`, so after an update the form still edits the same
    /// teacher.
    /// </summary>
    private async Task ReloadAsync(CancellationToken ct = default)
    {
        // Set before Rows.Clear, which changes the selection and would otherwise trigger
        // OnTeacherSelectedAsync partway through the rebuild.
        _binding = true;
        try
        {
            await using var db = _dbFactory();
            _teachers = await _serviceFactory(db).GetAllAsync(ct);

            _grid.Columns.Clear();
            AddColumn(_grid, "CivilId", "رقم الهوية", 120);
            AddColumn(_grid, "Name", "الاسم", 260);
            AddColumn(_grid, "Job", "المسمّى", 150);
            AddColumn(_grid, "Phone", "الجوال", 120);
            AddColumn(_grid, "Count", "إسنادات", 80);
            AddColumn(_grid, "Periods", "نصاب", 80);
            AddColumn(_grid, "Active", "على رأس العمل", 110);

            _grid.Rows.Clear();
            foreach (var t in _teachers)
            {
                _grid.Rows[_grid.Rows.Add(
                    t.CivilId,
                    t.FullName,
                    t.JobTitle ?? "",
                    t.Phone ?? "",
                    t.AssignmentCount,
                    t.WeeklyPeriods,
                    t.IsActive ? "نعم" : "لا")].Tag = t;
            }

            // Leaves no row selected, so DeleteAsync needs a fresh pick even though the form
            // fields may still hold a teacher.
            _grid.ClearSelection();
            _grid.CurrentCell = null;
            // Callers that report success call Note after ReloadAsync, replacing this count
            // message.
            Note($"{_teachers.Count} معلّماً.");
        }
        catch (Exception ex)
        {
            Note("تعذّر تحميل المعلّمين: " + ex.Message, error: true);
        }
        finally
        {
            _binding = false;
        }

        // Runs even when loading failed, so stale assignments never sit under a rebuilt grid.
        // AssignAsync and UnassignAsync query the assignments again afterwards.
        _rows = [];
        BindAssignments();
    }

    private async Task OnTeacherSelectedAsync()
    {
        // Skips events raised by ReloadAsync or ClearForm.
        if (_binding)
        {
            return;
        }

        // With no current row the Tag is null, and IndexOf returns -1, so the handler exits
        // without touching the form.
        var index = _teachers.IndexOf(_grid.CurrentRow?.Tag as TeacherRow);
        if (index < 0 || index >= _teachers.Count)
        {
            return;
        }

        var teacher = _teachers[index];
        // Set before the await, so a newer pick overwrites it and the check below can spot a stale
        // load.
        _editingId = teacher.Id;
        _civilId.Text = teacher.CivilId;
        _name.Text = teacher.FullName;
        _jobTitle.Text = teacher.JobTitle ?? string.Empty;
        _phone.Text = teacher.Phone ?? string.Empty;
        _isActive.Checked = teacher.IsActive;

        await using var db = _dbFactory();
        var rows = await _serviceFactory(db).GetAssignmentsAsync(teacher.Id);
        // A later pick moved the form on: this load is no longer the teacher shown.
        if (_editingId != teacher.Id) return;
        _rows = rows;
        BindAssignments();

        Note($"تُحرَّر بيانات «{teacher.FullName}». اضغط «جديد» لإضافة معلّم.");
    }

    /// <summary>
    /// Recreates the assignment columns and one row per `_rows` item, tagging each row so
    /// UnassignAsync can find its assignment.
    /// </summary>
    private void BindAssignments()
    {
        _assignments.Columns.Clear();
        AddColumn(_assignments, "Subject", "المادة", 220);
        AddColumn(_assignments, "Classroom", "الفصل", 220);
        AddColumn(_assignments, "Periods", "حصص أسبوعية", 120);

        _assignments.Rows.Clear();
        foreach (var r in _rows)
        {
            _assignments.Rows[_assignments.Rows.Add(r.SubjectName, r.ClassroomName, r.WeeklyPeriods)].Tag = r;
        }

        _assignments.ClearSelection();
        _assignments.CurrentCell = null;
    }

    /// <summary>
    /// Puts the form into add mode: `_editingId` 0, empty fields and Active checked, with
    /// assignments and grid selection cleared.
    /// </summary>
    private void ClearForm()
    {
        _editingId = 0;
        _civilId.Text = string.Empty;
        _name.Text = string.Empty;
        _jobTitle.Text = string.Empty;
        _phone.Text = string.Empty;
        _isActive.Checked = true;
        _rows = [];
        BindAssignments();
        // Guards ClearSelection so the selection handler does not reload a teacher into the form
        // being cleared.
        _binding = true;
        _grid.ClearSelection();
        _grid.CurrentCell = null;
        _binding = false;
        _civilId.Focus();
        Note("معلّم جديد: اكتب رقم هويته واسمه.");
    }

    /// <summary>
    /// Adds when `_editingId` is 0 and updates otherwise; on failure the service's error is shown
    /// and the form keeps its input.
    /// </summary>
    private async Task SaveAsync()
    {
        await using var db = _dbFactory();
        var service = _serviceFactory(db);

        string done;
        if (_editingId == 0)
        {
            var added = await service.AddAsync(_civilId.Text, _name.Text, _jobTitle.Text, _phone.Text, null, _isActive.Checked);

            if (added.IsFailure)
            {
                Note(added.Error, error: true);
                return;
            }

            // The message is built before ClearForm, which empties `_name`.
            done = $"أُضيف «{_name.Text.Trim()}».";
            ClearForm();
        }
        else
        {
            var updated = await service.UpdateAsync(
                _editingId, _civilId.Text, _name.Text, _jobTitle.Text, _phone.Text, null, _isActive.Checked);

            if (updated.IsFailure)
            {
                Note(updated.Error, error: true);
                return;
            }

            done = $"حُفظت بيانات «{_name.Text.Trim()}».";
        }

        // Reload comes first because it writes its own count message, which the success note then
        // replaces.
        await ReloadAsync();
        Note(done, success: true);
    }

    private async Task DeleteAsync()
    {
        // Uses the grid's current row, not `_editingId`, so a teacher must be selected in the grid
        // even when the form shows one.
        var index = _teachers.IndexOf(_grid.CurrentRow?.Tag as TeacherRow);
        if (index < 0 || index >= _teachers.Count)
        {
            Note("اختر معلّماً من الجدول أولاً.", warning: true);
            return;
        }

        var teacher = _teachers[index];
        if (!SrDialog.Confirm(FindForm(), "حذف معلّم", $"سيُحذف «{teacher.FullName}».",
                "المعلّم الذي له إسنادات لا يُحذف — أوقف تفعيله إن ترك المدرسة.", danger: true))
        {
            return;
        }

        await using var db = _dbFactory();
        var removed = await _serviceFactory(db).DeleteAsync(teacher.Id);

        // A refusal from the service is shown as an error, and the form and grid are left as they
        // were.
        if (removed.IsFailure)
        {
            Note(removed.Error, error: true);
            return;
        }

        // Clearing first drops the deleted teacher's Id, so a following Save adds rather than
        // updating a removed record.
        ClearForm();
        await ReloadAsync();
        Note($"حُذف «{teacher.FullName}».", success: true);
    }

    private async Task AssignAsync()
    {
        if (_editingId == 0)
        {
            Note("اختر معلّماً من الجدول أولاً.", warning: true);
            return;
        }

        if (_subject.SelectedItem is not Lookup subject)
        {
            Note("لا توجد مواد. أضف المواد من شاشة «المواد» أولاً.", warning: true);
            return;
        }

        var classroom = _classroom.SelectedItem as Lookup;
        // No selection, or the Id 0 entry, gives a null classroom.
        int? classroomId = classroom is null || classroom.Id <= 0 ? null : classroom.Id;

        // Empty or unparsable text becomes 0: "" gives 0, "4" gives 4, and a value too large for
        // int also gives 0. Whether 0 is accepted is up to the service.
        if (!int.TryParse(_periods.Text.Trim(), out var periods))
        {
            periods = 0;
        }

        await using var db = _dbFactory();
        var added = await _serviceFactory(db).AssignAsync(_editingId, subject.Id, classroomId, periods);

        if (added.IsFailure)
        {
            Note(added.Error, error: true);
            return;
        }

        // Reload refreshes the master grid's count and load columns but empties `_rows`, so the
        // teacher's assignments are read again. `_editingId` is unchanged by the reload.
        await ReloadAsync();
        _rows = await _serviceFactory(db).GetAssignmentsAsync(_editingId);
        BindAssignments();
        Note($"أُسندت «{subject.Title}».", success: true);
    }

    private async Task UnassignAsync()
    {
        // The assignment grid's Tag is matched against `_rows`; no current row gives -1 and a
        // warning.
        var index = _rows.IndexOf(_assignments.CurrentRow?.Tag as AssignmentRow);
        if (index < 0 || index >= _rows.Count)
        {
            Note("اختر إسناداً من جدول الإسنادات أولاً.", warning: true);
            return;
        }

        var row = _rows[index];

        await using var db = _dbFactory();
        var removed = await _serviceFactory(db).RemoveAssignmentAsync(row.Id);

        if (removed.IsFailure)
        {
            Note(removed.Error, error: true);
            return;
        }

        await ReloadAsync();
        // Re-reads for `_editingId`, which still names the teacher whose assignments were shown.
        _rows = await _serviceFactory(db).GetAssignmentsAsync(_editingId);
        BindAssignments();
        Note($"أُلغي إسناد «{row.SubjectName}».", success: true);
    }

    /// <summary>
    /// Asks for a save path, then has `TeacherImport` write the template there; the failure error
    /// or the returned Value is shown.
    /// </summary>
    private void WriteTemplate()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "حفظ قالب بيانات المعلّمين",
            Filter = TeacherImport.FileFilter,
            FileName = "قالب-المعلمين.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };

        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var written = TeacherImport.WriteTemplate(dialog.FileName);
        if (written.IsFailure)
        {
            Note(written.Error, error: true);
            return;
        }

        Note($"أُنشئ القالب: {written.Value}. املأه ثم استورده.", success: true);
    }

    /// <summary>
    /// Runs the import service on the chosen file and summarises the result in a dialog. Any
    /// exception, including one from the service, is caught and shown in the status line.
    /// </summary>
    private async Task ImportAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "اختر ملف بيانات المعلّمين",
            Filter = TeacherImport.FileFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };

        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        try
        {
            await using var db = _dbFactory();
            var outcome = await _importFactory(db).ImportAsync(dialog.FileName);

            if (outcome.IsFailure)
            {
                Note(outcome.Error, error: true);
                return;
            }

            var summary = outcome.Value;
            var detail = new System.Text.StringBuilder();
            detail.AppendLine($"أُضيف: {summary.Inserted} معلّماً");
            detail.AppendLine($"حُدِّث: {summary.Updated}");
            detail.AppendLine($"أُسندت مواد: {summary.Assignments}");
            detail.AppendLine($"تُخطّي: {summary.Skipped} سطراً");

            if (summary.UnknownSubjects.Count > 0)
            {
                detail.AppendLine();
                detail.AppendLine("مواد في الملف غير معرَّفة في شاشة المواد:");
                foreach (var s in summary.UnknownSubjects)
                {
                    detail.AppendLine($"  • {s}");
                }

                detail.AppendLine("أضفها ثم أعد الاستيراد ليُسند المعلّمون إليها.");
            }

            if (summary.Issues.Count > 0)
            {
                detail.AppendLine();
                // Only the first 30 issues go into the dialog text, which keeps long lists
                // readable; Issues.Count still decides the dialog type below.
                foreach (var issue in summary.Issues.Take(30))
                {
                    detail.AppendLine(issue);
                }
            }

            // Success needs no issues and no unknown subjects; skipped lines alone still count as
            // success.
            if (summary.Issues.Count == 0 && summary.UnknownSubjects.Count == 0)
            {
                SrDialog.Success(FindForm(), "اكتمل الاستيراد",
                    $"{summary.Inserted + summary.Updated} معلّماً.", detail.ToString());
            }
            else
            {
                SrDialog.Warning(FindForm(), "اكتمل الاستيراد مع ملاحظات",
                    $"{summary.Inserted + summary.Updated} معلّماً.", detail.ToString());
            }

            // Reloads after the summary so the new teachers appear, then replaces the reload's
            // count note with the import total.
            await ReloadAsync();
            Note($"استُورد {summary.Inserted + summary.Updated} معلّماً.", success: true);
        }
        catch (Exception ex)
        {
            Note("تعذّر الاستيراد: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// `width` becomes FillWeight, a relative share under Fill mode, not pixels. In the teacher
    /// grid the weights sum to 920, so Name gets 260/920, about 28% of the width.
    /// </summary>
    private static void AddColumn(System.Windows.Forms.DataGridView grid, string name, string header, int width)
    {
        grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            ReadOnly = true,
            FillWeight = width,
        });
    }

    /// <summary>
    /// Read-only, single, full-row selection, so CurrentRow is the one selected record that the
    /// handlers read Tags from.
    /// </summary>
    private static SrDataGridView NewGrid() => new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
        MultiSelect = false,
        SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,
    };

    private static SrComboBox NewCombo(string placeholder, int width) => new()
    {
        PlaceholderText = placeholder,
        Width = width,
        Height = 38,
        Margin = new System.Windows.Forms.Padding(0, 0, 8, 8),
    };

    private static SrTextBox NewBox(string placeholder, int width, bool numeric = false)
    {
        var box = new SrTextBox { PlaceholderText = placeholder, Width = width, Height = 38, Margin = new System.Windows.Forms.Padding(0, 0, 8, 8) };

        if (numeric)
        {
            // Control characters such as Backspace pass; typing "12a" leaves "12".
            box.KeyPress += (_, e) =>
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                {
                    e.Handled = true;
                }
            };
        }

        return box;
    }

    /// <summary>
    /// Colour priority is error, then warning, then success, then normal text. Passing both error
    /// and success gives the Danger colour.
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

    /// <summary>
    /// ToString returns Title, which is what the combo boxes display; handlers read Id from
    /// SelectedItem.
    /// </summary>
    private sealed record Lookup(int Id, string Title)
    {
        public override string ToString() => Title;
    }
}
