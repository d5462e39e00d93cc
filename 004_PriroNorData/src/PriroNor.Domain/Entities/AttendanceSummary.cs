/*
 * One person's attendance for one day, which the context indexes uniquely by device user number
 * and Date. Date is stored as yyyy-MM-dd text by the context's converter, so the index and date
 * ranges compare text in ISO order.
 */
using PriroNor.Domain.Enums;

namespace PriroNor.Domain.Entities;

/// <summary>حضور شخص في يوم: أول بصمة وآخرها والحالة المحسوبة منهما.</summary>
public class AttendanceSummary
{
    public long Id { get; set; }
    public int DeviceUserNumber { get; set; }
    public DateOnly Date { get; set; }
    public int? StudentId { get; set; }
    public Student? Student { get; set; }
    public string? PersonName { get; set; }
    public DateTime? CheckIn { get; set; }
    public DateTime? CheckOut { get; set; }
    public AttendanceStatus Status { get; set; }
    public int LateMinutes { get; set; }
    public int EarlyLeaveMinutes { get; set; }
    public int WorkMinutes { get; set; }
    public string? Notes { get; set; }
    public ClosureStatus Closure { get; set; }
    public DateTime? ModifiedAtUtc { get; set; }
}
