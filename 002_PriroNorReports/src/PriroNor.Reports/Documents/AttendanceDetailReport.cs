/*
 * Builds a QuestPDF body listing each person's attendance day by day over a date range.
 * ComposeBody is the entry point: it draws a period bar, then for each person a header, a day
 * table and a summary row, with a page break between people. The fields are set once in the
 * constructor and only read afterwards. An empty people list produces just a centred message.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>
/// تقرير الحضوروالانصراف <b>التفصيلي</b> — كشف يومي لكل طالب في فترة زمنية، مع أيام الإجازة
/// الرسمية، ومجموع كل حالة (حضور/غياب/تأخير/انصراف مبكر/إجازات/غياب بعذر)، وعدد الدقائق التي
/// تأخرها الطالب عن موعد حضوره و/أو انصرافه.
/// </summary>
public sealed class AttendanceDetailReport : SchoolReportDocument
{
    /// <summary>
    /// The range is only printed in the period bar and the empty message; the table rows come from
    /// each person's Days, not from this range.
    /// </summary>
    private readonly DateOnly from;
    private readonly DateOnly to;
    private readonly IReadOnlyList<AttendanceDetailPerson> people;

    public AttendanceDetailReport(
        ReportContext context,
        ReportOptions options,
        DateOnly from,
        DateOnly to,
        IReadOnlyList<AttendanceDetailPerson> people)
        : base(context, options)
    {
        this.from = from;
        this.to = to;
        this.people = people;
    }

    protected override void ComposeBody(IContainer container)
    {
        // With no people the method returns after the message, so no period bar is drawn either.
        if (people.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text($"لا توجد سجلات حضور بين {Bidi.GregorianDate(from)} و{Bidi.GregorianDate(to)}.")
                .FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(12);

            // شريط المدة
            column.Item().Element(ComposePeriod);

            for (var index = 0; index < people.Count; index++)
            {
                var person = people[index];
                // Used so page breaks fall only between people and none is added after the final
                // block.
                var last = index == people.Count - 1;

                column.Item().Column(block =>
                {
                    block.Spacing(6);
                    block.Item().Element(c => ComposePersonHeader(c, person));
                    block.Item().Element(c => ComposeDays(c, person));
                    block.Item().Element(c => ComposeSummary(c, person));
                });

                if (!last)
                {
                    column.Item().PageBreak();
                }
            }
        });
    }

    private void ComposePeriod(IContainer container)
    {
        container.Background("#E3F2EF").Border(0.5f).BorderColor(ReportTheme.Line).Padding(6).Row(row =>
        {
            row.RelativeItem().Text($"المدة: من {Bidi.GregorianDate(from)} إلى {Bidi.GregorianDate(to)}").SemiBold();
            row.AutoItem().Text("عدد الطلاب: " + Bidi.Number(people.Count)).FontColor(ReportTheme.Muted);
        });
    }

    private void ComposePersonHeader(IContainer container, AttendanceDetailPerson person)
    {
        container.Row(row =>
        {
            row.RelativeItem().Text(person.Name).Bold().FontSize(Options.BaseFontSize + 2);
            row.AutoItem().PaddingHorizontal(8).Text(text =>
            {
                text.DefaultTextStyle(x => x.FontColor(ReportTheme.Muted));
                // Each part is appended only when it is not blank, and the trailing three spaces
                // separate it from the next part.
                if (!string.IsNullOrWhiteSpace(person.NationalId))
                {
                    text.Span("الهوية: " + Bidi.Ltr(person.NationalId) + "   ");
                }

                if (!string.IsNullOrWhiteSpace(person.Grade))
                {
                    text.Span(person.Grade + "   ");
                }

                if (!string.IsNullOrWhiteSpace(person.Classroom))
                {
                    text.Span(person.Classroom);
                }
            });
        });
    }

    private void ComposeDays(IContainer container, AttendanceDetailPerson person)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Ten columns are defined, so the header and each day row must add exactly ten
                // cells in this order, or later cells shift into the wrong column.
                columns.ConstantColumn(24);  // م
                columns.ConstantColumn(70);  // التاريخ
                columns.ConstantColumn(52);  // اليوم
                columns.ConstantColumn(48);  // الحضور
                columns.ConstantColumn(48);  // الانصراف
                columns.ConstantColumn(50);  // المدة
                columns.ConstantColumn(66);  // الحالة
                columns.ConstantColumn(44);  // تأخير
                columns.ConstantColumn(52);  // خروج مبكر
                columns.RelativeColumn(1);   // ملاحظات
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("التاريخ").SemiBold();
                header.Cell().Element(HeaderCell).Text("اليوم").SemiBold();
                header.Cell().Element(HeaderCell).Text("الحضور").SemiBold();
                header.Cell().Element(HeaderCell).Text("الانصراف").SemiBold();
                header.Cell().Element(HeaderCell).Text("المدة").SemiBold();
                header.Cell().Element(HeaderCell).Text("الحالة").SemiBold();
                header.Cell().Element(HeaderCell).Text("تأخير").SemiBold();
                header.Cell().Element(HeaderCell).Text("خروج مبكر").SemiBold();
                header.Cell().Element(HeaderCell).Text("ملاحظات").SemiBold();
            });

            for (var d = 0; d < person.Days.Count; d++)
            {
                var day = person.Days[d];
                // A per-iteration copy for the lambdas, because a for loop's d is one variable
                // shared by all iterations.
                var index = d;
                // The row number is 1-based: d = 0 prints 1.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(d + 1));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.GregorianDate(day.Date));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(day.DayName);
                // A missing check-in or check-out time shows a dash instead of a time.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(day.CheckIn is { } ci ? Bidi.Time(ci) : "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(day.CheckOut is { } co ? Bidi.Time(co) : "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(FormatDuration(day.WorkMinutes));
                // The status cell gets its background from the status colour via ColoredCell and
                // is not given the row index like the other cells.
                table.Cell().Element(c => ColoredCell(c, ReportTheme.ForStatus(day.Status))).Text(ReportTheme.StatusName(day.Status));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(day.LateMinutes > 0 ? Bidi.Number(day.LateMinutes) : "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(day.EarlyLeaveMinutes > 0 ? Bidi.Number(day.EarlyLeaveMinutes) : "—");
                // Null notes become an empty cell, so the row still has ten cells.
                table.Cell().Element(c => BodyCell(c, index)).Text(day.Notes ?? "");
            }
        });
    }

    private void ComposeSummary(IContainer container, AttendanceDetailPerson person)
    {
        container.Border(0.5f).BorderColor(ReportTheme.Line).Background("#F7F9FA").Padding(6).Row(row =>
        {
            row.Spacing(6);
            // This counts the rows in Days, which can differ from the number of calendar days
            // between from and to.
            Box(row, "أيام السجل", Bidi.Number(person.Days.Count), "#FFFFFF");
            // Distinct merges enum members that share a numeric value, so aliases do not produce
            // duplicate boxes.
            foreach (var status in Enum.GetValues<AttendanceStatus>().Distinct())
            {
                var count = person.Count(status);
                // Present and Absent are always shown, even at zero. Other statuses get a box only
                // when their count is above zero.
                if (count == 0 && status is not (AttendanceStatus.Present or AttendanceStatus.Absent))
                {
                    continue;
                }

                Box(row, ReportTheme.StatusName(status), Bidi.Number(count), ReportTheme.ForStatus(status));
            }

            Box(row, "إجمالي التأخير", FormatDuration(person.TotalLateMinutes));
            // The format gives at most one decimal: 87.5 prints 87.5% and 90 prints 90%. The
            // decimal separator follows the current culture.
            Box(row, "نسبة الحضور", Bidi.Ltr($"{person.AttendanceRate:0.#}%"));
        });
    }

    /// <summary>
    /// Each box is a RelativeItem, so all boxes in the summary share the row width equally.
    /// Background defaults to white.
    /// </summary>
    private void Box(RowDescriptor row, string caption, string value, string background = "#FFFFFF")
    {
        row.RelativeItem().Background(background).Border(0.5f).BorderColor(ReportTheme.Line).Padding(4).Column(c =>
        {
            c.Item().AlignCenter().Text(caption).FontSize(Options.BaseFontSize - 1.5f).FontColor(ReportTheme.Muted);
            c.Item().AlignCenter().Text(value).FontSize(Options.BaseFontSize + 1).SemiBold();
        });
    }

    /// <summary>
    /// Integer division gives hours, and the remainder is padded to two digits: 135 gives 2:15, 5
    /// gives 0:05, and 1500 gives 25:00. Zero or negative prints a dash.
    /// </summary>
    private static string FormatDuration(int minutes) => minutes <= 0 ? "—" : Bidi.Ltr($"{minutes / 60}:{minutes % 60:00}");
}
