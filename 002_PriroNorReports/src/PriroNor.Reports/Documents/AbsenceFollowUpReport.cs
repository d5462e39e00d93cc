/*
 * Renders the body of a QuestPDF school report that follows up each student's absence, excused and
 * late days over a date range. ComposeBody shows a single message when there are no rows.
 * Otherwise it stacks three parts: a period summary, the per-student table and a closing note. All
 * three use the same alert threshold: the summary counts flagged students, the table marks them,
 * and the note states the limit. When the report is landscape, Wide adds three extra columns. The
 * column definitions, header cells and row cells must therefore follow the same order and the same
 * Wide conditions.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>
/// تقرير متابعة الغياب: أيام الغياب والاستئذان والتأخّر لكل طالب في مدة محددة،
/// مع إبراز من بلغ حدّ الإشعار وعرض جوال ولي الأمر.
/// </summary>
public sealed class AbsenceFollowUpReport : SchoolReportDocument
{
    private readonly DateOnly _from;
    private readonly DateOnly _to;
    private readonly IReadOnlyList<AbsenceFollowUpRow> _rows;
    /// <summary>
    /// A student is flagged when AbsentDays is at least this value. With the default of 3, a
    /// student with exactly 3 absent days is flagged.
    /// </summary>
    private readonly int _alertThreshold;

    public AbsenceFollowUpReport(
        ReportContext context,
        ReportOptions options,
        DateOnly from,
        DateOnly to,
        IReadOnlyList<AbsenceFollowUpRow> rows,
        int alertThreshold = 3)
        : base(context, options)
    {
        _from = from;
        _to = to;
        _rows = rows;
        _alertThreshold = alertThreshold;
    }

    /// <summary>
    /// في الاتجاه العرضي تُضاف أعمدة إضافية إلى الجدول.
    /// </summary>
    private bool Wide => Options.Orientation == ReportOrientation.Landscape;

    protected override void ComposeBody(IContainer container)
    {
        // With no rows, only a centred muted message is drawn, and the summary, table and note are
        // all skipped.
        if (_rows.Count == 0)
        {
            container
                .AlignCenter()
                .PaddingTop(40)
                .Text("لا توجد حالات غياب أو تأخّر في هذه المدة.")
                .FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(10);

            // The three parts are stacked top to bottom in this order, with 10 points between
            // them.
            column.Item().Element(ComposePeriod);
            column.Item().Element(ComposeTable);
            column.Item().Element(ComposeNote);
        });
    }

    private void ComposePeriod(IContainer container)
    {
        // The count uses the same rule as the table. With threshold 3 and absences of 1, 3 and 5,
        // two students are flagged, so the summary shows "2 of 3".
        var flagged = _rows.Count(r => r.AbsentDays >= _alertThreshold);

        container
            .Background("#E3F2EF")
            .Border(0.5f)
            .BorderColor(ReportTheme.Line)
            .Padding(6)
            .Row(row =>
            {
                row.RelativeItem().Text(
                    $"المدة: من {Bidi.GregorianDate(_from)} إلى " +
                    Bidi.GregorianDate(_to)).SemiBold();

                row.AutoItem().Text(
                    $"بلغ أو تجاوز حدّ الإشعار ({Bidi.Number(_alertThreshold)} أيام): " +
                    $"{Bidi.Number(flagged)} من {Bidi.Number(_rows.Count)}")
                    .FontColor(flagged > 0 ? "#B3261E" : ReportTheme.Muted);
            });
    }

    /// <summary>
    /// جدول متابعة الغياب.
    /// في الاتجاه العرضي تُضاف أعمدة رقم الهوية وأيام السجل ودقائق التأخير.
    /// </summary>
    private void ComposeTable(IContainer container)
    {
        container.Table(table =>
        {
            // The table places cells left to right in the order they are added, so this column
            // list must match the header and row cells one for one. Portrait has 10 columns and
            // landscape has 13.
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(20);     // م
                columns.RelativeColumn(3);      // الاسم
                if (Wide) columns.ConstantColumn(64);   // رقم الهوية
                columns.RelativeColumn(1.2f);   // الصف
                columns.ConstantColumn(28);     // الفصل
                if (Wide) columns.ConstantColumn(36);   // أيام السجل
                columns.ConstantColumn(30);     // غياب
                columns.ConstantColumn(36);     // مستأذن
                columns.ConstantColumn(30);     // تأخّر
                if (Wide) columns.ConstantColumn(40);   // دقائق التأخير
                columns.ConstantColumn(36);     // النسبة
                columns.ConstantColumn(58);     // آخر غياب
                columns.ConstantColumn(62);     // جوال الولي
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell)
                    .Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("الاسم").SemiBold();
                if (Wide)
                    header.Cell().Element(HeaderCell)
                        .Text("رقم الهوية").SemiBold();
                header.Cell().Element(HeaderCell).Text("الصف").SemiBold();
                header.Cell().Element(HeaderCell).Text("الفصل").SemiBold();
                if (Wide)
                    header.Cell().Element(HeaderCell)
                        .Text("أيام السجل").SemiBold();
                header.Cell().Element(HeaderCell).Text("غياب").SemiBold();
                header.Cell().Element(HeaderCell).Text("مستأذن").SemiBold();
                header.Cell().Element(HeaderCell).Text("تأخّر").SemiBold();
                if (Wide)
                    header.Cell().Element(HeaderCell)
                        .Text("دقائق").SemiBold();
                header.Cell().Element(HeaderCell).Text("النسبة").SemiBold();
                header.Cell().Element(HeaderCell).Text("آخر غياب").SemiBold();
                header.Cell().Element(HeaderCell)
                    .Text("جوال ولي الأمر").SemiBold();
            });

            // The zero-based index is passed to BodyCell for every cell in the row, and index + 1
            // is printed as the row number.
            for (var index = 0; index < _rows.Count; index++)
            {
                var row = _rows[index];
                var flagged = row.AbsentDays >= _alertThreshold;

                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Number(index + 1));

                // Flagged students get a bold name, so the row stands out even outside the
                // coloured absence cell.
                var nameCell = table.Cell().Element(c => BodyCell(c, index));
                if (flagged) nameCell.Text(row.Name).SemiBold();
                else nameCell.Text(row.Name);

                if (Wide)
                {
                    // The national ID is wrapped left-to-right first, and a dash is shown when the
                    // wrapped result has no characters.
                    table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                        .Text(Bidi.Ltr(row.NationalId) is { Length: > 0 } nid
                            ? nid : "—");
                }

                // A missing grade or classroom shows a dash, so every row keeps its full set of
                // cells.
                table.Cell().Element(c => BodyCell(c, index))
                    .Text(row.Grade ?? "—");

                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(row.Classroom ?? "—");

                if (Wide)
                {
                    table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                        .Text(Bidi.Number(row.RecordedDays));
                }

                // A flagged absence cell uses ColoredCell with the absence colour in place of the
                // usual BodyCell styling, and its number is bold.
                var absentCell = table.Cell()
                    .Element(c => flagged
                        ? ColoredCell(c, ReportTheme.Absent)
                        : BodyCell(c, index).AlignCenter());
                if (flagged)
                    absentCell.Text(Bidi.Number(row.AbsentDays)).SemiBold();
                else
                    absentCell.Text(Bidi.Number(row.AbsentDays));

                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Number(row.ExcusedDays));

                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Number(row.LateDays));

                if (Wide)
                {
                    // Zero late minutes shows a dash instead of 0.
                    table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                        .Text(row.TotalLateMinutes > 0
                            ? Bidi.Number(row.TotalLateMinutes) : "—");
                }

                // The "0.#" format keeps at most one decimal, so 12.34 becomes "12.3%" and 12
                // becomes "12%". The text is wrapped left-to-right so the percent sign stays after
                // the number.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Ltr(
                        $"{row.AbsenceRate:0.#}%"));

                // Students with no recorded absence date show a dash.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(row.LastAbsence is { } d
                        ? Bidi.GregorianDate(d)
                        : "—");

                // An empty wrapped phone number shows a dash, as the national ID cell does.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Ltr(row.GuardianPhone) is { Length: > 0 } phone
                        ? phone : "—");
            }
        });
    }

    private void ComposeNote(IContainer container)
    {
        var note =
            "«أيام السجل» هي الأيام التي وُجد للطالب فيها سجل حضور، " +
            "لا أيام الدراسة كلها. " +
            $"يُبرَز من بلغ {Bidi.Number(_alertThreshold)} أيام غياب فأكثر.";

        // In portrait the note adds a hint to print in landscape, because the ID, recorded-days
        // and late-minutes columns appear only there.
        note += Wide
            ? ""
            : " للحصول على رقم الهوية وأيام السجل ودقائق التأخير، اطبع التقرير عرضياً.";

        // The note is set 1.5 points below the base font size and in the muted colour, so it reads
        // as secondary to the table.
        container
            .Text(note)
            .FontSize(Options.BaseFontSize - 1.5f)
            .FontColor(ReportTheme.Muted);
    }
}
