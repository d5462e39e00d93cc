namespace PriroNor.Services.Import;

/// <summary>
/// Summary of a student currently marked as withdrawn.
/// </summary>
public sealed record WithdrawalCandidate(
    int StudentId,
    string NationalId,
    string FullName,
    string Grade,
    string Classroom,
    int AttendanceRecords,
    int Marks,
    DateTime? WithdrawnAtUtc = null)
{
    /// <summary>True if the student has any recorded attendance or marks.</summary>
    public bool HasHistory => AttendanceRecords > 0 || Marks > 0;
}
