namespace PriroNor.Reports.Documents;

/// <summary>Narrow per-violation row: one per logged action.</summary>
public sealed record BehaviorReportRow(
    DateOnly OccurredOn,
    string? StudentName,
    string? NationalId,
    string? Grade,
    string? Classroom,
    string? DegreeTitle,
    string TypeText,
    int ActionOrder,
    string? ActionTitle,
    decimal Deduction,
    bool GuardianNotified);

/// <summary>One-line-per-student roll-up.</summary>
public sealed record BehaviorSummaryRow(
    string? StudentName,
    string? NationalId,
    string? Grade,
    string? Classroom,
    int Violations,
    decimal Deducted,
    decimal Awarded,
    decimal Total);
