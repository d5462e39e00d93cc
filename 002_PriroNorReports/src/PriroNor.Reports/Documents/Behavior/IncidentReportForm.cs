/*
 * Builds the confidential incident report. It fills the student header, the violation's type,
 * degree and date, and the place from the constructor. It then lays out four checkboxes for the
 * type of seized evidence, a witness table with a configurable number of blank rows, and three
 * signature slots. The violation's time and the witness details are never filled from data.
 */
using PriroNor.Reports.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// Incident report form: the behaviour problem and its degree, the type of the seized observation,
/// the place and the witnesses, signed by the writer of the minute, the students' affairs deputy
/// and the principal.
/// </summary>
public sealed class IncidentReportForm : OfficialFormDocument
{
    private readonly FormStudent? student;
    private readonly FormViolation? violation;
    private readonly string? place;
    /// <summary>
    /// Defaults to 5. The loop below clamps it to at least 1, so zero or a negative value still
    /// prints one witness row.
    /// </summary>
    private readonly int witnessRows;

    public IncidentReportForm(ReportContext context, ReportOptions options,
        FormStudent? student, FormViolation? violation, string? place = null, int witnessRows = 5)
        : base(context, options, FormSecrecy.Confidential)
    {
        this.student = student;
        this.violation = violation;
        this.place = place;
        this.witnessRows = witnessRows;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            StudentHeader(column, student, gender: true);
            FieldRow(column, ("المشكلة السلوكية:", violation?.TypeText, 3), ("درجتها:", violation?.DegreeTitle, 2));
            // The date is formatted only when a violation exists. The time field always gets null.
            FieldRow(column, ("تاريخ الواقعة:", violation != null ? Bidi.GregorianDate(violation.OccurredOn) : null, 2),
                     ("وقتها:", null, 2));

            column.Item().PaddingTop(12).Text("نوع المشاهدة المضبوطة:").FontSize(Options.BaseFontSize).SemiBold();
            column.Item().PaddingTop(2).Row(row =>
            {
                row.RelativeItem(1).Element(c => CheckItem(c, "صور"));
                row.RelativeItem(1).Element(c => CheckItem(c, "مقاطع فيديو"));
                row.RelativeItem(1).Element(c => CheckItem(c, "محادثات"));
                // The weights are 1, 1, 1 and 2, so "other" takes 2/5 of the row.
                row.RelativeItem(2).Element(c => CheckItem(c, "أخرى"));
            });

            FieldRow(column, ("مكان ضبط الواقعة:", place, 1));

            column.Item().PaddingTop(14).Text("شهود الواقعة:").FontSize(Options.BaseFontSize + .5f).SemiBold()
                  .FontColor("#0E6B5C");
            column.Item().PaddingTop(4).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(28);
                    columns.RelativeColumn(4);
                    columns.RelativeColumn(3);
                    columns.RelativeColumn(3);
                });
                table.Header(header =>
                {
                    Head(header, "م");
                    Head(header, "الاسم");
                    Head(header, "الوظيفة / الصفة");
                    Head(header, "التوقيع");
                });
                // r is one-based. For example, witnessRows = 5 prints rows 1 to 5, and witnessRows
                // = 0 prints row 1 only.
                for (var r = 1; r <= Math.Max(1, witnessRows); r++)
                {
                    table.Cell().Element(c => FormCell(c, height: 26)).Text(Bidi.Number(r)).FontSize(Options.BaseFontSize - 1);
                    // Three blank cells complete each four-column row, covering the name, role and
                    // signature. Changing this count without changing the column definitions would
                    // misalign every later row.
                    for (var i = 0; i < 3; i++)
                        table.Cell().Element(x => FormCell(x, height: 26)).Text(" ");
                }
            });

            // The signers are passed in order: the writer of the minute, the students' affairs
            // deputy, then the principal.
            Signatures(column, "محرّر المحضر", "وكيل/وكيلة شؤون الطلبة", "مدير/مديرة المدرسة");
        });
    }

    /// <summary>
    /// Same helper as in the committee form. The four header calls must match the four defined
    /// columns.
    /// </summary>
    private void Head(TableCellDescriptor table, string text) =>
        table.Cell().Element(FormHeaderCell).Text(text).FontSize(Options.BaseFontSize - 1).SemiBold();
}
