/*
 * Holds one student's attendance totals for a report period and derives their absence percentage.
 */
namespace PriroNor.Reports.Documents;

/// <summary>A student's absence and lateness for a period.</summary>
public sealed record AbsenceFollowUpRow(
    string Name,
    string NationalId,
    string Grade,
    string Classroom,
    string GuardianPhone,
    int RecordedDays,
    int AbsentDays,
    int ExcusedDays,
    int LateDays,
    int TotalLateMinutes,
    DateOnly? LastAbsence)
{
    /// <summary>
    /// Gives the absence percentage, e.g. 3 absent of 12 recorded is 25.0; with zero recorded days
    /// it returns 0 instead of dividing by zero.
    /// </summary>
    public double AbsenceRate => RecordedDays == 0 ? 0 : (double)AbsentDays / RecordedDays * 100.0;
}
