/*
 * Drives one import of a Noor "student data sheet" Excel file. The user picks a file, sets options
 * and a manual school assignment, and runs the import. RunImportAsync passes the options to the
 * import service and reports progress in the bar and status line. ShowResult fills the issue grid
 * and summary dialogs. On success the page saves the academic year, and if asked, offers to
 * withdraw students absent from the file. Each of those steps opens its own database context from
 * the factory, and SetBusy locks the controls around the whole run.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Contracts;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Services.Import;

using System.ComponentModel;

namespace PriroNor.App.Views;

/// <summary>
/// شاشة الاستيراد الشاملة — شاشة عمل مكتملة بطلبها ملفها وتنفيذها ومراجعتها.
/// </summary>
public sealed class ImportPage : Controls.Forms.SrPage
{
    /// <summary>
    /// Creates a fresh context per operation; the import, the academic-year save and the withdrawal
    /// each open and dispose their own.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    /// <summary>
    /// Builds the import service bound to a given context, so the service and the school lookup in
    /// RunImportAsync share one context.
    /// </summary>
    private readonly Func<PriroNorDbContext, NoorStudentImportService> _importFactory;
    private readonly Func<PriroNorDbContext, StudentLifecycleService> _lifecycleFactory;
    /// <summary>
    /// Source of the current account session; LicensedSchools reads it on every call rather than
    /// caching it.
    /// </summary>
    private readonly AuthService _auth;

    private readonly SrTextBox _filePath;
    private readonly SrButton _browse;
    private readonly SrButton _start;
    private readonly CheckBox _withdrawMissing;
    private readonly SrLabel _licenseNote;
    private readonly SrComboBox _assignTo;
    private readonly ProgressBar _progress;
    private readonly SrLabel _status;
    private readonly SrDataGridView _issues;
    private readonly SrLabel _resultSummary;

    /// <summary>
    /// Replaced at the start of each run after disposing the previous one; its token flows into the
    /// school query and the import call.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <param name="auth">
    /// حامل جلسة الحساب، ومنه تُقرأ المدارس المرخّصة.
    /// </param>
    public ImportPage(
        Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, NoorStudentImportService> importFactory,
        Func<PriroNorDbContext, StudentLifecycleService> lifecycleFactory,
        AuthService auth)
    {
        _dbFactory = dbFactory;
        _importFactory = importFactory;
        _lifecycleFactory = lifecycleFactory;
        _auth = auth;

        PageTitle = "استيراد من نور";
        PageDescription = "استيراد ملف «كشف بيانات الطلاب» المصدَّر من نظام نور";

        // The card is docked to the top with a fixed height of 286, so its four docked rows must
        // fit within it.
        var fileCard = new SrCard
        {
            Title = "ملف الاستيراد",
            Subtitle = "اختر ملف Excel المصدَّر من نور (كشف بيانات الطلاب)",
            Dock = DockStyle.Top,
            Height = 286,
            Margin = new Padding(0, 0, 0, 12)
        };

        _filePath = new SrTextBox
        {
            PlaceholderText = "لم يُختَر ملف بعد",
            ReadOnly = true,
            Dock = DockStyle.Top,
            Height = 40,
            Margin = new Padding(0, 0, 0, 10)
        };

        var fileRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            AutoSize = false,
            WrapContents = true,
            BackColor = Color.Transparent
        };

        // Uses the Secondary variant, which NewButton maps to the secondary accent role.
        _browse = NewButton("اختيار ملف", SrIcon.FolderOpen, SrButtonVariant.Secondary);
        _start = NewButton("بدء الاستيراد", SrIcon.UploadCloud);
        // Stays disabled until OnBrowseClicked stores a path; SetBusy later re-enables it only
        // while the path is non-empty.
        _start.Enabled = false;
        fileRow.Controls.Add(_browse);
        fileRow.Controls.Add(_start);

        var optionsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            WrapContents = true,
            BackColor = Color.Transparent
        };
        _withdrawMissing = new CheckBox
        {
            Text = "طيّ قيد من لم يرد في الملف",
            AutoSize = true,
            Margin = new Padding(0, 6, 24, 0)
        };

        _licenseNote = new SrLabel
        {
            Text = "يُقبل كشف المدرسة المرخّصة والمدارس الإضافية المفعّلة فقط.",
            Role = SrTextRole.Small,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0)
        };

        optionsRow.Controls.Add(_withdrawMissing);
        optionsRow.Controls.Add(_licenseNote);

        // كشوف نور لا تحمل الرقم الوزاري؛ هذا الإسناد اليدوي يُسوّي كشفاً ملتبساً، ولا
        // يُلغي قيد الملكية: يبقى اختياراً بين المدارس المرخّصة.
        _assignTo = new SrComboBox
        {
            Dock = DockStyle.Fill,
            Height = 38,
            Margin = new Padding(0, 4, 8, 4)
        };

        // تسمية صريحة مرئية تشرح أن هذا الحقل لإسناد الكشف.
        var assignRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 6)
        };

        // A fixed 120-pixel label column, with the combo box taking all the remaining width.
        assignRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        assignRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        assignRow.Controls.Add(new SrLabel
        {
            Text = "إسناد الكشوف",
            Role = SrTextRole.Fine,
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        assignRow.Controls.Add(_assignTo, 1, 0);

        // WinForms docks controls in reverse order of addition, so _filePath, added last, sits at
        // the top, followed by assignRow, fileRow and optionsRow.
        fileCard.Controls.Add(optionsRow);
        fileCard.Controls.Add(fileRow);
        fileCard.Controls.Add(assignRow);
        fileCard.Controls.Add(_filePath);

        // Hidden until SetBusy(true) shows it; its range is reset on each progress report.
        _progress = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 6,
            Style = ProgressBarStyle.Continuous,
            Visible = false,
            Margin = new Padding(0, 0, 0, 8)
        };

        _status = new SrLabel { Dock = DockStyle.Top, Role = SrTextRole.Small, AutoSize = false, Height = 28, TextAlign = ContentAlignment.MiddleLeft };

        var resultCard = new SrCard
        {
            Title = "تقرير الاستيراد",
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 56, 14, 14)
        };

        _issues = new SrDataGridView
        {
            Dock = DockStyle.Fill,
            ShowRowNumbers = false
        };

        // Docked to the bottom of the result card, under the grid that fills the rest.
        _resultSummary = new SrLabel { Dock = DockStyle.Bottom, Role = SrTextRole.Caption, AutoSize = false, Height = 34, TextAlign = ContentAlignment.MiddleLeft };

        resultCard.Controls.Add(_issues);
        resultCard.Controls.Add(_resultSummary);

        // Same reverse docking order at page level: fileCard ends up on top, then the progress bar
        // and status line, and resultCard fills what is left.
        Controls.Add(resultCard);
        Controls.Add(_status);
        Controls.Add(_progress);
        Controls.Add(fileCard);

        _browse.Click += OnBrowseClicked;
        // The async lambda lets a click start the import without blocking the UI thread;
        // exceptions are caught inside RunImportAsync.
        _start.Click += async (_, _) => await RunImportAsync();
    }

    private static SrButton NewButton(string text, SrIcon glyph, SrButtonVariant variant = SrButtonVariant.Primary)
    {
        // Primary buttons get the primary accent role and every other variant gets the secondary
        // one; AutoSize lets the width follow the text.
        return new SrButton
        {
            Text = text,
            Glyph = glyph,
            Variant = variant,
            Role = variant == SrButtonVariant.Primary ? AccentRole.Primary : AccentRole.Secondary,
            Height = 40,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(18, 0, 18, 0),
            Margin = new Padding(0, 0, 10, 0)
        };
    }

    private void OnBrowseClicked(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "ملفات Excel (*.xlsx;*.xls)|*.xlsx;*.xls",
            Title = "اختر كشف بيانات الطلاب"
        };

        // A cancelled dialog returns early, so the previous path, the Start button state and the
        // status text stay as they were.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _filePath.Text = dialog.FileName;
        _start.Enabled = true;
        // Clears any leftover message from an earlier run once a new file is chosen.
        _status.Text = string.Empty;
    }

    // المدارس المسندة للكشف: مرخّصة وغير منتهية. يُمرَّر التوقيت الحالي — فالجلسة
    // المخزونة قد تحمل مدرسةً فات أجلها.
    private IReadOnlyCollection<LicensedSchool> LicensedSchools()
    {
        // With no session yet, an empty list is returned and the assignment list holds only the
        // automatic option.
        var session = _auth.Current;
        if (session is null)
        {
            return Array.Empty<LicensedSchool>();
        }

        // Schools with a blank name are dropped, so they never appear as assignment targets or in
        // the rejection details.
        return session.AllSchools(DateTime.UtcNow)
            .Where(s => !string.IsNullOrWhiteSpace(s.SchoolName))
            .Select(s => new LicensedSchool(s.SchoolId, s.SchoolName!, 0))
            .ToList();
    }

    public override Task OnActivatedAsync(CancellationToken ct = default)
    {
        // Refills on every activation so that schools become available once the session exists,
        // and any change to them shows up.
        FillAssignTargets();
        return Task.CompletedTask;
    }

    /// <summary>
    /// يملأ قائمة الإسناد من مدارس الترخيص: «تلقائي» أولاً ثم كل مدرسة مرخّصة. عند
    /// الإقلاع تكون الجلسة لم تُستعدَّ بعد فلا يجد شيئاً، فيُعاد الملء بعد التفعيل.
    /// </summary>
    private void FillAssignTargets()
    {
        // Remembers the current choice by ministry number so it survives the refill.
        var previous = (_assignTo.SelectedItem as AssignTarget)?.MinistryNumber;

        _assignTo.Items.Clear();
        _assignTo.Items.Add(new AssignTarget(null, "تلقائي — حسب اسم المدرسة في الملف"));

        foreach (var school in LicensedSchools())
        {
            _assignTo.Items.Add(new AssignTarget(
                school.MinistryNumber,
                $"{school.Name}  ({school.MinistryNumber})"));
        }

        // Matching by number restores the same school after the list is rebuilt. A previous value
        // of null matches the automatic entry at index 0, and a school no longer licensed gives
        // -1, which falls back to index 0.
        var restore = _assignTo.Items.Cast<AssignTarget>().ToList()
            .FindIndex(t => t.MinistryNumber == previous);

        _assignTo.SelectedIndex = restore >= 0 ? restore : 0;
    }

    private async Task RunImportAsync()
    {
        // Guard for a click with no file chosen; Start is normally disabled in that case anyway.
        if (_filePath.Text.Length == 0)
        {
            return;
        }

        // Disposes the source left from the previous run before creating a new one, so only one is
        // held at a time.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        SetBusy(true);

        try
        {
            await using var db = _dbFactory();
            var service = _importFactory(db);

            // Takes whichever school row the query returns first; if the table is empty, SchoolId
            // becomes 0.
            var school = await db.Schools.FirstOrDefaultAsync(_cts.Token);

            var options = new ImportOptions
            {
                SchoolId = school?.Id ?? 0,
                WithdrawMissing = _withdrawMissing.Checked,

                // مدارس الترخيص من جلسة الحساب، وتُسلَّم للخدمة صراحةً.
                LicensedSchools = LicensedSchools(),

                // اختيار يدوي من الواجهة يسوّي كشفاً ملتبساً دون إلغاء قيد الملكية.
                AssignToMinistryNumber = (_assignTo.SelectedItem as AssignTarget)?.MinistryNumber
            };

            // Progress<T> captures the UI synchronization context here, so this handler runs on
            // the UI thread and may touch controls.
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                // Math.Max keeps Maximum at least 1 and the value is clamped to it. For example,
                // Done 3 with Total 0 gives Maximum 1 and Value 1, rather than an out-of-range
                // assignment.
                _progress.Maximum = Math.Max(1, p.Total);
                _progress.Value = Math.Min(p.Done, _progress.Maximum);
                _status.Text = $"جارٍ معالجة الورقة {p.Done} من {p.Total}…";
            });

            var result = await service.ImportAsync(_filePath.Text, options, progress, _cts.Token);
            // The summary is shown first, on success or failure, because the later steps only add
            // status messages.
            ShowResult(result, service.LastSummary);

            // حفظ العام الدراسي من ملف نور؛ لا يُمسّ الإعداد عند الفشل.
            if (result.IsSuccess)
            {
                await SaveSchoolProfileAsync(result.Value);
            }

            // الخدمة لا تطوي قيد أحد — ذلك قرارٌ تسأل عنه هذه الشاشة (OfferWithdrawalAsync).
            if (result.IsSuccess && _withdrawMissing.Checked)
            {
                await OfferWithdrawalAsync(result.Value);
            }
        }
        catch (Exception ex)
        {
            _resultSummary.Text = "تعذّر الاستيراد: " + ex.Message;
            _resultSummary.ForeColor = ThemeManager.Current.Danger;
        }
        finally
        {
            // Runs after the profile save and the withdrawal, so their status messages are already
            // set; SetBusy keeps them because they do not start with the progress prefix.
            SetBusy(false);
        }
    }

    private void ShowResult(Result<ImportSummary> result, ImportSummary? summaryOrNull = null)
    {
        // On failure the grid is cleared, and the dialog depends on whether the summary names
        // rejected schools.
        if (result.IsFailure)
        {
            _resultSummary.Text = result.Error!;
            _resultSummary.ForeColor = ThemeManager.Current.Danger;
            _issues.DataSource = null;

            // عند رفض الكشف لأنه لا يخص مدرسة مرخّصة يُعرض للمستخدم السبب وطريق الحل.
            if (summaryOrNull is not null && summaryOrNull.RejectedSchools is { Count: > 0 })
            {
                SrDialog.Error(FindForm(), "الملف لا يخص مدرسة الترخيص",
                    "هذا الكشف يخص مدرسة غير مرخّصة لهذا الحساب، ولم يُستورد منه شيء.",
                    BuildRejectionDetails(summaryOrNull));
            }
            else
            {
                SrDialog.Error(FindForm(), "تعذّر الاستيراد", result.Error!);
            }
            return;
        }

        var summary = result.Value;
        // The label text is reused as the headline of the completion dialog below.
        _resultSummary.Text = $"أُضيف {summary.StudentsInserted} طالباً، " +
                              $"وحُدِّث {summary.StudentsUpdated}، " +
                              $"وتُخطّي {summary.RowsSkipped} سطراً. " +
                              $"أوراق معالَجة: {summary.SheetsProcessed}.";
        // Green only when there are no issues at all; any warning or error turns it to the warning
        // colour.
        _resultSummary.ForeColor = summary.Issues.Count == 0
            ? ThemeManager.Current.Success
            : ThemeManager.Current.Warning;

        // Any severity other than Error is shown as a warning. Row 0 is shown as blank, so
        // sheet-level issues carry no row number.
        var rows = summary.Issues
            .Select(i => new IssueRow(
                i.Severity == ImportSeverity.Error ? "خطأ" : "تنبيه",
                i.SheetName,
                i.Row == 0 ? "" : i.Row.ToString(),
                i.Message))
            .ToList();

        _issues.DataSource = rows;

        // Columns are generated from the IssueRow property names, which Header looks up. The guard
        // skips renaming when binding produced no columns.
        if (_issues.Columns.Count > 0)
        {
            // النوع والورقة والسطر أطوال معروفة، أما التفصيل فنص مفتوح يأخذ أكبر الفراغ.
            Header("Severity", "النوع", 70);
            Header("Sheet", "الورقة", 110);
            Header("Row", "السطر", 70);
            // FillWeight equals the width, so of a total weight of 770 the message column gets
            // 520, about two thirds of the spare width.
            Header("Message", "التفصيل", 520);
        }

        if (summary.SheetsWithShiftedLayout.Count > 0)
        {
            // This note replaces whatever the status line held; SetBusy keeps it because it lacks
            // the progress prefix.
            _status.Text = $"ملاحظة: {summary.SheetsWithShiftedLayout.Count} ورقة تحتوي عمود المعدل " +
                           "وقد عُولجت أعمدتها المزاحة تلقائياً.";
        }

        // ملخّص ظاهر يعرض مدرسة الملف وعامه الدراسي وإدارته.
        var lines = new System.Text.StringBuilder();

        if (!string.IsNullOrWhiteSpace(summary.SchoolName))
        {
            lines.AppendLine($"المدرسة: {summary.SchoolName}");
        }

        // ما قُبل بصياغة اسم مختلفة يُعرض للمراجعة بدل أن يُقبل صامتاً.
        if (summary.RenamedSchools.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("قُبلت بصياغة اسم مختلفة عن الاشتراك:");

            foreach (var name in summary.RenamedSchools)
            {
                lines.AppendLine($"  • {name}");
            }
        }

        // إسناد يدوي اختير من الواجهة.
        if (summary.ManuallyAssignedSchools.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("أُسندت يدوياً:");

            foreach (var name in summary.ManuallyAssignedSchools)
            {
                lines.AppendLine($"  • {name}");
            }
        }

        if (!string.IsNullOrWhiteSpace(summary.Directorate))
        {
            lines.AppendLine($"إدارة التعليم: {summary.Directorate}");
        }

        if (!string.IsNullOrWhiteSpace(summary.AcademicYear))
        {
            lines.AppendLine($"العام الدراسي: {summary.AcademicYear}");
        }

        lines.AppendLine();
        lines.AppendLine($"أوراق معالَجة: {summary.SheetsProcessed}");
        lines.AppendLine($"أُضيف: {summary.StudentsInserted} طالباً");
        lines.AppendLine($"حُدِّث: {summary.StudentsUpdated}");
        lines.AppendLine($"تُخطّي: {summary.RowsSkipped} سطراً");

        if (summary.Issues.Count > 0)
        {
            lines.AppendLine();

            // Only the first 50 issues go into the dialog text; the grid still holds all of them.
            foreach (var issue in summary.Issues.Take(50))
            {
                lines.AppendLine($"[{issue.SheetName}] {issue.Message}");
            }
        }

        // The dialog kind follows the same rule as the label colour: success only with zero
        // issues.
        if (summary.Issues.Count == 0)
        {
            SrDialog.Success(FindForm(), "اكتمل الاستيراد", _resultSummary.Text, lines.ToString());
            return;
        }

        SrDialog.Warning(FindForm(), "اكتمل الاستيراد مع ملاحظات", _resultSummary.Text, lines.ToString());
    }

    /// <summary>
    /// يشرح سبب رفض الكشف: المدارس الواردة في الملف، والأسماء الملتبسة، والمدارس
    /// المرخّصة للحساب، وطريق الحل عبر حقل «إسناد الكشوف» في أعلى الشاشة.
    /// </summary>
    private string BuildRejectionDetails(ImportSummary summary)
    {
        // Combines the file's rejected school names, the ambiguous matches and the account's
        // licensed schools, so the user can pick the right assignment target.
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("المدارس الواردة في الملف:");

        foreach (var name in summary.RejectedSchools)
        {
            sb.AppendLine($"  • {name}");
        }

        // تُعرض الأسماء الملتبسة كي يعرف المستخدم ماذا يختار.
        if (summary.AmbiguousSchools.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("أسماء تشابهت مع أكثر من مدرسة مرخّصة فلم تُحسم آلياً:");

            foreach (var line in summary.AmbiguousSchools)
            {
                sb.AppendLine($"  • {line}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("المدارس المرخّصة لحسابك:");

        // Reads the live session again, so the list matches the current assignment choices.
        foreach (var school in LicensedSchools())
        {
            sb.AppendLine($"  • {school.Name}  ({school.MinistryNumber})");
        }

        sb.AppendLine();
        sb.AppendLine("كشوف نور لا تحمل الرقم الوزاري، فاسم المدرسة هو المعرّف الوحيد. " +
                      "إن كان هذا كشف إحدى مدارسك أعلاه واختلفت صياغة الاسم فقط، " +
                      "فاختر المدرسة من حقل «إسناد الكشوف» في أعلى الشاشة ثم أعد الاستيراد.");

        return sb.ToString();
    }

    /// <summary>
    /// يسأل عمن لم يردوا في الملف ويطويهم إن قُبل — لا يُحذفون ولا يُمسّ سجلّهم.
    /// </summary>
    private async Task OfferWithdrawalAsync(ImportSummary summary)
    {
        // Runs after a successful import and only asks; nothing is withdrawn until the user
        // confirms.
        try
        {
            await using var db = _dbFactory();
            var lifecycle = _lifecycleFactory(db);

            // Looks up students in the schools the import touched whose national IDs were not in
            // the imported set.
            var missing = await lifecycle.FindMissingAsync(summary.TouchedSchoolIds, summary.ImportedNationalIds);

            // لا يُنفَّذ طيٌّ خلف نافذة تأكيد لا تذكر عددهم ولا من هم.
            if (missing.Count == 0)
            {
                _status.Text = "كل الطلاب المسجّلين ورَدوا في الملف — لا قيد يُطوى.";
                return;
            }

            // Counts the students with attendance or marks, mentioned in the prompt as records
            // that are kept.
            var kept = missing.Count(m => m.HasHistory);

            var list = new System.Text.StringBuilder();

            // At most 60 names are listed. For example, with 75 missing students the dialog shows
            // 60 lines and a line saying there are 15 more.
            foreach (var m in missing.Take(60))
            {
                list.Append($"{m.FullName}  ({m.NationalId})");

                // Grade and classroom are added only when a grade is present.
                if (m.Grade is not null)
                {
                    list.Append($"  — {m.Grade}/{m.Classroom}");
                }

                if (m.HasHistory)
                {
                    list.Append($"  [حضور {m.AttendanceRecords}، درجات {m.Marks}]");
                }

                list.AppendLine();
            }

            if (missing.Count > 60)
            {
                list.AppendLine($"... و{missing.Count - 60} غيرهم.");
            }

            var ok = SrDialog.Confirm(
                FindForm(),
                "طيّ قيد الغائبين عن الكشف",
                $"{missing.Count} طالباً مسجّلاً لم يرد في هذا الملف." +
                (kept > 0 ? $" منهم {kept} لهم سجلّات حضور أو درجات تبقى محفوظة." : string.Empty),
                "سيصير سجلّهم «غير مستمر في الدراسة» وحالتهم «مطوى قيده»، فلا يظهرون في الشاشات " +
                "ولا اللجان ولا التقارير. لا يُحذف أحد، ويمكن إعادة قيدهم لاحقاً." +
                Environment.NewLine + Environment.NewLine + list,
                true);

            // Declining leaves every student unchanged and records the count in the status line.
            if (!ok)
            {
                _status.Text = $"تُرك {missing.Count} طالباً كما هم دون طيّ.";
                return;
            }

            // Passes every missing student's ID, not just the 60 listed, and shows the count
            // returned by the service.
            var result = await lifecycle.WithdrawAsync(missing.Select(m => m.StudentId).ToList());
            _status.Text = result.IsSuccess
                ? $"طُوي قيد {result.Value} طالباً. سجلّاتهم محفوظة."
                : result.Error!;
        }
        catch (Exception ex)
        {
            _status.Text = "تعذّر طيّ القيد: " + ex.Message;
        }
    }

    /// <summary>
    /// يكتب العام الدراسي من ملف نور في إعداد المدرسة.
    /// </summary>
    private async Task SaveSchoolProfileAsync(ImportSummary summary)
    {
        // A file without an academic year leaves the existing setting as it is.
        if (string.IsNullOrWhiteSpace(summary.AcademicYear))
        {
            return; // الملف لا يحمل عاماً دراسياً — لا يُخترع عام من عنده.
        }

        try
        {
            await using var db = _dbFactory();

            // Update-or-insert on the single key School.AcademicYear: an existing row gets its
            // value overwritten, otherwise a row is added under the School category.
            var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == "School.AcademicYear");

            if (setting is null)
            {
                db.Settings.Add(new AppSetting
                {
                    Key = "School.AcademicYear",
                    Value = summary.AcademicYear,
                    Category = "School"
                });
            }
            else
            {
                setting.Value = summary.AcademicYear;
            }

            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _status.Text = "تعذّر حفظ العام الدراسي: " + ex.Message;
        }
    }

    private void Header(string name, string caption, int width)
    {
        // Silently skips a column that the binding did not generate.
        if (!_issues.Columns.Contains(name))
        {
            return;
        }

        var column = _issues.Columns[name]!;
        column.HeaderText = caption;
        column.MinimumWidth = width;
        column.FillWeight = width;
    }

    private void SetBusy(bool busy)
    {
        _browse.Enabled = !busy;
        // Start comes back only when idle and a path is present.
        _start.Enabled = !busy && _filePath.Text.Length > 0;
        _withdrawMissing.Enabled = !busy;
        _progress.Visible = busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;

        // Clears only the in-progress text, so notes and outcome messages written during the run
        // stay visible after it ends.
        if (!busy && _status.Text.StartsWith("جارٍ معالجة", StringComparison.Ordinal))
        {
            _status.Text = string.Empty;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the last run's token source along with the page.
            _cts?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Property names here are the column names that Header looks up after binding.
    /// </summary>
    private sealed record IssueRow(string Severity, string Sheet, string Row, string Message);

    private sealed record AssignTarget(string? MinistryNumber, string Title)
    {
        /// <summary>
        /// Makes the combo box display Title instead of the record's default text.
        /// </summary>
        public override string ToString() => Title;
    }
}
