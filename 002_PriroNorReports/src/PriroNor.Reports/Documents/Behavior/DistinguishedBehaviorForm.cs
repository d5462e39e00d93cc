/*
 * Renders a distinguished-behavior record form for one student. It composes three parts in order
 * inside one column: the student header, a seven-column table and a signature block for the school
 * principal. The constructor only stores the student and the optional rows. The ComposeBody
 * override pads the table with blank rows, so the printed form always has at least eight lines
 * that can be filled in by hand.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// Every field is optional, so a default instance works as an all-blank padding row.
/// </summary>
public sealed record DistinguishedRow(
    string? Topic = null,
    string? Kind = null,
    DateOnly? Date = null,
    string? Evidence = null,
    decimal? Score = null,
    string? Recorder = null);

public sealed class DistinguishedBehaviorForm : OfficialFormDocument
{
    private readonly FormStudent _student;
    private readonly IReadOnlyList<DistinguishedRow>? _rows;

    /// <summary>
    /// Lowest number of table rows printed; supplied rows beyond this count extend the table.
    /// </summary>
    private const int MinimumRows = 8;

    public DistinguishedBehaviorForm(ReportContext context, ReportOptions options, FormStudent student, IReadOnlyList<DistinguishedRow>? rows = null)
        : base(context, options)
    {
        _student = student;
        _rows = rows;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            StudentHeader(column, _student);
            column.Item().PaddingTop(12).Table(table =>
            {
                // Seven widths, matching the seven headers and the seven cells written per row;
                // changing one count without the others shifts cells into the wrong columns.
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(3);
                    columns.RelativeColumn(2);
                    columns.RelativeColumn(2);
                    columns.RelativeColumn(3);
                    columns.RelativeColumn(2);
                    columns.RelativeColumn(3);
                    columns.RelativeColumn(2);
                });
                table.Header(header =>
                {
                    Head(header, "موضوع ممارسة السلوك المتميز");
                    Head(header, "نوع الممارسة");
                    Head(header, "تاريخ التنفيذ");
                    Head(header, "شواهد السلوك المتميز");
                    Head(header, "الدرجة المكتسبة");
                    Head(header, "اسم راصد السلوك");
                    Head(header, "توقيع راصد السلوك");
                });

                // A null list is treated as empty, which yields eight blank rows.
                var rows = _rows ?? Array.Empty<DistinguishedRow>();
                // For example, 3 supplied rows render 8 rows with the last 5 blank, and 12
                // supplied rows render all 12.
                var count = Math.Max(MinimumRows, rows.Count);
                for (var i = 0; i < count; i++)
                {
                    var row = i < rows.Count ? rows[i] : new DistinguishedRow();
                    Cell(table, row.Topic);
                    Cell(table, row.Kind);
                    Cell(table, row.Date is { } d ? Bidi.GregorianDate(d) : null);
                    Cell(table, row.Evidence);
                    // The "0.##" format drops trailing zeros: 4.50 prints "4.5", 3 prints "3" and
                    // 2.456 prints "2.46".
                    Cell(table, row.Score?.ToString("0.##"));
                    Cell(table, row.Recorder);
                    // The signature column is always left blank for a handwritten signature.
                    Cell(table, null);
                }
            });
            Signatures(column, "مدير/مديرة المدرسة");
        });
    }

    private void Head(TableCellDescriptor table, string text)
        => table.Cell().Element(FormHeaderCell).Text(text).FontSize(Options.BaseFontSize - 1).SemiBold();

    /// <summary>
    /// A null value becomes a single space, so every blank cell still gets a text element at the
    /// body font size.
    /// </summary>
    private void Cell(TableDescriptor table, string? value)
        => table.Cell().Element(c => FormCell(c)).Text(value ?? " ").FontSize(Options.BaseFontSize - 1);
}
