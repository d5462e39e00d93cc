using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// The data a behavior-form document prints.
/// </summary>
public sealed class BehaviorFormPayload
{
    /// <summary>The student the form is about. Null outside a student form.</summary>
    public FormStudent? Student { get; init; }

    /// <summary>What is being recorded. Null where the form is about the student alone.</summary>
    public FormViolation? Violation { get; init; }

    /// <summary>Rows for the distinguished-students form.</summary>
    public IReadOnlyList<DistinguishedRow> Distinguished { get; init; }

    /// <summary>Rows for the violations-record form.</summary>
    public IReadOnlyList<ViolationRecordRow> Violations { get; init; }

    /// <summary>Rows for the compensation-submission form.</summary>
    public IReadOnlyList<CompensationRow> Compensations { get; init; }

    /// <summary>Meeting date.</summary>
    public DateOnly? MeetingDate { get; init; }

    /// <summary>Purpose line of the form.</summary>
    public string? Purpose { get; init; }

    /// <summary>Subject line.</summary>
    public string? Subject { get; init; }

    /// <summary>The student's grade.</summary>
    public string? Grade { get; init; }

    /// <summary>Days absent, for the absence procedure forms.</summary>
    public int AbsentDays { get; init; }

    /// <summary>First day of the absence, for the absence procedure forms.</summary>
    public DateOnly? AbsentSince { get; init; }

    /// <summary>Location, where the form asks for one.</summary>
    public string? Place { get; init; }
}
