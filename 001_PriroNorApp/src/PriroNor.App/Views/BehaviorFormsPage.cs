/*
 * Lets the user pick one of the catalogued behavior forms, fill it with a chosen student and one
 * of that student's recorded violations, and then preview, print or save it as a PDF. The
 * constructor builds two tab panels and wires the events. Picking a form runs UpdateFieldStates,
 * typing in the search box refilters the students, and picking a student loads that student's
 * violations. OnActivatedAsync reloads the active students and sets up the PDF viewer once.
 * GenerateAsync checks the selections, then BuildAsync and BuildPayloadAsync read the school data
 * and the current picks into a document that goes to ReportService.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Entities;
using PriroNor.Reports;
using PriroNor.Reports.Documents.Behavior;
using PriroNor.Reports.Infrastructure;
using PriroNor.Services;
using PriroNor.Services.Behavior;

namespace PriroNor.App.Views;

using System.Threading; using System.ComponentModel;

public sealed class BehaviorFormsPage : SrPage
{
    /// <summary>
    /// Each use creates a new context, which the calling method disposes, so no context lives on
    /// across awaits or between events.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly Func<PriroNorDbContext, BehaviorService> _serviceFactory;
    private readonly ReportService _reports;
    private readonly AuthService _auth;
    private readonly SrTabStrip _tabs;
    private readonly Panel _optionsTab;
    private readonly Panel _previewTab;

    private readonly ListBox _formList;
    private readonly SrLabel _formHint;

    private readonly SrTextBox _studentSearch;
    private readonly SrComboBox _studentPicker;
    private readonly SrComboBox _violationPicker;
    private readonly SrTextBox _extra;
    private readonly SrLabel _extraCaption;
    private readonly DateTimePicker _date;
    private readonly SrLabel _dateCaption;
    private readonly CheckBox _hijriDate;
    private readonly SrLabel _status;

    private readonly SrPdfPreview _preview;
    private readonly SrButton _print;
    private readonly SrButton _save;
    private readonly SrButton _openExternal;

    /// <summary>
    /// Every active student, sorted by name with ArabicNameComparer; it is replaced on each
    /// activation.
    /// </summary>
    private List<StudentLookup> _students = [];
    /// <summary>
    /// Holds the first 50 students that match the search, in the same order as the student picker's
    /// items. SelectedStudent relies on the two lists staying index for index.
    /// </summary>
    private List<StudentLookup> _shownStudents = [];
    /// <summary>
    /// Kept index for index with the violation picker's items, and also used in full for the
    /// IncidentMinutes and Compensation payloads.
    /// </summary>
    private List<ViolationRow> _violations = [];
    /// <summary>
    /// Counts how many violation loads have started, so that a load whose result arrives after a
    /// newer load has begun can drop its result.
    /// </summary>
    private int _violationLoad;
    /// <summary>
    /// Set while the student picker is being refilled, so that the SelectedIndexChanged events
    /// raised by clearing and re-adding items don't start violation loads.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Set once the PDF viewer has been set up, so later activations skip that step.
    /// </summary>
    private bool _previewReady;

    public BehaviorFormsPage(
        Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, BehaviorService> serviceFactory,
        ReportService reports,
        AuthService auth)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;
        _reports = reports;
        _auth = auth;

        PageTitle = "نماذج السلوك والمواظبة";
        PageDescription = "النماذج الرسمية السبعة عشر، مملوءة ببيانات الطالب ومخالفته";

        _tabs = new SrTabStrip { Dock = DockStyle.Top };
        _tabs.AddTab("اختيار النموذج", SrIcon.Checklist);
        _tabs.AddTab("المعاينة والطباعة", SrIcon.WindowRestore);

        _formList = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            ItemHeight = 26,
            Font = AppFonts.Create(10.5f),
            RightToLeft = RightToLeft.Yes,
        };
        // The list items are the catalog's form objects themselves; Selected casts them back, so
        // the list needs no separate mapping.
        foreach (var form in BehaviorFormCatalog.All)
        {
            _formList.Items.Add(form);
        }

        var formCard = new SrCard
        {
            Title = "النماذج",
            Subtitle = "سبعة عشر نموذجاً بترقيم اللائحة",
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 64, 10, 10),
        };
        formCard.Controls.Add(_formList);

        var optionsCard = new SrCard
        {
            Title = "بيانات النموذج",
            Subtitle = "ما يُترك فارغاً هنا يُطبع سطراً يُملأ بالقلم",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 64, 12, 12),
        };

        _studentSearch = new SrTextBox
        {
            PlaceholderText = "ابحث عن الطالب بالاسم أو السجل",
            Dock = DockStyle.Fill,
            Height = 38,
            Margin = new Padding(0, 6, 16, 6),
        };
        _studentPicker = NewCombo("اختر الطالب");
        _violationPicker = NewCombo("اختر المخالفة");
        _extra = new SrTextBox { Dock = DockStyle.Fill, Height = 38, Margin = new Padding(0, 6, 16, 6) };
        _date = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Dock = DockStyle.Fill,
            Height = 38,
            Margin = new Padding(0, 6, 16, 6),
            RightToLeft = RightToLeft.Yes,
            Value = DateTime.Today,
        };
        _hijriDate = new CheckBox
        {
            Text = "إظهار التاريخ الهجري في الترويسة",
            Checked = true,
            AutoSize = true,
            RightToLeft = RightToLeft.Yes,
            Margin = new Padding(0, 10, 0, 0),
            BackColor = Color.Transparent,
        };
        _formHint = new SrLabel { Role = SrTextRole.Secondary, Dock = DockStyle.Fill, AutoSize = false, Text = "اختر نموذجاً من القائمة." };
        _extraCaption = NewCaption("حقل إضافي");
        _dateCaption = NewCaption("التاريخ");

        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6,
            BackColor = Color.Transparent,
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Six fixed 46-pixel rows, one for each field row placed below (search, student,
        // violation, extra, date, Hijri check box).
        for (var i = 0; i < 6; i++)
        {
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
        }

        fields.Controls.Add(NewCaption("بحث"), 0, 0);
        fields.Controls.Add(_studentSearch, 1, 0);
        fields.Controls.Add(NewCaption("الطالب"), 0, 1);
        fields.Controls.Add(_studentPicker, 1, 1);
        fields.Controls.Add(NewCaption("المخالفة"), 0, 2);
        fields.Controls.Add(_violationPicker, 1, 2);
        fields.Controls.Add(_extraCaption, 0, 3);
        fields.Controls.Add(_extra, 1, 3);
        fields.Controls.Add(_dateCaption, 0, 4);
        fields.Controls.Add(_date, 1, 4);
        fields.Controls.Add(_hijriDate, 1, 5);

        optionsCard.Controls.Add(fields);

        var noteCard = new SrCard
        {
            Title = "عن النموذج",
            Dock = DockStyle.Bottom,
            Height = 108,
            Padding = new Padding(12, 52, 12, 12),
            Margin = new Padding(0, 12, 0, 0),
        };
        noteCard.Controls.Add(_formHint);

        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        // WinForms docks the last-added child first, so the bottom-docked note card takes its
        // strip before the fill-docked options card takes the rest.
        right.Controls.Add(optionsCard);
        right.Controls.Add(noteCard);

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
        grid.Controls.Add(formCard, 0, 0);
        grid.Controls.Add(right, 1, 0);

        _optionsTab = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        _optionsTab.Controls.Add(grid);

        _preview = new SrPdfPreview { Dock = DockStyle.Fill };
        var previewCard = new SrCard
        {
            Title = "معاينة النموذج",
            Subtitle = "راجعه قبل الطباعة — النماذج تُوقَّع وتُحفظ في ملف الطالب",
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 64, 10, 10),
        };
        previewCard.Controls.Add(_preview);

        // Both tab panels fill the same content area. ShowTab swaps which one is visible rather
        // than removing either of them.
        _previewTab = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.Transparent };
        _previewTab.Controls.Add(previewCard);

        var toolbar = new PageToolbar();
        var preview = toolbar.AddButton("معاينة", SrIcon.WindowRestore, SrButtonVariant.Primary, AccentRole.Primary);
        _print = toolbar.AddButton("طباعة", SrIcon.Print, SrButtonVariant.Primary, AccentRole.Success);
        _save = toolbar.AddButton("حفظ PDF", SrIcon.FileDownload, SrButtonVariant.Soft, AccentRole.Warning);
        _openExternal = toolbar.AddButton("فتح خارجياً", SrIcon.OpenInNew, SrButtonVariant.Ghost, AccentRole.Primary);
        // Print and open-externally stay disabled until a preview has been rendered. Save stays
        // enabled, because it builds its own document.
        SetOutputButtons(enabled: false);

        _status = new SrLabel
        {
            Dock = DockStyle.Bottom,
            Role = SrTextRole.Caption,
            AutoSize = false,
            Height = 46,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "اختر نموذجاً ثم اضغط «معاينة».",
        };

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        content.Controls.Add(_previewTab);
        content.Controls.Add(_optionsTab);

        // Fill content is added first and the tab strip last, so the tabs, toolbar and status
        // claim their edges before the content fills what remains.
        Controls.Add(content);
        Controls.Add(_status);
        Controls.Add(toolbar);
        Controls.Add(_tabs);

        _tabs.SelectedIndexChanged += (_, _) => ShowTab(_tabs.SelectedIndex);
        _formList.SelectedIndexChanged += (_, _) => UpdateFieldStates();
        _studentSearch.TextChanged += (_, _) => FilterStudents();
        // This async void handler may overlap with an earlier load still running; the
        // _violationLoad counter inside LoadViolationsAsync resolves the overlap.
        _studentPicker.SelectedIndexChanged += async (_, _) => await LoadViolationsAsync();
        preview.Click += async (_, _) => await GenerateAsync(save: false);
        _save.Click += async (_, _) => await GenerateAsync(save: true);
        _print.Click += (_, _) => _preview.Print();
        _openExternal.Click += (_, _) => _preview.OpenExternally();

        // Selecting the first form only after every control exists makes UpdateFieldStates set the
        // captions and enabled states right away.
        _formList.SelectedIndex = 0;
    }

    // ---------- load ----------

    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        // Runs on every activation, so students added or deactivated elsewhere appear without
        // restarting the page.
        await LoadStudentsAsync(ct);

        if (!_previewReady)
        {
            // The flag is set before the await, so an activation that starts while initialization
            // is still pending doesn't start a second one.
            _previewReady = true;
            // The embedded viewer keeps its browser cache under the user's local application data
            // folder.
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "PriroNor", "WebView2");
            await _preview.InitializeAsync(cacheDir);
        }
    }

    private async Task LoadStudentsAsync(CancellationToken ct = default)
    {
        try
        {
            await using var db = _dbFactory();
            // The query projects only the lookup columns and skips change tracking, because this
            // list is only read.
            var students = await db.Students.AsNoTracking().Where(s => s.IsActive)
                .Select(s => new StudentLookup(s.Id, s.FullName, s.NationalId, s.GuardianPhone))
                .ToListAsync(ct);
            // The rows are sorted in memory with the custom comparer rather than in SQL, so the
            // name order follows ArabicNameComparer and not the database collation.
            _students = students.OrderBy(s => s.Name, ArabicNameComparer.Instance).ToList();
            FilterStudents();
            UpdateFieldStates();
        }
        catch (Exception ex)
        {
            // Any failure leaves the previous _students list in place and only reports the message
            // on the status line.
            Note($"تعذّر تحميل الطلاب: {ex.Message}", error: true);
        }
    }

    private void FilterStudents()
    {
        var term = _studentSearch.Text.Trim();
        // A name matches without regard to case, while a national ID matches only an exact
        // substring. Students with no national ID can match by name only.
        var filtered = string.IsNullOrEmpty(term)
            ? _students
            : _students.Where(s =>
                s.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (s.NationalId?.Contains(term, StringComparison.Ordinal) ?? false));

        // At most 50 matches are shown. A student beyond that limit can be reached only by
        // narrowing the search.
        _shownStudents = filtered.Take(50).ToList();
        _binding = true;
        _studentPicker.Items.Clear();
        foreach (var s in _shownStudents)
        {
            _studentPicker.Items.Add(new Lookup(s.Id, s.Name));
        }
        _binding = false;
        if (_studentPicker.Items.Count > 0)
        {
            // Clearing the items resets the selection to -1, so setting index 0 raises
            // SelectedIndexChanged and loads the first student's violations.
            _studentPicker.SelectedIndex = 0;
        }
        else
        {
            // With no matches, nothing raises the picker event, so the load is started directly.
            // It then finds no student and resets the violation fields; the task is not awaited.
            _ = LoadViolationsAsync();
        }
    }

    private async Task LoadViolationsAsync()
    {
        if (_binding)
        {
            return;
        }
        // The old list and items are cleared before the new load, so a pick never shows the
        // previous student's violations while it waits.
        _violations = [];
        _violationPicker.Items.Clear();
        // Example: picks of students A and then B give loads 1 and 2. If A's query finishes last,
        // it sees 1 ≠ 2 and returns, so B's list is not overwritten.
        var load = ++_violationLoad;

        var student = SelectedStudent();
        if (student is null)
        {
            UpdateFieldStates();
            return;
        }

        try
        {
            await using var db = _dbFactory();
            var violations = await _serviceFactory(db).GetStudentViolationsAsync(student.Id);
            // A later pick started its own load: this one's list is no longer the student shown.
            if (load != _violationLoad) return;
            _violations = violations;
            foreach (var v in _violations)
            {
                _violationPicker.Items.Add(new Lookup(
                    (int)v.Id, $"{v.OccurredOn:yyyy/MM/dd} — {v.DegreeTitle} — {v.TypeText}"));
            }
            if (_violationPicker.Items.Count > 0)
            {
                _violationPicker.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            Note($"تعذّر تحميل المخالفات: {ex.Message}", error: true);
        }
        // This also runs after an error, so the field states always match the form that is
        // currently selected.
        UpdateFieldStates();
    }

    // ---------- selection ----------

    private BehaviorFormInfo? Selected => _formList.SelectedItem as BehaviorFormInfo;

    private void UpdateFieldStates()
    {
        // With no form selected, the fields keep whatever state they had before.
        if (Selected is not { } info)
        {
            return;
        }

        // Restricted and confidential forms get a secrecy notice, separated by a blank line, after
        // the catalog hint. Other forms show the hint alone.
        _formHint.Text = info.Hint
            + (info.Secrecy == FormSecrecy.Restricted
                ? "\n\nمصنّف «سرّي للغاية» — يُتداول في أضيق نطاق."
                : info.Secrecy == FormSecrecy.Confidential
                    ? "\n\nمصنّف «سرّي» — يُحفظ في ملف الطالب ولا يُتداول."
                    : string.Empty);

        // The committee letter enables the student fields even when the catalog does not mark it
        // as needing a student.
        _studentSearch.Enabled = info.NeedsStudent || info.Kind == BehaviorFormKind.DisciplinaryCommitteeLetter;
        _studentPicker.Enabled = _studentSearch.Enabled;

        // The violation picker is enabled for forms that need a violation, and also for the
        // incident report and committee letter, where a violation is optional.
        _violationPicker.Enabled = info.NeedsViolation
            || info.Kind == BehaviorFormKind.IncidentReport
            || info.Kind == BehaviorFormKind.DisciplinaryCommitteeLetter;

        // Only four form kinds use the extra text box, each with its own caption. For every other
        // kind, the box is disabled and cleared so stale text never reaches a payload.
        var (caption, enabled) = info.Kind switch
        {
            BehaviorFormKind.MeetingRequest => ("هدف المقابلة", true),
            BehaviorFormKind.ConfiscationReceipt => ("مكان الضبط", true),
            BehaviorFormKind.PabQuestions => ("المادة", true),
            BehaviorFormKind.AbsentStudentLetter => ("عدد أيام الغياب", true),
            _ => ("حقل إضافي", false),
        };
        _extraCaption.Text = caption;
        _extra.Enabled = enabled;
        if (!enabled)
        {
            _extra.Text = string.Empty;
        }

        // Only the meeting request and the absent-student letter read the date picker, as the
        // meeting date or the start of absence.
        var takesDate = info.Kind is BehaviorFormKind.MeetingRequest or BehaviorFormKind.AbsentStudentLetter;
        _dateCaption.Text = info.Kind switch
        {
            BehaviorFormKind.MeetingRequest => "موعد الحضور",
            BehaviorFormKind.AbsentStudentLetter => "تاريخ بداية الغياب",
            _ => "التاريخ",
        };
        _date.Enabled = takesDate;
        _dateCaption.Enabled = takesDate;
    }

    /// <summary>
    /// Maps the picker index back to the record through _shownStudents. It returns null for -1 or
    /// for an index beyond the list.
    /// </summary>
    private StudentLookup? SelectedStudent()
        => _studentPicker.SelectedIndex >= 0 && _studentPicker.SelectedIndex < _shownStudents.Count
            ? _shownStudents[_studentPicker.SelectedIndex]
            : null;

    /// <summary>
    /// The same index mapping as SelectedStudent, through _violations.
    /// </summary>
    private ViolationRow? SelectedViolation()
        => _violationPicker.SelectedIndex >= 0 && _violationPicker.SelectedIndex < _violations.Count
            ? _violations[_violationPicker.SelectedIndex]
            : null;

    // ---------- generate ----------

    private async Task GenerateAsync(bool save)
    {
        // Only the catalog's NeedsStudent and NeedsViolation flags are checked here. An optional
        // student or violation is used if one is picked and left out if not.
        if (Selected is not { } info)
        {
            Note("اختر نموذجاً من القائمة أولاً.", warning: true);
            return;
        }
        if (info.NeedsStudent && SelectedStudent() is null)
        {
            Note($"نموذج «{info.Title}» يخصّ طالباً بعينه — اختر الطالب أولاً.", warning: true);
            return;
        }
        if (info.NeedsViolation && SelectedViolation() is null)
        {
            Note($"نموذج «{info.Title}» يستند إلى مخالفة مسجّلة. سجّل المخالفة في شاشة المخالفات ثم اطبع النموذج.", warning: true);
            return;
        }

        // The cursor is reset in finally, so it returns to the default even on an early return or
        // an exception.
        Cursor = Cursors.WaitCursor;
        Note("جارٍ تجهيز النموذج…");
        try
        {
            var document = await BuildAsync(info);
            if (save)
            {
                using var dlg = new SaveFileDialog
                {
                    Filter = "ملف PDF (*.pdf)|*.pdf",
                    FileName = $"{info.Number:D2}-{info.Title.Replace('/', '-')}-{DateTime.Now:yyyy-MM-dd}.pdf",
                };
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    Note("أُلغي الحفظ.");
                    return;
                }
                // Saving goes straight to the chosen file. It neither loads the preview nor
                // enables the print buttons.
                var result = _reports.GenerateToFile(document, dlg.FileName);
                if (result.IsFailure)
                {
                    Note(result.Error, error: true);
                    return;
                }
                Note($"حُفظ النموذج: {result.Value}", success: true);
                return;
            }

            var rendered = _reports.GenerateForPreview(document, info.Title);
            if (rendered.IsFailure)
            {
                Note(rendered.Error, error: true);
                return;
            }
            _preview.Show(rendered.Value);
            SetOutputButtons(enabled: true);
            // Setting the tab index raises SelectedIndexChanged, and ShowTab is also called
            // directly, so the panels switch even if the event does not fire.
            _tabs.SelectedIndex = 1;
            ShowTab(1);
            // If the embedded viewer is unavailable, the status line shows the generated result
            // and points the user to opening it externally.
            Note(_preview.IsAvailable
                ? $"جاهز: {info.Title}. راجعه ثم اطبعه."
                : $"تم التوليد: {rendered.Value}\nالمعاينة داخل التطبيق غير متاحة — استخدم «فتح خارجياً».", success: true);
        }
        catch (Exception ex)
        {
            Note($"تعذّر توليد النموذج: {ex.Message}", error: true);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private async Task<QuestPDF.Infrastructure.IDocument> BuildAsync(BehaviorFormInfo info)
    {
        // This context stays open through BuildPayloadAsync, which runs its student query on it.
        await using var db = _dbFactory();
        var school = await db.Schools.AsNoTracking().FirstOrDefaultAsync();
        var year = await db.Settings.AsNoTracking()
            .Where(s => s.Key == "School.AcademicYear")
            .Select(s => s.Value).FirstOrDefaultAsync();

        var context = new ReportContext
        {
            SchoolName = FirstNonEmpty(school?.Name, _auth.Current?.SchoolName, _auth.Current?.DisplayName, "مدرسة"),
            Directorate = school?.EducationDirectorate,
            MinistryNumber = school?.MinistryNumber,
            AcademicYear = year,
            Logo = school?.Logo,
            Title = info.Title,
            ShowHijriDate = _hijriDate.Checked,
            PrintedBy = _auth.Current?.DisplayName,
        };
        // The generated form has no printed signature block.
        var options = new ReportOptions { IncludeSignature = false };

        var payload = await BuildPayloadAsync(db, info);
        return BehaviorFormCatalog.Create(info.Kind, context, options, payload);
    }

    private async Task<BehaviorFormPayload> BuildPayloadAsync(PriroNorDbContext db, BehaviorFormInfo info)
    {
        FormStudent? student = null;
        // The student is loaded again by Id, with grade, classroom and stage names. If the row is
        // gone, Student stays null and the form prints blank lines in its place.
        if (SelectedStudent() is { } picked)
        {
            var s = await db.Students.AsNoTracking().Where(x => x.Id == picked.Id)
                .Select(x => new
                {
                    x.FullName, x.NationalId, x.GuardianName, x.GuardianPhone,
                    Grade = x.Grade != null ? x.Grade.Name : null,
                    Classroom = x.Classroom != null ? x.Classroom.Name : null,
                    Stage = x.Grade != null && x.Grade.Stage != null ? x.Grade.Stage.Name : null,
                })
                .FirstOrDefaultAsync();
            if (s is not null)
            {
                student = new FormStudent(s.FullName, s.NationalId, s.Stage, s.Grade, s.Classroom, s.GuardianName, s.GuardianPhone);
            }
        }

        // The violation comes from the in-memory row chosen in the picker, not from a new query,
        // so it reflects the data as it was when the student was picked.
        var violation = SelectedViolation() is { } v
            ? new FormViolation(v.OccurredOn, v.DegreeTitle, v.DegreeNumber, v.TypeText, v.Deduction,
                v.ActionOrder, v.ActionTitle, BuildActions(v))
            : null;

        return new BehaviorFormPayload
        {
            Student = student,
            Violation = violation,
            Subject = info.Kind == BehaviorFormKind.PabQuestions ? NullIfBlank(_extra.Text) : null,
            Grade = student?.Grade,
            Purpose = info.Kind == BehaviorFormKind.MeetingRequest ? NullIfBlank(_extra.Text) : null,
            MeetingDate = info.Kind == BehaviorFormKind.MeetingRequest
                ? DateOnly.FromDateTime(_date.Value.Date) : null,
            Place = info.Kind == BehaviorFormKind.ConfiscationReceipt ? NullIfBlank(_extra.Text) : null,
            AbsentDays = info.Kind == BehaviorFormKind.AbsentStudentLetter ? ParseDays(_extra.Text) : 0,
            AbsentSince = info.Kind == BehaviorFormKind.AbsentStudentLetter ? DateOnly.FromDateTime(_date.Value.Date) : null,
            Violations = info.Kind == BehaviorFormKind.IncidentMinutes
                ? _violations.Select(v => new ViolationRecordRow(
                    v.TypeText, v.DegreeTitle, v.OccurredOn, v.Deduction, v.ActionTitle,
                    v.ActionExecuted ? v.OccurredOn : null)).ToList()
                : null,
            Compensations = info.Kind == BehaviorFormKind.Compensation
                ? _violations.Where(v => v.Deduction > 0)
                    .Select(v => new CompensationRow(v.TypeText, v.DegreeTitle, v.Deduction, null, null)).ToList()
                : null,
        };
    }

    /// <summary>
    /// Builds the action lines in a fixed order: the recorded action title, then any mark
    /// deduction, then a counsellor referral. Example: a row with deduction 2.5 and a referral but
    /// no title gives two lines, the deduction written as "2.5".
    /// </summary>
    private static List<string> BuildActions(ViolationRow row)
    {
        var actions = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.ActionTitle))
        {
            actions.Add(row.ActionTitle);
        }
        if (row.Deduction > 0)
        {
            actions.Add($"حسم {row.Deduction:0.##} من درجة السلوك");
        }
        if (row.ReferredToCounsellor)
        {
            actions.Add("إحالة الطالب إلى الموجّه الطلابي لدراسة الحالة");
        }
        return actions;
    }

    /// <summary>
    /// Returns 0 for blank, non-numeric, zero or negative input. Example: " 12 " gives 12, "-3"
    /// gives 0 and "abc" gives 0.
    /// </summary>
    private static int ParseDays(string? text)
        => int.TryParse(text?.Trim(), out var days) && days > 0 ? days : 0;

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns an empty string only if every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;

    /// <summary>
    /// Any index other than 0 or 1 hides both panels.
    /// </summary>
    private void ShowTab(int index)
    {
        _optionsTab.Visible = index == 0;
        _previewTab.Visible = index == 1;
    }

    private void SetOutputButtons(bool enabled)
    {
        _print.Enabled = enabled;
        _openExternal.Enabled = enabled;
    }

    private static SrComboBox NewCombo(string placeholder) => new()
    {
        PlaceholderText = placeholder,
        Dock = DockStyle.Fill,
        Height = 38,
        Margin = new Padding(0, 6, 16, 6),
    };

    private static SrLabel NewCaption(string text) => new()
    {
        Text = text,
        Role = SrTextRole.Secondary,
        Dock = DockStyle.Fill,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleRight,
        Margin = new Padding(0, 6, 8, 6),
    };

    /// <summary>
    /// When several flags are set, error wins over warning, and warning over success. With none
    /// set, the text is drawn in the primary text color.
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
    /// The combo boxes display an item through ToString, so overriding it makes them show only Text
    /// instead of the record's default format.
    /// </summary>
    private sealed record Lookup(int Id, string Text)
    {
        public override string ToString() => Text;
    }

    private sealed record StudentLookup(int Id, string Name, string? NationalId, string? Phone);
}
