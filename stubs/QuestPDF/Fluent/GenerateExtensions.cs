// Stands in for QuestPDF's GeneratePdf extensions: renders a document to a PDF file or stream.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

public static class GenerateExtensions
{
    public static void GeneratePdf(this IDocument document, string filePath)
    {
        using var stream = File.Create(filePath);
        document.GeneratePdf(stream);
    }

    public static void GeneratePdf(this IDocument document, Stream stream) => DocumentRenderer.Render(document, stream);
}
