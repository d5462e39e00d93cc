/*
 * One run of pulling punches from a device: start and finish times, success flag, message, and
 * counts of total, new and updated records, with DeviceName stored beside the device link.
 */
namespace PriroNor.Domain.Entities;

public class SyncLog
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public BiometricDevice Device { get; set; } = null!;
    public string DeviceName { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public bool Succeeded { get; set; }
    public string? Message { get; set; }
    public int TotalRecords { get; set; }
    public int NewRecords { get; set; }
    public int UpdatedRecords { get; set; }
}
