/*
 * One raw punch pulled from a biometric device, tied to that device and optionally to a student.
 * The context's unique index on device, device user number and punch time rejects a second copy of
 * the same punch.
 */
using PriroNor.Domain.Enums;

namespace PriroNor.Domain.Entities;

/// <summary>بصمة واحدة كما سحبت من الجهاز.</summary>
public class AttendanceRecord
{
    public long Id { get; set; }
    public int DeviceId { get; set; }
    public BiometricDevice Device { get; set; } = null!;
    public int? StudentId { get; set; }
    public Student? Student { get; set; }
    public int DeviceUserNumber { get; set; }
    public string? PersonName { get; set; }
    public DateTime PunchTime { get; set; }
    public PunchType PunchType { get; set; }
    public VerifyMode VerifyMode { get; set; }
    public AttendanceSource Source { get; set; }
    public int WorkCode { get; set; }
}
