// Stands in for QuestPDF.Helpers: the colours and page sizes the reports use.
namespace QuestPDF.Helpers;

/// <summary>
/// This stub has only white and black; QuestPDF's Colors holds a full named palette.
/// </summary>
public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";
}

public sealed class PageSize(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;
}

public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
    public static PageSize A5 => new(419.53f, 595.28f);
}

public static class PageSizeExtensions
{
    public static PageSize Landscape(this PageSize size) => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
}
