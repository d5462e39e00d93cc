using PriroNor.Domain.Entities;

namespace PriroNor.Services.Behavior;

/// <summary>
/// A single projection of a violation entry joined with its student and degree.
/// </summary>
public sealed record ViolationRow(
    long Id,
    int StudentId,
    string StudentName,
    string NationalId,
    DateOnly OccurredOn,
    string DegreeTitle,
    int DegreeNumber,
    string TypeText,
    int ActionOrder,
    string ActionTitle,
    decimal Deduction,
    bool GuardianNotified,
    string? Notes,
    bool ActionExecuted,
    bool ReferredToCounsellor,
    string? AttachmentPath);

/// <summary>
/// Preview of applying the next remedial action in a step (before recording). It does not modify
/// anything — it simply tells the student's next action and matching deduction.
/// </summary>
public sealed record EscalationPreview(
    int ActionOrder,
    int PreviousCount,
    RemedialAction Action,
    decimal Deduction,
    bool IsLastAction);

/// <summary>
/// Result of a batch recording: the students that were recorded and the ones rejected with a reason,
/// grouped under one batch id.
/// </summary>
public sealed record BatchOutcome(Guid BatchId)
{
    public List<int> Recorded { get; } = [];
    public List<(int StudentId, string Reason)> Rejected { get; } = [];
}

/// <summary>An absence alert: a student with enough absences in the period.</summary>
public sealed record AbsenceAlert(
    int StudentId,
    string Name,
    string NationalId,
    string Classroom,
    string GuardianPhone,
    int AbsentDays,
    DateOnly LastAbsence);
