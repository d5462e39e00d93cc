// Stands in for QuestPDF's container extension methods (QuestPDF.Fluent): each puts one element into the slot
// and returns the slot of its content.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    internal static T Place<T>(this IContainer container, T element) where T : Element
    {
        var slot = (Container)container;
        if (slot.Child is not null)
            throw new InvalidOperationException("A container takes only one child element.");
        slot.Child = element;
        return element;
    }

    private static IContainer Wrap(this IContainer container, Wrapper element) => container.Place(element).Slot;

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        container.Place(descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        container.Place(descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        container.Place(descriptor.Table);
    }

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler)
    {
        var descriptor = new LayersDescriptor();
        handler(descriptor);
        container.Place(descriptor.Layers);
    }

    /// <summary>
    /// These padding calls take points only; in QuestPDF the padding, border, width and height
    /// calls also accept a unit.
    /// </summary>
    public static IContainer Padding(this IContainer container, float value) => container.Pad(value, value, value, value);
    public static IContainer PaddingHorizontal(this IContainer container, float value) => container.Pad(value, 0, value, 0);
    public static IContainer PaddingVertical(this IContainer container, float value) => container.Pad(0, value, 0, value);
    public static IContainer PaddingTop(this IContainer container, float value) => container.Pad(0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer container, float value) => container.Pad(0, 0, 0, value);
    public static IContainer PaddingLeft(this IContainer container, float value) => container.Pad(value, 0, 0, 0);
    public static IContainer PaddingRight(this IContainer container, float value) => container.Pad(0, 0, value, 0);

    private static IContainer Pad(this IContainer container, float left, float top, float right, float bottom) =>
        container.Wrap(new Padding { Left = left, Top = top, Right = right, Bottom = bottom });

    public static IContainer Border(this IContainer container, float value) => container.Edges(value, value, value, value);
    public static IContainer BorderTop(this IContainer container, float value) => container.Edges(null, value, null, null);
    public static IContainer BorderBottom(this IContainer container, float value) => container.Edges(null, null, null, value);
    public static IContainer BorderLeft(this IContainer container, float value) => container.Edges(value, null, null, null);
    public static IContainer BorderRight(this IContainer container, float value) => container.Edges(null, null, value, null);

    /// <summary>Border calls in a row set the sides of one border element.</summary>
    private static IContainer Edges(this IContainer container, float? left, float? top, float? right, float? bottom)
    {
        var border = ((Container)container).Owner as Border;
        if (border is null)
            container = container.Wrap(border = new Border());
        border.Left = left ?? border.Left;
        border.Top = top ?? border.Top;
        border.Right = right ?? border.Right;
        border.Bottom = bottom ?? border.Bottom;
        return container;
    }

    public static IContainer BorderColor(this IContainer container, Color color)
    {
        var border = ((Container)container).Owner as Border;
        if (border is null)
            container = container.Wrap(border = new Border());
        border.Color = color;
        return container;
    }

    public static IContainer Background(this IContainer container, Color color) => container.Wrap(new Background { Color = color });

    /// <summary>
    /// This stub has no AlignLeft or AlignTop, both of which QuestPDF offers.
    /// </summary>
    public static IContainer AlignCenter(this IContainer container) => container.Wrap(new Alignment { Horizontal = 0.5f });
    public static IContainer AlignRight(this IContainer container) => container.Wrap(new Alignment { Horizontal = 1 });
    public static IContainer AlignMiddle(this IContainer container) => container.Wrap(new Alignment { Vertical = 0.5f });
    public static IContainer AlignBottom(this IContainer container) => container.Wrap(new Alignment { Vertical = 1 });

    public static IContainer Width(this IContainer container, float value) => container.Wrap(new Constrained { MinWidth = value, MaxWidth = value });
    public static IContainer MaxWidth(this IContainer container, float value) => container.Wrap(new Constrained { MaxWidth = value });
    public static IContainer Height(this IContainer container, float value) => container.Wrap(new Constrained { MinHeight = value, MaxHeight = value });
    public static IContainer MinHeight(this IContainer container, float value) => container.Wrap(new Constrained { MinHeight = value });

    public static IContainer ContentFromRightToLeft(this IContainer container) => container.Wrap(new Direction { RightToLeft = true });
    public static IContainer ContentFromLeftToRight(this IContainer container) => container.Wrap(new Direction { RightToLeft = false });

    public static IContainer RotateLeft(this IContainer container) => container.Wrap(new RotateLeft());

    public static void PageBreak(this IContainer container) => container.Place(new PageBreak());

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
        new(container.Place(new Line { Thickness = thickness }));

    public static ImageDescriptor Image(this IContainer container, byte[] data) =>
        new(container.Place(new Image(data)));

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        var span = descriptor.Span(text);
        container.Place(descriptor.Block);
        return span;
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        container.Place(descriptor.Block);
    }
}
