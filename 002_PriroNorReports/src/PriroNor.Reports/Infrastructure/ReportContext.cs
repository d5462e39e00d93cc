namespace PriroNor.Reports.Infrastructure;

/// <summary>
/// What every report prints in its header and footer: the school, the title and who printed it.
/// </summary>
public sealed class ReportContext
{
    public string SchoolName { get; init; } = string.Empty;
    public string? Directorate { get; init; }
    public string? MinistryNumber { get; init; }
    public string? AcademicYear { get; init; }
    public byte[]? Logo { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Subtitle { get; init; }
    public bool ShowHijriDate { get; init; }
    public string? PrintedBy { get; init; }
    public DateTime PrintedAt { get; init; } = DateTime.Now;
}
