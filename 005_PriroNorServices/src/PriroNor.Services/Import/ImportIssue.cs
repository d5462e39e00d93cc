namespace PriroNor.Services.Import;

/// <summary>One problem the import hit, as shown to the registrar.</summary>
public sealed record ImportIssue(ImportSeverity Severity, string SheetName, int Row, string Message);

/// <summary>How serious a given problem is.</summary>
public enum ImportSeverity
{
    Info,
    Warning,
    Error,
}
