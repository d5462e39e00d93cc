using System;

namespace PriroNor.Reports.Documents.Omr;

/// <summary>
///     The data printed on an <see cref="OmrSheetTemplate"/>.
/// </summary>
public sealed class OmrSheetData
{
    /// <summary>The code printed on a teacher (مشرف) key sheet.</summary>
    public const string TeacherKeyBarcode = "0000000000";

    /// <summary>School name.</summary>
    public string? SchoolName { get; init; }

    /// <summary>Student full name.</summary>
    public string? StudentName { get; init; }

    public string? NationalId { get; init; }

    public int? SeatNumber { get; init; }

    public string? Grade { get; init; }

    public string? Classroom { get; init; }

    public string? Section { get; init; }

    public string? CommitteeName { get; init; }

    public string? CommitteeRoom { get; init; }

    public string? Subject { get; init; }

    /// <summary>Enrollment kind label ("جديد"/"تحويل").</summary>
    public string? EnrollmentKind { get; init; }

    public string? Term { get; init; }

    public string? Round { get; init; }

    public DateOnly? ExamDate { get; init; }

    public string? DayLabel { get; init; }

    public string? DateLabel { get; init; }

    public string? CourseNumber { get; init; }

    /// <summary>School logo.</summary>
    public byte[]? Logo { get; init; }

    public string? Directorate { get; init; }

    public string? AcademicYear { get; init; }

    /// <summary>Teacher name on a key sheet.</summary>
    public string? TeacherName { get; init; }

    public bool IsTeacherKey { get; init; }

    public int FormNumber { get; init; } = 1;

    /// <summary>Design artwork printed on the sheet.</summary>
    public byte[]? DesignImage { get; init; }
}
