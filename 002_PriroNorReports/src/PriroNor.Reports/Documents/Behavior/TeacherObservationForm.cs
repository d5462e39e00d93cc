/*
 * Renders a blank teacher observation form for recording student behavior problems. It has a
 * subject and grade field row, a nine-column table and a teacher signature block. Only the
 * numbering column of the table is filled. Subject and grade may be null and are passed to
 * FieldRow as given, while rowCount sets how many numbered lines the table gets.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

public sealed class TeacherObservationForm : OfficialFormDocument
{
    private readonly string? _subject;
    private readonly string? _grade;
    /// <summary>
    /// Requested number of table rows; zero or negative values still render one row.
    /// </summary>
    private readonly int _rowCount;

    public TeacherObservationForm(ReportContext context, ReportOptions options, string? subject = null, string? grade = null, int rowCount = 10)
        : base(context, options)
    {
        _subject = subject;
        _grade = grade;
        _rowCount = rowCount;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("المادة:", _subject, 1), ("الصف:", _grade, 1));
            column.Item().PaddingTop(12).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(24);                 // م
                    columns.RelativeColumn(4);                  // اسم الطالب/ة
                    columns.RelativeColumn(2);                  // درجة المشكلة
                    columns.RelativeColumn(4);                  // المشكلة السلوكية
                    columns.RelativeColumn(2);                  // التاريخ
                    columns.RelativeColumn(2);                  // الحصة
                    columns.RelativeColumn(2);                  // عدد مرات تكرار المشكلة
                    columns.RelativeColumn(2);                  // مدى الاستجابة
                    columns.RelativeColumn(3);                  // الإجراء المتخذ
                });
                table.Header(header =>
                {
                    Head(header, "م");
                    Head(header, "اسم الطالب/ة");
                    Head(header, "درجة المشكلة");
                    Head(header, "المشكلة السلوكية");
                    Head(header, "التاريخ");
                    Head(header, "الحصة");
                    Head(header, "عدد مرات التكرار");
                    Head(header, "مدى الاستجابة");
                    Head(header, "الإجراء المتخذ");
                });
                // Rows are numbered from 1. For example, a rowCount of 0 or -3 gives a single row
                // numbered 1, and the default of 10 gives rows 1 to 10.
                for (var i = 1; i <= Math.Max(1, _rowCount); i++)
                {
                    // Only the first column has content: the row number, formatted through
                    // Bidi.Number.
                    table.Cell().Element(c => FormCell(c)).Text(Bidi.Number(i)).FontSize(Options.BaseFontSize - 1);
                    // These eight cells plus the number cell fill the nine columns defined above,
                    // so each row starts on a fresh table line; a different count would push cells
                    // into the next row.
                    for (var c = 0; c < 8; c++)
                    {
                        table.Cell().Element(x => FormCell(x)).Text(" ");
                    }
                }
            });
            Signatures(column, "المعلّم/المعلّمة");
        });
    }

    /// <summary>
    /// Header text is set half a point smaller than the body cells (base size minus 1.5 versus
    /// minus 1), which helps the nine headers fit their columns.
    /// </summary>
    private void Head(TableCellDescriptor table, string text)
        => table.Cell().Element(FormHeaderCell).Text(text).FontSize(Options.BaseFontSize - 1.5f).SemiBold();
}
