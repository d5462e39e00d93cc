// Stands in for QuestPDF's page and document-container API: page size, margins, colour, direction, default text style, slots.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float Margins { get; private set; }
    internal Color Background { get; private set; } = Colors.White;
    internal bool Rtl { get; private set; }
    internal TextStyle TextStyle { get; private set; } = TextStyle.Empty;
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    /// <summary>
    /// The unit argument is ignored and the value is always taken as points, whereas QuestPDF
    /// converts it from the given unit.
    /// </summary>
    public void Margin(float value, Unit unit = Unit.Point) => Margins = value;

    public void PageColor(Color color) => Background = color;

    public void ContentFromRightToLeft() => Rtl = true;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);

    public IContainer Header() => HeaderSlot;

    public IContainer Content() => ContentSlot;

    public IContainer Footer() => FooterSlot;
}

internal sealed class DocumentContainer : IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = [];

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        Pages.Add(page);
    }
}
