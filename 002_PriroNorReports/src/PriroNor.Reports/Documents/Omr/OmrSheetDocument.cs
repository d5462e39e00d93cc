/*
 * Lays out optical-mark answer sheets as a QuestPDF document, adding one page per entry in the
 * student list and reusing one layout computed from the template. Compose sets the current student
 * in `data`, then ComposeSheet picks a full sheet (official header or side-column header) or a
 * reduced sheet. The bubble sections go through a width plan: BuildPlan picks a column count per
 * section, SpreadToFit widens grids while the predicted height exceeds the page, and Pack groups
 * whole sections into rows. RowPitch then divides the real page height over those rows. The plan,
 * packed rows and pitch are cached on first use, so they are shared by every page.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents.Omr;

public sealed partial class OmrSheetDocument : IDocument
{
    /// <summary>
    /// Supplies the page size, header style, sections and flags that drive every layout decision;
    /// none of the caches below look at student data.
    /// </summary>
    private readonly OmrSheetTemplate template;
    /// <summary>
    /// Never empty after construction: an empty list becomes one blank sheet, so GetMetadata can
    /// read index 0 and Compose emits at least one page.
    /// </summary>
    private readonly IReadOnlyList<OmrSheetData> students;
    private readonly OmrSheetLanguage language;
    private readonly OmrSheetMode mode;
    private readonly OmrPalette palette;
    /// <summary>
    /// The student whose page is being built. Compose overwrites it before building each page, and
    /// all header helpers read it instead of taking a parameter.
    /// </summary>
    private OmrSheetData data = new();

    /// <summary>An empty bubble glyph in the OMR font.</summary>
    private const string EmptyBubble = "¡";
    /// <summary>Background of the form number box.</summary>
    private const string FormFill = "#E2E2E2";
    private const string RuleColor = "#9AA0A6";
    private const string InstructionInk = "#C0392B";
    /// <summary>Share of the bubble's font size that its ink covers.</summary>
    private const float InkRatio = 0.947f;

    /// <summary>
    /// Smallest and largest gap between neighbouring bubbles. The pitch properties below add these
    /// gaps to the bubble's ink width.
    /// </summary>
    public const float MinimumBubbleGapPoints = 8.503937f;
    public const float MaximumBubbleGapPoints = 17.007874f;
    public const float BubbleInkRatio = 0.947f;

    /// <summary>
    /// Filled on the first RowPitch read and never cleared, so all students' pages share one pitch.
    /// This works because the pitch depends only on the template.
    /// </summary>
    private float? rowPitch;

    public OmrSheetDocument(
        OmrSheetTemplate template, OmrSheetData data,
        OmrSheetLanguage language = OmrSheetLanguage.Arabic,
        OmrSheetMode mode = OmrSheetMode.Full, OmrPalette? palette = null)
        : this(template, [data], language, mode, palette) { }

    /// <summary>
    /// The single-sheet constructor forwards here with a one-element list; a null palette falls
    /// back to OmrPalettes.Default.
    /// </summary>
    public OmrSheetDocument(
        OmrSheetTemplate template, IReadOnlyList<OmrSheetData> students,
        OmrSheetLanguage language = OmrSheetLanguage.Arabic,
        OmrSheetMode mode = OmrSheetMode.Full, OmrPalette? palette = null)
    {
        this.template = template;
        // An empty list is replaced by one default OmrSheetData, which prints an unfilled sheet.
        this.students = students.Count == 0 ? [new OmrSheetData()] : students;
        this.language = language;
        this.mode = mode;
        this.palette = palette ?? OmrPalettes.Default;
    }

    /// <summary>
    /// These three colours come from the palette chosen at construction; the fixed constants above
    /// are not themed.
    /// </summary>
    private string BoxBorder => palette.Border;
    private string BandFill => palette.Band;
    private string NameFill => palette.NameFill;

    /// <summary>
    /// Arabic sheets are laid out right to left; this also decides whether digits pass through
    /// ToArabicDigits.
    /// </summary>
    private bool Rtl => language == OmrSheetLanguage.Arabic;
    /// <summary>
    /// A5 is the only paper size treated as compact, which shrinks fonts, margins, paddings and
    /// fixed header heights throughout.
    /// </summary>
    private bool Compact => template.Paper == ReportPaperSize.A5;

    /// <summary>
    /// Compact sheets use 11pt bubbles and others use 12pt. With the 0.947 ink ratio, that gives
    /// about 10.42pt or 11.36pt of ink.
    /// </summary>
    private float BubbleSize => Compact ? 11 : 12;

    /// <summary>A mark's own ink, which is what the pitch is measured over.</summary>
    private float BubbleInk => BubbleSize * InkRatio;

    /// <summary>
    /// For a 12pt bubble: 11.364 + 8.504 + 0.05 ≈ 19.92pt from one bubble's start to the next. This
    /// value is both the option pitch and the row pitch floor.
    /// </summary>
    private float BaseOptionPitch => BubbleInk + MinimumBubbleGapPoints + 0.05f;
    /// <summary>
    /// For a 12pt bubble: 11.364 + 17.008 − 0.2 ≈ 28.17pt. It caps both the row pitch and how far a
    /// row's bubbles may spread horizontally.
    /// </summary>
    private float MaximumOptionPitch => BubbleInk + MaximumBubbleGapPoints - 0.2f;
    /// <summary>
    /// One shared pitch for every row of bubbles.
    /// </summary>
    private float OptionPitch => BaseOptionPitch;

    /// <summary>
    /// Used only when the sheet has no bubble lines at all, so there is nothing to divide the page
    /// height over.
    /// </summary>
    private float IdealRowPitch => BubbleInk + 11.338583f;
    /// <summary>
    /// The floor is the option pitch: rows can never be closer than bubbles on
    /// one row are to each other.
    /// </summary>
    private float MinimumRowPitch => BaseOptionPitch;
    private float MaximumRowPitch => MaximumOptionPitch;

    /// <summary>
    /// Page height left for the sections, using the same margins Compose applies (10pt compact,
    /// 14pt otherwise). Any change to those margins or to the official header must be mirrored
    /// here, or the pitch will be computed against the wrong budget.
    /// </summary>
    private float AvailableHeight
    {
        get
        {
            var page = template.PageSize();
            var margin = Compact ? 10f : 14f;
            var height = page.Height - (2 * margin);
            // The side-column header sits beside the sections, so it takes no height from them.
            if (template.HeaderStyle != OmrHeaderStyle.SideColumn)
            {
                // The official header sits above the sections and takes its own height.
                height -= Compact ? 162f : 196f;
            }
            return height;
        }
    }

    /// <summary>Fixed height on a page besides the bubble lines: row gaps, writing lines and signatures.</summary>
    private float RowOverhead(List<List<OmrSection>> rows)
    {
        // Example on a non-compact sheet: 3 rows, one of them 4 writing lines, with grader
        // signatures: 3×22 + 4×10 + 40 = 146pt. The 8pt/10pt per line matches the padding
        // ComposeWritingLines puts above each rule.
        return rows.Count * (Compact ? RowGap : 22f)
            + rows.Where(r => r[0].Kind == OmrSectionKind.WritingLines)
                .Sum(r => r[0].Count * (Compact ? 8f : 10f))
            + (template.ShowGraderSignatures ? 40f : 0f);
    }

    /// <summary>The rows that draw bubbles, which are the ones whose pitch has to agree.</summary>
    private int LineCount(List<List<OmrSection>> rows, Dictionary<OmrSection, int> columns) =>
        rows.Where(r => r[0].Kind != OmrSectionKind.WritingLines)
            .Sum(r => r.Max(x => columns.TryGetValue(x, out var c) ? RowsOf(x, c) : 1));

    /// <summary>
    /// Pitch for question rows, both header sizes.
    /// </summary>
    private float RowPitch
    {
        get
        {
            // Later reads and other students' pages reuse the first result.
            if (rowPitch is { } cached)
            {
                return cached;
            }
            var height = AvailableHeight;
            // PackedRows must run before LineCount because it builds `plan`; that is what makes
            // the null-forgiving read on the next line hold.
            var rows = PackedRows();
            var lines = LineCount(rows, plan!);
            // All sections are writing lines or sit in the side column, so dividing would be by
            // zero.
            if (lines == 0)
            {
                rowPitch = IdealRowPitch;
                return IdealRowPitch;
            }
            // Example: 700pt available, 44pt overhead and 30 lines give 21.87pt, which lies inside
            // the 19.92–28.17pt range and is kept. With 40 lines the result would be 16.4pt,
            // raised to the 19.92pt floor, and the sheet may then run taller than the page.
            var value = Math.Clamp((height - RowOverhead(rows)) / lines,
                MinimumRowPitch, MaximumRowPitch);
            rowPitch = value;
            return value;
        }
    }
    private float LabelFont => Compact ? 5.4f : 5.9f;
    private float BaseFont => Compact ? 6.5f : 7.5f;
    private float TitleFont => Compact ? 7f : 8f;
    private float NumberWidth => Compact ? 22f : 26f;
    private float BoxPadding => Compact ? 2f : 5f;
    private int InstructionCount => Compact ? 2 : 4;

    /// <summary>
    /// Author and subject come from the first student only, even when the document holds many
    /// sheets.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"{template.Title(language)} ({template.Code})",
        Author = students[0].SchoolName ?? "PriroNor",
        Subject = students[0].Subject,
        Creator = "PriroNor"
    };

    /// <summary>
    /// Each student gets a separate page descriptor. The shared layout caches make every page's
    /// grid identical; only header text and images change.
    /// </summary>
    public void Compose(IDocumentContainer container)
    {
        // Required before any font is resolved.
        ReportFonts.EnsureRegistered();

        foreach (var student in students)
        {
            // Must be assigned before the page is built, because the page content and every header
            // helper read `data` rather than the loop variable.
            data = student;
            container.Page(page =>
            {
                var size = template.PageSize();
                page.Size(size);
                page.Margin(Compact ? 10 : 14);
                page.PageColor(Colors.White);

                // Mirrors the whole page for Arabic, so row items declared first appear on the
                // right.
                if (Rtl)
                {
                    page.ContentFromRightToLeft();
                }

            // Sections and headers scale their text from BaseFont, so changing the size here
            // shifts most labels together.
            page.DefaultTextStyle(x => x
                .FontFamily("Sakkal Majalla")
                .FontSize(BaseFont)
                .FontColor(Colors.Black)
                .WordSpacing(0.16f)
                .LineHeight(1.1f));

            page.Content().Element(ComposeSheet);
            });
        }
    }

    /// <summary>
    /// Chooses among the reduced sheet, the side-column layout and the official header stacked
    /// above the sections.
    /// </summary>
    private void ComposeSheet(IContainer container)
    {
        // Any mode other than Full skips the bubble sections entirely.
        if (mode != OmrSheetMode.Full)
        {
            ComposeReducedSheet(container);
            return;
        }
        if (template.HeaderStyle == OmrHeaderStyle.SideColumn)
        {
            // The small forms carry their header alongside rather than above, so
            // a tenth of the sheet is not given over to institution fields that
            // a short quiz does not have.
            container.Row(row =>
            {
                // The 8pt padding and the 150/185pt header width are the same figures ContentWidth
                // subtracts; the two places must change together or grids will be planned for the
                // wrong width.
                row.RelativeItem(1f).PaddingLeft(8).Element(ComposeSections);
                row.ConstantItem(Compact ? 150f : 185f).Element(ComposeSideHeader);
            });
            return;
        }

        container.Column(column =>
        {
            column.Item().Element(ComposeOfficialHeader);
            column.Item().PaddingTop(4).Element(ComposeSections);
        });
    }

    /// <summary>
    /// Prints the institution header and, in DesignImage mode only, the supplied design image or a
    /// placeholder box in its place.
    /// </summary>
    private void ComposeReducedSheet(IContainer container)
    {
        // Reduced sheets keep only the institution header, plus the design
        // image where the mode asks for one.
        container.Column(column =>
        {
            column.Item().Element(ComposeOfficialHeader);
            // Header-only modes stop after the header.
            if (mode != OmrSheetMode.DesignImage)
            {
                return;
            }
            // A null or zero-length image falls through to a bordered placeholder carrying the
            // NoDesign label.
            if (data.DesignImage is { Length: > 0 })
            {
                column.Item().PaddingTop(8).Image(data.DesignImage).FitWidth();
            }
            else
            {
                column.Item().PaddingTop(8)
                    .Border(0.8f).BorderColor(RuleColor).Height(Compact ? 200 : 520)
                    .AlignCenter().AlignMiddle()
                    .Text(Text.NoDesign).FontSize(BaseFont + 1).FontColor(RuleColor);
            }
        });
    }

    /// <summary>
    /// Official header: a top row with the code, institution lines, logo, absence flag and barcode;
    /// then three information boxes, a title band, and name and signature fields closed off by a
    /// rule.
    /// </summary>
    private void ComposeOfficialHeader(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.AutoItem().Element(ComposeTemplateCode);
                row.ConstantItem(4);
                row.RelativeItem().AlignRight().Column(side =>
                {
                    side.Item().Text(Text.Kingdom).Bold().FontSize(BaseFont + 1.5f);
                    side.Item().Text(Text.Ministry).Bold().FontSize(BaseFont + 0.5f);
                    // A blank directorate line is left out rather than printed empty.
                    if (!string.IsNullOrWhiteSpace(data.Directorate))
                    {
                        side.Item().Text(data.Directorate).FontSize(BaseFont);
                    }
                    // With no school name, a run of 30 dots gives a space to write one in by hand.
                    side.Item().Text(data.SchoolName ?? Line(30)).SemiBold().FontSize(BaseFont);
                });
                row.ConstantItem(8);
                row.AutoItem().AlignMiddle().Element(ComposeLogo);
                row.ConstantItem(8);
                row.AutoItem().AlignMiddle().Element(ComposeFlags);
                row.ConstantItem(10);
                // Fixed width for the barcode column so a long ID cannot push the institution text
                // aside.
                row.ConstantItem(Compact ? 130 : 150).AlignMiddle().Element(ComposeBarcodeBlock);
            });

            // Three boxes: committee, subject, instructions.
            column.Item().PaddingTop(Compact ? 3 : 5)
                .Row(row =>
                {
                    // The 4:3:4 weights split the width left after the two 6pt gutters.
                    row.RelativeItem(4).Element(ComposeCommitteeBox);
                    row.ConstantItem(6);
                    row.RelativeItem(3).Element(ComposeSubjectBox);
                    row.ConstantItem(6);
                    row.RelativeItem(4).Element(ComposeInstructionBox);
                });

            column.Item().PaddingTop(Compact ? 3 : 5)
                .Background(BandFill)
                .PaddingVertical(Compact ? 2 : 3)
                .PaddingHorizontal(6)
                .AlignCenter()
                .Text(SheetTitle()).Bold().FontSize(TitleFont + 1).WordSpacing(0.22f);

            column.Item().PaddingTop(Compact ? 2 : 4).Row(row =>
            {
                row.RelativeItem(3).Element(c => Field(c, Text.HandwrittenName, null));
                row.ConstantItem(12);
                // On a teacher key the signature line is prefilled with the teacher's name;
                // student sheets leave it blank.
                row.RelativeItem(2).Element(c => Field(c,
                    Text.Signature, data.IsTeacherKey ? data.TeacherName : null));
            });
            column.Item().PaddingTop(3).LineHorizontal(1.2f).LineColor(RuleColor);
        });
    }

    /* ------------------------------------------------------------------ */
    /*  Header boxes                                                      */
    /* ------------------------------------------------------------------ */

    private void ComposeCommitteeBox(IContainer container)
    {
        // Committee and room on one side with the form number box beside them, then the name band,
        // the ID (or the key's fixed barcode value) and the seat number.
        container.Border(1).BorderColor(BoxBorder).Padding(BoxPadding).Column(box =>
        {
            box.Spacing(2);
            box.Item().Row(row =>
            {
                row.RelativeItem().Column(side =>
                {
                    side.Item().Element(c => Field(c, Text.Committee, data.CommitteeName));
                    side.Item().PaddingTop(2).Element(c => Field(c, Text.Room, data.CommitteeRoom));
                });
                row.ConstantItem(6);
                row.AutoItem().AlignMiddle().Element(ComposeFormNumberBox);
            });
            box.Item().PaddingTop(2).Background(NameFill)
                .PaddingVertical(3)
                .PaddingHorizontal(5)
                .AlignCenter().Text(StudentName()).SemiBold().FontSize(BaseFont + 0.5f);
            box.Item().PaddingTop(2).Element(c => Field(c, Text.NationalId, BarcodeValue()));
            box.Item().Element(c => Field(c, Text.Seat, Number(data.SeatNumber)));
        });
    }

    /// <summary>
    /// Each line goes through Field, so a missing value still leaves a ruled blank to fill in by
    /// hand.
    /// </summary>
    private void ComposeSubjectBox(IContainer container)
    {
        container.Border(1).BorderColor(BoxBorder).Padding(BoxPadding).Column(box =>
        {
            box.Spacing(2);
            box.Item().Element(c => Field(c, Text.Grade, GradeLine()));
            box.Item().Element(c => Field(c, Text.Classroom, data.Classroom));
            box.Item().Element(c => Field(c, Text.Subject, data.Subject));
            box.Item().Element(c => Field(c, Text.Day, DayName()));
            box.Item().Element(c => Field(c, Text.Date, DateText()));
        });
    }

    /// <summary>
    /// Left part lists the instructions in InstructionInk; right part shows a correct filled bubble
    /// above three wrongly marked examples.
    /// </summary>
    private void ComposeInstructionBox(IContainer container)
    {
        container.Border(1).BorderColor(BoxBorder).Padding(BoxPadding).Row(row =>
        {
            row.RelativeItem(3).Column(notes =>
            {
                notes.Item().AlignCenter().Text(Text.Instructions).Bold().FontSize(BaseFont);
                // Compact sheets show the first two instruction lines and others the first four;
                // fewer available lines simply print fewer.
                foreach (var line in Text.InstructionLines.Take(InstructionCount))
                {
                    notes.Item().PaddingTop(1.5f).Text("- " + line).FontSize(BaseFont - 1)
                        .FontColor(InstructionInk);
                }
            });
            row.ConstantItem(5);
            row.RelativeItem(2).Border(1).BorderColor(BoxBorder).Padding(4).Column(marks =>
            {
                marks.Item().AlignCenter().Text(Text.RightMark).SemiBold().FontSize(BaseFont - 0.5f);
                marks.Item().PaddingTop(3).AlignCenter().Element(c => FilledBubble(c));
                marks.Item().PaddingTop(5).AlignCenter()
                    .Text(Text.WrongMark).SemiBold().FontSize(BaseFont - 0.5f);
                marks.Item().PaddingTop(3).AlignCenter().Row(bad =>
                {
                    bad.RelativeItem();
                    // Each example sits in an OptionPitch-wide cell, the same spacing the answer
                    // rows use. The relative items on both sides centre the three cells.
                    foreach (var glyph in new[] { "✓", "•", "✗" })
                    {
                        bad.ConstantItem(OptionPitch).AlignMiddle().Element(c => Bubble(c, glyph));
                    }
                    bad.RelativeItem();
                });
            });
        });
    }

    /// <summary>
    /// Side-column header for forms whose header sits beside the sections: code, logo and form
    /// number, then school, absence flag, name, seat, a detail box, subject, barcode, form bubbles,
    /// optional hand-written name and signature, and any teacher-only sections.
    /// </summary>
    private void ComposeSideHeader(IContainer container)
    {
        container.BorderLeft(1.4f).BorderColor(RuleColor).PaddingLeft(6).Column(column =>
        {
            column.Spacing(3);
            column.Item().Row(row =>
            {
                row.AutoItem().Element(ComposeTemplateCode);
                row.ConstantItem(4);
                row.RelativeItem().AlignMiddle().Element(ComposeLogo);
                row.ConstantItem(4);
                row.AutoItem().AlignMiddle().Element(ComposeFormNumberBox);
            });
            column.Item().AlignCenter().Text(data.SchoolName ?? Line(24)).SemiBold().FontSize(BaseFont);
            column.Item().Element(ComposeFlags);
            column.Item().Background(NameFill).PaddingVertical(3)
                .PaddingHorizontal(5)
                .Text(StudentName()).SemiBold().FontSize(BaseFont + 0.5f);
            column.Item().Element(c => Field(c, Text.Seat, Number(data.SeatNumber)));
            column.Item().Border(0.8f).BorderColor(BoxBorder).Padding(4).Column(box =>
            {
                box.Spacing(2);
                box.Item().Element(c => Field(c, Text.Grade, GradeLine()));
                box.Item().Element(c => Field(c, Text.Classroom, data.Classroom));
                box.Item().Element(c => Field(c, Text.Committee, data.CommitteeName));
                box.Item().Element(c => Field(c, Text.Room, data.CommitteeRoom));
                box.Item().Element(c => Field(c, Text.Term, data.Term));
                box.Item().Element(c => Field(c, Text.Round, data.Round));
                box.Item().Element(c => Field(c, Text.Day, DayName()));
                box.Item().Element(c => Field(c, Text.Date, DateText()));
            });
            column.Item().Element(c => Field(c, Text.Subject, data.Subject));
            column.Item().Element(ComposeBarcodeBlock);
            column.Item().Element(ComposeFormBubbles);
            if (template.ShowHandwrittenName)
            {
                column.Item().PaddingTop(2).Element(c => Field(c, Text.HandwrittenName, null));
                column.Item().Element(c => Field(c, Text.Signature, null));
            }
            // These are the sections Pack and ComposeSections skip; they are drawn here under a
            // TeacherUse band instead.
            var teacherSections = template.Sections.Where(x => x.InSideColumn).ToList();
            if (teacherSections.Count == 0)
            {
                return;
            }
            column.Item().PaddingTop(3).Element(c => Band(c, Text.TeacherUse));
            foreach (var section in teacherSections)
            {
                column.Item().Element(c => ComposeSection(c, section));
            }
        });
    }

    /// <summary>
    /// With no ID value, draws a bordered placeholder. Otherwise draws the ID in the barcode font
    /// after ReportFonts.ToCode39, with the readable value and any course number printed
    /// underneath.
    /// </summary>
    private void ComposeBarcodeBlock(IContainer container)
    {
        container.Column(column =>
        {
            var id = BarcodeValue();
            // A teacher key always has the fixed key value, so this branch is reached only by
            // student sheets without a national ID.
            if (string.IsNullOrWhiteSpace(id))
            {
                column.Item().Height(Compact ? 26 : 32).Border(0.8f).BorderColor(RuleColor)
                    .AlignCenter().AlignMiddle().Text(Text.BarcodePlaceholder)
                    .FontSize(BaseFont - 0.5f).FontColor(RuleColor);
                return;
            }
            // The ID is drawn with a Code 39 barcode font, and printed as
            // digits below it.
            column.Item().Height(Compact ? 36 : 50).AlignCenter().AlignMiddle()
                .Text(ReportFonts.ToCode39(id)).FontFamily(ReportFonts.Barcode)
                .FontSize(Compact ? 9 : 12).LineHeight(1);
            column.Item().AlignCenter().Row(row =>
            {
                row.RelativeItem().AlignCenter().Text(Bidi.Ltr(id))
                    .SemiBold().FontSize(BaseFont);
                if (!string.IsNullOrWhiteSpace(data.CourseNumber))
                {
                    row.RelativeItem().AlignCenter().Text(Bidi.Ltr(data.CourseNumber))
                        .FontSize(BaseFont);
                }
            });
        });
    }

    /// <summary>
    /// A fixed box (22×52pt compact, 28×64pt otherwise) keeps the header row the same size whether
    /// or not a logo is supplied.
    /// </summary>
    private void ComposeLogo(IContainer container)
    {
        container.Height(Compact ? 22 : 28).Width(Compact ? 52 : 64)
            .Element(c =>
            {
                if (data.Logo is { Length: > 0 })
                {
                    c.AlignMiddle().AlignCenter().Image(data.Logo).FitArea();
                }
                else
                {
                    // Without a logo the ministry's name stands in its place.
                    c.AlignMiddle().AlignCenter()
                        .Text(Text.Ministry).FontSize(BaseFont - 1).FontColor(RuleColor);
                }
            });
    }

    /// <summary>
    /// An unlabelled bubble beside the Absent label, for marking a student absent.
    /// </summary>
    private void ComposeFlags(IContainer container)
    {
        container.Row(row =>
        {
            row.ConstantItem(Compact ? 26 : 32).AlignMiddle().AlignRight()
                .PaddingRight(4).Text(Text.Absent).FontSize(BaseFont);
            row.AutoItem().AlignMiddle().Element(c => Bubble(c, null));
        });
    }

    private void ComposeFormNumberBox(IContainer container)
    {
        // Example: a form number of 0 shows 1, and 7 shows 4, matching the four bubbles that
        // ComposeFormBubbles draws.
        container.Width(Compact ? 28 : 34).Height(Compact ? 22 : 26)
            .Background(FormFill).Border(1).BorderColor(Colors.Black)
            .AlignCenter().AlignMiddle()
            .Text(Bidi.Number(Math.Clamp(data.FormNumber, 1, 4)))
            .Bold().FontSize(TitleFont + 3);
    }

    private void ComposeFormBubbles(IContainer container)
    {
        container.Row(row =>
        {
            row.AutoItem().AlignMiddle().PaddingRight(4).Text(Text.FormNumber).FontSize(BaseFont);
            // Four bubbles labelled 1–4, using Arabic digits on Arabic sheets.
            for (var n = 1; n <= 4; n++)
            {
                row.ConstantItem(OptionPitch).AlignMiddle().Element(c => Bubble(c, Digit(n)));
            }
        });
    }

    private void ComposeTemplateCode(IContainer container)
    {
        // The template code runs up the edge of the header.
        container.RotateLeft().AlignCenter().AlignMiddle()
            .Text(Bidi.Ltr(template.Code.ToString(CultureInfo.InvariantCulture)))
            .Bold().FontSize(TitleFont + 1);
    }

    /// <summary>
    /// Two ruled lines: subject teacher (prefilled with the teacher's name when known) and
    /// reviewer, each with a blank signature.
    /// </summary>
    private void ComposeGraderSignatures(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem(2).Element(c => Field(c, Text.SubjectTeacher, data.TeacherName));
                row.ConstantItem(10);
                row.RelativeItem(2).Element(c => Field(c, Text.Signature, null));
            });
            column.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem(2).Element(c => Field(c, Text.Reviewer, null));
                row.ConstantItem(10);
                row.RelativeItem(2).Element(c => Field(c, Text.Signature, null));
            });
        });
    }

    /* ------------------------------------------------------------------ */
    /*  Question grids                                                    */
    /* ------------------------------------------------------------------ */

    private float ContentWidth
    {
        // Width the sections can use. It repeats the Compose margins and the side-column allowance
        // from ComposeSheet, and FitWidth and Pack measure against it.
        get
        {
            var page = template.PageSize();
            var margin = Compact ? 10f : 14f;
            var width = page.Width - (2 * margin);
            if (template.HeaderStyle == OmrHeaderStyle.SideColumn)
            {
                // The side header takes the gutter and its own column on the right.
                width -= (Compact ? 150f : 185f) + 8;
            }
            return width;
        }
    }

    /// <summary>
    /// The one layout both the renderer and the page budget read, computed once
    /// so a decision the budget trusted and a decision the renderer then made
    /// can never disagree.
    /// </summary>
    private List<List<OmrSection>> PackedRows() => packed ?? (packed = Pack(plan ??= BuildPlan()));

    /// <returns>
    /// One entry per row. A row with one section renders that section at the
    /// classic width; a row with several renders each beside the next.
    /// </returns>
    private List<List<OmrSection>> Pack(Dictionary<OmrSection, int> columns)
    {
        var rows = new List<List<OmrSection>>();
        var current = new List<OmrSection>();
        var used = 0f;

        // Starts a new row; an empty pending row is not added, so consecutive flushes create no
        // blank rows.
        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }
            rows.Add(current);
            current = [];
            used = 0;
        }

        foreach (var section in template.Sections)
        {
            if (section.InSideColumn)
            {
                // Those travel in the header's own column, not down the sheet.
                continue;
            }

            if (section.Kind == OmrSectionKind.WritingLines)
            {
                // Closes any pending row first, so writing lines never share a row and keep their
                // template position.
                Flush();
                rows.Add([section]);
                continue;
            }

            // Grid sections in the plan are measured with their planned column count; other kinds
            // use SectionWidth.
            var width = IsGrid(section.Kind) && columns.TryGetValue(section, out var chosen)
                ? WidthOf(section, chosen)
                : SectionWidth(section);

            // Example with a 567pt content width (551pt limit): sections of 200pt and 300pt
            // measure 200 + 18 + 300 = 518 and share a row. A further 100pt section would measure
            // 636, so it starts the next row.
            var measure = current.Count == 0 ? width : used + RowGap + width;
            // The first section of a row is always placed, even when it alone is wider than the
            // limit.
            if (current.Count > 0 && measure > ContentWidth - 16f)
            {
                Flush();
            }
            current.Add(section);
            used = current.Count == 1 ? width : used + RowGap + width;
        }
        Flush();
        return rows;
    }

    /// <summary>
    /// Sheets with any grouped section are laid out by group; otherwise by the packed rows. Grader
    /// signatures follow either way.
    /// </summary>
    private void ComposeSections(IContainer container)
    {
        container.Column(column =>
        {
            // A single non-zero group switches the whole sheet to the group layout, where
            // ungrouped sections each take a full-width item.
            var paired = template.Sections.Any(x => x.Group != 0);
            if (paired)
            {
                var placed = new HashSet<int>();
                foreach (var section in template.Sections)
                {
                    if (section.InSideColumn)
                    {
                        continue;
                    }
                    if (section.Group == 0)
                    {
                        column.Item().PaddingTop(5).Element(c => ComposeSection(c, section));
                        continue;
                    }
                    // HashSet.Add fails for a group already drawn, so each group is rendered once,
                    // at the position of its first section in the template.
                    if (!placed.Add(section.Group))
                    {
                        continue;
                    }
                    column.Item().PaddingTop(5).Element(c => ComposeGroup(c, section.Group));
                }
            }
            else
            {
                // These are the same rows the budget measured.
                foreach (var row in PackedRows())
                {
                    column.Item().PaddingTop(3).Element(c => ComposeRow(c, row));
                }
            }

            if (template.ShowGraderSignatures)
            {
                column.Item().PaddingTop(8).Element(ComposeGraderSignatures);
            }
        });
    }

    /// <summary>
    /// A single-section row is drawn at full width; otherwise its sections share the width in
    /// proportion to SectionWidth, separated by 8pt gutters.
    /// </summary>
    private void ComposeRow(IContainer container, IReadOnlyList<OmrSection> row)
    {
        if (row.Count == 1)
        {
            ComposeSection(container, row[0]);
            return;
        }
        container.Row(line =>
        {
            for (var i = 0; i < row.Count; i++)
            {
                var section = row[i];
                if (i > 0)
                {
                    line.ConstantItem(8);
                }
                var cell = line.RelativeItem(SectionWidth(section));
                // Every section after the first gets a right-hand rule and padding, which
                // separates it from its neighbour in the row.
                if (i > 0)
                {
                    cell = cell.BorderRight(1).BorderColor(RuleColor).PaddingRight(8);
                }
                cell.Element(c => ComposeSection(c, section));
            }
        });
    }

    /// <summary>
    /// Sections of one group placed side by side on the sheet, one column
    /// per group column.
    /// </summary>
    private void ComposeGroup(IContainer container, int group)
    {
        // One cell per GroupColumn value, ordered by that value; the sections within a cell stack
        // vertically in template order.
        var columns = template.Sections
            .Where(x => x.Group == group && !x.InSideColumn)
            .GroupBy(x => x.GroupColumn)
            .OrderBy(x => x.Key)
            .ToList();
        container.Row(row =>
        {
            for (var c = 0; c < columns.Count; c++)
            {
                var cell = columns[c];
                // A declared weight wins; otherwise the widest section sets the share.
                var weight = cell.Max(x => x.GroupWeight);
                // Example: cells with no declared weights and widths of 220pt and 110pt get a 2:1
                // split. The 1f minimum keeps a cell from getting zero or negative share.
                var share = weight > 0 ? weight : Math.Max(1f, cell.Max(SectionWidth));
                if (c > 0)
                {
                    row.ConstantItem(8);
                }
                var box = row.RelativeItem(share);
                if (c > 0)
                {
                    box = box.BorderRight(1).BorderColor(RuleColor).PaddingRight(8);
                }
                box.Column(inner =>
                {
                    var first = true;
                    foreach (var section in cell)
                    {
                        inner.Item()
                            .PaddingTop(first ? 0 : 8)
                            .Element(x => ComposeSection(x, section));
                        first = false;
                    }
                });
            }
        });
    }

    /* ------------------------------------------------------------------ */
    /*  Width plan                                                        */
    /* ------------------------------------------------------------------ */

    private float SectionWidth(OmrSection section) => RawSectionWidth(section) + 6;

    /// <summary>
    /// Width a section needs before the 6pt allowance. Grids cost one question width per column
    /// plus a 3pt gap between columns.
    /// </summary>
    private float RawSectionWidth(OmrSection section) => section.Kind switch
    {
        OmrSectionKind.WritingLines => 120f,
        OmrSectionKind.ExtraMarks => 3 * (OptionPitch + 2),
        OmrSectionKind.Practical => StripPerRow(section) * OptionPitch,
        _ => EffectiveColumns(section) * QuestionWidth(section)
             + (EffectiveColumns(section) - 1) * ColumnGap
    };

    /// <summary>
    /// Example with 4 options on a non-compact sheet: 26 + 4 + 4 × 19.92 ≈ 109.67pt per question
    /// column.
    /// </summary>
    private float QuestionWidth(OmrSection section)
        => NumberWidth + 4 + OptionLabels(section).Length * OptionPitch;

    private int EffectiveColumns(OmrSection section)
    {
        // Reading a width can trigger the full plan build. Sections absent from the plan, such as
        // side-column ones, fall back to the widest fit of their requested columns.
        plan ??= BuildPlan();
        return plan.TryGetValue(section, out var chosen) ? chosen : FitWidth(section, section.Columns);
    }

    private const float ColumnGap = 3;
    private const float RowGap = 18;
    private const float Slack = 6;

    /// <summary>
    /// The most columns, up to <paramref name="wanted"/>, that fit the content
    /// width of the sheet actually being printed.
    /// </summary>
    private int FitWidth(OmrSection section, int wanted)
    {
        var columns = Math.Max(1, wanted);
        var question = QuestionWidth(section);
        // One column is always allowed even when it alone is too wide, so the result is never
        // below 1.
        while (columns > 1 && columns * question + (columns - 1) * ColumnGap > ContentWidth - Slack)
        {
            columns--;
        }
        return columns;
    }

    /// <summary>
    /// Width of a grid at a chosen column count, including the slack. This is what Pack adds up
    /// when deciding where a row breaks.
    /// </summary>
    private float WidthOf(OmrSection section, int columns) =>
        columns * QuestionWidth(section) + (columns - 1) * ColumnGap + Slack;

    /// <summary>
    /// Example: 25 questions in 4 columns need 7 lines. Zero columns is treated as 1 to avoid
    /// dividing by zero.
    /// </summary>
    private int RowsOf(OmrSection section, int columns) =>
        (int)Math.Ceiling((double)section.Count / Math.Max(1, columns));

    /// <summary>
    /// Column count chosen per section and the rows packed from it. Both are filled lazily;
    /// PredictedHeight temporarily swaps `plan` while trying candidates.
    /// </summary>
    private Dictionary<OmrSection, int>? plan;
    private List<List<OmrSection>>? packed;

    /// <remarks>
    /// Pack joins whole sections onto a row and never divides one, so every column
    /// request costs exactly what FitWidth gives it. The plan lays that out once.
    /// </remarks>
    private Dictionary<OmrSection, int> BuildPlan()
    {
        // First pass: every bubble section gets the most columns it asked for that fit the width.
        // Writing lines and side-column sections are left out of the map.
        var columns = new Dictionary<OmrSection, int>();
        var sections = template.Sections
            .Where(x => !x.InSideColumn && x.Kind != OmrSectionKind.WritingLines)
            .ToList();
        foreach (var section in sections)
        {
            columns[section] = FitWidth(section, section.Columns);
        }
        // Publishes the first-pass plan before spreading. During SpreadToFit, PredictedHeight
        // restores `plan` to this map after each trial.
        plan = columns;
        return plan = SpreadToFit(columns, sections);
    }

    /// <summary>
    /// Widens grid sections one column at a time while the page is still too
    /// tall, each round taking the step that lowers the height most.
    /// </summary>
    /// <remarks>
    /// A page that cannot be made to fit keeps the request rather than gaining anything.
    /// </remarks>
    private Dictionary<OmrSection, int> SpreadToFit(
        Dictionary<OmrSection, int> start, List<OmrSection> sections)
    {
        var columns = start;
        var height = PredictedHeight(columns);
        var limit = AvailableHeight;
        var grid = sections.Where(x => IsGrid(x.Kind)).ToList();

        // At most 24 rounds; each round adds one column to the single grid whose widening lowers
        // the predicted height most.
        for (var step = 0; step < 24 && height > limit; step++)
        {
            Dictionary<OmrSection, int>? best = null;
            var bestHeight = height;
            foreach (var section in grid)
            {
                var next = columns[section] + 1;
                // A step is skipped when the wider grid no longer fits the width, or when it does
                // not reduce the line count. For example, 10 questions need 2 lines at both 5 and
                // 6 columns.
                if (FitWidth(section, next) != next || RowsOf(section, next) == RowsOf(section, columns[section]))
                {
                    continue;
                }
                var candidate = new Dictionary<OmrSection, int>(columns) { [section] = next };
                var candidateHeight = PredictedHeight(candidate);
                // A candidate must improve on the best so far by more than half a point to count.
                if (candidateHeight >= bestHeight - 0.5f)
                {
                    continue;
                }
                bestHeight = candidateHeight;
                best = candidate;
            }
            if (best == null)
            {
                // No single step fits; stop rather than add a column for nothing.
                break;
            }
            columns = best;
            height = bestHeight;
        }
        return columns;
    }

    /// <summary>The height a plan packs to, against the same budget the pitch reads.</summary>
    private float PredictedHeight(Dictionary<OmrSection, int> columns)
    {
        // Pack measures non-grid sections through SectionWidth, and EffectiveColumns reads `plan`,
        // so the candidate is installed for the measurement. The finally block puts the previous
        // plan back even if packing throws.
        var saved = plan;
        plan = columns;
        try
        {
            var rows = Pack(columns);
            // Measured at the minimum row pitch, so this is the tightest the page can get. Once it
            // fits, RowPitch can spread rows up to the maximum.
            return LineCount(rows, columns) * MinimumRowPitch + RowOverhead(rows);
        }
        finally
        {
            plan = saved;
        }
    }

    /// <summary>
    /// Kinds whose width grows with columns and whose questions wrap into lines. Score strips,
    /// extra marks and writing lines are excluded from widening.
    /// </summary>
    private static bool IsGrid(OmrSectionKind kind) => kind is
        OmrSectionKind.TrueFalse or OmrSectionKind.MultipleChoice
        or OmrSectionKind.Matching or OmrSectionKind.Completion or OmrSectionKind.Essay;

    /// <summary>
    /// Writing lines print only rules, with no band. Every other kind gets a title band followed by
    /// its body.
    /// </summary>
    private void ComposeSection(IContainer container, OmrSection section)
    {
        if (section.Kind == OmrSectionKind.WritingLines)
        {
            ComposeWritingLines(container, section.Count);
            return;
        }

        container.Column(column =>
        {
            column.Item().Element(c => Band(c, SectionTitle(section)));
            column.Item().PaddingTop(2).Element(body =>
            {
                switch (section.Kind)
                {
                    case OmrSectionKind.Practical:
                        ComposeScoreStrip(body, section);
                        break;
                    case OmrSectionKind.ExtraMarks:
                        ComposeExtraMarks(body);
                        break;
                    default:
                        ComposeQuestionGrid(body, section);
                        break;
                }
            });
        });
    }

    private void Band(IContainer container, string title)
    {
        container
            .Background(BandFill)
            .PaddingVertical(1.5f)
            .PaddingHorizontal(6)
            .AlignCenter()
            .Text(title).Bold().FontSize(TitleFont).WordSpacing(0.22f);
    }

    /// <summary>
    /// Splits the questions into up to `columns` vertical runs of equal length, each with a small
    /// heading and one row per question at the shared RowPitch.
    /// </summary>
    private void ComposeQuestionGrid(IContainer container, OmrSection section)
    {
        var columns = EffectiveColumns(section);
        // Example: 10 questions in 3 columns give 4 per column: 1–4, 5–8 and 9–10.
        var perColumn = (int)Math.Ceiling((double)section.Count / columns);
        var labels = OptionLabels(section);

        container.Row(row =>
        {
            for (var c = 0; c < columns; c++)
            {
                var first = c * perColumn + 1;
                // With 9 questions in 4 columns (3 per column), the fourth column would start at
                // 10, so the loop stops there and the page shows three runs.
                if (first > section.Count)
                {
                    break;
                }
                var last = Math.Min(first + perColumn - 1, section.Count);
                if (c > 0)
                {
                    row.ConstantItem(ColumnGap);
                }

                row.RelativeItem().Column(column =>
                {
                    column.Item().PaddingBottom(1).Row(head =>
                    {
                        head.ConstantItem(NumberWidth).AlignCenter().Text(Text.QuestionNumber)
                            .FontSize(BaseFont - 2).FontColor(RuleColor);
                        head.RelativeItem().AlignCenter().Text(Text.Answers)
                            .FontSize(BaseFont - 2).FontColor(RuleColor);
                    });

                    for (var number = first; number <= last; number++)
                    {
                        column.Item().Height(RowPitch).Row(line =>
                        {
                            line.ConstantItem(NumberWidth).AlignRight().AlignMiddle()
                                .Text(Bidi.Number(number)).SemiBold().FontSize(BaseFont);
                            line.ConstantItem(4);
                            // Bubbles share the remaining width evenly, but the cap keeps them no
                            // farther apart than MaximumOptionPitch when the column is wide.
                            line.RelativeItem().MaxWidth(labels.Length * MaximumOptionPitch).Row(bubbles =>
                            {
                                foreach (var label in labels)
                                {
                                    bubbles.RelativeItem().AlignMiddle().Element(c => Bubble(c, label));
                                }
                            });
                        });
                    }
                });
            }
        });
    }

    /// <summary>
    /// How many score bubbles appear on one line.
    /// </summary>
    private int StripPerRow(OmrSection section)
    {
        // A requested column count above 1 wraps the strip at that many bubbles. For example, 11
        // score labels with Columns 4 give lines of 4, 4 and 3.
        var possible = ScoreLabels(section).Length;
        // A section asking for columns wraps its strip at that many bubbles.
        return section.Columns <= 1 ? possible : Math.Min(section.Columns, possible);
    }

    private void ComposeScoreStrip(IContainer container, OmrSection section)
    {
        var labels = ScoreLabels(section);
        var perRow = StripPerRow(section);
        container.Column(column =>
        {
            for (var start = 0; start < labels.Length; start += perRow)
            {
                // The last slice may be shorter; its MaxWidth shrinks with it, so its bubbles keep
                // the same spacing as full lines.
                var slice = labels.Skip(start).Take(perRow).ToList();
                column.Item().Height(RowPitch).MaxWidth(slice.Count * MaximumOptionPitch).Row(row =>
                {
                    foreach (var label in slice)
                    {
                        row.RelativeItem().AlignMiddle().Element(c => Bubble(c, label));
                    }
                });
            }
        });
    }

    private void ComposeExtraMarks(IContainer container)
    {
        // Three fixed fractional marks, on one line at the shared row pitch.
        container.Height(RowPitch).MaxWidth(3 * MaximumOptionPitch).Row(row =>
        {
            foreach (var label in new[] { "0.25", "0.5", "0.75" })
            {
                row.RelativeItem().AlignMiddle().Element(c => Bubble(c, label));
            }
        });
    }

    private void ComposeWritingLines(IContainer container, int count)
    {
        container.Column(column =>
        {
            // A count of 0 or below still draws one rule.
            for (var i = 0; i < Math.Max(1, count); i++)
            {
                column.Item().PaddingTop(Compact ? 8 : 10).LineHorizontal(0.5f).LineColor(RuleColor);
            }
        });
    }

    /// <summary>
    /// An empty bubble with its label drawn over it.</summary>
    private void Bubble(IContainer container, string? label)
    {
        // The primary layer carries the bubble glyph and sets the cell size. The label is centred
        // on top in the smaller LabelFont; a null label leaves the bubble blank.
        container.AlignCenter().Layers(layers =>
        {
            layers.PrimaryLayer().AlignCenter().AlignMiddle()
                .Text(EmptyBubble).FontFamily("OMR").FontSize(BubbleSize)
                .FontColor(Colors.Black).LineHeight(1);
            layers.Layer().AlignCenter().AlignMiddle().Text(label ?? string.Empty)
                .FontSize(LabelFont).FontColor(Colors.Black).LineHeight(1);
        });
    }

    /// <summary>The filled bubble shown as the right way to mark.</summary>
    private void FilledBubble(IContainer container)
    {
        // Drawn with a different glyph from the same OMR font at bubble size, so it lines up with
        // the empty bubbles beside it.
        container.AlignCenter().AlignMiddle().Text("¢").FontFamily("OMR").FontSize(BubbleSize)
            .FontColor(Colors.Black).LineHeight(1);
    }

    /* ------------------------------------------------------------------ */
    /*  Labels and texts                                                  */
    /* ------------------------------------------------------------------ */

    private string SectionTitle(OmrSection section) => OmrSectionTitles.Resolve(template, section, language);

    private string[] OptionLabels(OmrSection section) => section.Kind switch
    {
        OmrSectionKind.TrueFalse => Text.TrueFalseLabels,
        OmrSectionKind.MultipleChoice or OmrSectionKind.Matching
            => Text.Letters.Take(Math.Clamp(section.OptionsPerQuestion == 0 ? 4 : section.OptionsPerQuestion, 2, Text.Letters.Length)).ToArray(),
        // Essay and Completion place one mark from an ordered score ladder.
        OmrSectionKind.Essay or OmrSectionKind.Completion => ScoreLabels(section),
        _ => Array.Empty<string>()
    };

    private string[] ScoreLabels(OmrSection section)
    {
        // A non-positive step becomes 1 and a non-positive mark total becomes 1, so the loop
        // always ends and yields at least two labels.
        var step = section.RatingStep <= 0 ? 1 : section.RatingStep;
        var end = section.Marks <= 0 ? 1 : section.Marks;
        var labels = new List<string>();
        // Example: 2 marks in steps of 0.5 give 0, 0.5, 1, 1.5 and 2. The small tolerance keeps
        // the top mark in the list if the running sum lands a hair above the total.
        for (decimal score = 0; score <= end + 0.0001m; score += step)
        {
            labels.Add(Score(score));
        }
        return labels.ToArray();
    }

    private string Score(decimal value)
    {
        // Whole values print without decimals ("2"); others print with up to two ("0.25", "1.5").
        // Both use invariant formatting so the separator does not depend on the machine.
        var text = value == decimal.Truncate(value)
            ? decimal.Truncate(value).ToString(CultureInfo.InvariantCulture)
            : value.ToString("0.##", CultureInfo.InvariantCulture);
        return Rtl ? ToArabicDigits(text) : text;
    }

    private string Digit(int value)
        => Rtl ? ToArabicDigits(value.ToString(CultureInfo.InvariantCulture)) : value.ToString(CultureInfo.InvariantCulture);

    private string SheetTitle()
    {
        // A teacher key uses its own title alone; student sheets join the title with whichever of
        // term, round and academic year are present, separated by em dashes.
        if (data.IsTeacherKey)
        {
            return Text.TeacherKeyTitle;
        }
        var parts = new List<string> { Text.StudentSheet };
        if (!string.IsNullOrWhiteSpace(data.Term))
        {
            parts.Add(data.Term);
        }
        if (!string.IsNullOrWhiteSpace(data.Round))
        {
            parts.Add(data.Round);
        }
        if (!string.IsNullOrWhiteSpace(data.AcademicYear))
        {
            // The year goes through Bidi.Ltr so it keeps its left-to-right order inside Arabic
            // text.
            parts.Add(Text.AcademicYear + " " + Bidi.Ltr(data.AcademicYear));
        }
        return string.Join(" — ", parts);
    }

    /// <summary>
    /// A single space stands in for a missing student name so the name band still has a line of
    /// text.
    /// </summary>
    private string StudentName() => data.IsTeacherKey ? (data.TeacherName ?? Text.TeacherKeyTitle) : (data.StudentName ?? " ");

    /// <summary>
    /// Teacher keys always carry the fixed OmrSheetData.TeacherKeyBarcode instead of a national ID.
    /// </summary>
    private string? BarcodeValue() =>
        data.IsTeacherKey ? OmrSheetData.TeacherKeyBarcode : data.NationalId;

    private string? GradeLine()
    {
        // Example: grade and enrollment kind present with no section print as "grade - kind".
        // Returns null when all three are blank.
        var parts = new[] { data.Grade, data.Section, data.EnrollmentKind }
            .Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        return parts.Length == 0 ? null : string.Join(" - ", parts);
    }

    private static string Line(int length) => new('.', length);

    private string? Number(int? value) => value is { } number ? Bidi.Number(number) : null;

    private string DayName()
    {
        // A caller-supplied label takes precedence over a name derived from the exam date.
        if (!string.IsNullOrWhiteSpace(data.DayLabel))
        {
            return data.DayLabel!;
        }
        if (data.ExamDate is not { } date)
        {
            return null!;
        }
        // English sheets print the DayOfWeek name; other languages print Arabic day names, with
        // the default branch covering Saturday.
        return language == OmrSheetLanguage.English
            ? date.DayOfWeek.ToString()
            : date.DayOfWeek switch
        {
            DayOfWeek.Sunday => "الأحد",
            DayOfWeek.Monday => "الاثنين",
            DayOfWeek.Tuesday => "الثلاثاء",
            DayOfWeek.Wednesday => "الأربعاء",
            DayOfWeek.Thursday => "الخميس",
            DayOfWeek.Friday => "الجمعة",
            _ => "السبت"
        };
    }

    /// <remarks>A caller-supplied <see cref="OmrSheetData.DateLabel"/> wins;
    /// otherwise the exam date prints as a Gregorian date.</remarks>
    private string DateText()
    {
        if (!string.IsNullOrWhiteSpace(data.DateLabel))
        {
            return Bidi.Ltr(data.DateLabel!);
        }
        return data.ExamDate is { } date ? Bidi.GregorianDate(date) : null!;
    }

    /// <summary>
    /// Label at its natural width, then an underlined value filling the rest. A null value prints a
    /// single space, so the ruled blank still shows.
    /// </summary>
    private void Field(IContainer container, string label, string? value)
    {
        container.Row(row =>
        {
            row.AutoItem().AlignBottom().PaddingLeft(3).Text(label).SemiBold().FontSize(BaseFont);
            row.RelativeItem().AlignBottom().BorderBottom(0.6f).BorderColor(RuleColor)
                .PaddingHorizontal(2).Text(value ?? " ").FontSize(BaseFont);
        });
    }

    /// <summary>
    /// Resolved again on each access from the sheet language, so every label follows the language
    /// set at construction.
    /// </summary>
    private OmrLabels Text => OmrSectionTitles.Labels(language);
}
