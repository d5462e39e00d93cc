/*
 * Lays out school report PDFs with QuestPDF, leaving each report's main content to a subclass
 * through ComposeBody. Compose is the entry point QuestPDF calls. It registers fonts, then defines
 * one page with size, margins, text direction and a default text style, and attaches the header,
 * body and footer. The header and footer repeat on each page. Context supplies what is printed:
 * title, school details, date, logo and printer name. Options controls the layout: paper size,
 * language, base font size and the signature block. Subclasses can add content through the header
 * and footer hooks, and they style table cells with the protected cell helpers.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Infrastructure;

/// <summary>
/// Shared Arabic layout pipeline for every report document.
/// </summary>
public abstract class SchoolReportDocument : IDocument
{
    protected ReportContext Context { get; }
    protected ReportOptions Options { get; }

    protected SchoolReportDocument(ReportContext context, ReportOptions options)
    {
        Context = context;
        Options = options;
    }

    /// <summary>
    /// Subclasses render the report's main content here. It receives the page content area after 8
    /// points of vertical padding, and QuestPDF spreads it across pages between the repeated header
    /// and footer.
    /// </summary>
    protected abstract void ComposeBody(IContainer container);

    /// <summary>
    /// Subject falls back to Title when Subtitle is null. CreationDate uses the same PrintedAt
    /// value that the header prints as the date.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = Context.Title,
        Author = Context.SchoolName,
        Subject = Context.Subtitle ?? Context.Title,
        Creator = "PriroNor",
        CreationDate = Context.PrintedAt
    };

    public void Compose(IDocumentContainer container)
    {
        // Runs before the page is defined, so fonts are registered ahead of any text layout.
        ReportFonts.EnsureRegistered();
        container.Page(page =>
        {
            page.Size(Options.ResolvePageSize());
            // A4 pages get 22-point margins, and every other paper size gets 14 points.
            page.Margin(Options.PaperSize == ReportPaperSize.A4 ? 22 : 14, Unit.Point);
            page.PageColor(Colors.White);
            // Only Arabic output flips the page to right-to-left. Otherwise rows lay out left to
            // right, which swaps the sides of the school column and the date column.
            if (Options.IsArabic) page.ContentFromRightToLeft();
            // Every Text call on the page inherits this style unless it overrides it. Subclasses
            // can change the word spacing by overriding WordSpacing.
            page.DefaultTextStyle(x => x
                .FontFamily("Sakkal Majalla")
                .FontSize(Options.BaseFontSize)
                .FontColor("#1A1F26")
                .WordSpacing(WordSpacing)
                .LineHeight(1.25f));

            page.Header().Element(ComposeHeader);
            page.Content().PaddingVertical(8).Element(ComposeBody);
            page.Footer().Element(ComposeFooter);
        });
    }

    /// <summary>Word spacing applied to the page's default text style.</summary>
    protected virtual float WordSpacing => 0.1f;

    /// <summary>Hook for report-specific header stats rendered under the subtitle.</summary>
    protected virtual void ComposeHeaderExtras(IContainer container) => container.Height(0);

    /// <summary>Hook for report-specific footer content above signatures.</summary>
    protected virtual void ComposeFooterExtras(IContainer container) => container.Height(0);

    /// <summary>
    /// Builds a three-part row (school lines, a fixed 56-point logo slot, date lines), then the
    /// title and optional subtitle between two rules, then the report's extras.
    /// </summary>
    private void ComposeHeader(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem(1).Column(side =>
                {
                    side.Item().Text("المملكة العربية السعودية").FontSize(Options.BaseFontSize - 0.5f).FontColor(ReportTheme.Muted);
                    side.Item().Text("وزارة التعليم").FontSize(Options.BaseFontSize - 0.5f).FontColor(ReportTheme.Muted);
                    if (!string.IsNullOrWhiteSpace(Context.Directorate))
                        side.Item().Text(Context.Directorate).FontSize(Options.BaseFontSize - 0.5f).FontColor(ReportTheme.Muted);
                    side.Item().Text(Context.SchoolName).FontSize(Options.BaseFontSize).SemiBold();
                });

                // Without logo bytes, an empty 48-point-high box keeps the header height and
                // column widths the same as when a logo is present.
                row.ConstantItem(56).AlignCenter().AlignMiddle().Element(logo =>
                {
                    if (Context.Logo is { Length: > 0 })
                        logo.Height(48).Image(Context.Logo).FitArea();
                    else
                        logo.Height(48);
                });

                // Each optional line is skipped when its value is blank. The Hijri date appears
                // only when ShowHijriDate is set.
                row.RelativeItem(1).AlignRight().Column(side =>
                {
                    if (!string.IsNullOrWhiteSpace(Context.AcademicYear))
                        side.Item().Text("العام الدراسي: " + Bidi.Ltr(Context.AcademicYear))
                            .FontSize(Options.BaseFontSize - 0.5f).FontColor(ReportTheme.Muted);
                    side.Item().Text("التاريخ: " + Bidi.GregorianDate(Context.PrintedAt))
                        .FontSize(Options.BaseFontSize - 0.5f).FontColor(ReportTheme.Muted);
                    if (Context.ShowHijriDate)
                        side.Item().Text("الموافق: " + Bidi.HijriDate(Context.PrintedAt) + " هـ")
                            .FontSize(Options.BaseFontSize - 0.5f).FontColor(ReportTheme.Muted);
                    if (!string.IsNullOrWhiteSpace(Context.MinistryNumber))
                        side.Item().Text("الرقم الإحصائي: " + Bidi.Ltr(Context.MinistryNumber))
                            .FontSize(Options.BaseFontSize - 0.5f).FontColor(ReportTheme.Muted);
                });
            });

            column.Item().PaddingTop(6).LineHorizontal(1).LineColor(ReportTheme.Line);
            column.Item().PaddingTop(6).AlignCenter().Text(Context.Title)
                .Bold().FontSize(Options.BaseFontSize + 4f).WordSpacing(0.25f).FontColor("#0E6B5C");
            if (!string.IsNullOrWhiteSpace(Context.Subtitle))
                column.Item().AlignCenter().Text(Context.Subtitle)
                    .FontSize(Options.BaseFontSize).FontColor(ReportTheme.Muted);
            column.Item().PaddingTop(6).LineHorizontal(1).LineColor(ReportTheme.Line);

            // The extras sit below the second rule. The default hook renders a zero-height
            // element, so it adds nothing.
            column.Item().Element(ComposeHeaderExtras);
        });
    }

    /// <summary>
    /// Stacks the footer extras, the optional signature row, a rule, and finally the page-number
    /// and printer row.
    /// </summary>
    private void ComposeFooter(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().Element(ComposeFooterExtras);

            if (Options.IncludeSignature)
            {
                column.Item().PaddingBottom(10).Row(row =>
                {
                    row.RelativeItem().AlignCenter().Width(150).Column(c =>
                    {
                        c.Item().AlignCenter().Text("مدير المدرسة").FontSize(Options.BaseFontSize - 0.5f);
                        c.Item().PaddingTop(20).LineHorizontal(0.8f).LineColor(ReportTheme.Line);
                    });

                    row.ConstantItem(30);

                    row.RelativeItem().AlignCenter().Width(150).Column(c =>
                    {
                        c.Item().AlignCenter().Text("المعدّ").FontSize(Options.BaseFontSize - 0.5f);
                        c.Item().PaddingTop(20).LineHorizontal(0.8f).LineColor(ReportTheme.Line);
                    });
                });
            }

            column.Item().LineHorizontal(0.8f).LineColor(ReportTheme.Line);
            column.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem().Text(text =>
                {
                    // This span-level style also applies to the current-page and total-page
                    // placeholders.
                    text.DefaultTextStyle(x => x.FontSize(Options.BaseFontSize - 1.5f).FontColor(ReportTheme.Muted));
                    text.Span("صفحة ");
                    text.CurrentPageNumber();
                    text.Span(" من ");
                    text.TotalPages();
                });
                // The printer's name is appended only when PrintedBy is not blank.
                row.RelativeItem().AlignRight().Text(string.IsNullOrWhiteSpace(Context.PrintedBy) ? "رصد نور" : $"رصد نور — {Context.PrintedBy}")
                    .FontSize(Options.BaseFontSize - 1.5f).FontColor(ReportTheme.Muted);
            });
        });
    }

    /// <summary>
    /// Returns the styled container so callers can chain content after it. Header cells are shaded,
    /// given a 1-point bottom border and centered on both axes.
    /// </summary>
    protected IContainer HeaderCell(IContainer container) =>
        container.Background("#E3F2EF").BorderBottom(1).BorderColor(ReportTheme.Line)
            .PaddingVertical(4).PaddingHorizontal(3).AlignCenter().AlignMiddle();

    /// <summary>
    /// Zebra striping: an odd rowIndex gets a light gray background and an even one white, e.g.
    /// rows 0, 1, 2 are white, gray, white. No horizontal alignment is set, so callers choose it.
    /// </summary>
    protected IContainer BodyCell(IContainer container, int rowIndex) =>
        container.Background(rowIndex % 2 == 1 ? "#F7F9FA" : Colors.White)
            .BorderBottom(0.5f).BorderColor(ReportTheme.Line)
            .PaddingVertical(3).PaddingHorizontal(3).AlignMiddle();

    /// <summary>
    /// Uses the same border and padding as BodyCell but with a caller-chosen background, and
    /// centers content on both axes.
    /// </summary>
    protected IContainer ColoredCell(IContainer container, string background) =>
        container.Background(background).BorderBottom(0.5f).BorderColor(ReportTheme.Line)
            .PaddingVertical(3).PaddingHorizontal(3).AlignCenter().AlignMiddle();
}
