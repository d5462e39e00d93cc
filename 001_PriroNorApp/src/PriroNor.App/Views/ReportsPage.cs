/*
 * Builds the reports page: an options tab where the user picks a category, report, paper and
 * period, and a preview tab that shows the generated PDF. Choosing a category refills the report
 * list, and choosing a report enables only the fields it reads. Changing the paper size refills
 * the answer-sheet templates. The Preview and Save buttons run GenerateAsync, which checks the
 * choices, reads school details through a fresh database context, and routes the report code to a
 * builder. The resulting document is then written to a chosen file or to a preview file that the
 * embedded viewer shows. Print, save and open-externally stay disabled until a preview has
 * succeeded.
 */
using QuestPDF.Infrastructure;
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Enums;
using PriroNor.Reports;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Documents.Omr;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.App.Views;

/// <summary>
/// Produces the institutional report PDFs and shows them in an in-app preview.
///
/// The options tab drives the request: a category, a report within it, the paper
/// size and orientation, and — where the report has one — a date range. Choices
/// that cannot apply are disabled rather than silently ignored: photos on a
/// report that prints none, dates on a register.
/// </summary>
public sealed partial class ReportsPage : SrPage
{
    /// <summary>
    /// Called once per generation, so every report reads through its own short-lived context.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly ReportService _reports;
    private readonly AuthService _auth;
    private readonly SrTabStrip _tabs;
    private readonly Panel _optionsTab;
    private readonly Panel _previewTab;

    private readonly SrComboBox _category;
    private readonly SrComboBox _report;
    private readonly SrComboBox _paperSize;
    private readonly SrComboBox _orientation;
    private readonly SrComboBox _omrTemplate;
    private readonly SrComboBox _omrLanguage;
    private readonly SrLabel _omrTemplateCaption;
    private readonly SrLabel _omrLanguageCaption;
    private readonly DateTimePicker _from;
    private readonly DateTimePicker _to;
    private readonly SrLabel _periodCaption;
    private readonly CheckBox _includePhotos;
    private readonly CheckBox _includeSignature;
    private readonly CheckBox _hijriDate;
    private readonly SrLabel _status;
    private readonly SrPdfPreview _preview;
    private readonly SrButton _print;
    private readonly SrButton _save;
    private readonly SrButton _openExternal;

    /// <summary>
    /// Guards the one-time viewer initialisation in OnActivatedAsync.
    /// </summary>
    private bool _previewReady;
    /// <summary>
    /// Selects whether GenerateAsync ends by writing to a user-chosen file or by showing the result
    /// in the preview tab.
    /// </summary>
    private enum GenerateMode { Preview, Save }

    public ReportsPage(Func<PriroNorDbContext> dbFactory, ReportService reports, AuthService auth)
    {
        _dbFactory = dbFactory;
        _reports = reports;
        _auth = auth;

        PageTitle = "التقارير";
        PageDescription = "متابعة الطلاب، اللجان، التصحيح الآلي، والحضور والانصراف";

        _category = NewCombo("فئة التقرير");
        _report = NewCombo("اختر التقرير");
        _paperSize = NewCombo("مقاس الورق");
        _orientation = NewCombo("اتجاه الصفحة");
        _omrTemplate = NewCombo("نموذج التظليل");
        _omrLanguage = NewCombo("لغة الورقة");
        _omrLanguage.Items.AddRange(["عربي", "English"]);
        _omrTemplateCaption = NewCaption("نموذج التظليل");
        _omrLanguageCaption = NewCaption("لغة الورقة");

        foreach (var category in ReportCatalog.Categories)
            _category.Items.Add(category);
        _paperSize.Items.AddRange(["A4", "A5"]);
        _orientation.Items.AddRange(["طولي", "عرضي"]);

        _from = NewDatePicker();
        _to = NewDatePicker();
        var today = DateTime.Today;
        // The default period runs from the first day of the current month to today; the dates are
        // only read when the chosen report uses a period.
        _from.Value = new DateTime(today.Year, today.Month, 1);
        _to.Value = today;
        _periodCaption = NewCaption("المدة");

        _includePhotos = NewCheck("تضمين صور الطلاب", false);
        _includeSignature = NewCheck("خانة التوقيع", true);
        _hijriDate = NewCheck("إظهار التاريخ الهجري", true);

        // Options tab.
        _optionsTab = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
        };

