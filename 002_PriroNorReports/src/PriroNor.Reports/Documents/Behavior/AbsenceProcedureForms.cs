/*
 * Prints a student's absence-procedure sheet in one of two variants, chosen by the excused flag
 * given to the constructor. ComposeBody stacks four parts: the student header, a one-line note, a
 * table with one row per escalation step, and a principal signature block. The flag is read at
 * every branch point. It picks the note text, the step list (three steps when excused, four when
 * not) and whether a sixth marks-deducted column appears. That keeps the column definitions,
 * header cells and blank cells per row in step with each other.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// Absence procedure — forms 329 (excused) and 330 (unexcused).
/// </summary>
public sealed class AbsenceProcedureForm : OfficialFormDocument
{
    private readonly FormStudent _student;
    private readonly bool _excused;

    /// <summary>
    /// Secrecy is fixed at None for both variants, which matches the ExcusedAbsence and
    /// UnexcusedAbsence entries in BehaviorFormCatalog.
    /// </summary>
    public AbsenceProcedureForm(PriroNor.Reports.Infrastructure.ReportContext context,
                                PriroNor.Reports.Infrastructure.ReportOptions options,
                                FormStudent student, bool excused)
        : base(context, options, FormSecrecy.None)
    {
        _student = student;
        _excused = excused;
    }

    /// <summary>The ladder rigor steps: unexcused has one more step.</summary>
    private string[] Steps => _excused
        ? ["٣ أيام", "٥ أيام", "١٠ أيام"]
        : ["٣ أيام", "٣ أيام متّصلة", "٥ أيام", "١٠ أيام"];

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            StudentHeader(column, _student, showStage: false);
            // The note is printed half a point below the base font size in the muted theme colour.
            // Only the excused wording states that there is no deduction from the attendance
            // grade.
            column.Item().PaddingTop(6)
                .Text(_excused
                    ? "الغياب بعذر: تُتَّخذ الإجراءات التالية دون حسم من درجة المواظبة."
                    : "الغياب بدون عذر: تُتَّخذ الإجراءات التالية مع الحسم من درجة المواظبة.")
                .FontSize(Options.BaseFontSize - 0.5f).FontColor(PriroNor.Reports.Infrastructure.ReportTheme.Muted);

            column.Item().PaddingTop(10).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Relative widths sum to 14 when excused and 16 when not, so the procedure
                    // column takes 6/14 or 6/16 of the table width.
                    columns.RelativeColumn(2);  // days of absence
                    columns.RelativeColumn(6);  // procedure
                    columns.RelativeColumn(2);  // date
                    columns.RelativeColumn(2);  // student signature
                    columns.RelativeColumn(2);  // guardian signature
                    if (!_excused)
                    {
                        columns.RelativeColumn(2);  // marks deducted
                    }
                });

                table.Header(header =>
                {
                    Head(header, "عدد أيام الغياب");
                    Head(header, "الإجراء المتّخذ");
                    Head(header, "تاريخ الإجراء");
                    Head(header, "توقيع الطالب");
                    Head(header, "توقيع وليّ الأمر");
                    // This uses the same condition as the extra column definition, so the
                    // deduction heading only exists when its column does.
                    if (!_excused)
                    {
                        Head(header, "عدد درجات المواظبة المحسومة");
                    }
                });

                foreach (var step in Steps)
                {
                    // The step, then blank cells for the rest of the row.
                    table.Cell().Element(c => FormCell(c, height: 34)).Text(step)
                        .FontSize(Options.BaseFontSize - 1).SemiBold();
                    // One step cell plus the blanks must equal the column count, or later cells
                    // slide into the wrong columns. Excused gives 1 + 4 = 5 and unexcused gives 1
                    // + 5 = 6.
                    var blanks = _excused ? 4 : 5;
                    for (var i = 0; i < blanks; i++)
                    {
                        table.Cell().Element(c => FormCell(c, height: 34)).Text(" ");
                    }
                }
            });

            Signatures(column, "مدير/مديرة المدرسة");
        });
    }

    /// <summary>
    /// Shared header-cell style for the table header, set one point below the base font size and
    /// semibold.
    /// </summary>
    private void Head(TableCellDescriptor table, string text) =>
        table.Cell().Element(FormHeaderCell).Text(text)
            .FontSize(Options.BaseFontSize - 1).SemiBold();
}
