/*
 * Renders a grade sheet body with one titled table per group, holding one column per shown subject
 * and a total per student. The number of subject columns is capped by paper size and orientation,
 * and a notice appears when subjects are cut. If there are no groups or no subjects, a centered
 * message replaces the tables. A mark below passMark gets a tinted cell and bold text.
 */
using PriroNor.Reports.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static QuestPDF.Helpers.Colors;

namespace PriroNor.Reports.Documents;

public sealed class GradesSheetReport(
    ReportContext context,
    ReportOptions options,
    IReadOnlyList<string> subjects,
    IReadOnlyList<ReportGroup<GradeSheetStudent>> groups,
    decimal passMark = 50)
    : SchoolReportDocument(context, options)
{
    /// <summary>
    /// Portrait allows 8 subjects on A4 and 5 otherwise; landscape allows 12 on A4 and 8 otherwise.
    /// For example, 10 subjects on portrait A4 show only the first 8.
    /// </summary>
    private int MaxSubjects => Options.Orientation == Domain.Enums.ReportOrientation.Portrait
        ? (Options.PaperSize == Domain.Enums.ReportPaperSize.A4 ? 8 : 5)
        : (Options.PaperSize == Domain.Enums.ReportPaperSize.A4 ? 12 : 8);

    protected override void ComposeBody(IContainer container)
    {
        // Either list being empty leaves nothing to tabulate, so the method shows the message and
        // returns.
        if (groups.Count == 0 || subjects.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text("لا توجد درجات لعرضها.").FontColor(ReportTheme.Muted);
            return;
        }
        var visible = subjects.Take(MaxSubjects).ToList();
        container.Column(column =>
        {
            column.Spacing(12);
            // The notice appears only when the cap dropped subjects, and the hidden subjects are
            // left out of every total.
            if (subjects.Count > visible.Count)
            {
                column.Item().Background("#FFE0B2").Padding(5)
                    .Text($"عُرضت {Bidi.Number(visible.Count)} مادة من {Bidi.Number(subjects.Count)}. "
                        + "اختر الاتجاه العرضي أو قسّم الكشف لعرضها كلها.")
                    .FontSize(Options.BaseFontSize - 1);
            }
            foreach (var group in groups)
            {
                column.Item().Column(section =>
                {
                    section.Item().Background("#E3F2EF").Padding(5)
                        .Text(group.Title).SemiBold().FontSize(Options.BaseFontSize + 1);
                    section.Item().Element(t => ComposeTable(t, visible, group.Rows));
                });
            }
        });
    }

    private void ComposeTable(IContainer container, IReadOnlyList<string> visibleSubjects,
        IReadOnlyList<GradeSheetStudent> rows)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // There are 3 fixed columns, one per visible subject and a total column, and the
                // header and each row must add cells in this same order and count, or cells shift
                // into the next row.
                columns.ConstantColumn(24);
                columns.ConstantColumn(70);
                columns.RelativeColumn(2.6f);
                foreach (var _ in visibleSubjects) columns.RelativeColumn();
                columns.ConstantColumn(44);
            });
            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("رقم الهوية").SemiBold();
                header.Cell().Element(HeaderCell).Text("اسم الطالب").SemiBold();
                foreach (var subject in visibleSubjects)
                    header.Cell().Element(HeaderCell).Text(subject).SemiBold().FontSize(Options.BaseFontSize - 1.5f);
                header.Cell().Element(HeaderCell).Text("المجموع").SemiBold();
            });
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // The zero-based index is passed to BodyCell and, plus one, gives the printed row
                // number.
                table.Cell().Element(c => BodyCell(c, index)).AlignCenter().Text(Bidi.Number(index + 1));
                table.Cell().Element(c => BodyCell(c, index)).AlignCenter().Text(Bidi.Ltr(row.NationalId));
                table.Cell().Element(c => BodyCell(c, index)).Text(row.FullName);
                decimal total = 0;
                foreach (var subject in visibleSubjects)
                {
                    // If the subject is absent from Marks, mark stays null, so the cell shows a
                    // dash and adds nothing to the total.
                    row.Marks.TryGetValue(subject, out var mark);
                    if (mark.HasValue) total += mark.Value;
                    // A lifted comparison with null yields false, so a missing mark is never
                    // flagged. With passMark 50, 49.5 fails and 50 passes.
                    var failed = mark < passMark;
                    table.Cell().Element(c => failed
                        ? ColoredCell(c, "#FFCDD2")
                        : BodyCell(c, index).AlignCenter())
                        .Text(text =>
                        {
                            // The "0.##" format drops trailing zeros, so 47.50 prints as 47.5 and
                            // 48 as 48.
                            var span = text.Span(mark.HasValue ? Bidi.Ltr(mark.Value.ToString("0.##")) : "—");
                            if (failed) span.Bold();
                        });
                }
                // If every visible mark is missing, the total prints as 0.
                table.Cell().Element(c => BodyCell(c, index)).AlignCenter()
                    .Text(Bidi.Ltr(total.ToString("0.##"))).SemiBold();
            }
        });
    }
}