        var optionsCard = new SrCard
        {
            Title = "خيارات التقرير",
            Subtitle = "اختر الفئة ثم التقرير، واضبط المقاس والمدة",
            Dock = DockStyle.Top,
            Height = 350,
            Margin = new Padding(0, 0, 0, 12),
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 4,
            BackColor = System.Drawing.Color.Transparent,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Five fixed 50-pixel rows, indexed 0 to 4, match the placements below, with toggles in
        // row 4.
        for (var i = 0; i < 5; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        grid.RowCount = 5;

        // Row 0 — which report.
        AddRow(grid, 0, "الفئة", _category, "التقرير", _report);

        // Row 1 — paper.
        AddRow(grid, 1, "مقاس الورق", _paperSize, "الاتجاه", _orientation);

        // Row 2 — OMR-only (disabled for the register reports).
        grid.Controls.Add(_omrTemplateCaption, 0, 2);
        grid.Controls.Add(_omrTemplate, 1, 2);
        grid.Controls.Add(_omrLanguageCaption, 2, 2);
        grid.Controls.Add(_omrLanguage, 3, 2);

        // Row 3 — period (reports that have one).
        grid.Controls.Add(_periodCaption, 0, 3);
        grid.Controls.Add(_from, 1, 3);
        grid.Controls.Add(NewCaption("إلى"), 2, 3);
        grid.Controls.Add(_to, 3, 3);

        // Row 4 — toggles, spanning the last three columns.
        var toggles = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
            WrapContents = true,
        };
        toggles.Controls.Add(_includePhotos);
        toggles.Controls.Add(_includeSignature);
        toggles.Controls.Add(_hijriDate);
        // The toggles start in column 1 and span columns 1 to 3, leaving column 0 empty as a
        // caption column.
        grid.Controls.Add(toggles, 1, 4);
        grid.SetColumnSpan(toggles, 3);

        optionsCard.Controls.Add(grid);

        // Status below the options.
        _status = new SrLabel
        {
            Dock = DockStyle.Fill,
            Role = SrTextRole.Body,
            AutoSize = false,
        };
        _status.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        _status.Text = "اختر التقرير ثم اضغط معاينة.";

        var statusCard = new SrCard
        {
            Title = "الحالة",
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 56, 16, 16),
        };
        statusCard.Controls.Add(_status);

        // WinForms docks controls in reverse order of addition, so the top-docked options card
        // added last takes the top, and the fill-docked status card takes the rest.
        _optionsTab.Controls.Add(statusCard);
        _optionsTab.Controls.Add(optionsCard);

        // Preview tab.
        _preview = new SrPdfPreview { Dock = DockStyle.Fill };

