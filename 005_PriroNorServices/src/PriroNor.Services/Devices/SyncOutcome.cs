namespace PriroNor.Services.Devices;

public sealed class SyncOutcome
{
    public int DeviceId { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public int FetchedRecords { get; set; }
    public int NewRecords { get; set; }
    public int DuplicateRecords { get; set; }
    public int UnmatchedUsers { get; set; }
    public int SummariesCreated { get; set; }
    public int SummariesUpdated { get; set; }

    /// <summary>سجلات محسوبة في أيام مقفلة — لم تُمسّ.</summary>
    public int SummariesSkippedClosed { get; set; }

    public List<string> Notes { get; } = new();

    /// <summary>تحذير السعة التخزينية إن كان الجهاز قريباً من حدّ التسجيلات (null = لا تحذير).</summary>
    public string? CapacityWarning { get; set; }
}
