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
        /// <summary>
        /// Combo boxes show items through ToString, so the title is what the user sees.
        /// </summary>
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
        /// <summary>
        /// Shown in the selection list through ToString.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>اختيار قالب تظليل مع شرحه المختصر.</summary>
    private sealed record OmrTemplateChoice(OmrSheetTemplate Template)
    {
        /// <summary>
        /// The displayed text joins the template code, its Arabic title and its Arabic summary.
        /// </summary>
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

        /// <summary>
        /// Matches on CategoryCode and keeps the order of All. A kind whose code matches no
        /// category is never offered.
        /// </summary>
        public static IEnumerable<ReportKind> InCategory(ReportCategory category)
            => All.Where(k => k.CategoryCode == category.Code);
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

    /// <summary>
    /// Colour precedence is error, then warning, then success; with none set, the normal text
    /// colour is used.
    /// </summary>
    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? ThemeManager.Current.Danger
            : warning ? ThemeManager.Current.Warning
            : success ? ThemeManager.Current.Success
            : ThemeManager.Current.TextPrimary;
        // Errors and warnings also select and show the first tab; success and plain messages leave
        // the current tab alone.
        if (error || warning) { _tabs.SelectedIndex = 0; ShowTab(0); }
    }

    #region حقول النماذج

    /// <summary>
    /// A combo box with the form's shared height and margins.
    /// </summary>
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
        // Columns alternate caption and control: columns 0 and 2 hold captions, 1 and 3 the
        // fields.
        grid.Controls.Add(NewCaption(leftCaption), 0, row);
        grid.Controls.Add(leftControl, 1, row);
        grid.Controls.Add(NewCaption(rightCaption), 2, row);
        grid.Controls.Add(rightControl, 3, row);
    }

    /// <summary>
    /// Captions fill their cell, with text centred vertically and aligned left.
    /// </summary>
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
