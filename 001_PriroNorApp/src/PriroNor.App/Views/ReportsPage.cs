using Microsoft.EntityFrameworkCore;
using QuestPDF.Infrastructure;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Documents.Omr;
using PriroNor.Reports.Infrastructure;
using PriroNor.Services;

namespace PriroNor.App.Views;

/// <summary>
/// مركز التقارير — يجمع تقارير الطلاب واللجان والحضور والسلوك والتصحيح الآلي.
/// </summary>
public sealed partial class ReportsPage : SrPage
{
    /// <summary>تصنيف تقارير — يجمع بطاقات الاختيار في حقل التصنيف.</summary>
    private sealed record ReportCategory(string Code, string Title)
    {
        public override string ToString() => Title;
    }

    /// <summary>وصف تقرير واحد في بطاقة الاختيار.</summary>
    private sealed record ReportKind(
        string Code,
        string CategoryCode,
        string Title,
        bool UsesPeriod = false,
        bool UsesPhotos = false)
    {
        public override string ToString() => Title;
    }

    /// <summary>اختيار قالب تظليل مع شرحه المختصر.</summary>
    private sealed record OmrTemplateChoice(OmrSheetTemplate Template)
    {
        public override string ToString() => $"{Template.Code} — {Template.TitleArabic} ({Template.Summary(OmrSheetLanguage.Arabic)})";
    }

    /// <summary>
    /// فهرس التقارير — التصنيفات والتقارير المتاحة مع ما يتطلبه كل تقرير (فترة، صور).
    /// </summary>
    private static class ReportCatalog
    {
        /// <summary>تصنيفات التقارير.</summary>
        public static readonly ReportCategory[] Categories =
        [
            new ReportCategory("students", "تقارير متابعة الطلاب"),
            new ReportCategory("committees", "تقارير اللجان"),
            new ReportCategory("attendance", "تقارير الحضور والانصراف"),
            new ReportCategory("behavior", "تقارير المخالفات السلوكية"),
            new ReportCategory("omr", "تقارير التصحيح الآلي")
        ];

        /// <summary>التقارير المتاحة مرتّبة حسب الفئة.</summary>
        private static readonly ReportKind[] All =
        [
            new ReportKind("students.roster", "students", "كشف بيانات الطلاب", UsesPhotos: true),
            new ReportKind("students.seats", "students", "كشف أرقام الجلوس"),
            new ReportKind("students.cards", "students", "بطاقات الطلاب بالباركود", UsesPhotos: true),
            new ReportKind("students.seatcards", "students", "بطاقات دخول الاختبار", UsesPhotos: true),
            new ReportKind("grades.sheet", "students", "كشف الدرجات"),

            new ReportKind("committees.distribution", "committees", "كشف توزيع اللجان والقاعات"),
            new ReportKind("committees.members", "committees", "كشف أعضاء اللجان"),
            new ReportKind("committees.labels", "committees", "لصاقات القاعات"),

            new ReportKind("attendance.daily", "attendance", "كشف الحضور اليومي", UsesPeriod: true),
            new ReportKind("attendance.monthly", "attendance", "ملخّص الحضور الشهري", UsesPeriod: true),
            new ReportKind("attendance.detail", "attendance", "التقرير التفصيلي للحضور والانصراف", UsesPeriod: true),
            new ReportKind("attendance.absence", "attendance", "كشف متابعة الغياب والتأخّر", UsesPeriod: true),
            new ReportKind("attendance.punchlog", "attendance", "سجل البصمات التفصيلي", UsesPeriod: true),

            new ReportKind("behavior.detail", "behavior", "سجل المخالفات التفصيلي", UsesPeriod: true),
            new ReportKind("behavior.summary", "behavior", "كشف درجات السلوك", UsesPeriod: true),

            new ReportKind("exams.answersheet", "omr", "ورقة التظليل — لكل طالب"),
            new ReportKind("exams.answersheet.blank", "omr", "ورقة تظليل فارغة")
        ];

        public static IEnumerable<ReportKind> InCategory(ReportCategory category)
            => All.Where(k => k.CategoryCode == category.Code);
    }

