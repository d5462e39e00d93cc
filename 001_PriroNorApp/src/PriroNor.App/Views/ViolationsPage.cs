/*
 * Shows behaviour violations in a searchable grid, records new ones for one student or many, and
 * applies follow-up actions to selected rows: marking them executed, referring them to the
 * counsellor, attaching a file, sending guardian SMS and deleting. Every operation opens its own
 * database context from _dbFactory, wraps it in a BehaviorService (and, for messaging, an
 * SmsService) over that same context, and disposes it when the operation ends. Most successful
 * changes end with ReloadAsync so the grid and status line match the database. The add form chains
 * its pickers (student, then degree, then type, then preview), and the _binding flag stops these
 * handlers from firing while lists are refilled in code.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services;
using PriroNor.Services.Behavior;

namespace PriroNor.App.Views;

public sealed class ViolationsPage : SrPage
{
    /// <summary>
    /// Called once per operation; the context is disposed by await using in the same method, so no
    /// context outlives a call.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    /// <summary>
    /// Builds the service over the context it is given, so its reads and writes share that
    /// context's lifetime.
    /// </summary>
    private readonly Func<PriroNorDbContext, BehaviorService> _serviceFactory;
    /// <summary>
    /// Shares the context with the BehaviorService in NotifyGuardianAsync, where sending and
    /// marking as notified use the same database context.
    /// </summary>
    private readonly Func<PriroNorDbContext, Services.Messaging.SmsService> _smsFactory;
    /// <summary>
    /// Only Current?.DisplayName is read, as the recorder name for new violations; it is null when
    /// there is no current user.
    /// </summary>
    private readonly AuthService _auth;
    private readonly SrTextBox _search;
    private readonly SrDataGridView _grid;
    private readonly SrTextBox _studentSearch;
    private readonly SrComboBox _studentPicker;
    /// <summary>
    /// Shown only in bulk mode, in place of _studentPicker; its items mirror _shownStudents index
    /// for index.
    /// </summary>
    private readonly CheckedListBox _studentList;
    private readonly SrComboBox _degreePicker;
    private readonly SrComboBox _typePicker;
    private readonly DateTimePicker _date;
    private readonly SrComboBox _term;
    private readonly SrTextBox _notes;
    private readonly CheckBox _guardianNotified;
    private readonly SrLabel _preview;
    private readonly SrLabel _history;
    private readonly Panel _addPanel;
    private readonly SrLabel _status;
    /// <summary>
    /// True while code refills pickers or the grid; OnStudentChangedAsync, LoadTypesAsync and
    /// UpdatePreviewAsync return at once while it is set, so a programmatic SelectedIndex change
    /// does not start database work.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Set by OpenBulkAsync and cleared by the cancel button; SaveAsync uses it to choose the
    /// single or the batch path.
    /// </summary>
    private bool _bulkMode;
    /// <summary>
    /// Rows from the last search; each grid row's Tag points at one of these objects, so
    /// DeleteAsync can find it with IndexOf.
    /// </summary>
    private List<ViolationRow> _rows = [];
    /// <summary>
    /// Active students, sorted by name; loaded each time the add form opens.
    /// </summary>
    private List<StudentLookup> _students = [];
    /// <summary>
    /// The filtered subset currently listed, at most 200 and in the same order as both pickers;
    /// SaveBulkAsync maps checked indices into this list.
    /// </summary>
    private List<StudentLookup> _shownStudents = [];

    public ViolationsPage(
        Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, BehaviorService> serviceFactory,
        Func<PriroNorDbContext, Services.Messaging.SmsService> smsFactory,
        AuthService auth)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;
        _smsFactory = smsFactory;
        _auth = auth;

        PageTitle = "المخالفات السلوكية";
        PageDescription = "عرض مخالفات الطلاب وتسجيل مخالفة جديدة وفق اللائحة";

        // The toolbar buttons are only created here; their click handlers are attached at the end
        // of the constructor.
        var toolbar = new PageToolbar();
        _search = toolbar.AddSearch("ابحث بسجل الطالب أو اسمه أو جزء منه", 340);
        var add = toolbar.AddButton("مخالفة جديدة", SrIcon.Plus, SrButtonVariant.Primary);
        var bulk = toolbar.AddButton("مخالفة جماعية", SrIcon.UsersRound, SrButtonVariant.Primary, AccentRole.Warning);
        var execute = toolbar.AddButton("تأشير التنفيذ", SrIcon.Check, SrButtonVariant.Primary, AccentRole.Success);
        var refer = toolbar.AddButton("تحويل للموجّه", SrIcon.UserCheck, SrButtonVariant.Outline, AccentRole.Warning);
        var attach = toolbar.AddButton("إرفاق محضر", SrIcon.FileUp, SrButtonVariant.Outline, AccentRole.Neutral);
        var pending = toolbar.AddButton("المعلّقة", SrIcon.AlarmClock, SrButtonVariant.Primary, AccentRole.Danger);
        var absences = toolbar.AddButton("تنبيهات الغياب", SrIcon.CalendarX, SrButtonVariant.Outline, AccentRole.Danger);
        var notify = toolbar.AddButton("إشعار وليّ الأمر", SrIcon.MessageSquare, SrButtonVariant.Primary);
        var delete = toolbar.AddButton("حذف", SrIcon.Trash2, SrButtonVariant.Primary, AccentRole.Critical);
        var refresh = toolbar.AddButton("تحديث", SrIcon.RefreshCw, SrButtonVariant.Secondary);

        // Multi-select with full-row selection is what Selected() reads from; DeleteAsync instead
        // uses the current row only.
        _grid = new SrDataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        var card = new SrCard { Title = "سجل المخالفات", Dock = DockStyle.Fill, Padding = new Padding(12, 52, 12, 12) };
        card.Controls.Add(_grid);

        _studentSearch = NewBox("ابحث عن الطالب", 240);
        _studentPicker = NewCombo("اختر الطالب", 300);
        _studentList = new CheckedListBox { Width = 300, Height = 96, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 8, 8), Visible = false };
        _degreePicker = NewCombo("الدرجة", 320);
        _typePicker = NewCombo("المخالفة", 420);
        _date = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130, Margin = new Padding(0, 0, 8, 8) };
        _term = NewCombo("الفصل", 120);
        // Term choices are mapped to term numbers 1 to 3 by SelectedTerm.
        _term.Items.AddRange(["الفصل الأول", "الفصل الثاني", "الفصل الثالث"]);
        _term.SelectedIndex = 0;
        _notes = NewBox("ملاحظات", 320);
        _guardianNotified = new CheckBox { Text = "أُشعر ولي الأمر", AutoSize = true, Margin = new Padding(0, 10, 16, 0) };
        _history = new SrLabel { Dock = DockStyle.Top, Role = SrTextRole.Muted, AutoSize = false, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
        _preview = new SrLabel { Dock = DockStyle.Top, Role = SrTextRole.Muted, AutoSize = false, Height = 54, TextAlign = ContentAlignment.MiddleLeft };

        var studentBar = new PageToolbar();
        studentBar.Controls.Add(_studentSearch);
        studentBar.Controls.Add(_studentPicker);
        studentBar.Controls.Add(_studentList);
        studentBar.Controls.Add(_date);
        studentBar.Controls.Add(_term);

        var detailsBar = new PageToolbar();
        detailsBar.Controls.Add(_degreePicker);
        detailsBar.Controls.Add(_typePicker);
        detailsBar.Controls.Add(_notes);
        detailsBar.Controls.Add(_guardianNotified);
        var save = detailsBar.AddButton("تسجيل المخالفة", SrIcon.Save, SrButtonVariant.Primary, AccentRole.Success);
        var cancel = detailsBar.AddButton("إلغاء", SrIcon.X, SrButtonVariant.Outline);

        var form = new SrCard { Title = "تسجيل مخالفة جديدة", Subtitle = "يُحسب الإجراء تلقائياً بعدد مرات ارتكاب المخالفة نفسها", Dock = DockStyle.Fill, Padding = new Padding(12, 64, 12, 12) };
        form.Controls.Add(_preview);
        form.Controls.Add(_history);
        form.Controls.Add(detailsBar);
        form.Controls.Add(studentBar);

        // Hidden until OpenAddAsync runs; the cancel button hides it again.
        _addPanel = new Panel { Dock = DockStyle.Bottom, Height = 290, BackColor = Color.Transparent, Visible = false };
        _addPanel.Controls.Add(form);

        _status = new SrLabel { Dock = DockStyle.Bottom, Role = SrTextRole.Muted, AutoSize = false, Height = 44, TextAlign = ContentAlignment.MiddleLeft, Text = "ابحث عن مخالفة، أو اضغط «مخالفة جديدة»." };

        // WinForms docks controls in reverse order of addition, so the Fill card, added first,
        // takes whatever space the toolbar, status line and add panel leave.
        Controls.Add(card);
        Controls.Add(_addPanel);
        Controls.Add(_status);
        Controls.Add(toolbar);

        // Every keystroke in the search box runs a full database search and rebuilds the grid.
        _search.TextChanged += async (_, _) => await ReloadAsync();
        refresh.Click += async (_, _) => await ReloadAsync();
        notify.Click += async (_, _) => await NotifyGuardianAsync();
        delete.Click += async (_, _) => await DeleteAsync();
        // Clicking cancel first turns bulk mode off and brings the single-student picker back
        // before the form is loaded again.
        add.Click += async (_, _) => { cancel.PerformClick(); await OpenAddAsync(); };
        bulk.Click += async (_, _) => await OpenBulkAsync();
        execute.Click += async (_, _) => await MarkExecutedAsync();
        refer.Click += async (_, _) => await ReferAsync();
        attach.Click += async (_, _) => await AttachAsync();
        pending.Click += async (_, _) => await ShowPendingAsync();
        absences.Click += async (_, _) => await ShowAbsenceAlertsAsync();
        cancel.Click += (_, _) => { _addPanel.Visible = false; _bulkMode = false; _studentList.Visible = false; _studentPicker.Visible = true; };
        save.Click += async (_, _) => await SaveAsync();
        // FilterStudents refills the picker under _binding, so the selection change it causes is
        // ignored; the explicit call then refreshes the history and preview for the new first
        // student.
        _studentSearch.TextChanged += async (_, _) => { FilterStudents(); await OnStudentChangedAsync(); };
        _studentPicker.SelectedIndexChanged += async (_, _) => await OnStudentChangedAsync();
        // A degree change reloads the types, which in turn refreshes the preview.
        _degreePicker.SelectedIndexChanged += async (_, _) => await LoadTypesAsync();
        _typePicker.SelectedIndexChanged += async (_, _) => await UpdatePreviewAsync();
    }

    /// <summary>
    /// Reloads the grid each time the page is activated.
    /// </summary>
    public override async Task OnActivatedAsync(CancellationToken ct = default) => await ReloadAsync(ct);

    private async Task ReloadAsync(CancellationToken ct = default)
    {
        try
        {
            await using var db = _dbFactory();
            // Searches by the box text only; the two other filter arguments are passed as null.
            _rows = await _serviceFactory(db).SearchAsync(_search.Text, null, null, ct);
            // Columns are rebuilt on every reload, so the header list here is the only column
            // definition.
            _binding = true;
            _grid.Columns.Clear();
            AddColumn("التاريخ", 80);
            AddColumn("الطالب", 260);
            AddColumn("السجل", 100);
            AddColumn("الدرجة", 150);
            AddColumn("المخالفة", 320);
            AddColumn("الإجراء", 180);
            AddColumn("الحسم", 70);
            AddColumn("الولي", 80);
            AddColumn("نُفِّذ", 80);
            AddColumn("وُجِّه", 80);
            _grid.Rows.Clear();
            foreach (var row in _rows)
            {
                // Rows.Add returns the new row's index; the ViolationRow is stored in Tag so later
                // actions work on the data object rather than on the displayed text.
                _grid.Rows[_grid.Rows.Add(
                    row.OccurredOn.ToString("yyyy/MM/dd"),
                    row.StudentName,
                    row.NationalId,
                    row.DegreeTitle,
                    row.TypeText,
                    $"{row.ActionOrder} — {row.ActionTitle ?? "—"}",
                    row.Deduction,
                    row.GuardianNotified ? "أُشعر" : "—",
                    row.ActionExecuted ? "نُفِّذ" : "معلّق",
                    row.ReferredToCounsellor ? "حُوِّل" : "—")].Tag = row;
            }

            // Nothing is left selected after a reload, so row actions need a fresh selection;
            // clearing CurrentCell also means DeleteAsync finds no current row until the user
            // clicks one.
            _grid.ClearSelection();
            _grid.CurrentCell = null;
            _binding = false;

            // Sums the deductions of all listed rows; the 0.## format drops trailing zeros, so
            // 2.50 shows as 2.5 and 3.00 as 3.
            var total = _rows.Sum(r => r.Deduction);
            Note(_rows.Count == 0 ? "لا توجد مخالفات مطابقة." : $"{_rows.Count} مخالفة، مجموع الحسم {total:0.##} درجة.");
        }
        catch (Exception ex)
        {
            // Reset here as well, because the exception may be thrown after _binding was set to
            // true.
            _binding = false;
            Note($"تعذّر التحميل: {ex.Message}", error: true);
        }
    }

    /// <summary>
    /// With the grid in Fill mode the width acts only as a relative weight; a 320 column gets four
    /// times the width of an 80 one.
    /// </summary>
    private void AddColumn(string header, int width) => _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true, FillWeight = width });

    private async Task DeleteAsync()
    {
        // Uses the focused row, not the selected rows; with no current row the cast yields null,
        // IndexOf returns -1 and the warning is shown.
        int index = _rows.IndexOf(_grid.CurrentRow?.Tag as ViolationRow);
        if (index < 0 || index >= _rows.Count)
        {
            Note("اختر مخالفة أولاً.", warning: true);
            return;
        }

        var row = _rows[index];
        if (!SrDialog.Confirm(FindForm(), "حذف مخالفة",
            $"ستُحذف مخالفة «{row.StudentName}» بتاريخ {row.OccurredOn:yyyy/MM/dd}.",
            "سيعود حسمها إلى درجة السلوك، وسيتراجع تصعيد الإجراء لهذه المخالفة.",
            danger: true))
        {
            return;
        }

        await using var db = _dbFactory();
        var result = await _serviceFactory(db).DeleteViolationAsync(row.Id);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        // ReloadAsync writes its own count to the status line, so the success note is set after it
        // to stay visible.
        await ReloadAsync();
        Note("حُذفت المخالفة.", success: true);
    }

    /// <summary>
    /// Collects the ViolationRow behind every selected grid row, in SelectedRows order; the result
    /// is empty when nothing is selected.
    /// </summary>
    private List<ViolationRow> Selected() => _grid.SelectedRows.Cast<DataGridViewRow>()
        .Select(r => r.Tag)
        .OfType<ViolationRow>()
        .ToList();

    private async Task OpenBulkAsync()
    {
        // Reuses the single-entry setup, then swaps the picker for the checklist; _bulkMode is set
        // after loading so SaveAsync takes the batch path.
        await OpenAddAsync();
        _bulkMode = true;
        _studentList.Visible = true;
        _studentPicker.Visible = false;
        Note("وضع جماعي: حدّد الطلاب من القائمة ثم اختر المخالفة.", success: true);
    }

    private async Task MarkExecutedAsync()
    {
        var picked = Selected();
        if (picked.Count == 0)
        {
            Note("حدّد مخالفة أو أكثر من الجدول.", warning: true);
            return;
        }

        if (!SrDialog.Confirm(FindForm(), "تأشير تنفيذ الإجراء",
            picked.Count == 1
                ? $"سيُؤشَّر تنفيذ إجراء «{picked[0].StudentName}»."
                : $"سيُؤشَّر تنفيذ الإجراء على {picked.Count} مخالفة.",
            "التأشير يعني أن الإجراء نُفِّذ فعلاً — لا أنه سُجّل فقط."))
        {
            return;
        }

        await using var db = _dbFactory();
        // Sends every selected id with today's date; result.Value is the count reported in the
        // status line.
        var result = await _serviceFactory(db).MarkExecutedAsync(
            picked.Select(v => v.Id).ToList(), DateOnly.FromDateTime(DateTime.Today));

        if (result.IsFailure) { Note(result.Error, error: true); return; }
        await ReloadAsync();
        Note($"أُشِّر تنفيذ {result.Value} إجراءً.", success: true);
    }

    /// Sends an SMS to the guardians of the selected violations and marks the ones that
    /// were sent as notified.
    private async Task NotifyGuardianAsync()
    {
        var picked = Selected();
        if (picked.Count == 0)
        {
            Note("حدّد مخالفة أو أكثر من الجدول.", warning: true);
            return;
        }

        try
        {
            await using var db = _dbFactory();
            var sms = _smsFactory(db);

            // Stops before any query or dialog when sending is turned off in settings.
            var settings = await sms.GetSettingsAsync();
            if (!settings.IsEnabled)
            {
                Note("إرسال الرسائل غير مفعّل. اضبط المزوّد من شاشة «إعدادات الرسائل».", warning: true);
                return;
            }

            var templates = await sms.GetTemplatesAsync();
            // Only an enabled template whose code matches the violation template code is used; a
            // disabled one counts as missing.
            var template = templates.FirstOrDefault(t => t.Code == Services.Messaging.SmsDefaultTemplates.Violation && t.IsEnabled);
            if (template is null)
            {
                Note("لا يوجد قالب «إشعار بمخالفة سلوكية» مفعّل. أنشئه من شاشة إعدادات الرسائل.", warning: true);
                return;
            }

            // Takes the name from the first school row; it is null when there is none, and then
            // goes into the message as the school token.
            string? school = await db.Schools.AsNoTracking().Select(x => x.Name).FirstOrDefaultAsync();

            // Several selected violations can belong to one student, so ids are de-duplicated and
            // all students are read in one query.
            var ids = picked.Select(v => v.StudentId).Distinct().ToList();
            // Keyed by student id; Grade is null for students without a grade, and a deleted or
            // missing student simply has no entry.
            var phones = (await db.Students.AsNoTracking()
                .Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.GuardianPhone, Grade = x.Grade != null ? x.Grade.Name : null })
                .ToListAsync())
                .ToDictionary(c => c.Id);

            // Local function capturing template, school and phones; both the preview in the dialog
            // and each sent message are built with it, so they match.
            string Render(ViolationRow row) => Services.Messaging.SmsService.Render(template.Body, new Services.Messaging.SmsTokens
            {
                School = school,
                Student = row.StudentName,
                Grade = phones.TryGetValue(row.StudentId, out var c) ? c.Grade : null,
                Degree = row.DegreeTitle,
                Violation = row.TypeText,
                Action = row.ActionTitle,
                Deduction = row.Deduction.ToString("0.##"),
                Date = row.OccurredOn.ToString("yyyy/MM/dd"),
            });

            // A violation is skipped when its student was not found or has a blank guardian phone;
            // the rest go into reachable.
            var skipped = picked.Where(v => !phones.TryGetValue(v.StudentId, out var c) || string.IsNullOrWhiteSpace(c.GuardianPhone)).ToList();
            var reachable = picked.Except(skipped).ToList();

            if (reachable.Count == 0)
            {
                Note("لا يوجد رقم جوال لوليّ أمر أيٍّ من المحدَّدين.", warning: true);
                return;
            }

            // Only the first reachable message is shown as a sample; the others differ in student,
            // violation and action.
            var details = $"نصّ الرسالة كما سيصل:{Environment.NewLine}{Render(reachable[0])}";
            if (skipped.Count > 0)
                details += $"{Environment.NewLine}{Environment.NewLine}" +
                    $"{skipped.Count} من المحدَّدين بلا رقم جوال لوليّ الأمر، " +
                    "ولن تُرسل لهم رسالة.";

            var ok = SrDialog.Confirm(FindForm(), "إشعار أولياء الأمور",
                reachable.Count == 1
                    ? $"ستُرسل رسالة إلى وليّ أمر «{reachable[0].StudentName}»."
                    : $"ستُرسل {reachable.Count} رسالة إلى أولياء الأمور.",
                details);
            if (!ok) return;

            // The finally block restores the default cursor on every exit, including the early
            // returns above.
            Cursor = Cursors.WaitCursor;
            var sentIds = new List<long>();
            var failures = new List<string>();
            foreach (var v in reachable)
            {
                var phone = phones[v.StudentId].GuardianPhone;
                // One message per violation, sent in sequence; two selected violations for the
                // same student send two messages to that guardian.
                var send = await sms.SendAsync(phone, Render(v), v.StudentId, v.Id, Services.Messaging.SmsDefaultTemplates.Violation, false);
                if (send.IsSuccess) sentIds.Add(v.Id);
                else failures.Add(string.Concat(v.StudentName, ": ", send.Error));
            }

            // Only violations whose send succeeded are marked as notified; failed ones stay
            // unmarked.
            if (sentIds.Count > 0)
                await _serviceFactory(db).MarkGuardianNotifiedAsync(sentIds);

            await ReloadAsync();
            if (failures.Count == 0)
                Note($"أُرسلت {sentIds.Count} رسالة، وأُشِّر الإشعار عليها.", success: true);
            else
                Note($"أُرسلت {sentIds.Count} رسالة، وفشلت {failures.Count}: " +
                     string.Join(" · ", failures.Take(3)), warning: sentIds.Count > 0, error: sentIds.Count == 0);
        }
        catch (Exception ex)
        {
            Note($"تعذّر الإرسال: {ex.Message}", error: true);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// Refers the selected cases to the student counsellor.
    private async Task ReferAsync()
    {
        var picked = Selected();
        if (picked.Count == 0)
        {
            Note("حدّد مخالفة أو أكثر من الجدول.", warning: true);
            return;
        }

        if (!SrDialog.Confirm(FindForm(), "تحويل إلى الموجّه الطلابي",
            $"ستُحوَّل {picked.Count} حالة إلى الموجّه الطلابي.",
            "التحويل يوثّق انتقال الحالة من الوكيل إلى التوجيه الطلابي لدراستها " +
            "وإيجاد الحلول المناسبة.", danger: false))
        {
            return;
        }

        await using var db = _dbFactory();
        // Sends all selected ids with today's date as the referral date; the count in result.Value
        // is shown in the note.
        var result = await _serviceFactory(db).ReferToCounsellorAsync(
            picked.Select(v => v.Id).ToList(), DateOnly.FromDateTime(DateTime.Today));

        if (result.IsFailure) { Note(result.Error, error: true); return; }
        await ReloadAsync();
        Note($"حُوّلت {result.Value} حالة إلى الموجّه الطلابي.", success: true);
    }

    /// Attaches the signed violation sheet or guardian pledge to one violation record.
    private async Task AttachAsync()
    {
        var picked = Selected();
        // Exactly one row must be selected, because the file is attached to a single violation.
        if (picked.Count != 1)
        {
            Note("حدّد مخالفة واحدة لإرفاق محضرها.", warning: true);
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "اختر المحضر أو التعهّد",
            Filter = "المستندات (*.pdf;*.docx;*.jpg;*.png)|*.pdf;*.docx;*.jpg;*.png|كل الملفات|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        await using var db = _dbFactory();
        // Passes the chosen file path to the service; the grid is not reloaded since it has no
        // attachment column.
        var result = await _serviceFactory(db).AttachAsync(picked[0].Id, dialog.FileName);
        if (result.IsFailure) { Note(result.Error, error: true); return; }

        Note($"أُرفق «{Path.GetFileName(dialog.FileName)}».", success: true);
    }

    private async Task ShowPendingAsync()
    {
        await using var db = _dbFactory();
        // Runs without a grid selection; the service decides which actions count as pending.
        var pending = await _serviceFactory(db).GetPendingActionsAsync();
        if (pending.Count == 0)
        {
            SrDialog.Success(FindForm(), "لا إجراءات معلّقة", "كل الإجراءات المسجّلة نُفِّذت.", string.Empty);
            return;
        }

        // Lists at most 60 lines while the summary shows the full count, so with 75 pending the
        // text says 75 and lists 60.
        var list = string.Join(Environment.NewLine, pending.Take(60)
            .Select(v => $"{v.OccurredOn:yyyy/MM/dd}  {v.StudentName} — {v.TypeText} " +
                         $"({v.ActionOrder}: {v.ActionTitle})"));
        SrDialog.Warning(FindForm(), "إجراءات لم تُنفَّذ بعد", $"{pending.Count} إجراءً مسجّلاً ينتظر التنفيذ.", list);
        Note($"{pending.Count} إجراءً معلّقاً.", warning: true);
    }

    private async Task ShowAbsenceAlertsAsync()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The window runs from 60 days before today up to today.
        var from = today.AddDays(-60);

        await using var db = _dbFactory();
        // The 3 here is the absence-day threshold and matches the count written in both dialog
        // texts.
        var alerts = await _serviceFactory(db).GetAbsenceAlertsAsync(from, today, 3);
        if (alerts.Count == 0)
        {
            SrDialog.Success(FindForm(), "لا تنبيهات غياب", "لا طالب بلغ ثلاثة أيام غياب خلال الشهرين الماضيين.", string.Empty);
            return;
        }

        var list = string.Join(Environment.NewLine, alerts.Take(60)
            .Select(a => $"{a.Name} ({a.NationalId})  فصل {a.Classroom ?? "—"}  " +
                         $"غياب {a.AbsentDays} يوماً  آخره {a.LastAbsence:yyyy/MM/dd}  " +
                         $"→ {AbsenceStep(a.AbsentDays)}"));
        SrDialog.Warning(FindForm(), "تنبيهات الغياب", $"{alerts.Count} طالباً بلغ ثلاثة أيام غياب فأكثر خلال الشهرين الماضيين.", list);
        Note($"{alerts.Count} تنبيه غياب.", warning: true);
    }

    /// The step the خطة اللائحة prescribes for a student who has reached the given number
    /// of absence days — so the person handling the alert knows what is due, not just that
    /// there is an alert.
    private static string AbsenceStep(int days) => days switch
    {
        >= 20 => "رفع الاسم لإدارة التعليم",
        >= 15 => "تحويل لإدارة التعليم للنظر في نقله",
        >= 10 => "إنذار ثالث واستدعاء ولي الأمر وأخذ تعهّد",
        >= 5 => "إنذار ثانٍ وإشعار ولي الأمر",
        _ => "إنذار أول وتحويل للموجّه الطلابي",
    };

    private async Task OpenAddAsync()
    {
        // The panel is shown first, then filled from the database.
        _addPanel.Visible = true;
        await using var db = _dbFactory();
        var service = _serviceFactory(db);

        // Only active students are offered, projected to the lookup fields the search needs.
        _students = await db.Students.AsNoTracking()
            .Where(s => s.IsActive)
            .Select(s => new StudentLookup(s.Id, s.FullName, s.NationalId, s.GuardianPhone))
            .ToListAsync();
        // Sorted in memory because the custom Arabic comparer cannot be translated to SQL by EF
        // Core.
        _students = _students.OrderBy(s => s.Name, Services.ArabicNameComparer.Instance).ToList();
        FilterStudents();
        await OnStudentChangedAsync();

        var degrees = await service.GetDegreesAsync();
        // Degrees are added under _binding so setting SelectedIndex does not trigger
        // LoadTypesAsync; it is called once at the end instead.
        _binding = true;
        _degreePicker.Items.Clear();
        foreach (var degree in degrees)
            _degreePicker.Items.Add(new Lookup(degree.Id, $"{degree.Title} (حسم {degree.DefaultDeduction:0.##})"));
        if (_degreePicker.Items.Count > 0) _degreePicker.SelectedIndex = 0;
        _binding = false;

        if (degrees.Count == 0)
        {
            // Without degrees, types are not loaded and the type picker keeps whatever it last
            // held.
            Note("لم تُعرَّف درجات المخالفات. هيّئها من شاشة الإعدادات أولاً.", warning: true);
            return;
        }

        await LoadTypesAsync();
    }

    private void FilterStudents()
    {
        // An empty search shows the first 200 students in sorted order.
        string term = _studentSearch.Text.Trim();
        List<StudentLookup> shown;
        if (term.Length == 0) shown = _students.Take(200).ToList();
        else
        {
            // Name matching ignores case; national id and phone are matched as plain substrings,
            // and students without a phone are matched on the other fields only.
            shown = _students.Where(s => s.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || s.NationalId.Contains(term, StringComparison.Ordinal)
                || (s.Phone is not null && s.Phone.Contains(term, StringComparison.Ordinal))).Take(200).ToList();
        }

        // Stored before the lists are refilled so checklist indices and _shownStudents stay
        // aligned; clearing the checklist also drops earlier checks.
        _shownStudents = shown;
        _binding = true;
        _studentPicker.Items.Clear();
        foreach (var item in shown) _studentPicker.Items.Add(item);
        // Picks the first match automatically, so typing a unique id selects that student
        // directly.
        if (_studentPicker.Items.Count > 0) _studentPicker.SelectedIndex = 0;
        _studentList.Items.Clear();
        foreach (var item in shown) _studentList.Items.Add(item);
        _binding = false;
        // With no match the picker has no selection, so OnStudentChangedAsync returns early and
        // this message stays.
        if (shown.Count == 0) _history.Text = "لا طالب مطابق للبحث.";
    }

    private async Task OnStudentChangedAsync()
    {
        // Skipped during programmatic refills and when no student is selected.
        if (_binding || _studentPicker.SelectedItem is not StudentLookup student) return;

        await using var db = _dbFactory();
        var service = _serviceFactory(db);
        var previous = await service.GetStudentViolationsAsync(student.Id);
        // The behaviour score is read for the term chosen in the form.
        var score = await service.GetScoreAsync(student.Id, SelectedTerm());

        // The text presents previous[0] as the latest violation, so it depends on the order in
        // which the service returns them.
        _history.Text = previous.Count == 0
            ? $"لا مخالفات سابقة. درجة السلوك: {score.Total:0.##}"
            : $"{previous.Count} مخالفة سابقة، آخرها {previous[0].TypeText} " +
              $"بتاريخ {previous[0].OccurredOn:yyyy/MM/dd}. " +
              $"درجة السلوك: {score.Total:0.##} (حُسم {score.Deducted:0.##})";
        // Previous violations turn the history line to the warning colour.
        _history.ForeColor = previous.Count == 0 ? ThemeManager.Current.TextSecondary : ThemeManager.Current.Warning;
        await UpdatePreviewAsync();
    }

    private async Task LoadTypesAsync()
    {
        // Skipped during refills and when no degree is selected.
        if (_binding || _degreePicker.SelectedItem is not Lookup degree) return;

        await using var db = _dbFactory();
        var types = await _serviceFactory(db).GetTypesAsync(degree.Id);
        // Types are refilled under _binding, so the preview is refreshed once by the explicit call
        // below rather than by SelectedIndexChanged.
        _binding = true;
        _typePicker.Items.Clear();
        foreach (var type in types) _typePicker.Items.Add(new Lookup(type.Id, type.Text));
        if (_typePicker.Items.Count > 0) _typePicker.SelectedIndex = 0;
        _binding = false;
        await UpdatePreviewAsync();
    }

    private async Task UpdatePreviewAsync()
    {
        if (_binding) return;
        // Both a student and a type are needed; otherwise the preview is cleared.
        if (_studentPicker.SelectedItem is not StudentLookup student ||
            _typePicker.SelectedItem is not Lookup type)
        {
            _preview.Text = string.Empty;
            return;
        }

        await using var db = _dbFactory();
        // The service computes the action from how often this student committed this type before.
        var preview = await _serviceFactory(db).PreviewAsync(student.Id, type.Id);
        if (preview.IsFailure)
        {
            _preview.Text = preview.Error;
            _preview.ForeColor = ThemeManager.Current.Danger;
            return;
        }

        // For example, PreviousCount 2 shows two earlier offences and the next action; a
        // last-action suffix is added when the service reports the degree has no further step.
        _preview.Text = preview.Value.PreviousCount == 0
            ? $"أول ارتكاب لهذه المخالفة → {preview.Value.Action?.Title} " +
              $"— الحسم {preview.Value.Deduction:0.##}"
            : $"ارتكبها {preview.Value.PreviousCount} مرة سابقاً → تطبيق اللائحة والانتقال إلى " +
              $"{preview.Value.Action?.Title} — الحسم {preview.Value.Deduction:0.##}" +
              (preview.Value.IsLastAction ? "   (آخر إجراء في الدرجة)" : string.Empty);
        // Red when points will be deducted, normal text colour when the deduction is zero.
        _preview.ForeColor = preview.Value.Deduction > 0 ? ThemeManager.Current.Danger : ThemeManager.Current.TextPrimary;
    }

    /// <summary>
    /// Maps index 0..2 to term 1..3; with nothing selected the index is -1 and Math.Max gives term
    /// 1.
    /// </summary>
    private int SelectedTerm() => Math.Max(1, _term.SelectedIndex + 1);

    private async Task SaveAsync()
    {
        // The type is checked before the mode split because both paths need it.
        if (_typePicker.SelectedItem is not Lookup type) { Note("اختر المخالفة أولاً.", warning: true); return; }
        // Bulk mode takes its students from the checklist, so the picker check below does not
        // apply.
        if (_bulkMode) { await SaveBulkAsync(type); return; }
        if (_studentPicker.SelectedItem is not StudentLookup student) { Note("اختر الطالب أولاً.", warning: true); return; }

        await using var db = _dbFactory();
        var service = _serviceFactory(db);

        // The preview is computed again at save time so the confirmation shows current figures,
        // not those from when the form was filled.
        var preview = await service.PreviewAsync(student.Id, type.Id);
        if (preview.IsFailure) { Note(preview.Error, error: true); return; }

        var confirm = SrDialog.Confirm(FindForm(), "تسجيل مخالفة", $"«{student.Name}» — {type.Title}",
            $"سيُطبَّق: {preview.Value.Action?.Title}{Environment.NewLine}" +
            $"الحسم من درجات السلوك: {preview.Value.Deduction:0.##}{Environment.NewLine}{Environment.NewLine}" +
            preview.Value.Action?.Details);
        if (!confirm) return;

        // Only the date part of the picker is used; notes, recorder name and the guardian checkbox
        // are passed as entered.
        var outcome = await service.RecordViolationAsync(
            student.Id, type.Id, DateOnly.FromDateTime(_date.Value.Date), SelectedTerm(),
            _notes.Text, _auth.Current?.DisplayName, _guardianNotified.Checked);

        if (outcome.IsFailure) { Note(outcome.Error, error: true); return; }
        _notes.Text = string.Empty;
        _guardianNotified.Checked = false;
        // History is refreshed first so the form shows the new count, then the grid; the final
        // note comes last so ReloadAsync does not overwrite it.
        await OnStudentChangedAsync();
        await ReloadAsync();
        // The action title comes from the preview taken before recording.
        Note($"سُجّلت المخالفة وطُبّق {preview.Value.Action?.Title}.", success: true);
    }

    /// Bulk record — the same violation on every checked student. The action escalates per
    /// student, by how often THAT student has committed this same violation.
    private async Task SaveBulkAsync(Lookup type)
    {
        // Checked indices refer to the checklist, which mirrors _shownStudents; the range check
        // drops any index outside that list.
        var picked = _studentList.CheckedIndices.Cast<int>()
            .Where(i => i >= 0 && i < _shownStudents.Count)
            .Select(i => _shownStudents[i]).ToList();
        if (picked.Count == 0) { Note("حدّد طالباً أو أكثر من القائمة.", warning: true); return; }

        var ok = SrDialog.Confirm(FindForm(), "تسجيل مخالفة جماعية",
            $"ستُسجَّل «{type.Title}» على {picked.Count} طالباً.",
            "الإجراء يُحسب لكل طالب على حدة بحسب تكراره للمخالفة نفسها — قد يختلف الإجراء والحسم بينهم." +
            $"{Environment.NewLine}{Environment.NewLine}" +
            string.Join(Environment.NewLine, picked.Take(30).Select(c => c.Name)));
        if (!ok) return;

        await using var db = _dbFactory();
        var result = await _serviceFactory(db).RecordBatchAsync(
            picked.Select(c => c.Id).ToList(), type.Id, DateOnly.FromDateTime(_date.Value.Date), SelectedTerm(),
            _notes.Text, _auth.Current?.DisplayName, _guardianNotified.Checked);

        // A failed result stops the whole batch; per-student rejections arrive in a successful
        // result and are reported below.
        if (result.IsFailure) { Note(result.Error, error: true); return; }
        var outcome = result.Value;
        // Rejection reasons are de-duplicated, so several students rejected for the same reason
        // produce one line.
        if (outcome.Rejected.Count > 0)
            SrDialog.Warning(FindForm(), "سُجّلت جزئياً",
                $"سُجّلت على {outcome.Recorded.Count} طالباً، وتعذّرت على {outcome.Rejected.Count}.",
                string.Join(Environment.NewLine, outcome.Rejected.Select(r => r.Reason).Distinct()));

        _notes.Text = string.Empty;
        _guardianNotified.Checked = false;
        await ReloadAsync();
        Note($"سُجّلت المخالفة على {outcome.Recorded.Count} طالباً.", success: true);
    }

    /// <summary>
    /// Combos and text boxes share one height and margin so the toolbars line up.
    /// </summary>
    private static SrComboBox NewCombo(string placeholder, int width) => new() { PlaceholderText = placeholder, Width = width, Height = 38, Margin = new Padding(0, 0, 8, 8) };
    private static SrTextBox NewBox(string placeholder, int width) => new() { PlaceholderText = placeholder, Width = width, Height = 38, Margin = new Padding(0, 0, 8, 8) };

    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        var theme = ThemeManager.Current;
        // Precedence is error, then warning, then success; with no flag the normal text colour is
        // used.
        _status.ForeColor = error ? theme.Danger : warning ? theme.Warning : success ? theme.Success : theme.TextPrimary;
    }

    /// <summary>
    /// ToString gives the text shown in the picker and checklist, name then national id.
    /// </summary>
    private sealed record StudentLookup(int Id, string Name, string NationalId, string? Phone)
    {
        public override string ToString() => $"{Name} — {NationalId}";
    }
    /// <summary>
    /// Used for degree and type items; Title is both the display text and the name used in
    /// confirmations.
    /// </summary>
    private sealed record Lookup(int Id, string Title)
    {
        public override string ToString() => Title;
    }
}
