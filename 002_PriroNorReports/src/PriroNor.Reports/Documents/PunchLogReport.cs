/*
 * Renders a QuestPDF list of attendance punches for a date range, inheriting page layout from
 * SchoolReportDocument and filling only the body. ComposeBody shows a centred notice when there
 * are no rows. Otherwise it stacks a summary band, the table built by ComposeTable and, in
 * portrait, a hint to print landscape. The Wide flag, derived from the options' orientation,
 * decides which of eleven possible columns appear. The same flag gates the column definitions,
 * header cells and body cells so their counts stay aligned. Three switch helpers turn enum values
 * into Arabic labels, with a fallback for unlisted values.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>سجلّ البصمات للفترة - جداول شريطية، وعمود الهوية يظهر عند الطباعة العرضيّة.</summary>
public sealed class PunchLogReport(ReportContext context, ReportOptions options,
    DateOnly from, DateOnly to, IReadOnlyList<PunchLogRow> rows)
    : SchoolReportDocument(context, options)
{
    /// <summary>
    /// Only Landscape adds the five extra columns; any other orientation value yields the
    /// six-column table.
    /// </summary>
    private bool Wide => Options.Orientation == PriroNor.Domain.Enums.ReportOrientation.Landscape;

    protected override void ComposeBody(IContainer container)
    {
        // The early return means no summary band or header-only table is drawn for an empty range.
        if (rows.Count == 0)
        {
            container.AlignCenter().PaddingTop(40)
                .Text($"لا توجد بصمات مسجّلة بين {Bidi.GregorianDate(from)} و{Bidi.GregorianDate(to)}.")
                .FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(10);
            // The band's right-aligned auto item sizes to the count text, and the relative item
            // takes the rest of the width for the date range.
            column.Item().Background("#E3F2EF").Border(0.5f).BorderColor(ReportTheme.Line).Padding(6).Row(row =>
            {
                row.RelativeItem().Text("المدة: من " + Bidi.GregorianDate(from) + " إلى " + Bidi.GregorianDate(to)).SemiBold();
                row.AutoItem().Text("عدد البصمات: " + Bidi.Number(rows.Count)).FontColor(ReportTheme.Muted);
            });

            column.Item().Element(ComposeTable);

            // The hint only makes sense when the extra columns are hidden, so it is skipped in
            // landscape.
            if (!Wide)
                column.Item().Text("لعرض رقم الهوية ورقم المستخدم على الجهاز ووسيلة التحقّق والمصدر، اطبع التقرير عرضياً.")
                    .FontSize(Options.BaseFontSize - 1.5f).FontColor(ReportTheme.Muted);
        });
    }

    private void ComposeTable(IContainer container)
    {
        container.Table(table =>
        {
            // Cells fill the defined columns in sequence, so each Wide condition must sit at the
            // same position here, in the header and in the row loop. Portrait gives 6 columns and
            // landscape 11; a mismatch would shift every following cell into the wrong column.
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(30);
                columns.ConstantColumn(70);
                columns.ConstantColumn(44);
                // The name column takes the leftover width; in landscape it shares that width 3 :
                // 1.4 with the device column.
                columns.RelativeColumn(3);
                if (Wide) columns.ConstantColumn(72);
                columns.ConstantColumn(34);
                if (Wide) columns.ConstantColumn(44);
                if (Wide) columns.RelativeColumn(1.4f);
                columns.ConstantColumn(56);
                if (Wide) columns.ConstantColumn(56);
                if (Wide) columns.ConstantColumn(56);
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("م").SemiBold();
                header.Cell().Element(HeaderCell).Text("التاريخ").SemiBold();
                header.Cell().Element(HeaderCell).Text("الوقت").SemiBold();
                header.Cell().Element(HeaderCell).Text("الاسم").SemiBold();
                if (Wide) header.Cell().Element(HeaderCell).Text("رقم الهوية").SemiBold();
                header.Cell().Element(HeaderCell).Text("الفصل").SemiBold();
                if (Wide) header.Cell().Element(HeaderCell).Text("رقم المستخدم").SemiBold();
                if (Wide) header.Cell().Element(HeaderCell).Text("الجهاز").SemiBold();
                header.Cell().Element(HeaderCell).Text("النوع").SemiBold();
                if (Wide) header.Cell().Element(HeaderCell).Text("التحقّق").SemiBold();
                if (Wide) header.Cell().Element(HeaderCell).Text("المصدر").SemiBold();
            });

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // The counter is copied because a for loop's variable is one variable shared by
                // all iterations, so a lambda capturing i directly would see its final value if
                // run after the loop.
                var index = i;
                // Serial numbers are 1-based: the row at i = 0 prints 1.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(i + 1));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.GregorianDate(row.PunchTime));
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Time(row.PunchTime));
                table.Cell().Element(c => BodyCell(c, index)).Text(row.PersonName);
                // The pattern needs a non-null string of length above zero, so both null and empty
                // results print a dash.
                if (Wide) table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                    .Text(Bidi.Ltr(row.NationalId) is { Length: > 0 } id ? id : "—");
                // A null classroom prints a dash so the cell is never blank.
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(row.Classroom ?? "—");
                if (Wide) table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(row.DeviceUserNumber));
                if (Wide) table.Cell().Element(c => BodyCell(c, index)).Text(row.DeviceName ?? "—");
                table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(PunchTypeName(row.PunchType));
                if (Wide) table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(VerifyModeName(row.VerifyMode));
                if (Wide) table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(SourceName(row.Source));
            }
        });
    }

    /// <summary>
    /// Any value not listed, including an integer cast to the enum, falls to the "unspecified"
    /// label; the two helpers below follow the same rule.
    /// </summary>
    private static string PunchTypeName(PriroNor.Domain.Enums.PunchType type) => type switch
    {
        PriroNor.Domain.Enums.PunchType.CheckIn => "دخول",
        PriroNor.Domain.Enums.PunchType.CheckOut => "خروج",
        PriroNor.Domain.Enums.PunchType.BreakOut => "استراحة",
        PriroNor.Domain.Enums.PunchType.BreakIn => "عودة",
        _ => "غير محدّد"
    };

    private static string VerifyModeName(PriroNor.Domain.Enums.VerifyMode mode) => mode switch
    {
        PriroNor.Domain.Enums.VerifyMode.Fingerprint => "بصمة",
        PriroNor.Domain.Enums.VerifyMode.Password => "كلمة مرور",
        PriroNor.Domain.Enums.VerifyMode.Card => "بطاقة",
        PriroNor.Domain.Enums.VerifyMode.Face => "وجه",
        _ => "غير محدّد"
    };

    private static string SourceName(PriroNor.Domain.Enums.AttendanceSource source) => source switch
    {
        PriroNor.Domain.Enums.AttendanceSource.Device => "جهاز",
        PriroNor.Domain.Enums.AttendanceSource.Barcode => "باركود",
        PriroNor.Domain.Enums.AttendanceSource.Manual => "يدوي",
        _ => "غير محدّد"
    };
}
