/*
 * Builds a printable, machine-readable answer sheet as a QuestPDF document by overriding three
 * compose hooks of SchoolReportDocument. The body stacks four parts: a student details block, an
 * optional seat-number bubble grid, shading instructions, and then the answer bubbles split across
 * pages. Every compose method reads the student and sheet settings captured by the constructor.
 * Paper size and orientation from the base options set the bubble font size, the number of
 * questions per page and how many side-by-side blocks each page holds. Header and footer
 * optionally carry black registration squares.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>نموذج إجابة إلكتروني قابل للمعالجة الآليّة (OMR).</summary>
public sealed class OmrAnswerSheetReport : SchoolReportDocument
{
    /// <summary>
    /// Bubble glyphs drawn in the OMR font, indexed by choice; ChoiceLabels holds the header label
    /// for the same index, and this array's length of five caps the choice count.
    /// </summary>
    private static readonly char[] ChoiceGlyphs = { 'A', 'B', 'C', 'D', 'E' };
    private static readonly string[] ChoiceLabels = { "أ", "ب", "ج", "د", "هـ" };
    /// <summary>
    /// Indexed by row number 0–9 in the seat-number grid.
    /// </summary>
    private static readonly char[] DigitGlyphs = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

    /// <summary>
    /// May be null; the student block and seat grid then print dotted placeholders or empty cells
    /// instead.
    /// </summary>
    private AnswerSheetStudent student_;
    private AnswerSheetOptions sheet_;

    public OmrAnswerSheetReport(ReportContext context, ReportOptions options, AnswerSheetStudent student, AnswerSheetOptions sheet)
        : base(context, options)
    {
        student_ = student;
        sheet_ = sheet;
    }

    /// <summary>يتبع حجم الورقة: أكبر للورقة A4 وأصغر لغيرها.</summary>
    private float BubbleFontSize => Options.PaperSize == Domain.Enums.ReportPaperSize.A4 ? 14f : 11f;

    /// <summary>
    /// Each answer-grid page after the first is preceded by a page break. On every page the
    /// questions are spread across one or two side-by-side blocks.
    /// </summary>
    protected override void ComposeBody(IContainer container) =>
        container.Column(column =>
        {
            column.Spacing(8);
            column.Item().Row(row =>
            {
                row.Spacing(8);
                // The student block gets a slightly larger relative weight when the seat grid sits
                // beside it. The grid itself is an AutoItem sized to its fixed-width columns.
                row.RelativeItem(sheet_.IncludeSeatNumberGrid ? 1.15f : 1f).Element(ComposeStudentBlock);
                if (sheet_.IncludeSeatNumberGrid)
                {
                    row.AutoItem().Element(ComposeSeatNumberGrid);
                }
            });
            column.Item().Element(ComposeInstructions);

            // Clamped to 2..5 so that ChoiceGlyphs and ChoiceLabels are never indexed past their
            // ends; for example, a ChoiceCount of 7 becomes 5 and a ChoiceCount of 1 becomes 2.
            var choices = Math.Clamp(sheet_.ChoiceCount, 2, ChoiceGlyphs.Length);
            var perPage = ResolveQuestionsPerPage();
            var pages = (int)Math.Ceiling(sheet_.QuestionCount / (double)perPage);
            for (var page = 0; page < pages; page++)
            {
                var first = page * perPage + 1;
                var last = Math.Min(first + perPage - 1, sheet_.QuestionCount);
                column.Item().Element(c => ComposeAnswerGrid(c, choices, first, last));
                if (page < pages - 1)
                {
                    column.Item().PageBreak();
                }
            }
        });

    protected override void ComposeHeaderExtras(IContainer container)
    {
        if (!sheet_.IncludeRegistrationMarks)
        {
            // With marks disabled the slot is given zero height, so the header keeps no empty
            // band.
            container.Height(0);
            return;
        }
        Marks(container.PaddingTop(6));
    }

    protected override void ComposeFooterExtras(IContainer container)
    {
        if (!sheet_.IncludeRegistrationMarks)
        {
            container.Height(0);
            return;
        }
        Marks(container.PaddingBottom(6));
    }

    /// <summary>
    /// Two 14-point black squares are pushed to opposite ends by the empty relative item between
    /// them.
    /// </summary>
    private static void Marks(IContainer container) =>
        container.Row(row =>
        {
            row.ConstantItem(14).Height(14).Background(Colors.Black);
            row.RelativeItem();
            row.ConstantItem(14).Height(14).Background(Colors.Black);
        });

    private void ComposeStudentBlock(IContainer container) =>
        container.Border(1).BorderColor(ReportTheme.Line).Padding(8).Row(row =>
        {
            row.RelativeItem().Column(c =>
            {
                c.Item().Text("الاسم: " + (student_?.FullName ?? "...................")).SemiBold();
                c.Item().Text("رقم الهوية: " + (student_ == null ? "..........." : Bidi.Ltr(student_.NationalId)));
            });
            row.RelativeItem().AlignRight().Column(c =>
            {
                // The pattern match formats the seat number only when the student and the seat
                // number both exist; otherwise the dotted placeholder is shown.
                c.Item().Text("رقم الجلوس: " + (student_?.SeatNumber is { } seat ? Bidi.Number(seat) : "..........")).SemiBold();
                c.Item().Text("الفصل: " + (student_?.Classroom ?? "........"));
                if (!string.IsNullOrWhiteSpace(sheet_.SubjectName))
                {
                    c.Item().Text("المادة: " + sheet_.SubjectName).SemiBold();
                }
            });
        });

    /// <summary>
    /// شبكة رقم الجلوس: عمود لكل منزلة وصف لكل رقم (٠–٩)،
    /// تُظلَّل في كل عمود دائرة الرقم المطابق.
    /// </summary>
    private void ComposeSeatNumberGrid(IContainer container)
    {
        // Clamped to 2..8 digits. The count also sets the table width, which is 18 points for the
        // row-label column plus 24 points per digit column.
        var digits = Math.Clamp(sheet_.SeatNumberDigits, 2, 8);
        container.Border(1).BorderColor(ReportTheme.Line).Padding(6).ContentFromLeftToRight().Column(block =>
        {
            block.Item().ContentFromRightToLeft().Text("ظلّل رقم الجلوس").SemiBold().FontSize(Options.BaseFontSize - 0.5f);
            block.Item().PaddingTop(4).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(18);
                    for (int d = 0; d < digits; d++)
                    {
                        columns.ConstantColumn(24);
                    }
                });
                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text("");
                    // The seat number is left-padded with zeros to the column count; for example,
                    // 345 with 5 digits gives "00345", and each header cell shows one character.
                    // PadLeft never shortens, so the Length check guards the index.
                    var seat = student_?.SeatNumber?.ToString().PadLeft(digits, '0');
                    for (int d = 0; d < digits; d++)
                    {
                        var digit = seat != null && d < seat.Length ? seat[d].ToString() : "";
                        header.Cell().Element(HeaderCell).Text(digit).SemiBold().FontSize(Options.BaseFontSize - 1.5f);
                    }
                });
                // Each row has a label column showing r, then one OMR glyph cell per digit column,
                // all showing the same digit r.
                for (int r = 0; r <= 9; r++)
                {
                    var index = r;
                    table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                        .Text(r.ToString()).SemiBold().FontSize(Options.BaseFontSize - 2.5f);
                    for (int d = 0; d < digits; d++)
                    {
                        table.Cell().Element(c => BodyCell(c, index).AlignCenter())
                            .Text(DigitGlyphs[r].ToString()).SemiBold().FontFamily("OMR")
                            .FontSize(BubbleFontSize - 2.5f).FontColor(Colors.Black);
                    }
                }
            });
        });
    }

    private void ComposeInstructions(IContainer container) =>
        container.Background("#E3F2EF").Padding(6).Column(c =>
        {
            c.Item().Text("تعليمات التظليل").SemiBold();
            c.Item().Text("ظلّل الدائرة كاملة بقلم رصاص HB. لا تضع أي علامة خارج الدوائر. عند الخطأ امسح تماماً قبل التظليل من جديد.")
                .FontSize(Options.BaseFontSize - 1f);
        });

    /// <summary>عدد الأسئلة في كل صفحة: مُعرّف > تلقائي حسب الورقة والاتجاه.</summary>
    private int ResolveQuestionsPerPage()
    {
        // A positive configured value always wins. Zero or negative values fall through to the
        // paper and orientation table.
        if (sheet_.QuestionsPerPage > 0)
        {
            return sheet_.QuestionsPerPage;
        }
        // A4 portrait gives 28, A4 landscape 18, other sizes 12 in portrait and 8 in landscape.
        return (Options.PaperSize, Options.Orientation) switch
        {
            (Domain.Enums.ReportPaperSize.A4, Domain.Enums.ReportOrientation.Portrait) => 28,
            (Domain.Enums.ReportPaperSize.A4, _) => 18,
            (_, Domain.Enums.ReportOrientation.Portrait) => 12,
            _ => 8,
        };
    }

    /// <summary>
    /// شبكة الأسئلة كحقائب متجاورة أفقيًّا داخل صف واحد:
    /// صفوفها متطابقة الارتفاع فتظل الدوائر في خط أفقي واحد عبر الحقائب.
    /// الورقة A4 = حقيبتان، والورقة الصغيرة = حقيبة واحدة.
    /// </summary>
    private void ComposeAnswerGrid(IContainer container, int choices, int firstQuestion, int lastQuestion)
    {
        // A4 pages split the page range into two blocks; other sizes use a single block.
        var blocks = Options.PaperSize == Domain.Enums.ReportPaperSize.A4 ? 2 : 1;
        var total = lastQuestion - firstQuestion + 1;
        // For example, questions 57–60 on A4 give total 4 and perBlock 2, so the blocks hold 57–58
        // and 59–60.
        var perBlock = (int)Math.Ceiling(total / (double)blocks);

        container.Row(row =>
        {
            row.Spacing(14);
            for (var b = 0; b < blocks; b++)
            {
                var first = firstQuestion + b * perBlock;
                var last = Math.Min(first + perBlock - 1, lastQuestion);
                // A block can start past the range when few questions remain; for example, range
                // 1–1 on A4 leaves the second block starting at 2. An empty relative item then
                // keeps the first block at half width.
                if (first > lastQuestion)
                {
                    row.RelativeItem();
                    continue;
                }
                row.RelativeItem().Element(c => ComposeBlock(c, first, last, choices));
            }
        });
    }

    /// <summary>خلية بخلفية متناوبة تجعل الصف واضح المعالم من بعيد.</summary>
    private IContainer BubbleCell(IContainer container, int rowIndex) =>
        container
            .Background(rowIndex % 2 == 1 ? "#F7F9FA" : Colors.White)
            .BorderBottom(0.4f).BorderColor(ReportTheme.Line)
            .PaddingVertical(0.5f).PaddingHorizontal(2)
            .AlignCenter().AlignMiddle();

    /// <summary>حقيبة أسئلة واحدة (عمود) تحوي عدة أسئلة مع شبكة الدوائر.</summary>
    private void ComposeBlock(IContainer container, int firstQuestion, int lastQuestion, int choices)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The number column, one column per choice and a trailing relative column give
                // choices + 2 columns. Both the header and every question row must supply exactly
                // that many cells.
                columns.ConstantColumn(26);
                for (int c = 0; c < choices; c++)
                {
                    columns.ConstantColumn(26);
                }
                columns.RelativeColumn();
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).Text("س").SemiBold();
                for (int c = 0; c < choices; c++)
                {
                    header.Cell().Element(HeaderCell).Text(ChoiceLabels[c]).SemiBold();
                }
                header.Cell().Element(HeaderCell).Text("");
            });

            for (int q = firstQuestion; q <= lastQuestion; q++)
            {
                // The row index restarts at zero for each block and drives the alternating
                // background.
                var index = q - firstQuestion;
                table.Cell().Element(c => BubbleCell(c, index)).Text(Bidi.Number(q)).SemiBold().FontSize(Options.BaseFontSize - 1.5f);
                for (int c = 0; c < choices; c++)
                {
                    table.Cell().Element(c2 => BubbleCell(c2, index)).Text(ChoiceGlyphs[c].ToString()).SemiBold().FontFamily("OMR").FontSize(BubbleFontSize).FontColor(Colors.Black);
                }
                // عمود حر يمنع امتداد خلايا الدوائر (shrink) فتتحاذى الصفوف أفقيًّا.
                table.Cell().Element(c2 => BubbleCell(c2, index)).Text("");
            }
        });
    }
}
