namespace PriroNor.Services.Import;

/// <summary>
/// Everything one import did, rolled up into the numbers a registrar reads first.
/// </summary>
public sealed class ImportSummary
{
    public int SheetsProcessed { get; set; }
    public int SheetsSkipped { get; set; }
    public int StudentsInserted { get; set; }
    public int StudentsUpdated { get; set; }
    public int RowsSkipped { get; set; }

    /// <summary>Sheets whose columns did not sit where the layout expects them.</summary>
    public List<string> SheetsWithShiftedLayout { get; } = [];

    /// <summary>School names in the export that the Ministry licence does not carry.</summary>
    public List<string> RejectedSchools { get; } = [];

    public List<ImportIssue> Issues { get; } = [];

    /// <summary>national_id of every row the import recorded as imported.</summary>
    public HashSet<string> ImportedNationalIds { get; } =
        new(StringComparer.Ordinal);

    /// <summary><c>schools.id</c> of every school this import touched.</summary>
    public HashSet<int> TouchedSchoolIds { get; } = [];

    public bool HasErrors => Issues.Exists(i => i.Severity == ImportSeverity.Error);

    public void AddError(string sheet, int row, string message) =>
        Issues.Add(new(ImportSeverity.Error, sheet, row, message));

    public void AddWarning(string sheet, int row, string message) =>
        Issues.Add(new(ImportSeverity.Warning, sheet, row, message));

    /// <summary>School identity read from the export.</summary>
    public string? SchoolName { get; set; }
    public string? Directorate { get; set; }
    public string? AcademicYear { get; set; }

    /// <summary>Schools whose reported name was renamed to its licensed name before import.</summary>
    public List<string> RenamedSchools { get; } = [];

    /// <summary>Schools imported under a ministry number the registrar selected.</summary>
    public List<string> ManuallyAssignedSchools { get; } = [];

    /// <summary>Schools whose reported name could not be matched to a single licensed school.</summary>
    public List<string> AmbiguousSchools { get; } = [];
}
