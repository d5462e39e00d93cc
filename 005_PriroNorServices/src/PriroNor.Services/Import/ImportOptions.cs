namespace PriroNor.Services.Import;

/// <summary>
/// A school registered to this directorate, supplied for ministry-number resolution.
/// </summary>
public sealed record LicensedSchool(string MinistryNumber, string Name, int LocalId = 0);

/// <summary>Knobs for one import run. All carry defaults.</summary>
public sealed class ImportOptions
{
    /// <summary>
    /// When true, students already in the database that the imported file no longer lists are
    /// marked withdrawn. Off by default.
    /// </summary>
    public bool WithdrawMissing { get; set; }

    /// <summary>The school the import is performed on.</summary>
    public int SchoolId { get; set; }

    /// <summary>Every school the licensed directorate may hold students for, supplied by the caller.</summary>
    public IReadOnlyCollection<LicensedSchool> LicensedSchools { get; set; } =
        Array.Empty<LicensedSchool>();

    /// <summary>
    /// When set, the ministry number the registrar selected for the import, instead of
    /// resolving the school by name.
    /// </summary>
    public string? AssignToMinistryNumber { get; set; }
}
