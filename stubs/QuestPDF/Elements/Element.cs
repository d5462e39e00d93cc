// Stands in for QuestPDF's layout elements: the base every element of the tree derives from.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal readonly record struct Size(float Width, float Height);

internal enum Fit { Wrap, Partial, Full }

/// <summary>What an element can place in a space: nothing (wrap to the next page), a part, or all of it.</summary>
internal readonly record struct SpacePlan(Fit Kind, float Width, float Height)
{
    public const float Epsilon = 0.01f;
    public static SpacePlan Wrap => new(Fit.Wrap, 0, 0);
    public static SpacePlan Full(float width, float height) => new(Fit.Full, width, height);
    public static SpacePlan Partial(float width, float height) => new(Fit.Partial, width, height);
    public bool IsWrap => Kind == Fit.Wrap;
}

/// <summary>The page being laid out; without a canvas the layout only counts pages.</summary>
internal sealed class PageContext(SKCanvas? canvas, int pageNumber, int totalPages)
{
    public SKCanvas? Canvas { get; } = canvas;
    public int PageNumber { get; } = pageNumber;
    public int TotalPages { get; } = totalPages;

    /// <summary>Set when nothing fits an empty page: elements then place at least one unit, overflowing.</summary>
    public bool Force { get; set; }

    /// <summary>Stands for an unbounded height when measuring natural sizes.</summary>
    public const float Unbounded = 1_000_000f;

    public void At(float x, float y, Action draw)
    {
        if (Canvas is null)
        {
            draw();
            return;
        }
        Canvas.Save();
        Canvas.Translate(x, y);
        draw();
        Canvas.Restore();
    }

    public void Fill(SKRect rect, Color color)
    {
        if (Canvas is null || rect.Width <= 0 || rect.Height <= 0)
            return;
        using var paint = new SKPaint { Color = new SKColor(color.Argb), Style = SKPaintStyle.Fill, IsAntialias = true };
        Canvas.DrawRect(rect, paint);
    }
}

/// <summary>
/// An element measures what it can place in a space, then draws exactly that and remembers its progress,
/// so the next page continues where this one stopped.
/// </summary>
internal abstract class Element
{
    protected bool Rtl { get; private set; }

    internal virtual IEnumerable<Element> Children => [];

    internal virtual void Prepare(bool rtl, TextStyle style)
    {
        Rtl = rtl;
        foreach (var child in Children)
            child.Prepare(rtl, style);
    }

    /// <summary>Forgets progress, for content drawn again on every page (header, footer, table header).</summary>
    internal virtual void Reset()
    {
        foreach (var child in Children)
            child.Reset();
    }

    internal abstract SpacePlan Measure(Size space, PageContext context);

    internal abstract void Draw(Size space, PageContext context);
}

internal class Container : Element, ITableCellContainer
{
    internal Element? Owner { get; init; }
    internal Element? Child { get; set; }

    internal override IEnumerable<Element> Children => Child is null ? [] : [Child];

    internal override SpacePlan Measure(Size space, PageContext context) =>
        Child?.Measure(space, context) ?? SpacePlan.Full(0, 0);

    internal override void Draw(Size space, PageContext context) => Child?.Draw(space, context);
}

/// <summary>An element with one slot for its content.</summary>
internal abstract class Wrapper : Element
{
    protected Wrapper() => Slot = new Container { Owner = this };

    internal Container Slot { get; }

    internal override IEnumerable<Element> Children => [Slot];
}
