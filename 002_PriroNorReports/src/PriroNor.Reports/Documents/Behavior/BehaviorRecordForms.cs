/*
 * Builds two printable student behavior forms with QuestPDF, each overriding ComposeBody from
 * OfficialFormDocument. Each form stacks a student header, a table, and a single principal
 * signature line, in that order. Row data comes from an optional list, and a null list is treated
 * as empty. The table is padded with blank rows up to a minimum of six, so short or missing
 * records still print space for handwriting. Signature columns are never filled from data.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>سجلّ تاريخ المشكلات السلوكية (نموذج 3).</summary>
public sealed class ViolationRecordForm : OfficialFormDocument
{
    // افتراضياً 6 صفوف فارغة كما في النموذج؛ وإن كان السجل أطول تُطبع جميع صفوفه.
    private const int MinimumRows = 6;

    private readonly FormStudent _student;
    private readonly System.Collections.Generic.IReadOnlyList<ViolationRecordRow> _rows;

    public ViolationRecordForm(ReportContext context, ReportOptions options,
                               FormStudent student,
                               System.Collections.Generic.IReadOnlyList<ViolationRecordRow>? rows = null)
        : base(context, options, FormSecrecy.None)
    {
        _student = student;
        // Replacing null with an empty array lets the Count and indexer calls below run without
        // null checks; with no rows the form prints six blank lines.
        _rows = rows ?? System.Array.Empty<ViolationRecordRow>();
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            // The national ID is shown here, unlike the compensation form.
            StudentHeader(column, _student, showNationalId: true);

            column.Item().PaddingTop(12).Table(table =>
            {
                // Relative widths sum to 21, so the problem and action columns each get 4/21 of
                // the table width. The Head and Cell calls below must stay in this same order and
                // count, because QuestPDF places cells in sequence and an extra or missing call
                // shifts every later cell.
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(4); // المشكلة
                    columns.RelativeColumn(3); // نوعها
                    columns.RelativeColumn(2); // تاريخها
                    columns.RelativeColumn(2); // درجات محسومة
                    columns.RelativeColumn(4); // الإجراءات
                    columns.RelativeColumn(2); // تاريخ الإجراء
                    columns.RelativeColumn(2); // توقيع الطالب
                    columns.RelativeColumn(2); // توقيع وليّ الأمر
                });

                table.Header(header =>
                {
                    Head(header, "المشكلة السلوكية");
                    Head(header, "نوعها ودرجتها");
                    Head(header, "تاريخها");
                    Head(header, "درجات السلوك المحسومة");
                    Head(header, "الإجراءات المتخذة");
                    Head(header, "تاريخ الإجراء");
                    Head(header, "توقيع الطالب");
                    Head(header, "توقيع وليّ الأمر");
                });

                // For example, 2 records give 6 rows with the last 4 blank, while 9 records give 9
                // rows.
                var rowCount = System.Math.Max(MinimumRows, _rows.Count);
                for (var index = 0; index < rowCount; index++)
                {
                    // Past the real records, an all-null placeholder prints as an empty line.
                    var row = index < _rows.Count
                        ? _rows[index]
                        : new ViolationRecordRow(null, null, null, null, null, null);

                    Cell(table, row.Problem);
                    Cell(table, row.Kind);
                    // Dates are formatted only when present; a missing date leaves the cell blank.
                    Cell(table, row.Date is { } b ? Bidi.GregorianDate(b) : null);
                    // A null, zero or negative deduction prints as blank. The "0.##" format drops
                    // trailing zeros, so 2.50 prints as "2.5" and 3 prints as "3".
                    Cell(table, row.Deduction is > 0 ? row.Deduction.Value.ToString("0.##") : null);
                    Cell(table, row.Action);
                    Cell(table, row.ActionDate is { } d ? Bidi.GregorianDate(d) : null);
                    Cell(table, null); // توقيع الطالب — يُملأ يدوياً
                    Cell(table, null); // توقيع وليّ الأمر — يُملأ يدوياً
                }
            });

            Signatures(column, new[] { "مدير/مديرة المدرسة" });
        });
    }

    /// <summary>
    /// Header text is 1.5 points below the base font size and semibold.
    /// </summary>
    private void Head(TableCellDescriptor table, string text)
        => table.Cell().Element(FormHeaderCell)
            .Text(text).FontSize(Options.BaseFontSize - 1.5f).SemiBold();

    private void Cell(TableDescriptor table, string? value)
        => table.Cell().Element(c => FormCell(c, 30f)).Text(value ?? " ").FontSize(Options.BaseFontSize - 1.5f);
}

/// <summary>استلام تعويض عن درجات السلوك المكتسبة (نموذج 4).</summary>
public sealed class CompensationForm : OfficialFormDocument
{
    private const int MinimumRows = 6;

    private readonly FormStudent _student;
    private readonly System.Collections.Generic.IReadOnlyList<CompensationRow> _rows;

    public CompensationForm(ReportContext context, ReportOptions options,
                            FormStudent student,
                            System.Collections.Generic.IReadOnlyList<CompensationRow>? rows = null)
        : base(context, options, FormSecrecy.None)
    {
        _student = student;
        _rows = rows ?? System.Array.Empty<CompensationRow>();
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            // نموذج 4 لا يتضمن الهوية الوطنية في رأسه.
            StudentHeader(column, _student, showNationalId: false);

            column.Item().PaddingTop(12).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Six columns whose widths sum to 17; each Head call and each Cell call in a
                    // row must follow this order.
                    columns.RelativeColumn(4); // المشكلة
                    columns.RelativeColumn(3); // نوعها
                    columns.RelativeColumn(2); // الدرجات المحسومة
                    columns.RelativeColumn(4); // فرص التعويض
                    columns.RelativeColumn(2); // الدرجات المكتسبة
                    columns.RelativeColumn(2); // توقيع الطالب
                });

                table.Header(header =>
                {
                    Head(header, "المشكلة السلوكية");
                    Head(header, "نوعها ودرجتها");
                    Head(header, "درجات السلوك المحسومة");
                    Head(header, "فرص التعويض");
                    Head(header, "الدرجات المكتسبة");
                    Head(header, "توقيع الطالب");
                });

                // The padding rule is the same as in the violation form: the row count is at least
                // six, or the record count if that is larger.
                var rowCount = System.Math.Max(MinimumRows, _rows.Count);
                for (var index = 0; index < rowCount; index++)
                {
                    var row = index < _rows.Count
                        ? _rows[index]
                        : new CompensationRow(null, null, null, null, null);

                    Cell(table, row.Problem);
                    Cell(table, row.Kind);
                    // Deducted and awarded points follow the same rule: positive values print with
                    // "0.##", and null or non-positive values leave the cell blank.
                    Cell(table, row.Deducted is > 0 ? row.Deducted.Value.ToString("0.##") : null);
                    Cell(table, row.Chance);
                    Cell(table, row.Awarded is > 0 ? row.Awarded.Value.ToString("0.##") : null);
                    Cell(table, null); // توقيع الطالب — يُملأ يدوياً
                }
            });

            Signatures(column, new[] { "مدير/مديرة المدرسة" });
        });
    }

    /// <summary>
    /// Text here is only 1 point below the base size, slightly larger than in the violation form.
    /// </summary>
    private void Head(TableCellDescriptor table, string text)
        => table.Cell().Element(FormHeaderCell)
            .Text(text).FontSize(Options.BaseFontSize - 1).SemiBold();

    private void Cell(TableDescriptor table, string? value)
        => table.Cell().Element(c => FormCell(c, 30f)).Text(value ?? " ").FontSize(Options.BaseFontSize - 1);
}