        var previewCard = new SrCard
        {
            Title = "معاينة التقرير",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 52, 12, 12),
        };
        previewCard.Controls.Add(_preview);

        _previewTab = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
            Visible = false,
        };
        _previewTab.Controls.Add(previewCard);

        // Toolbar.
        var toolbar = new PriroNor.App.Views.Common.PageToolbar();
        var preview = toolbar.AddButton("معاينة", SrIcon.Eye, SrButtonVariant.Primary);
        _print = toolbar.AddButton("طباعة", SrIcon.Print, SrButtonVariant.Secondary, AccentRole.Secondary);
        _save = toolbar.AddButton("حفظ PDF", SrIcon.FileText, SrButtonVariant.Secondary, AccentRole.Secondary);
        _openExternal = toolbar.AddButton("فتح خارجياً", SrIcon.ExternalLink, SrButtonVariant.Ghost);
        // Output buttons stay disabled until a preview succeeds, because print and open-externally
        // act on the viewer's current document.
        SetOutputButtons(enabled: false);

        _tabs = new SrTabStrip { Dock = DockStyle.Top };
        _tabs.AddTab("الخيارات", SrIcon.Sliders);
        _tabs.AddTab("المعاينة", SrIcon.Eye);

        var body = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent };
        // The preview panel starts hidden; ShowTab toggles the visibility of the two panels to
        // switch tabs.
        body.Controls.Add(_previewTab);
        body.Controls.Add(_optionsTab);

        Controls.Add(body);
        Controls.Add(toolbar);
        // Added last, the tab strip is docked first and sits at the very top, with the toolbar
        // below it and the body filling the remainder.
        Controls.Add(_tabs);

        // The handlers are wired before the initial selections below, so those assignments already
        // fill the report list and the template list.
        _tabs.SelectedIndexChanged += (_, _) => ShowTab(_tabs.SelectedIndex);
        _category.SelectedIndexChanged += (_, _) => FillReports();
        _paperSize.SelectedIndexChanged += (_, _) => FillOmrTemplates();
        _report.SelectedIndexChanged += (_, _) => UpdateFieldStates();

        // These handlers are async lambdas whose exceptions surface on the UI thread;
        // GenerateAsync catches everything after its checks, so failures become status notes.
        preview.Click += async (_, _) => await GenerateAsync(GenerateMode.Preview);
        _save.Click += async (_, _) => await GenerateAsync(GenerateMode.Save);
        _print.Click += (_, _) => _preview.Print();
        _openExternal.Click += (_, _) => _preview.OpenExternally();

        // Selecting the first category runs FillReports, which selects its first report and
        // updates field states. Selecting the first paper size runs FillOmrTemplates for A4.
        _category.SelectedIndex = 0;
        _paperSize.SelectedIndex = 0;
        _orientation.SelectedIndex = 0;
        _omrLanguage.SelectedIndex = 0;
    }

    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        // The flag is set before awaiting, so a second activation during initialisation does not
        // start it again. If initialisation throws, the flag stays set and later activations do
        // not retry.
        if (_previewReady) return;
        _previewReady = true;

        // The viewer receives a per-user folder under local application data, which persists
        // between runs.
        var data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriroNor", "WebView2");
        await _preview.InitializeAsync(data);
    }

    // ---------------------------------------------------------------------
    // Tabs
    // ---------------------------------------------------------------------

    private void ShowTab(int index)
    {
        // Any index other than 0 or 1 hides both panels.
        _optionsTab.Visible = index == 0;
        _previewTab.Visible = index == 1;
    }

    // ---------------------------------------------------------------------
    // Catalogue
    // ---------------------------------------------------------------------

    private void FillReports()
    {
        // Returns without touching the report list when nothing is selected or the item is not a
        // category.
        if (_category.SelectedItem is not ReportCategory category) return;

        _report.Items.Clear();
        foreach (var report in ReportCatalog.InCategory(category))
            _report.Items.Add(report);

        // A category with no reports leaves the list empty. UpdateFieldStates then sees a null
        // report, disables period, photos and answer-sheet fields, and enables orientation.
        if (_report.Items.Count > 0) _report.SelectedIndex = 0;
        UpdateFieldStates();
    }

    /// <summary>
    /// Disables the fields the chosen report does not read.
    /// </summary>
    private void UpdateFieldStates()
    {
        // A null report makes each flag below false, including isOmr, since a null category code
        // does not equal "omr".
        var report = _report.SelectedItem as ReportKind;

        var usesPeriod = report?.UsesPeriod ?? false;
        _from.Enabled = _to.Enabled = usesPeriod;
        _periodCaption.Enabled = usesPeriod;

        var usesPhotos = report?.UsesPhotos ?? false;
        _includePhotos.Enabled = usesPhotos;

        // Registers do not print OMR sheets, so their paper settings apply only
        // to the answer-sheet category.
        var isOmr = report?.CategoryCode == "omr";
        _omrTemplate.Enabled = isOmr;
        _omrLanguage.Enabled = isOmr;
        _omrTemplateCaption.Enabled = isOmr;
        _omrLanguageCaption.Enabled = isOmr;
        // Orientation is disabled for answer-sheet reports, the reverse of the answer-sheet
        // fields.
        _orientation.Enabled = !isOmr;
    }

    private void FillOmrTemplates()
    {
        // Index 1 means A5; any other index, including -1 for no selection, means A4.
        var paper = _paperSize.SelectedIndex == 1 ? ReportPaperSize.A5 : ReportPaperSize.A4;
        // The previous template code is captured before Clear, which discards the selection.
        var previous = (_omrTemplate.SelectedItem as OmrTemplateChoice)?.Template.Code;

        _omrTemplate.Items.Clear();
        foreach (var template in OmrTemplateCatalog.ForPaper(paper))
            _omrTemplate.Items.Add(new OmrTemplateChoice(template));

        // With no templates for this paper, the list is left empty and unselected.
        if (_omrTemplate.Items.Count == 0) return;

        // Keep the same sheet choice across a paper change, if it still applies.
        var kept = _omrTemplate.Items.Cast<OmrTemplateChoice>().ToList().FindIndex(c => c.Template.Code == previous);
        // Example: a template chosen on A4 is still selected after switching to A5 if the A5 list
        // has the same code; otherwise the first A5 template is selected.
        _omrTemplate.SelectedIndex = kept >= 0 ? kept : 0;
    }

    /// <summary>
    /// Print, save and open-externally change together; the Preview button is not included and
    /// stays enabled.
    /// </summary>
    private void SetOutputButtons(bool enabled)
    {
        _print.Enabled = enabled;
        _save.Enabled = enabled;
        _openExternal.Enabled = enabled;
    }

    // ---------------------------------------------------------------------
    // Generation
    // ---------------------------------------------------------------------

    private async Task GenerateAsync(GenerateMode mode)
    {
        // Refuse a choice the system cannot satisfy, with the reason.
        if (_report.SelectedItem is not ReportKind kind)
        {
            // These checks run before the try block and before the wait cursor is set, so nothing
            // needs restoring.
            Note("اختر تقريراً أولاً.", false, true, false);
            return;
        }
        // Only reports that use a period check the range; equal dates pass, giving a one-day
        // range.
        if (kind.UsesPeriod && _from.Value.Date > _to.Value.Date)
        {
            Note("تاريخ البداية بعد تاريخ النهاية. صحّح المدة ثم أعد المحاولة.", false, false, true);
            return;
        }

        var options = new ReportOptions
        {
            PaperSize = _paperSize.SelectedIndex == 1 ? ReportPaperSize.A5 : ReportPaperSize.A4,
            Orientation = _orientation.SelectedIndex == 1 ? ReportOrientation.Landscape : ReportOrientation.Portrait,
            IncludePhotos = _includePhotos.Checked && _includePhotos.Enabled,
            IncludeSignature = _includeSignature.Checked,
        };

        Note("جارٍ تجهيز البيانات…", false, false, false);
        // The finally block restores the default cursor on every path inside the try, including
        // the early returns and caught exceptions.
        Cursor = Cursors.WaitCursor;

        try
        {
            var document = await BuildDocumentAsync(kind, options);

            // A null document covers both an empty result from a builder and a report code
            // BuildDocumentAsync does not route. The hint depends on whether the report uses a
            // period.
            if (document is null)
            {
                Note($"لا توجد بيانات لتقرير «{kind.Title}». " +
                     (kind.UsesPeriod ? "جرّب مدة أوسع، أو تحقّق من مزامنة أجهزة البصمة." : "استورد بيانات الطلاب أولاً."),
                    false, true, false);
                return;
            }

            if (mode == GenerateMode.Save)
            {
                // The suggested file name is the report title plus today's date in year-month-day
                // form, for example a title followed by -2024-03-05.pdf.
                using var dialog = new SaveFileDialog
                {
                    Filter = "ملف PDF (*.pdf)|*.pdf",
                    FileName = $"{kind.Title}-{DateTime.Now:yyyy-MM-dd}.pdf",
                };
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    Note("أُلغي الحفظ.", false, false, false);
                    return;
                }

                // Saving writes only the file; it leaves the preview, the tab and the output
                // buttons as they were.
                var saved = _reports.GenerateToFile(document, dialog.FileName);
                if (saved.IsFailure) { Note(saved.Error, false, false, true); return; }
                Note($"حُفظ التقرير: {saved.Value}", true, false, false);
                return;
            }

            var pdf = _reports.GenerateForPreview(document, kind.Title);
            if (pdf.IsFailure) { Note(pdf.Error, false, false, true); return; }

            // The viewer shows the value returned for preview, which is also the text shown to the
            // user when in-app preview is unavailable.
            _preview.Show(pdf.Value);
            SetOutputButtons(enabled: true);
            _tabs.SelectedIndex = 1;
            // ShowTab is also called directly, so the panels switch even if setting SelectedIndex
            // raises no change event.
            ShowTab(1);
            // When the embedded viewer is not available, the status note includes the generated
            // file value and points the user to opening it externally.
            Note(_preview.IsAvailable
                ? "تم التوليد. التقرير معروض في تبويب المعاينة."
                : $"تم التوليد: {pdf.Value}\nالمعاينة داخل التطبيق غير متاحة — استخدم «فتح خارجياً».",
                true, false, false);
        }
        catch (Exception ex)
        {
            Note($"تعذّر توليد التقرير: {ex.Message}", false, false, true);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private async Task<IDocument?> BuildDocumentAsync(ReportKind kind, ReportOptions options)
    {
        // The context is disposed when this method returns, so every builder must finish reading
        // from it before returning its document.
        await using var db = _dbFactory();

        // The first school row, in no specified order, supplies the header details; with none, the
        // fields that come only from the school record stay null.
        var school = await db.Schools.FirstOrDefaultAsync();
        // The academic year is read from the settings row with this key without tracking; a
        // missing row leaves it null.
        var year = await db.Settings.AsNoTracking()
            .Where(s => s.Key == "School.AcademicYear")
            .Select(s => s.Value)
            .FirstOrDefaultAsync();

        var context = new ReportContext
        {
            SchoolName = FirstNonEmpty(school?.Name, _auth.Current?.SchoolName, _auth.Current?.DisplayName, "مدرسة"),
            Directorate = school?.EducationDirectorate,
            MinistryNumber = school?.MinistryNumber,
            AcademicYear = year,
            Logo = school?.Logo,
            Title = kind.Title,
            ShowHijriDate = _hijriDate.Checked,
            PrintedBy = _auth.Current?.DisplayName,
        };

        // Both dates are converted even for reports that ignore them. Some builders use only the
        // end date: the daily and monthly attendance reports.
        var from = DateOnly.FromDateTime(_from.Value.Date);
        var to = DateOnly.FromDateTime(_to.Value.Date);

        // Report codes are matched exactly. An unknown code yields null, which GenerateAsync
        // reports as having no data rather than as an error.
        return kind.Code switch
        {
            "students.roster" => await BuildStudentRosterAsync(db, context, options, seats: false),
            "students.seats" => await BuildStudentRosterAsync(db, context, options, seats: true),
            "students.cards" => await BuildAllStudentsCardsAsync(db, context, options),
            "students.seatcards" => await BuildSeatCardsAsync(db, context, options),
            "grades.sheet" => await GradesSheetAsync(db, context, options),
            "committees.distribution" => await BuildCommitteeDistributionAsync(db, context, options),
            "committees.members" => await BuildCommitteeMembersDocument(db, context, options),
            "committees.labels" => await RoomLabelsAsync(db, context, options),
            "attendance.daily" => await BuildAttendanceDailyAsync(to, db, context, options),
            "attendance.monthly" => await BuildAttendanceMonthlyDocument(db, context, options, to),
            "attendance.detail" => await BuildAttendanceDetailReportAsync(from, to, db, context, options),
            "attendance.absence" => await BuildAbsenceFollowUpDocumentAsync(db, context, options, from, to),
            "attendance.punchlog" => await BuildPunchLogAsync(db, context, options, from, to),
            "behavior.detail" => await BuildBehaviorPdfAsync(from, to, db, detailed: true, context, options),
            "behavior.summary" => await BuildBehaviorPdfAsync(from, to, db, detailed: false, context, options),
            "exams.answersheet" => await BuildPreparedSheetsAsync(context, blank: false, db),
            "exams.answersheet.blank" => await BuildPreparedSheetsAsync(context, blank: true, db),
            _ => null,
        };
    }
}
