/*
 * Builds the confidential Guidance Committee minutes: a day, date and time row, an optional
 * student row, and titled sections that are either filled from the violation or left as blank
 * lines. After these come a fixed six-row committee table and the principal's signature. Both the
 * student and the violation are optional. When either is null, its rows or text are left out, and
 * some sections fall back to blank lines.
 */
using PriroNor.Reports.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// The Guidance Committee minutes form (نموذج محضر لجنة التوجيه الطلابي): the meeting details, the
/// behaviour problem and its classification, the committee's decisions and the committee composition table.
/// </summary>
public sealed class GuidanceCommitteeMinutesForm : OfficialFormDocument
{
    private readonly FormStudent? student;
    /// <summary>
    /// When null, the description section shows only blank lines and the classification section
    /// shows one blank line.
    /// </summary>
    private readonly FormViolation? violation;

    public GuidanceCommitteeMinutesForm(ReportContext context, ReportOptions options,
        FormStudent? student = null, FormViolation? violation = null)
        : base(context, options, FormSecrecy.Confidential)
    {
        this.student = student;
        this.violation = violation;
    }

    /// <summary>
    /// There are exactly six rows, and their order sets the printed serial numbers 1 to 6. The
    /// three identical entries still give three separate member rows. Name goes into the job column
    /// and Role into the assigned-work column. The member-name column is left blank.
    /// </summary>
    private static readonly (string Name, string Role)[] Members =
    [
        ("وكيل/وكيلة المدرسة لشؤون الطلبة", "رئيس/رئيسة"),
        ("وكيل/وكيلة المدرسة للشؤون التعليمية", "عضو"),
        ("الموجّه الطلابي/الموجّهة الطلابية", "مقرّر/مقرّرة"),
        ("معلّم متميّز/معلّمة متميّزة", "عضو"),
        ("معلّم متميّز/معلّمة متميّزة", "عضو"),
        ("معلّم متميّز/معلّمة متميّزة", "عضو"),
    ];

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("اليوم:", null, 2), ("التاريخ:", null, 2), ("الساعة:", null, 2));
            // Unlike the abuse form, a null student drops this row entirely rather than printing
            // empty fields.
            if (student != null)
                FieldRow(column, ("اسم الطالب/الطالبة:", student.Name, 3), ("الصف:", student.Grade, 2));

            column.Item().Element(c => SectionTitle(c, "عناصر الاجتماع"));
            BlankLines(column, 2, 18);

            column.Item().Element(c => SectionTitle(c, "وصف المشكلة السلوكية"));
            if (violation != null)
                column.Item().PaddingTop(6).Text(violation.TypeText).FontSize(Options.BaseFontSize);
            BlankLines(column, 2, 18);

            column.Item().Element(c => SectionTitle(c, "تصنيف المشكلة السلوكية درجةً ونوعاً"));
            if (violation != null)
                column.Item().PaddingTop(6)
                      .Text(violation.DegreeTitle + " — " + violation.TypeText)
                      .FontSize(Options.BaseFontSize);
            else
                BlankLines(column, 1, 18);

            column.Item().Element(c => SectionTitle(c, "قرارات اللجنة"));
            BlankLines(column, 3, 18);

            // The committee composition with the official roles.
            column.Item().PaddingTop(14).Text("أعضاء لجنة التوجيه الطلابي")
                  .FontSize(Options.BaseFontSize + .5f).SemiBold().FontColor("#0E6B5C");
            // Column widths: the serial column is a fixed 26. The rest is split 4:5:3:3, so the
            // name column gets 4/15, the job column 5/15, and the other two 3/15 each.
            column.Item().PaddingTop(4).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(26);
                    columns.RelativeColumn(4);
                    columns.RelativeColumn(5);
                    columns.RelativeColumn(3);
                    columns.RelativeColumn(3);
                });
                table.Header(header =>
                {
                    Head(header, "م");
                    Head(header, "اسم العضو المشارك");
                    Head(header, "الوظيفة");
                    Head(header, "العمل المسند إليه");
                    Head(header, "التوقيع");
                });
                // QuestPDF fills table cells left to right and wraps at the column count. Each
                // iteration must therefore add exactly five cells, or every later row shifts.
                for (var index = 0; index < Members.Length; index++)
                {
                    var (name, role) = Members[index];
                    // The index is zero-based, so index + 1 gives printed serials starting at 1.
                    table.Cell().Element(c => FormCell(c, height: 26)).Text(Bidi.Number(index + 1)).FontSize(Options.BaseFontSize - 1);
                    // The name and signature cells hold a single space, to be completed by hand.
                    table.Cell().Element(c => FormCell(c, height: 26)).Text(" ");
                    table.Cell().Element(c => FormCell(c, height: 26)).Text(name).FontSize(Options.BaseFontSize - 1);
                    table.Cell().Element(c => FormCell(c, height: 26)).Text(role).FontSize(Options.BaseFontSize - 1);
                    table.Cell().Element(c => FormCell(c, height: 26)).Text(" ");
                }
            });

            // The principal's signature.
            column.Item().PaddingTop(16).Row(row =>
            {
                row.RelativeItem();
                // SignatureBox is called here without the withStamp argument that the abuse form
                // passes.
                row.ConstantItem(230).Element(c => SignatureBox(c, "مدير/مديرة المدرسة"));
            });
        });
    }

    /// <summary>
    /// Adds one bold header cell. The five calls in the header must stay in step with the five
    /// defined columns.
    /// </summary>
    private void Head(TableCellDescriptor table, string text) =>
        table.Cell().Element(FormHeaderCell).Text(text).FontSize(Options.BaseFontSize - 1).SemiBold();
}
