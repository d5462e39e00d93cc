namespace PriroNor.Services;

/// <summary>
/// سطر معلم لعرضه فى الجدول — فيه عدد تكليفاته وإجمالى حصصه.
/// </summary>
public sealed record TeacherRow(
    int Id,
    string CivilId,
    string FullName,
    string? JobTitle,
    string? Phone,
    string? Email,
    bool IsActive,
    int AssignmentCount,
    int WeeklyPeriods);
