/*
 * Builds the body of a PDF of exam admission cards, placing them in rows of one or two cards
 * depending on the paper size. ComposeBody splits the students into groups the size of the column
 * count and makes one row per group. Card draws each card's content. Context and Options come from
 * the base class and supply the school name, font size and paper size.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

public sealed record SeatCardRow(
    string FullName,
    string NationalId,
    int? SeatNumber,
    string? CommitteeName,
    string? RoomName,
    string? Grade,
    string? Classroom);

/// <summary>بطاقات دخول الاختبار — شبكة عمودين مع رقم الجلوس.</summary>
public sealed class SeatCardsReport : SchoolReportDocument
{
    private readonly IReadOnlyList<SeatCardRow> students;

    public SeatCardsReport(ReportContext context, ReportOptions options, IReadOnlyList<SeatCardRow> students) : base(context, options)
    {
        this.students = students;
    }

    /// <summary>
    /// A4 paper gives two cards per row, and any other paper size gives one.
    /// </summary>
    private int Columns => Options.PaperSize != ReportPaperSize.A4 ? 1 : 2;

    protected override void ComposeBody(IContainer container)
    {
        // An empty list prints a muted message instead of an empty grid.
        if (students.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text("لا يوجد طلاب.").FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(8);
            // For example, five students on A4 form groups of 2, 2 and 1.
            foreach (var chunk in students.Chunk(Columns))
            {
                column.Item().Row(row =>
                {
                    row.Spacing(8);
                    foreach (var student in chunk)
                    {
                        row.RelativeItem().Element(c => Card(c, student));
                    }

                    // إكمال الصف بعمود فارغ إذا لزم.
                    for (var i = chunk.Length; i < Columns; i++)
                    {
                        // In the five-student A4 case, the last row gets one card plus one empty
                        // relative cell. That keeps the card at half width instead of stretching
                        // it across the row.
                        row.RelativeItem();
                    }
                });
            }
        });
    }

    private void Card(IContainer container, SeatCardRow student)
    {
        container.Border(1).BorderColor(ReportTheme.Line).Background(Colors.White).Padding(10).Column(card =>
        {
            card.Spacing(4);
            card.Item().AlignCenter().Text(Context.SchoolName).FontSize(Options.BaseFontSize).SemiBold();
            card.Item().AlignCenter().Text("بطاقة دخول الاختبار").FontSize(Options.BaseFontSize - 1).FontColor(ReportTheme.Muted);
            card.Item().LineHorizontal(0.5f).LineColor(ReportTheme.Line);
            card.Item().Text(student.FullName).FontSize(Options.BaseFontSize + 2).Bold();
            card.Item().Text($"رقم الهوية: {Bidi.Ltr(student.NationalId)}").FontSize(Options.BaseFontSize - 1);
            // The grade line appears only when Grade has visible text. Classroom may still be
            // null, which leaves nothing after the dash.
            if (!string.IsNullOrWhiteSpace(student.Grade))
            {
                card.Item().Text($"{student.Grade} — {student.Classroom}").FontSize(Options.BaseFontSize - 1).FontColor(ReportTheme.Muted);
            }

            card.Item().PaddingTop(4).Background("#E3F2EF").Padding(8).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("رقم الجلوس").FontSize(Options.BaseFontSize - 1);
                    // A student with no seat number shows a dash.
                    c.Item().Text(student.SeatNumber is { } seat ? Bidi.Number(seat) : "—")
                        .FontSize(Options.BaseFontSize + 9).Bold();
                });
                row.RelativeItem().AlignRight().Column(c =>
                {
                    c.Item().Text("اللجنة / القاعة").FontSize(Options.BaseFontSize - 1);
                    // The room name is preferred over the committee name, and a dash is shown when
                    // both are null.
                    c.Item().Text(student.RoomName ?? student.CommitteeName ?? "—").FontSize(Options.BaseFontSize + 1).SemiBold();
                });
            });
        });
    }
}