    /// <summary>
    /// ملخّص الحضور لشهر التاريخ المحدد — صف لكل يوم بعدد الحاضرين والغائبين والمتأخرين.
    /// </summary>
    private static async Task<IDocument> BuildMonthlyAsync(PriroNorDbContext db, ReportContext context, ReportOptions options, DateOnly anchor)
    {
        var from = new DateOnly(anchor.Year, anchor.Month, 1);
        var to = from.AddMonths(1).AddDays(-1);

        var raw = await db.AttendanceLogs.AsNoTracking()
            .Where(a => a.Day >= from && a.Day <= to)
            .Select(a => new { a.Day, a.Status })
            .ToListAsync();

        var byDate = raw
            .GroupBy(a => a.Day)
            .Select(g => new
            {
                g.Key,
                Present = g.Count(x => x.Status == AttendanceStatus.Present || x.Status == AttendanceStatus.Late),
                Absent = g.Count(x => x.Status == AttendanceStatus.Absent),
                Excused = g.Count(x => x.Status == AttendanceStatus.Excused),
                Late = g.Count(x => x.Status == AttendanceStatus.Late)
            })
            .ToDictionary(x => x.Key);

        var daily = new List<DailyAttendanceRow>();
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            if (byDate.TryGetValue(d, out var b))
                daily.Add(new DailyAttendanceRow(d, DayName(d), b.Present, b.Absent + b.Excused, b.Late));
            else
                daily.Add(new DailyAttendanceRow(d, DayName(d), 0, 0, 0));
        }

