/*
 * Renders a PDF body that lists each committee's room with its capacity, assigned count and
 * seat-number range, followed by totals and a capacity check. The rows list captured at
 * construction is the only data source, and both the table and the summary read it. ComposeBody,
 * the override of the base document's body hook, shows either an empty-state message or the table
 * stacked above the summary. A room counts as overflowing when Assigned is greater than Capacity.
 * Both sections use that same test, so highlighted rows always match the summary's overflow count.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>صف تقرير توزيع اللجان على القاعات.</summary>
public sealed record CommitteeRoomRow(
    string RoomName,
    string CommitteeName,
    string? Venue,
    int Capacity,
    int Assigned,
    int SeatStart,
    int SeatEnd);

/// <summary>تقرير توزيع اللجان على القاعات مع القدرة الاستيعابية.</summary>
public sealed class CommitteeDistributionReport
    : SchoolReportDocument
{
    /// <summary>
    /// The list is stored as given. Its order sets the row order in the table and the running
    /// number printed in the first column.
    /// </summary>
    private readonly IReadOnlyList<CommitteeRoomRow> _rooms;

    public CommitteeDistributionReport(
        ReportContext context,
        ReportOptions options,
        IReadOnlyList<CommitteeRoomRow> rooms)
        : base(context, options)
    {
        _rooms = rooms;
    }

    protected override void ComposeBody(IContainer container)
    {
        // With no rows, only a muted centred message is drawn. This avoids a table with a header
        // and no rows, and a summary of zero totals.
        if (_rooms.Count == 0)
        {
            container.AlignCenter().PaddingTop(40)
                .Text("لا توجد لجان أو قاعات معرّفة.")
                .FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(10);
            column.Item().Element(ComposeTable);
            column.Item().Element(ComposeSummary);
        });
    }

    private void ComposeTable(IContainer container)
    {
        // الأعمدة بالترتيب المعتاد في الجداول العربية (RTL):
        // الفهرس ← القاعة ← اللجنة ← المقر ← السعة ← المسند ← من رقم ← إلى رقم
        container.Table(table =>
        {
            // The index and numeric columns have fixed widths. The three text columns share the
            // remaining width in the ratio 2 : 2 : 1.6.
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(24);   // #
                columns.RelativeColumn(2f);   // القاعة
                columns.RelativeColumn(2f);   // اللجنة
                columns.RelativeColumn(1.6f); // المقر
                columns.ConstantColumn(44);   // السعة
                columns.ConstantColumn(44);   // المسند
                columns.ConstantColumn(60);   // من رقم
                columns.ConstantColumn(60);   // إلى رقم
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("القاعة").SemiBold();
                header.Cell().Element(HeaderCell).Text("اللجنة").SemiBold();
                header.Cell().Element(HeaderCell).Text("المقر").SemiBold();
                header.Cell().Element(HeaderCell).Text("السعة").SemiBold();
                header.Cell().Element(HeaderCell).Text("المسند").SemiBold();
                header.Cell().Element(HeaderCell).Text("من رقم").SemiBold();
                header.Cell().Element(HeaderCell).Text("إلى رقم").SemiBold();
            });

            for (var i = 0; i < _rooms.Count; i++)
            {
                var room = _rooms[i];
                // This per-iteration copy gives each cell lambda this row's index. A lambda that
                // captured the for-loop variable i would see one variable shared by every
                // iteration.
                var index = i;
                // Equal values are not overflow. For example, Capacity 30 with Assigned 30 gives
                // false, and Assigned 32 gives true.
                var overflow = room.Assigned > room.Capacity;

                // The displayed number is 1-based, so the row at i = 0 shows 1.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(i + 1));
                table.Cell().Element(c => BodyCell(c, index)).Text(room.RoomName);
                table.Cell().Element(c => BodyCell(c, index)).Text(room.CommitteeName);
                table.Cell().Element(c => BodyCell(c, index)).Text(room.Venue ?? "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Number(room.Capacity));
                // An overflowing row's assigned cell uses the Absent colour instead of the normal
                // body cell, and its number is made bold below.
                table.Cell().Element(c => overflow
                        ? ColoredCell(c, ReportTheme.Absent)
                        : BodyCell(c, index).AlignCenter())
                    .Text(text =>
                    {
                        var span = text.Span(Bidi.Number(room.Assigned));
                        if (overflow)
                        {
                            span.Bold();
                        }
                    });
                // When Assigned is zero or less, both seat columns show a dash whatever SeatStart
                // and SeatEnd hold.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(room.Assigned > 0 ? Bidi.Number(room.SeatStart) : "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(room.Assigned > 0 ? Bidi.Number(room.SeatEnd) : "—");
            }
        });
    }

    private void ComposeSummary(IContainer container)
    {
        // These are totals over all rooms. For example, rooms of 30/28 and 25/27
        // (capacity/assigned) give a capacity of 55, an assigned total of 55 and one overflowing
        // room, even though the totals match.
        var totalCapacity = _rooms.Sum(r => r.Capacity);
        var totalAssigned = _rooms.Sum(r => r.Assigned);
        var overflowCount = _rooms.Count(r => r.Assigned > r.Capacity);

        container.Row(row =>
        {
            row.RelativeItem(1).Column(c =>
            {
                c.Item().Text("عدد القاعات: " + Bidi.Number(_rooms.Count)).SemiBold();
                c.Item().Text("إجمالي السعة: " + Bidi.Number(totalCapacity));
                c.Item().Text("إجمالي المسند: " + Bidi.Number(totalAssigned));
            });
            // The right-hand column shows a highlighted warning with the overflow count when any
            // room exceeds its capacity. Otherwise it shows a green confirmation line.
            row.RelativeItem(1).AlignRight().Column(c =>
            {
                if (overflowCount > 0)
                {
                    c.Item().Background(ReportTheme.Absent).Padding(5)
                        .Text("تنبيه: " + Bidi.Number(overflowCount)
                              + " قاعة تجاوز عدد طلابها سعتها")
                        .Bold();
                }
                else
                {
                    c.Item().Text("لا يوجد تجاوز في السعة").FontColor("#0E6B5C").SemiBold();
                }
            });
        });
    }
}
