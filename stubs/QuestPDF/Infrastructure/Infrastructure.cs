// Stands in for QuestPDF.Infrastructure: the document, container, metadata, colour, unit and text-style types the reports use.
using QuestPDF.Elements;

namespace QuestPDF.Infrastructure;

public interface IDocument
{
    DocumentMetadata GetMetadata();
    void Compose(IDocumentContainer container);
}

public interface IDocumentContainer
{
    void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
}

/// <summary>A slot that takes exactly one element.</summary>
public interface IContainer
{
}

public interface ITableCellContainer : IContainer
{
}

public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Creator { get; set; }
    public DateTimeOffset CreationDate { get; set; } = DateTimeOffset.Now;
}

/// <summary>
/// This stub has only Point; QuestPDF's Unit also has inches, centimetres, millimetres and others.
/// </summary>
public enum Unit
{
    Point
}

/// <summary>An ARGB colour, written as "#RRGGBB", "#AARRGGBB" or "#RGB".</summary>
public readonly struct Color
{
    internal uint Argb { get; }

    private Color(uint argb) => Argb = argb;

    public static implicit operator Color(string hex)
    {
        var value = (hex ?? "").Trim().TrimStart('#');
        // This stub expands three digits and adds opaque alpha to six, but rejects the four-digit
        // "#ARGB" form that QuestPDF accepts.
        if (value.Length == 3)
            value = string.Concat(value.Select(c => new string(c, 2)));
        if (value.Length == 6)
            value = "FF" + value;
        if (value.Length != 8 || !uint.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out var argb))
            throw new ArgumentException($"Invalid colour '{hex}'.", nameof(hex));
        return new Color(argb);
    }
}

/// <summary>An immutable set of text properties; unset ones come from the enclosing default.</summary>
public sealed class TextStyle
{
    internal string? Family { get; private init; }
    internal float? Size { get; private init; }
    internal Color? Colour { get; private init; }
    internal int? Weight { get; private init; }
    internal float? Height { get; private init; }
    internal float? Words { get; private init; }
    internal float? Letters { get; private init; }

    internal static readonly TextStyle Empty = new();

    internal static readonly TextStyle Default = new()
    {
        Size = 12, Colour = "#000000", Weight = 400, Words = 0, Letters = 0
    };

    public TextStyle FontFamily(string family) => With(new() { Family = family });
    public TextStyle FontSize(float size) => With(new() { Size = size });
    public TextStyle FontColor(Color color) => With(new() { Colour = color });
    public TextStyle WordSpacing(float spacing) => With(new() { Words = spacing });
    public TextStyle LineHeight(float factor) => With(new() { Height = factor });

    internal TextStyle WithWeight(int weight) => With(new() { Weight = weight });
    internal TextStyle WithLetterSpacing(float spacing) => With(new() { Letters = spacing });

    /// <summary>This style's set properties over <paramref name="parent"/>.</summary>
    internal TextStyle Over(TextStyle parent) => parent.With(this);

    private TextStyle With(TextStyle top) => new()
    {
        Family = top.Family ?? Family,
        Size = top.Size ?? Size,
        Colour = top.Colour ?? Colour,
        Weight = top.Weight ?? Weight,
        Height = top.Height ?? Height,
        Words = top.Words ?? Words,
        Letters = top.Letters ?? Letters
    };
}