        return new DailyAttendanceReport(context, options, from, to, daily);
    }

    /// <summary>
    /// التقرير التفصيلي للحضور والانصراف — صف لكل يوم لكل طالب مع وقتي الدخول
    /// والخروج، ويُحتسب التأخّر بالدقائق وفق مهلة السماح من الإعدادات.
    /// </summary>
    private static async Task<IDocument> BuildDetailAsync(PriroNorDbContext db, ReportContext context, ReportOptions options, DateOnly from, DateOnly to)
    {
        var grace = await SettingsStore.GetOrCreateAsync(db);
        var logs = await db.AttendanceLogs.AsNoTracking()
            .Where(a => a.Day >= from && a.Day <= to)
            .Select(a => new { a.Day, a.Student!.FullName, a.Status, a.CheckIn, a.CheckOut })
            .ToListAsync();

        var grouped = logs.GroupBy(a => a.FullName)
            .Select(g => new AttendanceDetailPerson(g.Key,
                g.OrderBy(x => x.Day)
                    .Select(x =>
                    {
                        var checkIn = x.CheckIn?.LocalDateTime;
                        var checkOut = x.CheckOut?.LocalDateTime;

                        var checkInText = checkIn.HasValue ? checkIn.Value.ToString("HH:mm") : string.Empty;
                        var checkOutText = checkOut.HasValue ? checkOut.Value.ToString("HH:mm") : string.Empty;

                        var checkInMinutes = checkIn.HasValue ? checkIn.Value.Hour * 60 + checkIn.Value.Minute : 0;
                        var checkOutMinutes = checkOut.HasValue ? checkOut.Value.Hour * 60 + checkOut.Value.Minute : 0;

                        var late = x.Status == AttendanceStatus.Late
                            || (x.Status == AttendanceStatus.Present && checkIn.HasValue
                                && checkInMinutes > grace.StudentCheckInHour * 60 + grace.StudentCheckInMinute + grace.GraceMinutes);
                        string statusText = x.Status switch
                        {
                            AttendanceStatus.Present => late ? "حاضر متأخر" : "حاضر",
                            AttendanceStatus.Late => "حاضر متأخر",
                            AttendanceStatus.Absent => "غائب",
                            AttendanceStatus.Excused => "مُستأذن",
                            AttendanceStatus.Holiday => "إجازة",
                            _ => x.Status.ToString()
                        };

                        return new AttendanceDetailDay(x.Day, statusText, checkInText, checkOutText);
                    }).ToList()))
            .OrderBy(p => p.Name).ToList();

        return new AttendanceDetailReport(context, options, from, to, grouped);
    }

    /// <summary>
    /// كشف متابعة الغياب والتأخّر — لكل شخص عدد أيام الغياب والتأخّر وأطول
    /// غياب متّصل وآخر يوم غياب. كشف متابعة فقط لا يسجّل مخالفات.
    /// </summary>
    private static async Task<IDocument> BuildAbsenceAsync(PriroNorDbContext db, ReportContext context, ReportOptions options, DateOnly from, DateOnly to)
    {
        var logs = await db.AttendanceLogs.AsNoTracking()
            .Where(a => a.Day >= from && a.Day <= to)
            .Where(a => a.Status == AttendanceStatus.Absent || a.Status == AttendanceStatus.Late || a.Status == AttendanceStatus.Present)
            .Select(a => new {
                a.RecordType,
                NationalNumber = a.Student != null ? a.Student.NationalNumber
                    : a.Employee != null ? a.Employee.NationalNumber : null,
                Name = a.Student != null ? a.Student.FullName
                    : a.Employee != null ? a.Employee.FullName : "",
                Kind = a.RecordType == "Student" ? "◆ طالب ◆" : "◇ موظف ◇",
                a.Day, a.Status, a.CheckIn
            })
            .ToListAsync();

        var byPerson = logs
            .GroupBy(a => (a.RecordType, a.NationalNumber))
            .Select(g =>
            {
                var first = g.OrderBy(a => a.Day).First();
                var absentDays = g.Where(a => a.Status == AttendanceStatus.Absent).Select(a => a.Day).OrderBy(d => d).ToList();
                var lateCount = g.Count(a => a.Status == AttendanceStatus.Late);
                var lastAbsence = absentDays.DefaultIfEmpty(default).Max();

                return new AbsenceFollowUpRow(first.Kind, FirstNonEmpty(first.NationalNumber, "—"), first.Name,
                    absentDays.Count, lateCount, CalculateConsecutiveMax(absentDays), lastAbsence);
            })
            .Where(r => r.AbsentDays > 0 || r.LateDays > 0 || r.MaxConsecutiveAbsence > 0)
            .OrderByDescending(r => r.MaxConsecutiveAbsence)
            .ThenByDescending(r => r.AbsentDays)
            .ToList();

        return new AbsenceFollowUpReport(context, options, from, to, byPerson);
    }

    /// <summary>
    /// سجل البصمات التفصيلي — صف لكل سجل حضور مع وقتي الدخول والخروج؛
    /// الوقت غير المسجّل يظهر بصفة "غائب غير مسجّل".
    /// </summary>
    private static async Task<IDocument> BuildPunchLogAsync(PriroNorDbContext db, ReportContext context, ReportOptions options, DateOnly from, DateOnly to)
    {
        var logs = await db.AttendanceLogs.AsNoTracking()
            .Where(a => a.Day >= from && a.Day <= to)
            .Select(a => new {
                a.RecordType,
                NationalNumber = a.Student != null ? a.Student.NationalNumber
                    : a.Employee != null ? a.Employee.NationalNumber : null,
                a.Day, a.CheckIn, a.CheckOut
            })
            .ToListAsync();

        var grouped = logs
            .GroupBy(a => a.RecordType == "Student" ? "◆ طالب ◆" : "◇ موظف ◇")
            .Select(g => new ReportGroup<PunchLogRow>(g.Key,
                g.OrderBy(a => a.Day)
                    .ThenBy(a => a.CheckIn ?? a.Day.ToDateTime(default))
                    .Select(a =>
                    {
                        var person = $"{FirstNonEmpty(a.NationalNumber, "—")}";
                        return new PunchLogRow(a.RecordType == "Student" ? "طالب" : "موظف",
                            FirstNonEmpty(a.NationalNumber, "—"), person, a.Day,
                            a.CheckIn?.LocalDateTime.ToString("HH:mm") ?? "غائب غير مسجّل",
                            a.CheckOut?.LocalDateTime.ToString("HH:mm") ?? "غائب غير مسجّل");
                    }).ToList()))
            .ToList();

        return new ReportDocument(context, "سجل البصمات التفصيلي",
            $"الفترة: {from:yyyy/MM/dd} → {to:yyyy/MM/dd}", grouped, options);
    }

    /// <summary>
    /// تقرير المخالفات السلوكية — تفصيلي بكل مخالفة (تاريخ / طالب / نوع / خصم / حالة)
    /// أو ملخّص بدرجة السلوك لكل طالب.
    /// </summary>
    private static async Task<IDocument> BuildBehaviorAsync(PriroNorDbContext db, ReportContext context, ReportOptions options, DateOnly from, DateOnly to, bool detailed)
    {
        var grace = await SettingsStore.GetOrCreateAsync(db);
        var thr = await db.Students.AsNoTracking()
            .Where(s => s.IsActive).Select(s => (int?)s.Grade).DefaultIfEmpty().ToListAsync();
        var deductionPerViolation = grace.DeductionPerViolation <= 0 ? 10 : grace.DeductionPerViolation;
        var baseScore = grace.BaseBehaviorScore <= 0 ? 100 : grace.BaseBehaviorScore;

        var list = await db.Violations.AsNoTracking()
            .Where(v => v.OccurredOn >= from && v.OccurredOn <= to)
            .Select(v => new {
                Date = v.OccurredOn, v.StudentId, v.Student!.FullName,
                v.Student.Gender, v.Student.Grade,
                Kind = v.Category!.Name,
                v.Action!.Code, v.Notes, v.IsConverted,
                Deduction = (decimal)deductionPerViolation
            })
            .OrderBy(v => v.Date)
            .ToListAsync();

        if (detailed)
        {
            var byStudent = list.GroupBy(v => v.StudentId)
                .Select(g => new ReportGroup<BehaviorReportRow>(g.First().FullName,
                    g.OrderBy(v => v.Date).ThenBy(v => v.Kind)
                        .Select(v => new BehaviorReportRow(
                            $"#{v.StudentId}", v.Gender, v.Grade, AcademicDisplay.GradeTier(v.Grade),
                            v.Date, v.IsConverted ? "✅ محوّلة" : "✅ مخالفة",
                            AcademicDisplay.ViolationCategoryLabel(v.Kind),
                            string.Empty,
                            v.Code, v.Notes, v.Deduction, v.IsConverted)).ToList()))
                .OrderByDescending(g =>
                {
                    var vs = g.Items.ToList();
                    return vs.Sum(v => v.Deduction);
                })
                .ToList();
            return new BehaviorDetailReport(context, options, from, to, byStudent);
        }

        var countMap = thr.GroupBy(g => g ?? 0).ToDictionary(g => g.Key, g => g.Count());
        int sc(int? grade) => grade is not null && countMap.ContainsKey(grade.Value) ? countMap[grade.Value] : 0;

        var rows = list.GroupBy(v => v.StudentId)
            .Select(g => new BehaviorSummaryRow("#" + g.Key, g.First().FullName,
                g.First().Gender, g.First().Grade, AcademicDisplay.GradeTier(g.First().Grade), sc(g.First().Grade),
                g.Count(), g.Count(x => x.IsConverted == false), g.Count(x => x.IsConverted),
                g.Sum(x => x.Deduction),
                baseScore - g.Sum(x => x.IsConverted ? 0m : x.Deduction),
                baseScore))
            .OrderByDescending(r => r.NetScore)
            .ToList();
        return new BehaviorSummaryReport(context, options, from, to, rows);
    }

    /// <summary>
    /// ورقة التظليل — لطالب محدد ببياناته ولجنته ومستواه، أو ورقة فارغة،
    /// وفق قالب التظليل المختار.
    /// </summary>
    /// <returns>مستند ورقة التظليل الجاهز للتصدير أو الطباعة.</returns>
    private async Task<IDocument> BuildAnswerSheetAsync(PriroNorDbContext db, ReportContext context, ReportOptions options, bool blank)
    {
        // يختار قالب التظليل المطلوب قبل توليد الورقة.
        var template = SelectedOmrTemplate();

        OmrStudent? student = null;
        if (!blank)
        {
            var id = SelectedId(_cmbStudent);
            if (id is not { } studentId) { Note("اختر طالباً أولاً.", warning: true); return new EmptyReport(context, "ورقة التظليل"); }
            var s = await db.Students.AsNoTracking()
                .Where(x => x.Id == studentId)
                .Select(x => new { x.Id, x.NationalNumber, x.FullName, x.Grade, x.SeatNumber })
                .FirstOrDefaultAsync();
            if (s is null) { Note("الطالب غير موجود.", warning: true); return new EmptyReport(context, "ورقة التظليل"); }
            var committee = await db.ExamCommitteeAssignments.AsNoTracking()
                .Where(a => a.StudentId == studentId)
                .Select(a => new { a.ExamCommittee!.Building, a.ExamCommittee.Room })
                .FirstOrDefaultAsync();
            var assessment = StudentAssessmentSource.Passing;
            var grades = await db.StudentScoreEntries.AsNoTracking()
                .Where(g => g.StudentId == studentId)
                .Select(g => new StudentAssessmentScore(g.Code, g.Name, g.Category, g.MaximumScore, g.ScoreValue))
                .ToListAsync();
            var summary = StudentAssessmentScoring.Summarize(assessment, grades);
            var level = string.IsNullOrWhiteSpace(s.Grade)
                ? string.Empty
                : summary.Placements.FirstOrDefault(p => p.Target == s.Grade)?.Grade switch
                {
                    AssessmentLetterGrade.A => "مميز",
                    AssessmentLetterGrade.B => "جيد جداً",
                    AssessmentLetterGrade.C => "جيد",
                    AssessmentLetterGrade.D => "ناجح",
                    AssessmentLetterGrade.F => "راسب",
                    _ => string.Empty
                };
            student = new OmrStudent(s.Id, s.NationalNumber ?? string.Empty, s.FullName, s.Grade ?? string.Empty,
                _committeeIds.TryGetValue((committee?.Building).EmptyIfNull(), out var cid) ? cid : 0,
                committee?.Building, committee?.Room, s.SeatNumber, level, summary.TotalScore);
        }

        return new OmrAnswerSheet(context, $"كشف تظليل الطلاب - نموذج {template.Code}", student, blank, template);
    }

    /// <summary>أول قيمة غير فارغة من القيم المعطاة، أو نص فارغ.</summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;

    /// <summary>اسم اليوم بالعربية.</summary>
    private static string DayName(DateOnly date) => date.DayOfWeek switch
    {
        DayOfWeek.Sunday => "الأحد",
        DayOfWeek.Monday => "الاثنين",
        DayOfWeek.Tuesday => "الثلاثاء",
        DayOfWeek.Wednesday => "الأربعاء",
        DayOfWeek.Thursday => "الخميس",
        DayOfWeek.Friday => "الجمعة",
        _ => "السبت"
    };

    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? ThemeManager.Current.Danger
            : warning ? ThemeManager.Current.Warning
            : success ? ThemeManager.Current.Success
            : ThemeManager.Current.TextPrimary;
        if (error || warning) { _tabs.SelectedIndex = 0; ShowTab(0); }
    }

    #region حقول النماذج

    private static SrComboBox NewCombo(string placeholder)
        => new() { PlaceholderText = placeholder, Dock = DockStyle.Fill, Height = 38, Margin = new Padding(0, 6, 16, 6) };

    /// <summary>حقل تاريخ بصيغة قصيرة.</summary>
    private static DateTimePicker NewDatePicker() => new() { Format = DateTimePickerFormat.Short, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 16, 8) };

    /// <summary>مربّع اختيار بهامش موحّد.</summary>
    private static CheckBox NewCheck(string text, bool checkedState)
        => new() { Text = text, AutoSize = true, Checked = checkedState, Margin = new Padding(0, 12, 20, 0) };

    /// <summary>إضافة صف من زوجين (تسمية + حقل) إلى شبكة من أربعة أعمدة.</summary>
    private static void AddRow(TableLayoutPanel grid, int row, string leftCaption, Control leftControl, string rightCaption, Control rightControl)
    {
        grid.Controls.Add(NewCaption(leftCaption), 0, row);
        grid.Controls.Add(leftControl, 1, row);
        grid.Controls.Add(NewCaption(rightCaption), 2, row);
        grid.Controls.Add(rightControl, 3, row);
    }

    private static SrLabel NewCaption(string text) => new()
    {
        Text = text,
        Role = SrTextRole.Caption,
        Dock = DockStyle.Fill,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft
    };

    #endregion
}
