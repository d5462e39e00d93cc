namespace PriroNor.Services.Import;

/// <summary>One row of a Noor export, as plain columns — before any value parsing.</summary>
public sealed class NoorStudentRow
{
    /// <summary>Index of the source row inside its sheet, for error reports.</summary>
    public int SourceRow { get; set; }

    public int Serial { get; set; }

    /// <summary>National id / Iqama number, kept exactly as Noor wrote it.</summary>
    public string NationalId { get; set; } = string.Empty;

    public string? PassportNumber { get; set; }

    public string FullNameArabic { get; set; } = string.Empty;

    public string? FullNameEnglish { get; set; }

    public string? Nationality { get; set; }

    public string? NationalityEnglish { get; set; }

    public string? IdType { get; set; }

    public string? IdSource { get; set; }

    public string? IdIssueDate { get; set; }

    /// <summary>Hijri birth date as text, exactly as the export printed it.</summary>
    public string? BirthDateHijri { get; set; }

    /// <summary>Gregorian birth date, when the export carries one.</summary>
    public DateOnly? BirthDateGregorian { get; set; }

    public string? EnrollmentStatus { get; set; }

    public string? RegistrationStatus { get; set; }

    public string? JoinDateHijri { get; set; }

    public decimal? PreviousAverage { get; set; }

    public string? Notes { get; set; }
}
