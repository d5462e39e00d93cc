/*
 * Renders student rosters as one section per group: an optional shaded title, a numbered table and
 * a line giving the group's student count. When there are no groups, a single muted message is
 * drawn instead. Table columns depend on two switches: the seat-number flag from the constructor,
 * and IsCompact, which drops four columns on A4 portrait. Header cells and each row's cells are
 * added in the same order and under the same conditions as the column definitions, so the grid
 * stays aligned.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

public sealed class StudentRosterReport : SchoolReportDocument
{
    private readonly IReadOnlyList<ReportGroup<StudentRosterRow>> _groups;
    private readonly bool _showSeatNumbers;

    public StudentRosterReport(
        ReportContext context,
        ReportOptions options,
        IReadOnlyList<ReportGroup<StudentRosterRow>> groups,
        bool showSeatNumbers = false)
        : base(context, options)
    {
        _groups = groups;
        _showSeatNumbers = showSeatNumbers;
    }

    protected override void ComposeBody(IContainer container)
    {
        // With no groups, only the message is drawn; the early return skips the column layout.
        if (_groups.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text("لا توجد بيانات لعرضها.").FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(12);
            foreach (var group in _groups)
            {
                column.Item().Column(section =>
                {
                    // A blank or whitespace title gets no band, so the table starts the section
                    // directly.
                    if (!string.IsNullOrWhiteSpace(group.Title))
                    {
                        section.Item().Background("#E3F2EF").Padding(5).Text(group.Title).FontSize(Options.BaseFontSize + 1).SemiBold();
                    }

                    section.Item().Element(table => ComposeTable(table, group.Rows));
                    section.Item().PaddingTop(3).Text("عدد الطلاب: " + Bidi.Number(group.Rows.Count)).FontSize(Options.BaseFontSize - 1).FontColor(ReportTheme.Muted);
                });
            }
        });
    }

    private void ComposeTable(IContainer container, IReadOnlyList<StudentRosterRow> rows)
    {
        container.Table(table =>
        {
            // The column count must equal the cells added per row. For example, seats plus a
            // non-compact page gives 3 + 1 + 4 = 8 columns, while compact without seats gives 3.
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(24);
                columns.ConstantColumn(72);
                columns.RelativeColumn(3);
                if (_showSeatNumbers)
                {
                    columns.ConstantColumn(52);
                }

                if (!IsCompact)
                {
                    columns.RelativeColumn(1.2f);
                    columns.ConstantColumn(36);
                    columns.RelativeColumn(1.1f);
                    columns.ConstantColumn(52);
                }
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("رقم الهوية").SemiBold();
                header.Cell().Element(HeaderCell).Text("اسم الطالب").SemiBold();
                if (_showSeatNumbers)
                {
                    header.Cell().Element(HeaderCell).Text("رقم الجلوس").SemiBold();
                }

                if (!IsCompact)
                {
                    header.Cell().Element(HeaderCell).Text("الصف").SemiBold();
                    header.Cell().Element(HeaderCell).Text("الفصل").SemiBold();
                    header.Cell().Element(HeaderCell).Text("القسم").SemiBold();
                    header.Cell().Element(HeaderCell).Text("الجنسية").SemiBold();
                }
            });

            for (var index = 0; index < rows.Count; index++)
            {
                var student = rows[index];
                // Copies the loop counter so that each cell's lambda captures this row's index and
                // not the shared for-loop variable.
                var rowIndex = index;
                table.Cell().Element(c => BodyCell(c, rowIndex).AlignCenter()).Text(Bidi.Number(index + 1));
                table.Cell().Element(c => BodyCell(c, rowIndex).AlignCenter()).Text(Bidi.Ltr(student.NationalId));
                table.Cell().Element(c => BodyCell(c, rowIndex)).Text(student.FullName);
                if (_showSeatNumbers)
                {
                    // A missing seat number shows a dash rather than leaving the cell empty.
                    table.Cell().Element(c => BodyCell(c, rowIndex).AlignCenter()).Text(student.SeatNumber is null ? "—" : Bidi.Number(student.SeatNumber.Value));
                }

                if (!IsCompact)
                {
                    // Null fields become empty strings, so the cell is still added and later cells
                    // do not shift columns.
                    table.Cell().Element(c => BodyCell(c, rowIndex)).Text(student.Grade ?? "");
                    table.Cell().Element(c => BodyCell(c, rowIndex).AlignCenter()).Text(student.Classroom ?? "");
                    table.Cell().Element(c => BodyCell(c, rowIndex)).Text(student.Section ?? "");
                    table.Cell().Element(c => BodyCell(c, rowIndex).AlignCenter()).Text(student.Nationality ?? "");
                }
            }
        });
    }

    /// <summary>
    /// This is true only for A4 paper in portrait orientation; every other size or orientation gets
    /// the four extra columns.
    /// </summary>
    private bool IsCompact => Options.PaperSize == ReportPaperSize.A4 && Options.Orientation == ReportOrientation.Portrait;
}
