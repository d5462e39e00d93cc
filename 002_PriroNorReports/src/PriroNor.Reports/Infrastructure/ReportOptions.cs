using PriroNor.Domain.Enums;
using QuestPDF.Helpers;

namespace PriroNor.Reports.Infrastructure;

/// <summary>Print options chosen on the reports page: paper, orientation and what to include.</summary>
public sealed class ReportOptions
{
    public ReportPaperSize PaperSize { get; init; } = ReportPaperSize.A4;
    public ReportOrientation Orientation { get; init; } = ReportOrientation.Portrait;
    public bool IncludePhotos { get; init; }
    public bool IncludeSignature { get; init; } = true;
    public bool IsArabic { get; init; } = true;
    public float BaseFontSize { get; init; } = 9f;

    /// <summary>A4 or A5 (any smaller paper prints as A5), turned for landscape.</summary>
    public PageSize ResolvePageSize()
    {
        var page = PaperSize == ReportPaperSize.A4 ? PageSizes.A4 : PageSizes.A5;
        return Orientation == ReportOrientation.Landscape ? page.Landscape() : page;
    }
}
