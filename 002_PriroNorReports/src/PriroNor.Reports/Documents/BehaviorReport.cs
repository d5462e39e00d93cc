/*
 * Builds the behavior section of a QuestPDF school report in one of two modes, chosen once by the
 * constructor's detailed flag: one table row per violation, or one row per student with deducted,
 * awarded and total points. ComposeBody is the override the base document calls. It first checks
 * the list for the chosen mode and prints a muted no-violations message if that list is empty.
 * Otherwise it stacks a period banner, the chosen table and a small note on the 100-point scale.
 * The banner's totals are summed from the same list the table shows, so the two always agree.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>
/// تقرير المخالفات والسلوك: إما مفردات المخالفات، وإما ملخص لكل طالب بالمحسوم والمكتسب ودرجة السلوك.
/// درجة السلوك من 100: ثمانون للسلوك الإيجابي تُمنح تلقائياً ويُحسم منها للمخالفات،
/// وعشرون للسلوك المتميز تُكتسب بفرص التعويض.
/// </summary>
public sealed class BehaviorReport : SchoolReportDocument
{
    private readonly DateOnly _from;
    private readonly DateOnly _to;
    private readonly IReadOnlyList<BehaviorReportRow> _rows;
    private readonly IReadOnlyList<BehaviorSummaryRow> _summary;
    /// <summary>
    /// Picks which of the two lists every method reads; the other list is never touched in either
    /// mode.
    /// </summary>
    private readonly bool _detailed;

    public BehaviorReport(
        ReportContext context,
        ReportOptions options,
        DateOnly from,
        DateOnly to,
        IReadOnlyList<BehaviorReportRow> rows,
        IReadOnlyList<BehaviorSummaryRow> summary,
        bool detailed)
        : base(context, options)
    {
        _from = from;
        _to = to;
        _rows = rows;
        _summary = summary;
        _detailed = detailed;
    }

    /// <summary>
    /// True only for landscape pages. The detail table then gains an ID column and an action
    /// column, and the column definitions and the header must test it at the same positions so the
    /// cell counts stay aligned.
    /// </summary>
    private bool Wide => Options.Orientation == Domain.Enums.ReportOrientation.Landscape;

    protected override void ComposeBody(IContainer container)
    {
        // Emptiness is judged only on the list for the current mode. In detailed mode with zero
        // rows, the message appears even if the summary list has entries.
        var empty = _detailed ? _rows.Count == 0 : _summary.Count == 0;
        if (empty)
        {
            // The same message and date range are used for both modes.
            container.AlignCenter().PaddingTop(40)
                .Text($"لا توجد مخالفات بين {Bidi.GregorianDate(_from)} و{Bidi.GregorianDate(_to)}.")
                .FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(10);
            column.Item().Element(ComposePeriod);
            if (_detailed) column.Item().Element(ComposeDetail);
            else column.Item().Element(ComposeSummary);
            // The note is drawn 1.5 points smaller than the base font; a base size of 10 gives
            // 8.5.
            column.Item().Text(
                    "درجة السلوك من 100: ثمانون للسلوك الإيجابي تُمنح تلقائياً ويُحسم منها، "
                    + "وعشرون للسلوك المتميز تُكتسب بفرص التعويض.")
                .FontSize(Options.BaseFontSize - 1.5f).FontColor(ReportTheme.Muted);
        });
    }

    private void ComposePeriod(IContainer container)
    {
        // In summary mode, both totals are sums over the per-student fields rather than counts of
        // list entries. Students with 2 and 3 violations give a count of 5, while the detail count
        // is simply the number of rows.
        var deducted = _detailed
            ? _rows.Sum(r => r.Deduction)
            : _summary.Sum(s => s.Deducted);
        var count = _detailed
            ? _rows.Count
            : _summary.Sum(s => s.Violations);

        container.Background("#E3F2EF").Border(0.5f)
            .BorderColor(ReportTheme.Line).Padding(6)
            .Row(row =>
            {
                row.RelativeItem(1).Text($"المدة: من {Bidi.GregorianDate(_from)} إلى {Bidi.GregorianDate(_to)}").SemiBold();
                // The "0.##" format drops trailing zeros and rounds to two decimals: 3 prints as
                // "3", 2.50 as "2.5", and 1.256 as "1.26".
                row.AutoItem().Text(
                        $"عدد المخالفات: {Bidi.Number(count)}   " +
                        $"مجموع الحسم: {Bidi.Ltr(deducted.ToString("0.##"))}")
                    .FontColor(ReportTheme.Muted);
            });
    }

    // === المفردات =============================================================

    private void ComposeDetail(IContainer container)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Cells are placed into these columns in order, left to right. Any column added or
                // removed here needs a matching header cell and row cell at the same position.
                columns.ConstantColumn(24);             // م
                columns.ConstantColumn(64);             // التاريخ
                columns.RelativeColumn(2.4f);           // الطالب
                if (Wide) columns.ConstantColumn(70);   // السجل
                columns.ConstantColumn(40);             // الفصل
                columns.RelativeColumn(1.6f);           // الدرجة
                columns.RelativeColumn(3);              // المخالفة
                if (Wide) columns.RelativeColumn(2);    // الإجراء
                columns.ConstantColumn(44);             // الحسم
                columns.ConstantColumn(50);             // ولي الأمر
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("التاريخ").SemiBold();
                header.Cell().Element(HeaderCell).Text("الطالب").SemiBold();
                if (Wide) header.Cell().Element(HeaderCell).Text("السجل").SemiBold();
                header.Cell().Element(HeaderCell).Text("الفصل").SemiBold();
                header.Cell().Element(HeaderCell).Text("الدرجة").SemiBold();
                header.Cell().Element(HeaderCell).Text("المخالفة").SemiBold();
                if (Wide) header.Cell().Element(HeaderCell).Text("الإجراء").SemiBold();
                header.Cell().Element(HeaderCell).Text("الحسم").SemiBold();
                header.Cell().Element(HeaderCell).Text("ولي الأمر").SemiBold();
            });

            for (var i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                // Keeps a copy of the loop index for the cell lambdas, so each closure stays tied
                // to its own row no matter when it runs. Every cell passes this index to BodyCell.
                var index = i;

                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(i + 1));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.GregorianDate(r.OccurredOn));
                table.Cell().Element(c => BodyCell(c, index)).Text(r.StudentName);
                if (Wide)
                {
                    // The ID goes through Bidi.Ltr first. If the result is null or empty, the
                    // pattern fails and an em dash is shown instead.
                    table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                        .Text(Bidi.Ltr(r.NationalId) is { Length: > 0 } v ? v : "—");
                }
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(r.Classroom ?? "—");
                table.Cell().Element(c => BodyCell(c, index)).Text(r.DegreeTitle);
                table.Cell().Element(c => BodyCell(c, index)).Text(r.TypeText);
                if (Wide)
                {
                    // The order number always prints, and only a missing title is replaced by a
                    // dash, giving output such as "2 — —".
                    table.Cell().Element(c => BodyCell(c, index))
                        .Text(Bidi.Number(r.ActionOrder) + " — " + (r.ActionTitle ?? "—"));
                }
                // A deduction of zero or less shows a dash instead of "0".
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(r.Deduction > 0 ? Bidi.Ltr(r.Deduction.ToString("0.##")) : "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(r.GuardianNotified ? "أُشعر" : "—");
            }
        });
    }

    // === الملخص ===============================================================

    private void ComposeSummary(IContainer container)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(24);             // م
                columns.RelativeColumn(3);              // الطالب
                // Unlike the detail table, the summary always includes the ID column, whatever the
                // page orientation.
                columns.ConstantColumn(72);             // السجل
                columns.RelativeColumn(1.6f);           // الصف
                columns.ConstantColumn(44);             // الفصل
                columns.ConstantColumn(58);             // مخالفات
                columns.ConstantColumn(56);             // محسوم
                columns.ConstantColumn(56);             // مكتسب
                columns.ConstantColumn(64);             // درجة السلوك
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("الطالب").SemiBold();
                header.Cell().Element(HeaderCell).Text("السجل").SemiBold();
                header.Cell().Element(HeaderCell).Text("الصف").SemiBold();
                header.Cell().Element(HeaderCell).Text("الفصل").SemiBold();
                header.Cell().Element(HeaderCell).Text("المخالفات").SemiBold();
                header.Cell().Element(HeaderCell).Text("المحسوم").SemiBold();
                header.Cell().Element(HeaderCell).Text("المكتسب").SemiBold();
                header.Cell().Element(HeaderCell).Text("درجة السلوك").SemiBold();
            });

            for (var i = 0; i < _summary.Count; i++)
            {
                var s = _summary[i];
                var index = i;
                // The comparison is strict, so a total of exactly 50 is not flagged while 49.5 is.
                var low = s.Total < 50; // تحت النصف في سلم من 100

                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(i + 1));
                table.Cell().Element(c => BodyCell(c, index)).Text(s.StudentName);
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Ltr(s.NationalId) is { Length: > 0 } v ? v : "—");
                table.Cell().Element(c => BodyCell(c, index)).Text(s.Grade ?? "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(s.Classroom ?? "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(s.Violations));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Ltr(s.Deducted.ToString("0.##")));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Ltr(s.Awarded.ToString("0.##")));
                // For low totals, ColoredCell with the Absent theme color is used in place of
                // BodyCell, and the next line also makes the number semibold. Other totals use the
                // normal body cell, centered like their neighbors.
                var totalCell = table.Cell().Element(c => low ? ColoredCell(c, ReportTheme.Absent) : BodyCell(c, index).AlignCenter());
                if (low) totalCell.Text(Bidi.Ltr(s.Total.ToString("0.##"))).SemiBold();
                else totalCell.Text(Bidi.Ltr(s.Total.ToString("0.##")));
            }
        });
    }
}
