/*
 * Renders one room label per page as a bordered panel. Each panel shows the committee name, the
 * room name in the largest type, the venue when one is given, and two equal shaded boxes for the
 * seat-number range and the number of assigned students. Labels appear in list order, with a page
 * break between consecutive labels.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>
/// ملصقات القاعات — كل ملصق في صفحة: اسم القاعة يتصدّر اللوحة، مع نطاق أرقام الجلوس وعدد الطلبة.
/// </summary>
public sealed class RoomLabelsReport : SchoolReportDocument
{
    private readonly IReadOnlyList<RoomLabelRow> _rooms;

    public RoomLabelsReport(ReportContext context, ReportOptions options, IReadOnlyList<RoomLabelRow> rooms)
        : base(context, options)
    {
        _rooms = rooms;
    }

    protected override void ComposeBody(IContainer container)
    {
        // An empty list yields one centred muted notice and no labels.
        if (_rooms.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text("لا توجد قاعات معرّفة.").FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(10);
            foreach (var room in _rooms)
            {
                column.Item().Border(2).BorderColor("#0E6B5C").Padding(14).Column(label =>
                {
                    label.Item().AlignCenter().Text(room.CommitteeName).FontSize(Options.BaseFontSize + 6).FontColor("#0E6B5C").Bold();
                    label.Item().PaddingTop(2).AlignCenter().Text(room.RoomName).FontSize(Options.BaseFontSize + 14).Bold();
                    // The venue line is skipped for null, empty or whitespace-only values, so
                    // those labels are one line shorter.
                    if (!string.IsNullOrWhiteSpace(room.Venue))
                    {
                        label.Item().AlignCenter().Text(room.Venue).FontSize(Options.BaseFontSize + 1).FontColor(ReportTheme.Muted);
                    }

                    label.Item().PaddingTop(8).Row(row =>
                    {
                        row.RelativeItem().Background("#E3F2EF").Padding(8).Column(c =>
                        {
                            c.Item().AlignCenter().Text("أرقام الجلوس").FontSize(Options.BaseFontSize);
                            // Both ends are shown as one string, so seats 101 to 130 read "101 —
                            // 130", wrapped by Bidi.Ltr as a unit.
                            c.Item().AlignCenter().Text(Bidi.Ltr($"{room.SeatStart} — {room.SeatEnd}")).FontSize(Options.BaseFontSize + 10).Bold();
                        });
                        // A fixed 12-point gap between the two equal-width boxes.
                        row.ConstantItem(12);
                        row.RelativeItem().Background("#E3F2EF").Padding(8).Column(c =>
                        {
                            c.Item().AlignCenter().Text("عدد الطلاب").FontSize(Options.BaseFontSize);
                            c.Item().AlignCenter().Text(Bidi.Number(room.Assigned)).FontSize(Options.BaseFontSize + 10).Bold();
                        });
                    });
                });

                // Adds a break after every label except the final list element, which keeps each
                // label on its own page without a trailing page break.
                if (!ReferenceEquals(room, _rooms[^1]))
                {
                    column.Item().PageBreak();
                }
            }
        });
    }
}
