/*
 * Renders one day's attendance as the body of a school report, inside the page frame that the base
 * class supplies. The constructor stores the date and the rows. ComposeBody then either prints a
 * centered message that names the date, or stacks three sections in a column: count tiles per
 * status, a nine-column attendee table, and a color legend. Status colors and names come from
 * ReportTheme, and numbers, times and ID text go through Bidi helpers before printing. Font sizes
 * are derived from Options.BaseFontSize.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>A single row of the daily attendance print-out.</summary>
public sealed record AttendanceReportRow(
    string Name,
    string? NationalId,
    string? Classroom,
    DateTime? CheckIn,
    DateTime? CheckOut,
    AttendanceStatus Status,
    int LateMinutes,
    string? Notes);

/// <summary>Daily attendance print-out: a statistics strip followed by the attendee list.</summary>
public sealed class AttendanceDailyReport : SchoolReportDocument
{
    private readonly DateOnly _date;
    private readonly IReadOnlyList<AttendanceReportRow> _rows;

    public AttendanceDailyReport(ReportContext context, ReportOptions options, DateOnly date, IReadOnlyList<AttendanceReportRow> rows)
        : base(context, options)
    {
        _date = date;
        _rows = rows;
    }

    protected override void ComposeBody(IContainer container)
    {
        // With no rows, the statistics, table and legend are all skipped, so the body holds only
        // the muted message.
        if (_rows.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text($"لا توجد سجلات حضور بتاريخ {Bidi.GregorianDate(_date)}.")
                .FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(10);
            column.Item().Element(ComposeStatistics);
            column.Item().Element(ComposeTable);
            column.Item().Element(ComposeLegend);
        });
    }

    private void ComposeStatistics(IContainer container)
    {
        // Distinct is needed because GetValues returns one entry per enum name, including aliases
        // that share a value, and ToDictionary would throw on such a duplicate key.
        var counts = Enum.GetValues<AttendanceStatus>().Distinct()
            .ToDictionary(s => s, s => _rows.Count(r => r.Status == s));

        container.Row(row =>
        {
            row.Spacing(6);
            foreach (AttendanceStatus status in Enum.GetValues<AttendanceStatus>().Distinct())
            {
                // Statuses with a zero count get no tile, except Present, which always appears. If
                // every row is Present, the strip shows one tile; if none is, Present still shows
                // 0.
                if (counts[status] == 0 && status != AttendanceStatus.Present) continue;
                // RelativeItem splits the strip width equally among the tiles that survive the
                // filter above.
                row.RelativeItem().Background(ReportTheme.ForStatus(status)).Border(0.5f).BorderColor(ReportTheme.Line).Padding(6).Column(c =>
                {
                    c.Item().AlignCenter().Text(ReportTheme.StatusName(status)).FontSize(Options.BaseFontSize - 1);
                    // The count is printed 5 points larger than the base size and bold, while its
                    // label is 1 point smaller.
                    c.Item().AlignCenter().Text(Bidi.Number(counts[status])).FontSize(Options.BaseFontSize + 5).Bold();
                });
            }
        });
    }

    private void ComposeTable(IContainer container)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Short fields get fixed widths, and the name and notes columns share the leftover
                // width in a 3 to 1.4 ratio.
                columns.ConstantColumn(24);  // #
                columns.RelativeColumn(3);   // name
                columns.ConstantColumn(72);  // national id
                columns.ConstantColumn(40);  // classroom
                columns.ConstantColumn(48);  // check-in
                columns.ConstantColumn(48);  // check-out
                columns.ConstantColumn(66);  // status
                columns.ConstantColumn(44);  // lateness
                columns.RelativeColumn(1.4f);// notes
            });

            table.Header(header =>
            {
                // Cells fill the columns in declaration order, so a new column needs a definition,
                // a header cell and a body cell at the same position.
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("الاسم").SemiBold();
                header.Cell().Element(HeaderCell).Text("رقم الهوية").SemiBold();
                header.Cell().Element(HeaderCell).Text("الفصل").SemiBold();
                header.Cell().Element(HeaderCell).Text("الحضور").SemiBold();
                header.Cell().Element(HeaderCell).Text("الانصراف").SemiBold();
                header.Cell().Element(HeaderCell).Text("الحالة").SemiBold();
                header.Cell().Element(HeaderCell).Text("تأخير").SemiBold();
                header.Cell().Element(HeaderCell).Text("ملاحظات").SemiBold();
            });

            for (var i = 0; i < _rows.Count; i++)
            {
                AttendanceReportRow row = _rows[i];
                // The for-loop variable i is a single variable shared across iterations, so the
                // lambdas capture this per-iteration copy instead.
                int index = i;
                // The serial number is 1-based: the first row prints 1.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(i + 1));
                table.Cell().Element(c => BodyCell(c, index)).Text(row.Name);
                // The ID is printed only when the Ltr result is non-null with at least one
                // character; otherwise a dash is shown.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Ltr(row.NationalId) is { Length: > 0 } nid ? nid : "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(row.Classroom ?? "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(row.CheckIn is { } ci ? Bidi.Time(ci) : "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(row.CheckOut is { } co ? Bidi.Time(co) : "—");
                // The status cell is tinted with that status's own color through ColoredCell, so
                // it does not take the row index the way BodyCell does.
                table.Cell().Element(c => ColoredCell(c, ReportTheme.ForStatus(row.Status))).Text(ReportTheme.StatusName(row.Status));
                // Zero or negative lateness shows a dash; 7 late minutes prints 7.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(row.LateMinutes > 0 ? Bidi.Number(row.LateMinutes) : "—");
                // Missing notes leave the cell blank rather than showing a dash.
                table.Cell().Element(c => BodyCell(c, index)).Text(row.Notes ?? "");
            }
        });
    }

    private void ComposeLegend(IContainer container)
    {
        container.Row(row =>
        {
            row.Spacing(10);
            // Unlike the statistics strip, the legend lists every distinct status, including those
            // with no rows.
            foreach (AttendanceStatus status in Enum.GetValues<AttendanceStatus>().Distinct())
            {
                row.AutoItem().Row(item =>
                {
                    item.ConstantItem(10).Height(10).Background(ReportTheme.ForStatus(status)).Border(0.5f).BorderColor(ReportTheme.Line);
                    item.AutoItem().PaddingHorizontal(4).Text(ReportTheme.StatusName(status)).FontSize(Options.BaseFontSize - 1.5f).FontColor(ReportTheme.Muted);
                });
            }
        });
    }
}
