/*
 * Lets the user pick active students through linked lists (school, then committee or grade,
 * classroom and student) and turns that choice, the selected sheet template, language, palette and
 * print mode into an OMR sheet document to preview, print or save as PDF. Each list is rebuilt
 * from a fresh database context, and after it is filled the next level is loaded, so one change
 * moves down the chain. Lookup lists kept in the same order as the combo items let SelectedId map
 * a selected position back to a database id. The _binding flag stops the list handlers from
 * reacting while a list is being rebuilt. Filtered merges all current choices into one student
 * query, which BuildAsync turns into one sheet per student, or into a single sheet with no student
 * when the teacher answer-key box is checked.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Reports;
using PriroNor.Reports.Documents.Omr;
using PriroNor.Services;

namespace PriroNor.App.Views;

/// <summary>
/// طباعة نماذج التظليل (OMR). شاشة واحدة: اختر المدرسة، ثم رتّب الطلاب
/// باللجان أو بالصفوف، واختر النموذج وخيارات الطباعة، ثم راجع المعاينة
/// ونفّذ الطباعة المباشرة أو الحفظ.
/// </summary>
public sealed class OmrPrintPage : SrPage
{
    /// <summary>
    /// Every loader and BuildAsync create their own context from this factory and dispose it with
    /// await using, so no context outlives a single operation.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly ReportService _reports;
    private readonly AuthService _auth;

    private readonly SrTabStrip _tabs;
    private readonly Panel _optionsTab, _previewTab;

    private readonly SrComboBox _school, _scope, _committee, _grade, _classroom, _student;
    private readonly SrLabel _committeeCaption;
    private readonly SrComboBox _paper, _template, _language, _palette, _mode;
    private readonly SrComboBox _day, _round, _term;
    private readonly SrTextBox _date, _teacher, _subject;
    private readonly CheckBox _teacherKey;
    private readonly SrLabel _status;
    private readonly SrPdfPreview _preview;
    private readonly SrButton _print, _save, _openExternal;

    /// <summary>عبارة عربية ثابتة في قائمة الألوان.</summary>
    private const string CustomColorItem = "لون مخصّص…";

    /// <summary>
    /// Raw bytes of the uploaded design image, at most 12 MiB. It stays null until an upload
    /// succeeds, and BuildAsync attaches it to every sheet whatever the print mode.
    /// </summary>
    private byte[]? _designImage;
    /// <summary>
    /// Built from the colour picked in the dialog. SelectedPalette uses it only while the custom
    /// item is selected, and it seeds the dialog the next time the dialog opens.
    /// </summary>
    private OmrPalette? _customPalette;
    /// <summary>
    /// Index of the last palette item that was kept. It is restored when the colour dialog is
    /// cancelled, so the custom text item does not stay selected without a colour.
    /// </summary>
    private int _paletteFallback;
    /// <summary>
    /// True while combo items are being cleared and refilled. OnScopeChangedAsync, the grade,
    /// classroom and student loaders and OnPaletteChanged return at once while it is set.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Set once the preview control has started initialising, so later activations only reload the
    /// lists.
    /// </summary>
    private bool _previewReady;

    /// <summary>
    /// Each list holds the same items in the same order as its combo box, with the «الكل» entry at
    /// index 0 carrying AllId. SelectedId reads the id at the combo's selected index, so a list and
    /// its combo must be refilled together, as Fill is given both.
    /// </summary>
    private List<Lookup> _committees = [];
    private List<Lookup> _grades = [];
    private List<Lookup> _classrooms = [];
    private List<Lookup> _students = [];

    public OmrPrintPage(
        Func<PriroNorDbContext> dbFactory,
        ReportService reports,
        AuthService auth)
    {
        _dbFactory = dbFactory;
        _reports = reports;
        _auth = auth;

        PageTitle = "طباعة نماذج التصحيح";
        PageDescription = "فرز باللجان أو بالصفوف، ثم اختيار النموذج وخيارات الطباعة";

        // ---------------------------------------------------------------
        // التبويبات: الخيارات / المعاينة
        // ---------------------------------------------------------------
        _tabs = new SrTabStrip { Dock = DockStyle.Top };
        _tabs.AddTab("الفرز والخيارات", SrIcon.SlidersHorizontal);
        _tabs.AddTab("المعاينة والطباعة", SrIcon.FilePdf);

        // ---------------------------------------------------------------
        // عناصر التحكم
        // ---------------------------------------------------------------
        _school = NewCombo("اسم المدرسة");
        _scope = NewCombo("نوع الاستعلام");
        // Index 0 is committee mode and index 1 is grade mode. ByCommittee tests index 0 only.
        _scope.Items.AddRange(["باللجان", "بالصفوف"]);
        _committee = NewCombo("اللجنة");
        _grade = NewCombo("الصف");
        _classroom = NewCombo("الفصل");
        _student = NewCombo("الطالب");
        _committeeCaption = NewCaption("اللجنة");

        _paper = NewCombo("مقاس الورقة");
        // LoadTemplates maps index 1 to A5 and any other index to A4.
        _paper.Items.AddRange(["A4", "A5"]);
        _template = NewCombo("نموذج التظليل");
        _language = NewCombo("لغة النموذج");
        // BuildAsync maps index 1 to English and anything else to Arabic.
        _language.Items.AddRange(["عربي", "English"]);
        _palette = NewCombo("لون الخلفية");
        // Predefined palettes go in as PaletteChoice items and the custom-colour text goes last.
        // OnPaletteChanged and SelectedPalette tell the two kinds apart by item type.
        foreach (OmrPalette palette in OmrPalettes.All)
        {
            _palette.Items.Add(new PaletteChoice(palette));
        }
        _palette.Items.Add(CustomColorItem);
        _mode = NewCombo("ما يُطبع");
        // GenerateAsync maps index 1 to HeaderOnly, 2 to ImportedDesign and anything else to
        // FullSheet. UpdateFieldStates and UploadDesign also rely on index 2 meaning the imported
        // design.
        _mode.Items.AddRange(["الورقة كاملة", "الترويسة فقط", "ترويسة + تصميم مرفوع"]);

        _day = NewCombo("اليوم");
        _day.Items.AddRange(["الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "السبت"]);
        _date = NewText("مثال: 15-04-1448");
        _round = NewCombo("الدور");
        _round.Items.AddRange(["الدور الأول", "الدور الثاني"]);
        _term = NewCombo("الفترة");
        _term.Items.AddRange(["الفصل الدراسي الأول", "الفصل الدراسي الثاني", "الفصل الدراسي الثالث"]);
        _teacher = NewText("اسم المعلم");
        _subject = NewText("اسم المادة");
        // When checked, UpdateFieldStates disables the student filters and BuildAsync returns a
        // single answer-key sheet instead of one sheet per student.
        _teacherKey = new CheckBox
        {
            Text = "نموذج إجابة المعلّم (باركود عشرة أصفار)",
            AutoSize = true,
            RightToLeft = RightToLeft.Yes,
            Margin = new Padding(0, 10, 0, 0),
            BackColor = Color.Transparent
        };

        var filterCard = BuildFilterCard();
        var reportCard = BuildReportCard();
        // LoadTemplates fills nothing while _paper has no selected index. The _paper handler wired
        // below calls it again on every paper change.
        LoadTemplates();

        _status = new SrLabel
        {
            Dock = DockStyle.Fill,
            Role = SrTextRole.Muted,
            AutoSize = false,
            TextAlign = ContentAlignment.TopLeft
        };
        _status.Text = "اختر المدرسة ونوع الفرز ثم اضغط «معاينة».";
        var statusCard = new SrCard
        {
            Title = "الحالة",
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 52, 16, 16)
        };
        statusCard.Controls.Add(_status);

        // Setting AutoScrollMinSize makes the panel scroll once it is shorter than 700 pixels. The
        // fill-docked status card is added first, so the top-docked cards added after it claim the
        // top edge first: filterCard, added last, sits at the very top with reportCard below it,
        // and the status card takes what remains.
        _optionsTab = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, AutoScrollMinSize = new Size(0, 700) };
        _optionsTab.Controls.Add(statusCard);
        _optionsTab.Controls.Add(reportCard);
        _optionsTab.Controls.Add(filterCard);

        _preview = new SrPdfPreview { Dock = DockStyle.Fill };
        var previewCard = new SrCard
        {
            Title = "معاينة النموذج",
            Subtitle = "راجع الورقة قبل طباعة الدفعة",
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 60, 10, 10)
        };
        previewCard.Controls.Add(_preview);
        _previewTab = new Panel
        {
            Dock = DockStyle.Fill,
            Visible = false,
            BackColor = Color.Transparent
        };
        _previewTab.Controls.Add(previewCard);

        // ---------------------------------------------------------------
        // شريط الأدوات
        // ---------------------------------------------------------------
        var toolbar = new PageToolbar();
        var preview = toolbar.AddButton("معاينة", SrIcon.FilePdf);
        _print = toolbar.AddButton("طباعة", SrIcon.Print, accent: AccentRole.Success);
        _save = toolbar.AddButton("حفظ PDF", SrIcon.FloppyDisk, SrButtonVariant.Outlined, AccentRole.Info);
        var upload = toolbar.AddButton("رفع صورة التصميم", SrIcon.Image, SrButtonVariant.Outlined);
        _openExternal = toolbar.AddButton("فتح خارجياً", SrIcon.ArrowUpRightFromSquare, SrButtonVariant.Ghost);
        var refresh = toolbar.AddButton("تحديث", SrIcon.ArrowsRotate, SrButtonVariant.Ghost);
        // Print and open-externally act on an existing preview, so they start disabled. Save stays
        // enabled because it builds its own document.
        SetOutputButtons(false);

        // Both tab panels fill the same host and ShowTab toggles which one is visible. The host is
        // added before the toolbar and tab strip so those controls, added later, are laid out at
        // their edges before the host takes the rest.
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        host.Controls.Add(_previewTab);
        host.Controls.Add(_optionsTab);

        Controls.Add(host);
        Controls.Add(toolbar);
        Controls.Add(_tabs);

        // ---------------------------------------------------------------
        // الأحداث
        // ---------------------------------------------------------------
        _tabs.SelectedIndexChanged += (_, _) => ShowTab(_tabs.SelectedIndex);
        // The list handlers are async lambdas, so the UI keeps running between awaits. The loaders
        // they call catch their own exceptions and report them through Note.
        _scope.SelectedIndexChanged += async (_, _) => await OnScopeChangedAsync();
        _committee.SelectedIndexChanged += async (_, _) => await LoadGradesAsync();
        _grade.SelectedIndexChanged += async (_, _) => await LoadClassroomsAsync();
        _classroom.SelectedIndexChanged += async (_, _) => await LoadStudentsAsync();
        // Changing the paper size rebuilds the template list and keeps the earlier template when
        // the new size offers the same code.
        _paper.SelectedIndexChanged += (_, _) => LoadTemplates();
        _palette.SelectedIndexChanged += (_, _) => OnPaletteChanged();
        _mode.SelectedIndexChanged += (_, _) => UpdateFieldStates();
        _teacherKey.CheckedChanged += (_, _) => UpdateFieldStates();

        preview.Click += async (_, _) => await GenerateAsync(save: false);
        _save.Click += async (_, _) => await GenerateAsync(save: true);
        // These act on the document already shown in the preview and do not rebuild it.
        _print.Click += (_, _) => _preview.Print();
        _openExternal.Click += (_, _) => _preview.OpenExternally();
        upload.Click += (_, _) => UploadDesign();
        refresh.Click += async (_, _) => await ReloadAsync();

        // Defaults are set after every handler is wired, so any selection events they raise go
        // through the handlers above.
        _scope.SelectedIndex = 0;
        _paper.SelectedIndex = 0;
        _language.SelectedIndex = 0;
        _palette.SelectedIndex = 0;
        _mode.SelectedIndex = 0;
        _round.SelectedIndex = 0;
        _term.SelectedIndex = 0;
        _day.SelectedIndex = 0;
    }

    /// <inheritdoc />
    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        // The lists are reloaded on every activation, so schools, committees and students added
        // elsewhere show up when the page is opened again.
        await ReloadAsync(ct);
        if (_previewReady)
        {
            return;
        }

        // The flag is set before the await, so an activation that arrives while initialisation is
        // still running does not start a second one.
        _previewReady = true;
        // The preview control's profile lives under the user's local application data folder, in
        // PriroNor\WebView2.
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriroNor", "WebView2");
        await _preview.InitializeAsync(profile);
    }

    // -----------------------------------------------------------------
    // 1) الفرز: المدرسة ← اللجان/الصفوف
    // -----------------------------------------------------------------
    private SrCard BuildFilterCard()
    {
        var grid = NewGrid(4);
        AddRow(grid, 0, "اسم المدرسة", _school, "نوع الاستعلام", _scope);
        // The committee caption is a field rather than a plain caption so UpdateFieldStates can
        // enable and disable it together with the committee combo.
        AddRow(grid, 1, _committeeCaption, _committee, NewCaption("الصف"), _grade);
        AddRow(grid, 2, "الفصل", _classroom, "الطالب", _student);

        return new SrCard
        {
            Title = "فرز الطلاب",
            Subtitle = "اختر المدرسة ثم باللجان أو بالصفوف — كل قائمة تفتح ما بعدها",
            Dock = DockStyle.Top,
            Height = 210,
            Padding = new Padding(12, 60, 12, 12),
            Margin = new Padding(0, 0, 0, 12),
            Controls = { grid }
        };
    }

    // -----------------------------------------------------------------
    // 2) التقرير وخيارات الطباعة
    // -----------------------------------------------------------------
    private SrCard BuildReportCard()
    {
        var grid = NewGrid(6);
        AddRow(grid, 0, "مقاس الورقة", _paper, "نموذج التظليل", _template);
        AddRow(grid, 1, "لغة النموذج", _language, "لون الخلفية", _palette);
        AddRow(grid, 2, "ما يُطبع", _mode, "اسم المادة", _subject);
        AddRow(grid, 3, "اليوم", _day, "التاريخ", _date);
        AddRow(grid, 4, "الدور", _round, "الفترة", _term);
        // An empty caption keeps the checkbox in the field column, aligned with the other fields.
        AddRow(grid, 5, "اسم المعلم", _teacher, string.Empty, _teacherKey);

        return new SrCard
        {
            Title = "التقرير وخيارات الطباعة",
            Subtitle = "اختر المقاس أولاً فتُعرض نماذجه، والتاريخ يُكتب كما يُطبع على الورقة",
            Dock = DockStyle.Top,
            Height = 360,
            Padding = new Padding(12, 60, 12, 12),
            Margin = new Padding(0, 0, 0, 12),
            Controls = { grid }
        };
    }

    /// <summary>
    /// Builds four columns as two caption-and-field pairs. Caption columns are a fixed 110 pixels,
    /// the two field columns share the remaining width equally, and every row is a fixed 48 pixels.
    /// </summary>
    private static TableLayoutPanel NewGrid(int rows)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = rows,
            BackColor = Color.Transparent
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        for (var row = 0; row < rows; row++)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        }

        return grid;
    }

    /// <summary>
    /// Convenience overload that wraps plain caption strings in caption labels.
    /// </summary>
    private static void AddRow(TableLayoutPanel grid, int row,
        string leftCaption, Control left, string rightCaption, Control right)
    {
        AddRow(grid, row, NewCaption(leftCaption), left, NewCaption(rightCaption), right);
    }

    /// <summary>
    /// Columns 0 to 3 are left caption, left field, right caption and right field, all on the given
    /// row.
    /// </summary>
    private static void AddRow(TableLayoutPanel grid, int row,
        Control leftCaption, Control left, Control rightCaption, Control right)
    {
        grid.Controls.Add(leftCaption, 0, row);
        grid.Controls.Add(left, 1, row);
        grid.Controls.Add(rightCaption, 2, row);
        grid.Controls.Add(right, 3, row);
    }

    // -----------------------------------------------------------------
    // تحميل القوائم المتدرجة
    // -----------------------------------------------------------------
    private async Task ReloadAsync(CancellationToken ct = default)
    {
        try
        {
            // Schools are sorted by name in the query and projected straight into Lookup items, so
            // no tracked entities are loaded.
            await using var db = _dbFactory();
            var schools = await db.Schools.AsNoTracking()
                .OrderBy(s => s.Name)
                .Select(s => new Lookup(s.Id, s.Name))
                .ToListAsync(ct);

            // School items are plain Lookup objects, so _school has no separate list.
            // SchoolLookups rebuilds one from the items when an id is needed.
            _binding = true;
            _school.Items.Clear();
            foreach (Lookup item in schools)
            {
                _school.Items.Add(item);
            }

            // المشغّل باله مدرسة واحدة فقط: تُضاف تلقائياً عند عدم وجود مدارس.
            if (_school.Items.Count == 0)
            {
                string? current = _auth.Current?.SchoolName;
                if (!string.IsNullOrEmpty(current))
                {
                    // The id -1 equals AllId, so Filtered applies no school filter for this entry.
                    // In BuildAsync, when no row has that id, school is null and the name comes
                    // from the signed-in user's school.
                    _school.Items.Add(new Lookup(-1, current));
                }
            }

            _binding = false;
            if (_school.Items.Count > 0)
            {
                // _school has no change handler, so the next level is loaded explicitly on the
                // following line.
                _school.SelectedIndex = 0;
            }

            await OnScopeChangedAsync();
        }
        catch (Exception ex)
        {
            // Any failure here leaves the existing lists in place and only shows the message.
            Note($"تعذّر التحميل: {ex.Message}", error: true);
        }
    }

    /// <summary>
    /// Rebuilds the chain below the scope choice. Committee mode loads committees, which then load
    /// grades; grade mode clears the committee combo and loads grades directly.
    /// </summary>
    private async Task OnScopeChangedAsync()
    {
        if (_binding)
        {
            return;
        }

        if (ByCommittee)
        {
            await LoadCommitteesAsync();
        }
        else
        {
            // _committees is left as it is, but every place that reads a committee id checks
            // ByCommittee first, so the stale list is never used in grade mode.
            _committee.Items.Clear();
            await LoadGradesAsync();
        }

        UpdateFieldStates();
    }

    private bool ByCommittee => _scope.SelectedIndex == 0;

    /// <summary>
    /// Loads all committees sorted by name. This loader has no _binding check, and its result is
    /// not limited by school.
    /// </summary>
    private async Task LoadCommitteesAsync()
    {
        try
        {
            await using var db = _dbFactory();
            var committees = await db.ExamCommittees.AsNoTracking()
                .OrderBy(c => c.Name)
                .Select(c => new Lookup(c.Id, c.Name))
                .ToListAsync();

            // The «الكل» entry is prepended so index 0 means no committee filter.
            _committees = [new Lookup(AllId, "الكل"), .. committees];
            Fill(_committee, _committees);
            await LoadGradesAsync();
        }
        catch (Exception ex)
        {
            Note($"تعذّر تحميل اللجان: {ex.Message}", error: true);
        }
    }

    private async Task LoadGradesAsync()
    {
        if (_binding)
        {
            return;
        }

        try
        {
            await using var db = _dbFactory();
            int? committeeId = SelectedId(_committee, _committees);

            // Grades are taken from active students, limited by committee in committee mode and
            // not by school. A grade with no active student therefore never appears.
            IQueryable<Student> students = db.Students.AsNoTracking().Where(s => s.IsActive);
            if (ByCommittee && committeeId is not (null or AllId))
            {
                students = students.Where(s => s.ExamCommitteeId == committeeId);
            }

            // Distinct works on (Id, Name, SortOrder) triples in the query, and sorting by
            // SortOrder happens in memory after ToListAsync.
            var grades = await students.Where(s => s.Grade != null)
                .Select(s => new { s.Grade!.Id, s.Grade.Name, s.Grade.SortOrder })
                .Distinct()
                .ToListAsync();

            _grades = [new Lookup(AllId, "الكل"),
                .. grades.OrderBy(g => g.SortOrder).Select(g => new Lookup(g.Id, g.Name))];
            Fill(_grade, _grades);
            await LoadClassroomsAsync();
        }
        catch (Exception ex)
        {
            Note($"تعذّر تحميل الصفوف: {ex.Message}", error: true);
        }
    }

    private async Task LoadClassroomsAsync()
    {
        if (_binding)
        {
            return;
        }

        try
        {
            await using var db = _dbFactory();
            int? gradeId = SelectedId(_grade, _grades);

            // لا فصل إلا بعد اختيار صف محدّد: اختيار «الكل» يُسقط الفصول والطلاب معاً.
            if (gradeId is null or AllId)
            {
                // The list holds only «الكل», so SelectedId on it yields AllId and Filtered adds
                // no classroom condition.
                _classrooms = [new Lookup(AllId, "الكل")];
                Fill(_classroom, _classrooms);
                await LoadStudentsAsync();
                UpdateFieldStates();
                return;
            }

            int? committeeId = SelectedId(_committee, _committees);

            // Classrooms are found through active students of the chosen grade, and of the chosen
            // committee in committee mode.
            IQueryable<Student> students = db.Students.AsNoTracking().Where(s => s.IsActive);
            if (ByCommittee && committeeId is not (null or AllId))
            {
                students = students.Where(s => s.ExamCommitteeId == committeeId);
            }

            students = students.Where(s => s.GradeId == gradeId);

            var classrooms = await students.Where(s => s.Classroom != null)
                .Select(s => new { s.Classroom!.Id, s.Classroom.Name })
                .Distinct()
                .ToListAsync();

            // Sorting uses ArabicNameComparer, a custom comparer, so it runs in memory after
            // ToListAsync rather than in the query.
            _classrooms = [new Lookup(AllId, "الكل"),
                .. classrooms.OrderBy(c => c.Name, ArabicNameComparer.Instance).Select(c => new Lookup(c.Id, c.Name))];
            Fill(_classroom, _classrooms);
            await LoadStudentsAsync();
        }
        catch (Exception ex)
        {
            Note($"تعذّر تحميل الفصول: {ex.Message}", error: true);
        }
    }

    private async Task LoadStudentsAsync()
    {
        if (_binding)
        {
            return;
        }

        try
        {
            await using var db = _dbFactory();
            int? classroomId = SelectedId(_classroom, _classrooms);

            // تُفرغ القائمة أولاً، فلا يحصر طالبُ الفصل السابق قائمةَ الفصل الجديد.
            _students = [new Lookup(AllId, "الكل")];
            Fill(_student, _students);

            // لا طالب إلا بعد اختيار فصل محدّد: اختيار «الكل» يُسقط القائمة.
            if (classroomId is null or AllId)
            {
                UpdateFieldStates();
                return;
            }

            // _students was reset just above, so the student combo sits on «الكل» and Filtered
            // adds no student condition. It does add the school, committee, grade and classroom
            // conditions.
            IQueryable<Student> students = Filtered(db);
            students = students.Where(s => s.ClassroomId == classroomId);

            var list = await students
                .Select(s => new { s.Id, s.FullName, s.SeatNumber })
                .ToListAsync();

            // Students with no seat number sort as int.MaxValue, so they come last, and ties sort
            // by name. For example, seats 7, none and 2 give the order 2, 7, none.
            _students = [new Lookup(AllId, "الكل"),
                .. list.OrderBy(r => r.SeatNumber ?? int.MaxValue).ThenBy(r => r.FullName, ArabicNameComparer.Instance)
                        .Select(r => new Lookup(r.Id, r.FullName))];
            Fill(_student, _students);
            UpdateFieldStates();
        }
        catch (Exception ex)
        {
            Note($"تعذّر تحميل الطلاب: {ex.Message}", error: true);
        }
    }

    /// <summary>الطلاب المطابقون لاختيارات الفرز الحالية.</summary>
    private IQueryable<Student> Filtered(PriroNorDbContext db)
    {
        // Each selection that is neither missing nor «الكل» adds one Where clause, and the clauses
        // combine with AND. For example, grade 5 with classroom «الكل» keeps active students of
        // grade 5 in every classroom.
        IQueryable<Student> students = db.Students.AsNoTracking().Where(s => s.IsActive);

        int? schoolId = SelectedId(_school, SchoolLookups());
        if (schoolId is not (null or AllId))
        {
            students = students.Where(s => s.SchoolId == schoolId);
        }

        // The committee condition applies only in committee mode, even if a committee list from
        // before is still held.
        if (ByCommittee)
        {
            int? committeeId = SelectedId(_committee, _committees);
            if (committeeId is not (null or AllId))
            {
                students = students.Where(s => s.ExamCommitteeId == committeeId);
            }
        }

        int? gradeId = SelectedId(_grade, _grades);
        if (gradeId is not (null or AllId))
        {
            students = students.Where(s => s.GradeId == gradeId);
        }

        int? classroomId = SelectedId(_classroom, _classrooms);
        if (classroomId is not (null or AllId))
        {
            students = students.Where(s => s.ClassroomId == classroomId);
        }

        int? studentId = SelectedId(_student, _students);
        if (studentId is not (null or AllId))
        {
            students = students.Where(s => s.Id == studentId);
        }

        return students;
    }

    /// <summary>
    /// Every item added to _school is a Lookup, so the cast holds, and its order matches the
    /// combo's indexes.
    /// </summary>
    private List<Lookup> SchoolLookups() => _school.Items.Cast<Lookup>().ToList();

    /// <summary>
    /// Returns the id at the combo's selected position, or null when nothing is selected or the
    /// position lies outside the list. For example, index 2 of [«الكل», A, B] gives B's id, and
    /// index -1 gives null.
    /// </summary>
    private static int? SelectedId(SrComboBox combo, IReadOnlyList<Lookup> source)
    {
        return combo.SelectedIndex >= 0 && combo.SelectedIndex < source.Count
            ? source[combo.SelectedIndex].Id
            : null;
    }

    /// <summary>
    /// Items are replaced while _binding is set, but the first item is selected after the flag is
    /// cleared. A selection handler that runs at that point therefore goes ahead and loads the next
    /// level.
    /// </summary>
    private void Fill(SrComboBox combo, IReadOnlyList<Lookup> items)
    {
        _binding = true;
        try
        {
            combo.Items.Clear();
            foreach (Lookup item in items)
            {
                combo.Items.Add(item);
            }
        }
        finally
        {
            _binding = false;
        }

        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    /// <summary>تفعيل الحقول تبعاً لنمط الفرز ونوع النموذج.</summary>
    private void UpdateFieldStates()
    {
        // The committee combo and its caption are usable only in committee mode. The teacher-key
        // check below can disable them again.
        _committee.Enabled = ByCommittee;
        _committeeCaption.Enabled = ByCommittee;

        // لا فصل إلا بعد اختيار صف محدّد، ولا طالب إلا بعد اختيار فصل: اختيار «الكل» يُسقط الاثنين.
        bool gradeChosen = SelectedId(_grade, _grades) is not (null or AllId);
        bool classroomChosen = SelectedId(_classroom, _classrooms) is not (null or AllId);
        _classroom.Enabled = gradeChosen;
        _student.Enabled = gradeChosen && classroomChosen;

        // Index 2 of _mode is the header-plus-uploaded-design mode.
        bool showsDesign = _mode.SelectedIndex == 2;
        bool teacherKey = _teacherKey.Checked;

        // الفرز والصف والطالب والصورة لا قيمة لها مع نموذج إجابة المعلّم: ورقة واحدة بلا هوية.
        _school.Enabled = !teacherKey;
        _scope.Enabled = !teacherKey;
        // An answer-key sheet carries no student, so all student filters are turned off whatever
        // the scope and selections.
        if (teacherKey)
        {
            _committee.Enabled = false;
            _committeeCaption.Enabled = false;
            _classroom.Enabled = false;
            _student.Enabled = false;
        }

        // المعلّم متاح في النموذج الذي تُثبَّت توقيعات التصحيح فيه، وفي نموذج إجابة المعلّم.
        _teacher.Enabled = teacherKey || ShowsSignatures();

        // تحذير فورجي: نوع الطباعة المختار يحتاج صورة لم تُرفع بعد (يختفي بمجرد الرفع).
        Note(showsDesign && _designImage is null
            ? "اخترت «ترويسة + تصميم مرفوع» ولم تُرفع صورة بعد — اضغط «رفع صورة التصميم»."
            : teacherKey
                ? "نموذج إجابة المعلّم: ورقة واحدة بباركود عشرة أصفار، يملؤها معلّم المادة."
                : "اختر الفرز ثم اضغط «معاينة».",
            warning: showsDesign && _designImage is null);
    }

    /// <summary>
    /// تحميل نماذج التظليل على المقاس المختار.
    /// </summary>
    private void LoadTemplates()
    {
        // Nothing is loaded until a paper size is selected.
        if (_paper.SelectedIndex < 0)
        {
            return;
        }

        var size = _paper.SelectedIndex == 1 ? ReportPaperSize.A5 : ReportPaperSize.A4;
        // The current template's code is remembered so the same template can be selected again
        // after the list is rebuilt for the new size.
        string? previous = (_template.SelectedItem as TemplateChoice)?.Template.Code;

        // The list is rebuilt under _binding. The selection is made afterwards, outside the guard.
        _binding = true;
        try
        {
            _template.Items.Clear();
            foreach (OmrSheetTemplate template in OmrTemplateCatalog.ForPaper(size))
            {
                _template.Items.Add(new TemplateChoice(template));
            }
        }
        finally
        {
            _binding = false;
        }

        if (_template.Items.Count == 0)
        {
            return;
        }

        // If the new size offers the earlier code, it stays selected; otherwise the first template
        // is chosen. For example, code X on A4 stays selected on A5 only if the A5 catalogue also
        // contains X.
        int index = _template.Items.Cast<TemplateChoice>().ToList()
            .FindIndex(c => c.Template.Code == previous);
        _template.SelectedIndex = index >= 0 ? index : 0;
    }

    // -----------------------------------------------------------------
    // الألوان
    // -----------------------------------------------------------------
    private void OnPaletteChanged()
    {
        // This is skipped while lists are being rebuilt. That includes the revert to
        // _paletteFallback below, which changes the selection again.
        if (_binding)
        {
            return;
        }

        // Choosing a predefined palette just records its index as the fallback for a later
        // cancelled custom choice.
        if (_palette.SelectedItem as string != CustomColorItem)
        {
            _paletteFallback = _palette.SelectedIndex;
            return;
        }

        // The dialog opens on teal the first time, then on the border colour of the last custom
        // palette.
        using var dialog = new ColorDialog
        {
            FullOpen = true,
            Color = _customPalette is null
                ? Color.Teal
                : ColorTranslator.FromHtml(_customPalette.Border)
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            // Cancelling puts the selection back on the last kept item, so the custom entry is
            // never left selected without a chosen colour.
            _palette.SelectedIndex = _paletteFallback;
            return;
        }

        // Only the red, green and blue parts of the picked colour reach OmrPalettes.FromColor, and
        // the custom entry's index becomes the new fallback.
        _customPalette = OmrPalettes.FromColor(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        _paletteFallback = _palette.SelectedIndex;
        Note($"لون مخصّص: {ColorTranslator.ToHtml(dialog.Color)}", success: true);
    }

    /// <summary>
    /// Returns the predefined palette when one is selected. Otherwise the custom palette is used,
    /// or the default palette when no custom colour has been picked yet.
    /// </summary>
    private OmrPalette SelectedPalette()
    {
        return _palette.SelectedItem as PaletteChoice is { } choice
            ? choice.Palette
            : _customPalette ?? OmrPalettes.Default;
    }

    /// <summary>
    /// With no template selected this returns false.
    /// </summary>
    private bool ShowsSignatures()
    {
        return (_template.SelectedItem as TemplateChoice)?.Template.ShowGraderSignatures ?? false;
    }

    // -----------------------------------------------------------------
    // التصميم المرفوع
    // -----------------------------------------------------------------
    private void UploadDesign()
    {
        // Only PNG and JPEG files are offered in the dialog.
        using var dialog = new OpenFileDialog
        {
            Title = "اختر صورة تصميم النموذج",
            Filter = "صور (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The whole file is read first and then checked against 12 × 1024 × 1024 = 12,582,912
            // bytes. A larger file is rejected and any earlier design stays in place.
            var bytes = File.ReadAllBytes(dialog.FileName);
            if (bytes.Length > 12 * 1024 * 1024)
            {
                Note("الصورة أكبر من 12 ميغابايت. اختر نسخة أصغر.", warning: true);
                return;
            }

            _designImage = bytes;
            // Switching to the design mode comes before the success note. If that switch runs
            // UpdateFieldStates, its status text is replaced by the note that follows.
            _mode.SelectedIndex = 2;
            Note($"رُفع التصميم: {Path.GetFileName(dialog.FileName)}", success: true);
        }
        catch (Exception ex)
        {
            Note($"تعذّرت قراءة الصورة: {ex.Message}", error: true);
        }
    }

    // -----------------------------------------------------------------
    // التوليد
    // -----------------------------------------------------------------
    private async Task GenerateAsync(bool save)
    {
        // Builds the document and either saves it to a user-chosen PDF or shows it in the preview.
        // Both paths stop with a warning when no template is selected or when design mode has no
        // image.
        if (_template.SelectedItem is not TemplateChoice choice)
        {
            Note("اختر نموذج التظليل أولاً.", warning: true);
            return;
        }

        OmrSheetMode mode = _mode.SelectedIndex switch
        {
            1 => OmrSheetMode.HeaderOnly,
            2 => OmrSheetMode.ImportedDesign,
            _ => OmrSheetMode.FullSheet
        };

        // لا توليد بوضع التصميم إلا بعد رفع صورته.
        if (mode == OmrSheetMode.ImportedDesign && _designImage is null)
        {
            Note("ارفع صورة التصميم أولاً، أو اختر «الورقة كاملة».", warning: true);
            return;
        }

        // The wait cursor is reset in the finally block, so every return path and any exception
        // restore it.
        Cursor = Cursors.WaitCursor;
        Note("جارٍ التجهيز…");

        try
        {
            // A null document means the filters matched no student. The answer-key path never
            // returns null.
            QuestPDF.Infrastructure.IDocument? document = await BuildAsync(choice.Template, mode);
            if (document is null)
            {
                Note("لا يوجد طلاب مطابقون لهذا الفرز. وسّع الاختيار أو استورد كشف نور.", warning: true);
                return;
            }

            // Template code and Arabic title together name both the preview file and the suggested
            // save file name.
            string code = choice.Template.Code + "-" + choice.Template.TitleArabic;

            if (save)
            {
                // The suggested name is the code, a hyphen and today's local date in
                // year-month-day form, with a .pdf extension.
                using var dialog = new SaveFileDialog
                {
                    Filter = "ملف PDF (*.pdf)|*.pdf",
                    FileName = $"{code}-{DateTime.Now:yyyy-MM-dd}.pdf"
                };

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    Note("أُلغي الحفظ.");
                    return;
                }

                // The save result carries either an error message, which is shown in red, or a
                // value, which is shown as the saved result. The preview is not changed on this
                // path.
                var saved = _reports.GenerateToFile(document, dialog.FileName);
                if (saved.IsFailure)
                {
                    Note(saved.Error, error: true);
                    return;
                }

                Note($"حُفظ: {saved.Value}", success: true);
                return;
            }

            // The preview path writes through GenerateForPreview under the code name and shows its
            // value in the preview control.
            var temp = _reports.GenerateForPreview(document, code);
            if (temp.IsFailure)
            {
                Note(temp.Error, error: true);
                return;
            }

            _preview.Show(temp.Value);
            // Print and open-externally become usable only after a preview has been shown.
            SetOutputButtons(true);
            // المعاينة تظهر فوراً بلا إجراء إضافي.
            _tabs.SelectedIndex = 1;
            // ShowTab is also called directly, so the panels switch whether or not setting
            // SelectedIndex raises the strip's event.
            ShowTab(1);
            // When the in-app preview is not available, the message shows the generated value and
            // points the user to opening it externally.
            Note(_preview.IsAvailable
                    ? $"جاهز: {code}."
                    : $"تم التوليد: {temp.Value}\nالمعاينة داخل التطبيق غير متاحة — استخدم «فتح خارجياً».",
                success: true);
        }
        catch (Exception ex)
        {
            Note($"تعذّر التوليد: {ex.Message}", error: true);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>بيانات الطلاب → وثيقة QuestPDF.</summary>
    private async Task<QuestPDF.Infrastructure.IDocument?> BuildAsync(
        OmrSheetTemplate template, OmrSheetMode mode)
    {
        // Reads the school, the academic-year setting and the matching students with one context,
        // then builds the sheet data.
        await using var db = _dbFactory();

        // When no school row has the selected id, school is null and every school field falls back
        // below.
        var school = await db.Schools.AsNoTracking()
            .Where(s => s.Id == SelectedId(_school, SchoolLookups()))
            .FirstOrDefaultAsync();

        // A missing «School.AcademicYear» setting becomes an empty string rather than null.
        string academicYear = await db.Settings.AsNoTracking()
            .Where(s => s.Key == "School.AcademicYear")
            .Select(s => s.Value)
            .FirstOrDefaultAsync() ?? string.Empty;

        OmrSheetLanguage language = _language.SelectedIndex == 1
            ? OmrSheetLanguage.English
            : OmrSheetLanguage.Arabic;

        // وثيقة إجابة المعلّم: ورقة واحدة بلا طالب وبباركود عشرة أصفار.
        if (_teacherKey.Checked)
        {
            // The school name falls back from the database row to the signed-in user's school and
            // then to a fixed word, so it is never empty. Student fields are left unset on this
            // sheet.
            var teacherData = new OmrSheetData
            {
                SchoolName = FirstNonEmpty(school?.Name, _auth.Current?.SchoolName, "مدرسة"),
                Directorate = school?.EducationDirectorate,
                Logo = school?.Logo,
                AcademicYear = academicYear,
                Subject = NullIfBlank(_subject.Text),
                Term = _term.SelectedItem?.ToString(),
                Round = _round.SelectedItem?.ToString(),
                DayLabel = _day.SelectedItem?.ToString(),
                DateLabel = NullIfBlank(_date.Text),
                TeacherName = NullIfBlank(_teacher.Text),
                DesignImage = _designImage,
                IsTeacherKey = true
            };

            return new OmrSheetDocument(template, teacherData, language, mode, SelectedPalette());
        }

        // Uses the same Filtered conditions as the lists, so the batch matches what the combos
        // show.
        IQueryable<Student> students = Filtered(db);
        // Related names are projected with null checks, so a student without a grade, section,
        // classroom, committee or room gets null for that field instead of being dropped.
        var rows = await students
            .Select(s => new
            {
                s.FullName,
                s.NationalId,
                s.SeatNumber,
                s.SortOrder,
                Grade = s.Grade == null ? null : s.Grade.Name,
                Section = s.Section == null ? null : s.Section.Name,
                Classroom = s.Classroom == null ? null : s.Classroom.Name,
                Committee = s.ExamCommittee == null ? null : s.ExamCommittee.Name,
                Room = s.ExamRoom == null ? null : s.ExamRoom.Name
            })
            .ToListAsync();

        if (rows.Count == 0)
        {
            return null;
        }

        // Values shared by all sheets are worked out once and copied onto each student's sheet
        // below.
        var shared = new
        {
            SchoolName = FirstNonEmpty(school?.Name, _auth.Current?.SchoolName, "مدرسة"),
            Directorate = school?.EducationDirectorate,
            school?.Logo,
            AcademicYear = academicYear,
            Subject = NullIfBlank(_subject.Text),
            Term = _term.SelectedItem?.ToString(),
            Round = _round.SelectedItem?.ToString(),
            Day = _day.SelectedItem?.ToString(),
            Date = NullIfBlank(_date.Text),
            Teacher = NullIfBlank(_teacher.Text)
        };

        // Missing seat numbers sort last and ties follow SortOrder. For example, seats 4, none and
        // 1 print in the order 1, 4, none.
        var sheets = rows
            .OrderBy(r => r.SeatNumber ?? int.MaxValue).ThenBy(r => r.SortOrder)
            .Select(s => new OmrSheetData
            {
                SchoolName = shared.SchoolName,
                Directorate = shared.Directorate,
                Logo = shared.Logo,
                AcademicYear = shared.AcademicYear,
                StudentName = s.FullName,
                NationalId = s.NationalId,
                SeatNumber = s.SeatNumber,
                Grade = s.Grade,
                Section = s.Section,
                Classroom = s.Classroom,
                CommitteeName = s.Committee,
                CommitteeRoom = s.Room,
                Subject = shared.Subject,
                Term = shared.Term,
                Round = shared.Round,
                DayLabel = shared.Day,
                DateLabel = shared.Date,
                TeacherName = shared.Teacher,
                DesignImage = _designImage
            })
            .ToList();

        return new OmrSheetDocument(template, sheets, language, mode, SelectedPalette());
    }

    /// <summary>
    /// Exactly one of the two tab panels is visible at a time; an index other than 0 or 1 hides
    /// both.
    /// </summary>
    private void ShowTab(int index)
    {
        _optionsTab.Visible = index == 0;
        _previewTab.Visible = index == 1;
    }

    /// <summary>
    /// Save is left out on purpose because it builds its own document and does not need a preview.
    /// </summary>
    private void SetOutputButtons(bool enabled)
    {
        _print.Enabled = enabled;
        _openExternal.Enabled = enabled;
    }

    // -----------------------------------------------------------------
    // عناصر مشتركة
    // -----------------------------------------------------------------
    private static SrComboBox NewCombo(string placeholder) => new()
    {
        PlaceholderText = placeholder,
        Dock = DockStyle.Fill,
        Height = 38,
        Margin = new Padding(0, 5, 16, 5)
    };

    /// <summary>
    /// Uses the same fill, height and margins as NewCombo so text boxes line up with the combos in
    /// the grid.
    /// </summary>
    private static SrTextBox NewText(string placeholder) => new()
    {
        PlaceholderText = placeholder,
        Dock = DockStyle.Fill,
        Height = 38,
        Margin = new Padding(0, 5, 16, 5)
    };

    private static SrLabel NewCaption(string text)
    {
        return new SrLabel
        {
            Text = text,
            Role = SrTextRole.Caption,
            Dock = DockStyle.Fill,
            // الضبط على اليمين: ينقلب إلى يسار عند قلب التخطيط في العربي.
            TextAlign = ContentAlignment.MiddleRight,
            AutoSize = false,
            Margin = new Padding(0, 5, 8, 5)
        };
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed. For example, "
    /// Math " becomes "Math".
    /// </summary>
    private static string? NullIfBlank(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed, or an empty string when
    /// there is none. Both callers pass a fixed last value, so their result is never empty.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }

    /// <summary>
    /// Replaces the single status line. Colour precedence is error, then warning, then success,
    /// then normal text, so error wins if several flags are set.
    /// </summary>
    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error
            ? ThemeManager.Current.Danger
            : warning
                ? ThemeManager.Current.Warning
                : success
                    ? ThemeManager.Current.Success
                    : ThemeManager.Current.TextPrimary;
    }

    // -----------------------------------------------------------------
    // نماذج بسيطة
    // -----------------------------------------------------------------
    private const int AllId = -1;

    /// <summary>
    /// ToString supplies the text the combo box shows for the item, and the Id is what SelectedId
    /// returns.
    /// </summary>
    private sealed record Lookup(int Id, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// The combo shows the palette's Arabic name.
    /// </summary>
    private sealed record PaletteChoice(OmrPalette Palette)
    {
        public override string ToString() => Palette.NameArabic;
    }

    /// <summary>
    /// The combo shows the code, the Arabic title and the template's Arabic summary in parentheses.
    /// </summary>
    private sealed record TemplateChoice(OmrSheetTemplate Template)
    {
        public override string ToString() =>
            $"{Template.Code} — {Template.TitleArabic} " +
            $"({Template.Summary(OmrSheetLanguage.Arabic)})";
    }
}
