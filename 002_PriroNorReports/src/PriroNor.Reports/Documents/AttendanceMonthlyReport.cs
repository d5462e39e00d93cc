/*
 * Renders the body of a monthly attendance PDF with QuestPDF: a grid with one row per student and
 * one column per calendar day, followed by a colour legend. The constructor stores the year, month
 * and rows, and DaysInMonth derives the day-column count from them. That count drives the column
 * definitions, the header and every body row, so all three stay the same width. Day cells and
 * legend entries share the ForStatus colour and ShortCode letter mappings. An empty row list shows
 * a centred message instead of the table.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>
/// One student's line in the sheet. ByDay is keyed by day of month, starting at 1, and days missing
/// from the map print as blank cells.
/// </summary>
public sealed record MonthlyAttendanceRow(
    string Name,
    string NationalId,
    string? Classroom,
    IReadOnlyDictionary<int, AttendanceStatus> ByDay,
    int PresentDays,
    int AbsentDays,
    int LateDays,
    int TotalLateMinutes);

/// <summary>
/// تقرير الحضور الشهري. صف لكل طالب، عمود لكل يوم من أيام
/// الشهر، ورمز الحالة في كل خانة متلوّن.
/// </summary>
public sealed class AttendanceMonthlyReport : SchoolReportDocument
{
    private readonly int _year;
    private readonly int _month;
    private readonly IReadOnlyList<MonthlyAttendanceRow> _rows;

    public AttendanceMonthlyReport(ReportContext context, ReportOptions options, int year, int month, IReadOnlyList<MonthlyAttendanceRow> rows)
        : base(context, options)
    {
        _year = year;
        _month = month;
        _rows = rows;
    }

    /// <summary>
    /// DateTime.DaysInMonth throws for a month outside 1 to 12. For example, year 2024 and month 2
    /// give 29 day columns, so the table has 3 + 29 + 3 = 35 columns.
    /// </summary>
    private int DaysInMonth => DateTime.DaysInMonth(_year, _month);

    protected override void ComposeBody(IContainer container)
    {
        if (_rows.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text("لا توجد بيانات حضور لهذا الشهر.").FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(10);
            column.Item().Element(ComposeTable);
            column.Item().Element(ComposeLegend);
        });
    }

    private void ComposeTable(IContainer container)
    {
        container.Table(table =>
        {
            // The index, name and classroom columns come first, then the day columns, then three
            // total columns. Each day column gets 0.62 relative width against the name column's 3.
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(22);
                columns.RelativeColumn(3);
                columns.ConstantColumn(32);
                for (var d = 0; d < DaysInMonth; d++)
                    columns.RelativeColumn(0.62f);
                columns.ConstantColumn(30);
                columns.ConstantColumn(30);
                columns.ConstantColumn(30);
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("الاسم").SemiBold();
                header.Cell().Element(HeaderCell).Text("ف").SemiBold();
                // Days are numbered 1 to DaysInMonth, matching the keys looked up in ByDay below.
                for (var d = 1; d <= DaysInMonth; d++)
                    header.Cell().Element(HeaderCell).Text(Bidi.Number(d)).SemiBold().FontSize(Options.BaseFontSize - 3);
                // These three letters are the ShortCode letters for Present, Absent and Late,
                // matching the PresentDays, AbsentDays and LateDays totals below.
                header.Cell().Element(HeaderCell).Text("ح").SemiBold();
                header.Cell().Element(HeaderCell).Text("غ").SemiBold();
                header.Cell().Element(HeaderCell).Text("ت").SemiBold();
            });

            // The table places cells in sequence, so each row must add exactly 6 + DaysInMonth
            // cells, or later cells shift into the wrong columns.
            for (var index = 0; index < _rows.Count; index++)
            {
                var r = _rows[index];
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(index + 1)).FontSize(Options.BaseFontSize - 2);
                table.Cell().Element(c => BodyCell(c, index)).Text(r.Name).FontSize(Options.BaseFontSize - 1.5f);
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(r.Classroom ?? "—").FontSize(Options.BaseFontSize - 2);

                for (var d = 1; d <= DaysInMonth; d++)
                {
                    // Only keys 1 to DaysInMonth are read, so entries for other day numbers never
                    // appear.
                    if (r.ByDay.TryGetValue(d, out var status))
                    {
                        table.Cell().Element(c => ColoredCell(c, ReportTheme.ForStatus(status)))
                            .Text(ShortCode(status))
                            .FontSize(Options.BaseFontSize - 3);
                    }
                    else
                    {
                        // An empty cell still fills the day's slot and keeps the row's BodyCell
                        // styling.
                        table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text("");
                    }
                }

                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(r.PresentDays)).FontSize(Options.BaseFontSize - 2);
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(r.AbsentDays)).FontSize(Options.BaseFontSize - 2);
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(r.LateDays)).FontSize(Options.BaseFontSize - 2);
            }
        });
    }

    /// <summary>
    /// Any status not listed here gets an empty code.
    /// </summary>
    private static string ShortCode(AttendanceStatus status) => status switch
    {
        AttendanceStatus.Present => "ح",
        AttendanceStatus.Absent => "غ",
        AttendanceStatus.Excused => "ذ",
        AttendanceStatus.Late => "ت",
        AttendanceStatus.Permission => "خ",
        _ => ""
    };

    private void ComposeLegend(IContainer container)
    {
        container.Row(row =>
        {
            row.Spacing(10);
            // Distinct drops repeated values when enum members share a value. The legend lists
            // every status, whether or not it appears in the rows.
            foreach (var status in Enum.GetValues<AttendanceStatus>().Distinct())
            {
                row.AutoItem().Row(item =>
                {
                    item.ConstantItem(10).Height(10).Background(ReportTheme.ForStatus(status)).Border(0.5f).BorderColor(ReportTheme.Line);
                    item.AutoItem().PaddingHorizontal(4).Text($"{ShortCode(status)} = {ReportTheme.StatusName(status)}").FontSize(Options.BaseFontSize - 1.5f).FontColor(ReportTheme.Muted);
                });
            }
        });
    }
}
