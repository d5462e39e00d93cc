/*
 * Holds one person's daily attendance rows and derives totals from them, recomputed from Days on
 * every access.
 */
using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents;

public sealed record AttendanceDetailDay(
    DateOnly Date,
    string DayName,
    DateTime? CheckIn,
    DateTime? CheckOut,
    AttendanceStatus Status,
    int LateMinutes,
    int EarlyLeaveMinutes,
    int WorkMinutes,
    string Notes);

public sealed record AttendanceDetailPerson(
    string Name,
    string NationalId,
    string Grade,
    string Classroom,
    IReadOnlyList<AttendanceDetailDay> Days)
{
    public int Count(AttendanceStatus status) => Days.Count(d => d.Status == status);
    public int TotalLateMinutes => Days.Sum(d => d.LateMinutes);
    public int TotalEarlyMinutes => Days.Sum(d => d.EarlyLeaveMinutes);
    /// <summary>
    /// Present and Late both count as attended, so 18 such days out of 20 gives 90. An empty list
    /// returns 0 instead of dividing by zero.
    /// </summary>
    public double AttendanceRate =>
        Days.Count == 0 ? 0 :
        (double)Days.Count(d => d.Status == AttendanceStatus.Present ||
                                d.Status == AttendanceStatus.Late) / Days.Count * 100;
}
