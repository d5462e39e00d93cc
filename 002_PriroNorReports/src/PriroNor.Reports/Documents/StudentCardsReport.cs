/*
 * Builds the body of a printable PDF of student ID cards with QuestPDF, laying cards out in rows
 * of two on A4 paper and one on other sizes. Each card stacks a header (school name, optional
 * academic year, optional photo), the student's details and a Code 39 barcode drawn with a barcode
 * font above a plain-text caption. The barcode text comes from the student's Barcode value, falls
 * back to the national ID, and goes through ReportFonts.ToCode39. If the student list is empty, a
 * centered muted notice replaces the grid.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>
/// Compact printable student ID cards with backend Code 39 barcode text.
/// </summary>
public sealed class StudentCardsReport(ReportContext context, ReportOptions options, IReadOnlyList<StudentCardRow> students)
    : SchoolReportDocument(context, options)
{
    private readonly IReadOnlyList<StudentCardRow> _students = students;
    private bool IsA4 => Options.PaperSize == ReportPaperSize.A4;
    /// <summary>
    /// On A4 two cards sit side by side; any other paper size gets one card per row.
    /// </summary>
    private int Columns => IsA4 ? 2 : 1;
    private float BarcodeFontSize => IsA4 ? 15 : 12;

    protected override void ComposeBody(IContainer container)
    {
        if (_students.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text("لا يوجد طلاب لطباعة بطاقاتهم.").FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(8);
            // Chunk splits the list into groups of at most Columns, so the last group can be
            // short; for example, five students on A4 give chunks of 2, 2 and 1.
            foreach (var chunk in _students.Chunk(Columns))
            {
                column.Item().Row(row =>
                {
                    row.Spacing(8);
                    foreach (var student in chunk)
                        row.RelativeItem(1).Element(c => ComposeCard(c, student));
                    // Pads a short last chunk with empty relative items so its cards keep the same
                    // width as in full rows; one student on A4 gets one blank item and stays at
                    // half width.
                    for (var index = chunk.Length; index < Columns; index++)
                        row.RelativeItem(1);
                });
            }
        });
    }

    private void ComposeCard(IContainer container, StudentCardRow student)
    {
        container.Border(1).BorderColor(ReportTheme.Line).Background(Colors.White).Padding(8).Column(card =>
        {
            card.Spacing(4);
            card.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(Context.SchoolName).FontSize(Options.BaseFontSize).Bold();
                    if (!string.IsNullOrWhiteSpace(Context.AcademicYear))
                        c.Item().Text(Context.AcademicYear).FontSize(Options.BaseFontSize - 2).FontColor(ReportTheme.Muted);
                });

                // The photo slot is fixed at 52 by 62 points; a null or zero-length photo gets a
                // bordered placeholder text instead.
                if (Options.IncludePhotos)
                {
                    row.ConstantItem(52).Height(62).Element(photo =>
                    {
                        if (student.Photo is { Length: > 0 })
                            photo.Image(student.Photo).FitArea();
                        else
                            photo.Border(0.5f).BorderColor(ReportTheme.Line)
                                 .AlignCenter().AlignMiddle()
                                 .Text("لا صورة")
                                 .FontSize(Options.BaseFontSize - 3)
                                 .FontColor(ReportTheme.Muted);
                    });
                }
            });

            card.Item().LineHorizontal(0.5f).LineColor(ReportTheme.Line);
            card.Item().Text(student.FullName).FontSize(Options.BaseFontSize + 1).Bold();
            card.Item().Row(row =>
            {
                row.RelativeItem().Text("الهوية: " + Bidi.Ltr(student.NationalId)).FontSize(Options.BaseFontSize - 1);
                if (student.SeatNumber is { } seat)
                    row.AutoItem().Text("الجلوس: " + Bidi.Number(seat)).FontSize(Options.BaseFontSize - 1).SemiBold();
            });
            // The grade line appears only when Grade has text, and Classroom is appended even if
            // it is empty.
            if (!string.IsNullOrWhiteSpace(student.Grade))
                card.Item().Text(student.Grade + " — " + student.Classroom).FontSize(Options.BaseFontSize - 1).FontColor(ReportTheme.Muted);

            var payload = ReportFonts.ToCode39(string.IsNullOrWhiteSpace(student.Barcode) ? student.NationalId : student.Barcode);
            // An empty payload skips the barcode block; this returns only from the card lambda, so
            // the card ends after the details.
            if (payload.Length == 0)
                return;

            card.Item().PaddingTop(8).AlignCenter().Column(bar =>
            {
                // Forced left-to-right so the right-to-left page layout does not reverse the
                // barcode symbols.
                bar.Item().ContentFromLeftToRight()
                   .Text(payload)
                   .FontFamily(ReportFonts.Barcode)
                   .FontSize(BarcodeFontSize)
                   .FontColor(Colors.Black);
                // The caption strips asterisks, the Code 39 start and stop characters, from both
                // ends; for example, "*123*" becomes "123".
                bar.Item().ContentFromLeftToRight()
                   .AlignCenter()
                   .Text(payload.Trim('*'))
                   .FontSize(Options.BaseFontSize - 2)
                   .FontColor(ReportTheme.Muted)
                   .LetterSpacing(0.08f);
            });
        });
    }
}
