/*
 * Two immutable records carry a student's details and one violation's details as form inputs;
 * every student field except Name defaults to null.
 */
using System;
using System.Collections.Generic;

namespace PriroNor.Reports.Documents.Behavior;

public sealed record FormStudent(
    string Name,
    string? NationalId = null,
    string? Stage = null,
    string? Grade = null,
    string? Classroom = null,
    string? GuardianName = null,
    string? GuardianPhone = null,
    DateOnly? BirthDate = null);

/// <summary>
/// Actions is the only optional violation field and stays null when omitted, which differs from an
/// empty list.
/// </summary>
public sealed record FormViolation(
    DateOnly OccurredOn,
    string DegreeTitle,
    int DegreeNumber,
    string TypeText,
    decimal Deduction,
    int ActionOrder,
    string ActionTitle,
    IReadOnlyList<string>? Actions = null);
