/*
 * Edits one classroom's weekly timetable and shows teacher and student timetables built from the
 * same stored slots through TimetableService. OnActivatedAsync loads the week settings and the
 * lookup lists. OnViewChangedAsync then fills the target combo for the selected tab, and
 * ReloadGridAsync fetches that target's slots for BuildGrid to lay out as periods by working days.
 * Every action opens its own short-lived DbContext, calls the service, and reports failures
 * through Note. On success it reloads the grid. The actions share _settings, _slots and ViewIndex,
 * and _binding stops reloads while the target combo is being refilled.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Services;
using PriroNor.Services.Timetable;

namespace PriroNor.App.Views;

/// <summary>
/// <para>صفحة جدول الحصص — الجدول يُدخَل مرّة، وجدولا المعلّم والطالب يُشتقّان منه
/// فلا يُصان اثنان منفصلان ولا يتعارضان.</para>
///
/// <para>التبويب الأول «جدول الفصل» شبكة أيامٍ وحصص؛ العمل عليها: اختر فصلاً،
/// ثمّ انقر خانة (يوماً وحصة) لتُسند مادةً ومعلّماً؛ كرّر. الإسناد يُحفظ مباشرة،
/// وإن رفضته الخدمة عُرضت رسالتها.</para>
///
/// <para>التبويبان المشتقّان قراءةٌ فقط لأنّ التحرير من مكانين يكسر المصدر الواحد.
/// «فحص التعارض» يبحث عن معلّمٍ مسنَدٍ لأكثر من فصل في الحصة نفسها.</para>
/// </summary>
public sealed class TimetablePage : SrPage
{
    /// <summary>
    /// Each operation creates a context from this factory and disposes it with await using, so no
    /// context or tracked entity lives across two operations.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    /// <summary>
    /// The service is built around the context just created, so it works only within that one
    /// operation.
    /// </summary>
    private readonly Func<PriroNorDbContext, TimetableService> _serviceFactory;
    private readonly SrTabStrip _views;
    private readonly SrComboBox _scope;
    private readonly SrComboBox _target;
    /// <summary>
    /// Holds the periods-per-day value that SaveWeekAsync parses. It is refilled from the stored
    /// settings each time the lookups load, which discards unsaved edits.
    /// </summary>
    private readonly SrTextBox _periodsPerDay;
    private readonly SrDataGridView _grid;
    /// <summary>
    /// Holds the assignment controls, and OnViewChangedAsync shows it only on the classroom tab.
    /// </summary>
    private readonly Panel _editor;
    private readonly SrComboBox _subject;
    private readonly SrComboBox _teacher;
    private readonly SrTextBox _hall;
    private readonly SrLabel _status;

    /// <summary>
    /// Drives both the grid shape and SelectedCell's mapping back to a day. ReloadGridAsync
    /// replaces it before every BuildGrid, so both use the same settings.
    /// </summary>
    private TimetableSettings _settings = TimetableSettings.Default;
    /// <summary>
    /// Holds the slots last fetched for the current target in the current tab; BuildGrid reads only
    /// this list.
    /// </summary>
    private List<TimetableSlot> _slots = [];
    private List<Lookup> _classrooms = [];
    private List<Lookup> _teachers = [];
    private List<Lookup> _students = [];
    /// <summary>
    /// While true, ReloadGridAsync returns at once, so each Clear/SelectedIndex change made while
    /// refilling _target does not start its own database reload.
    /// </summary>
    private bool _binding;

    public TimetablePage(Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, TimetableService> serviceFactory)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;
        PageTitle = "جدول الحصص";
        PageDescription = "جدول الفصل يُدخَل، وجدولا المعلّم والطالب يُشتقّان منه";

        // The tab order fixes the meaning of ViewIndex used throughout the page: 0 is classroom, 1
        // is teacher and 2 is student.
        _views = new SrTabStrip { Dock = DockStyle.Top };
        _views.AddTab("جدول الفصل", SrIcon.Calendar);
        _views.AddTab("جدول المعلّم", SrIcon.TeacherAccount);
        _views.AddTab("جدول الطالب", SrIcon.Family);

        _scope = NewCombo("العرض", width: 150);
        _target = NewCombo("اختر", width: 300);
        _periodsPerDay = new SrTextBox
        {
            PlaceholderText = "حصص اليوم",
            Width = 110,
            Height = 38,
            Margin = new Padding(0, 0, 8, 8)
        };
        NumericOnly(_periodsPerDay);

        PageToolbar toolbar = new();
        toolbar.Controls.Add(_target);
        toolbar.Controls.Add(_periodsPerDay);
        SrButton save = toolbar.AddButton("حفظ الأسبوع", SrIcon.Save, SrButtonVariant.Secondary, AccentRole.Primary);
        SrButton conflicts = toolbar.AddButton("فحص التعارض", SrIcon.Warning, SrButtonVariant.Secondary, AccentRole.Warning);
        SrButton load = toolbar.AddButton("النصاب", SrIcon.Reports, SrButtonVariant.Ghost, AccentRole.Primary);
        SrButton clear = toolbar.AddButton("مسح الجدول", SrIcon.Delete, SrButtonVariant.Secondary, AccentRole.Danger);

        // The grid is read-only, so a click only sets CurrentCell; assignments go through the
        // editor bar, which reads that cell.
        _grid = new SrDataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            MultiSelect = false
        };
        _grid.RowTemplate.Height = 46;

        SrCard card = new()
        {
            Title = "الجدول الأسبوعي",
            Subtitle = "انقر خانة في جدول الفصل لإسناد مادة ومعلّم",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 64, 12, 12)
        };
        card.Controls.Add(_grid);

        _subject = NewCombo("المادة", width: 220);
        _teacher = NewCombo("المعلّم", width: 220);
        _hall = new SrTextBox
        {
            PlaceholderText = "القاعة",
            Width = 130,
            Height = 38,
            Margin = new Padding(0, 0, 8, 8)
        };

        PageToolbar editorBar = new();
        editorBar.Controls.Add(_subject);
        editorBar.Controls.Add(_teacher);
        editorBar.Controls.Add(_hall);
        SrButton set = editorBar.AddButton("إسناد الحصة", SrIcon.Add, SrButtonVariant.Primary, AccentRole.Success);
        SrButton free = editorBar.AddButton("إفراغ الحصة", SrIcon.Close, SrButtonVariant.Secondary, AccentRole.Danger);

        _editor = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.Transparent };
        _editor.Controls.Add(editorBar);

        _status = new SrLabel
        {
            Dock = DockStyle.Top,
            Role = SrTextRole.Caption,
            AutoSize = false,
            Height = 46,
            TextAlign = ContentAlignment.MiddleRight,
            Text = "اختر فصلاً لعرض جدوله."
        };

        // The Fill card is added first so it takes whatever space the Top-docked controls leave.
        // The later-added Top controls dock nearer the top, so top to bottom the order is tabs,
        // toolbar, status, editor.
        Controls.Add(card);
        Controls.Add(_editor);
        Controls.Add(_status);
        Controls.Add(toolbar);
        Controls.Add(_views);

        // A tab change refills the target list; a target change reloads the grid for the newly
        // chosen classroom, teacher or student.
        _views.SelectedIndexChanged += async (_, _) => await OnViewChangedAsync();
        _target.SelectedIndexChanged += async (_, _) => await ReloadGridAsync();
        save.Click += async (_, _) => await SaveWeekAsync();
        conflicts.Click += async (_, _) => await ShowConflictsAsync();
        load.Click += async (_, _) => await ShowLoadAsync();
        clear.Click += async (_, _) => await ClearClassroomAsync();
        set.Click += async (_, _) => await SetSlotAsync();
        free.Click += async (_, _) => await ClearSlotAsync();
    }

    /// <summary>
    /// Lookups are reloaded on every activation, so classrooms, teachers or subjects added
    /// elsewhere appear here without a restart.
    /// </summary>
    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        await LoadLookupsAsync(ct);
        await OnViewChangedAsync();
    }

    /// <summary>
    /// Any value other than 1 or 2 falls into the classroom branches of the switches below.
    /// </summary>
    private int ViewIndex => _views.SelectedIndex;

    /// <summary>
    /// On any exception, the lists loaded before the failing query are kept, the later ones keep
    /// their previous values, and only a status message is shown.
    /// </summary>
    private async Task LoadLookupsAsync(CancellationToken ct = default)
    {
        try
        {
            await using PriroNorDbContext db = _dbFactory();
            TimetableService service = _serviceFactory(db);

            _settings = await service.GetSettingsAsync(ct);
            _periodsPerDay.Text = _settings.PeriodsPerDay.ToString();

            // The classroom sort runs in memory after ToListAsync because int.TryParse cannot be
            // translated into a query. Within a grade, numeric section names sort by value and
            // others go last, e.g. "10", "2", "B" becomes 2, 10, B.
            _classrooms = (await db.Classrooms
                .AsNoTracking()
                .Select(c => new { c.Id, Title = c.Grade.Name + " / " + c.Name, c.Grade.SortOrder, c.Name })
                .ToListAsync(ct))
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => int.TryParse(c.Name, out int section) ? section : int.MaxValue)
                .Select(c => new Lookup(c.Id, c.Title))
                .ToList();

            // Only active teachers are listed, sorted with ArabicNameComparer after loading rather
            // than in the database.
            _teachers = (await db.Teachers.AsNoTracking().Where(t => t.IsActive)
                .Select(t => new { t.Id, t.FullName })
                .ToListAsync(ct))
                .Select(t => new Lookup(t.Id, t.FullName))
                .OrderBy(t => t.Title, ArabicNameComparer.Instance)
                .ToList();

            // Only active students who have a classroom are listed. Take(2_000) is applied before
            // sorting, so the database decides which 2000 arrive and the name sort orders only
            // those.
            _students = (await db.Students.AsNoTracking().Where(s => s.IsActive && s.ClassroomId != null)
                .Select(s => new { s.Id, s.FullName })
                .Take(2_000)
                .ToListAsync(ct))
                .Select(s => new Lookup(s.Id, s.FullName))
                .OrderBy(s => s.Title, ArabicNameComparer.Instance)
                .ToList();

            // المادة تُختار من القائمة لا تُدخَل حرّاً، فلا يُسند اسمٌ غير موجود.
            List<Lookup> subjects = (await db.Subjects.AsNoTracking().Where(s => s.IsActive)
                .OrderBy(s => s.Code)
                .Select(s => new { s.Id, Title = s.Code.ToString() + " — " + s.Name })
                .ToListAsync(ct))
                .Select(s => new Lookup(s.Id, s.Title))
                .ToList();

            // The first subject is preselected when any exist; an empty list makes SetSlotAsync
            // report that no subjects are defined.
            _subject.Items.Clear();
            foreach (Lookup subject in subjects) _subject.Items.Add(subject);
            if (_subject.Items.Count > 0) _subject.SelectedIndex = 0;

            _teacher.Items.Clear();
            // Id 0 is the "no teacher" entry; SetSlotAsync turns any Id not above 0 into a null
            // teacherId.
            _teacher.Items.Add(new Lookup(0, "بلا معلّم"));
            foreach (Lookup teacher in _teachers) _teacher.Items.Add(teacher);
            _teacher.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            Note("تعذّر تحميل القوائم: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// The combo is refilled inside the _binding guard, and then exactly one reload runs after the
    /// guard is lifted.
    /// </summary>
    private async Task OnViewChangedAsync()
    {
        _binding = true;
        try
        {
            _target.Items.Clear();
            IEnumerable<Lookup> list = ViewIndex switch
            {
                1 => _teachers,
                2 => _students,
                _ => _classrooms
            };
            foreach (Lookup item in list) _target.Items.Add(item);
            _target.PlaceholderText = ViewIndex switch
            {
                1 => "اختر المعلّم",
                2 => "اختر الطالب",
                _ => "اختر الفصل"
            };
            // Selecting the first item raises SelectedIndexChanged, but ReloadGridAsync ignores it
            // because _binding is still true.
            if (_target.Items.Count > 0) _target.SelectedIndex = 0;
            // Only the classroom tab can edit, matching the guards in SetSlotAsync, ClearSlotAsync
            // and ClearClassroomAsync.
            _editor.Visible = ViewIndex == 0;
        }
        finally
        {
            _binding = false;
        }
        await ReloadGridAsync();
    }

    private async Task ReloadGridAsync()
    {
        if (_binding) return;

        // With no selectable target, the grid is still built from _settings with empty cells, and
        // the message names what is missing for the current tab.
        if (_target.SelectedItem is not Lookup target)
        {
            _slots = [];
            BuildGrid();
            Note(ViewIndex switch
            {
                1 => "لا يوجد معلّمون. أضفهم من شاشة «المعلّمون».",
                2 => "لا يوجد طلاب مُسنَدون إلى فصول.",
                _ => "لا توجد فصول. استورد كشوف نور أولاً."
            }, warning: true);
            return;
        }

        try
        {
            await using PriroNorDbContext db = _dbFactory();
            TimetableService service = _serviceFactory(db);

            // Settings are read again on each reload, so a saved change to periods per day
            // reshapes the grid at once.
            _settings = await service.GetSettingsAsync();
            if (ViewIndex == 1)
            {
                _slots = await service.GetTeacherTimetableAsync(target.Id);
            }
            else if (ViewIndex == 2)
            {
                // Only the student timetable returns a Result. On failure, the service's message
                // is shown over an empty grid instead of throwing.
                Result<List<TimetableSlot>> student = await service.GetStudentTimetableAsync(target.Id);
                if (student.IsFailure)
                {
                    _slots = [];
                    BuildGrid();
                    Note(student.Error, warning: true);
                    return;
                }
                _slots = student.Value;
            }
            else
            {
                _slots = await service.GetClassroomTimetableAsync(target.Id);
            }

            BuildGrid();
            Note(_slots.Count == 0 ? "الجدول فارغ." : $"{_slots.Count} حصة في الأسبوع.");
        }
        catch (Exception ex)
        {
            Note("تعذّر تحميل الجدول: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Column 0 shows the period number, followed by one column per working day in settings order.
    /// Rows run from period 1 to PeriodsPerDay. With five working days and 7 periods, the grid is 6
    /// columns by 7 rows. A slot whose day is not a working day, or whose period is past the count,
    /// does not appear.
    /// </summary>
    private void BuildGrid()
    {
        _grid.Columns.Clear();
        _grid.Rows.Clear();

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Period",
            HeaderText = "الحصة",
            ReadOnly = true,
            FillWeight = 60
        });
        foreach (DayOfWeek day in _settings.WorkingDays)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = $"D{(int)day}",
                HeaderText = TimetableSettings.DayName(day),
                ReadOnly = true,
                FillWeight = 160
            });
        }

        for (int period = 1; period <= _settings.PeriodsPerDay; period++)
        {
            object?[] cells = new object?[_settings.WorkingDays.Count + 1];
            cells[0] = period;
            for (int c = 0; c < _settings.WorkingDays.Count; c++)
            {
                int day = (int)_settings.WorkingDays[c];
                // If several slots share a day and period, as two classes can in a teacher's view,
                // only the first one found is shown.
                TimetableSlot? slot = _slots.FirstOrDefault(s => s.Day == day && s.Period == period);
                cells[c + 1] = slot is null ? "" : Describe(slot);
            }
            _grid.Rows.Add(cells);
        }

        // Clearing CurrentCell means SelectedCell returns null until the user clicks again, so
        // every edit after a reload needs a fresh click.
        _grid.ClearSelection();
        _grid.CurrentCell = null;
    }

    /// <summary>
    /// The text depends on the tab: a teacher sees subject and classroom, a student sees subject
    /// and teacher, and the classroom view marks a missing teacher explicitly.
    /// </summary>
    private string Describe(TimetableSlot slot) => ViewIndex switch
    {
        1 => slot.SubjectName + "\n" + slot.ClassroomTitle,
        2 => slot.TeacherName is null ? slot.SubjectName : slot.SubjectName + "\n" + slot.TeacherName,
        _ => slot.TeacherName is null ? slot.SubjectName + "\n(بلا معلّم)" : slot.SubjectName + "\n" + slot.TeacherName
    };

    /// <summary>
    /// Reverses BuildGrid's layout: the column index minus one selects the working day, and the row
    /// index plus one is the period. With days starting Sunday, column 2 row 4 gives (Monday, 5).
    /// The period column gives null.
    /// </summary>
    private (int Day, int Period)? SelectedCell()
    {
        DataGridViewCell? cell = _grid.CurrentCell;
        if (cell is null || cell.ColumnIndex <= 0 || cell.RowIndex < 0) return null;
        DayOfWeek day = _settings.WorkingDays[cell.ColumnIndex - 1];
        int period = cell.RowIndex + 1;
        return ((int)day, period);
    }

    /// <summary>
    /// The checks run in order: the tab and classroom first, then the cell, then the subject. Each
    /// one stops with its own message before any database call.
    /// </summary>
    private async Task SetSlotAsync()
    {
        if (ViewIndex != 0 || _target.SelectedItem is not Lookup classroom)
        {
            Note("التحرير من «جدول الفصل» فقط.", warning: true);
            return;
        }
        if (SelectedCell() is not var (day, period))
        {
            Note("انقر خانة في الجدول (يوماً وحصة) أولاً.", warning: true);
            return;
        }
        if (_subject.SelectedItem is not Lookup subject)
        {
            Note("لا توجد مواد. أضفها من شاشة «المواد».", warning: true);
            return;
        }

        int? teacherId = _teacher.SelectedItem is Lookup t && t.Id > 0 ? t.Id : null;

        await using PriroNorDbContext db = _dbFactory();
        // The service decides whether the assignment is accepted; the hall text is passed as
        // typed.
        Result setResult = await _serviceFactory(db).SetSlotAsync(
            classroom.Id, day, period, subject.Id, teacherId, _hall.Text);
        if (setResult.IsFailure)
        {
            Note(setResult.Error, error: true);
            return;
        }

        // The reload writes its own status line, so the success message is set afterwards to
        // replace it.
        await ReloadGridAsync();
        Note($"أُسندت «{subject.Title}» في {TimetableSettings.DayName((DayOfWeek)day)} " +
             $"الحصة {period}.", success: true);
    }

    private async Task ClearSlotAsync()
    {
        // Outside the classroom tab this returns silently, since the editor bar holding this
        // button is hidden there.
        if (ViewIndex != 0 || _target.SelectedItem is not Lookup classroom) return;
        if (SelectedCell() is not var (day, period))
        {
            Note("انقر خانة في الجدول أولاً.", warning: true);
            return;
        }

        await using PriroNorDbContext db = _dbFactory();
        Result result = await _serviceFactory(db).ClearSlotAsync(classroom.Id, day, period);
        if (result.IsFailure) { Note(result.Error, warning: true); return; }

        await ReloadGridAsync();
        Note("أُفرغت الخانة.", success: true);
    }

    private async Task ClearClassroomAsync()
    {
        if (ViewIndex != 0 || _target.SelectedItem is not Lookup classroom)
        {
            Note("المسح من «جدول الفصل» فقط.", warning: true);
            return;
        }
        // Nothing is deleted unless the user confirms; the dialog states that only this
        // classroom's timetable is affected.
        if (!SrDialog.Confirm(FindForm(), "مسح جدول الفصل",
                $"سيُمسح جدول «{classroom.Title}» كاملاً.",
                "جداول بقية الفصول لا تتأثّر."))
        {
            return;
        }

        await using PriroNorDbContext db = _dbFactory();
        // On success, the Result value is the number of removed slots, and it is shown in the
        // status line.
        Result<int> result = await _serviceFactory(db).ClearClassroomAsync(classroom.Id);
        if (result.IsFailure) { Note(result.Error, error: true); return; }
        await ReloadGridAsync();
        Note($"مُسحت {result.Value} حصة.", success: true);
    }

    private async Task SaveWeekAsync()
    {
        // An empty or non-parsable value stops here; any range rule on the number comes back as
        // the failure of SaveSettingsAsync.
        if (!int.TryParse(_periodsPerDay.Text.Trim(), out int periods))
        {
            Note("عدد الحصص يُكتب أرقاماً.", warning: true);
            return;
        }

        await using PriroNorDbContext db = _dbFactory();
        // The working days are sent back unchanged as a new list, so this action changes only the
        // periods per day.
        Result result = await _serviceFactory(db).SaveSettingsAsync(
            periods, _settings.WorkingDays.ToList());
        if (result.IsFailure)
        {
            Note(result.Error, error: true);
            return;
        }

        await ReloadGridAsync();
        Note($"الأسبوع: {periods} حصة يومياً.", success: true);
    }

    private async Task ShowConflictsAsync()
    {
        await using PriroNorDbContext db = _dbFactory();
        // Each conflict carries a teacher, a day, a period and the classrooms that share it; an
        // empty list means none were found.
        List<TimetableConflict> conflicts = await _serviceFactory(db).FindConflictsAsync();

        if (conflicts.Count == 0)
        {
            SrDialog.Success(FindForm(), "لا تعارض", "لا يوجد معلّم مسنَد لأكثر من فصل في الحصة نفسها.");
            Note("لا تعارض في الجدول.", success: true);
            return;
        }

        // The dialog shows one line per conflict, with its classrooms joined by an Arabic comma.
        string lines = string.Join(Environment.NewLine,
            conflicts.Select(c => $"{c.TeacherName} — {TimetableSettings.DayName((DayOfWeek)c.Day)} " +
                                  $"الحصة {c.Period}: {string.Join("، ", c.Classrooms)}"));
        SrDialog.Warning(FindForm(), "تعارض في الجدول",
            $"{conflicts.Count} حالة معلّم في أكثر من فصل في الوقت نفسه.", lines);
        Note($"{conflicts.Count} تعارضاً.", warning: true);
    }

    private async Task ShowLoadAsync()
    {
        await using PriroNorDbContext db = _dbFactory();
        // Each row compares a teacher's slots in the timetable (Scheduled) with the assigned load
        // (Loaded); unequal rows get a difference marker.
        List<(string Teacher, int Scheduled, int Loaded)> rows =
            await _serviceFactory(db).GetLoadReportAsync();

        if (rows.Count == 0)
        {
            Note("لا حصص مسندة لمعلّمين بعد.", warning: true);
            return;
        }

        string lines = string.Join(Environment.NewLine,
            rows.Select(r => $"{r.Teacher}: في الجدول {r.Scheduled} — في الإسناد {r.Loaded}" +
                             (r.Scheduled == r.Loaded ? "" : "   ← فرق")));
        SrDialog.Info(FindForm(), "نصاب المعلّمين",
            "مقارنة ما في الجدول بما أُسند في شاشة المعلّمين.", lines);
    }

    // ================================================================= مساعدات

    private static SrComboBox NewCombo(string placeholder, int width) => new()
    {
        PlaceholderText = placeholder,
        Width = width,
        Height = 38,
        Margin = new Padding(0, 0, 8, 8)
    };

    /// <summary>
    /// Control characters pass so Backspace and editing keys still work; every other non-digit
    /// keystroke is swallowed.
    /// </summary>
    private static void NumericOnly(SrTextBox box) => box.KeyPress += (_, e) =>
    {
        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
    };

    /// <summary>
    /// When several flags are set, the colour precedence is error, then warning, then success; with
    /// none set, the normal text colour is used.
    /// </summary>
    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? ThemeManager.Current.Danger
            : warning ? ThemeManager.Current.Warning
            : success ? ThemeManager.Current.Success
            : ThemeManager.Current.TextPrimary;
    }

    /// <summary>
    /// ToString returns Title so combos display the name while the code reads Id from SelectedItem.
    /// </summary>
    private sealed record Lookup(int Id, string Title)
    {
        public override string ToString() => Title;
    }
}
