using PriroNor.Domain.Abstractions;
using PriroNor.Reports.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports;

/// <summary>
/// Renders report documents to PDF: to a file the user chose, or to a temporary file for the preview.
/// </summary>
public sealed class ReportService
{
    /// <summary>The font files the reports draw with (shown on the settings page).</summary>
    public static IEnumerable<string> RegisteredFonts => ReportFonts.Files;

    public Result<string> GenerateToFile(IDocument document, string path)
    {
        try
        {
            document.GeneratePdf(path);
            return Result<string>.Success(path);
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"تعذّر توليد ملف PDF: {ex.Message}");
        }
    }

    /// <summary>Renders into the temp folder under a name taken from the title; returns the file's path.</summary>
    public Result<string> GenerateForPreview(IDocument document, string title)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' });
        var name = invalid.Aggregate(title, (text, c) => text.Replace(c, '-'));
        var folder = Path.Combine(Path.GetTempPath(), "PriroNor");
        Directory.CreateDirectory(folder);
        return GenerateToFile(document, Path.Combine(folder, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf"));
    }
}
