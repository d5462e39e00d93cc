// Stands in for QuestPDF's text descriptors (QuestPDF.Fluent): spans, page numbers and their styles.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// This stub has no paragraph alignment, such as AlignCenter or Justify, which QuestPDF's text
/// descriptor offers.
/// </summary>
public sealed class TextDescriptor
{
    internal TextBlock Block { get; } = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Block.Style = handler(Block.Style);

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan(text ?? "", PageNumber.None));

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan("", PageNumber.Current));

    public TextSpanDescriptor TotalPages() => Add(new TextSpan("", PageNumber.Total));

    private TextSpanDescriptor Add(TextSpan span)
    {
        Block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>Styles one span; the calls chain in any order.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextSpan span;

    internal TextSpanDescriptor(TextSpan span) => this.span = span;

    /// <summary>
    /// This stub has no Italic, Underline or Strikethrough, which QuestPDF's span descriptor
    /// offers.
    /// </summary>
    public TextSpanDescriptor FontSize(float size) => Set(span.Style.FontSize(size));
    public TextSpanDescriptor FontColor(Color color) => Set(span.Style.FontColor(color));
    public TextSpanDescriptor FontFamily(string family) => Set(span.Style.FontFamily(family));
    public TextSpanDescriptor LineHeight(float factor) => Set(span.Style.LineHeight(factor));
    public TextSpanDescriptor WordSpacing(float spacing) => Set(span.Style.WordSpacing(spacing));
    public TextSpanDescriptor LetterSpacing(float spacing) => Set(span.Style.WithLetterSpacing(spacing));
    public TextSpanDescriptor SemiBold() => Set(span.Style.WithWeight(600));
    public TextSpanDescriptor Bold() => Set(span.Style.WithWeight(700));

    private TextSpanDescriptor Set(TextStyle style)
    {
        span.Style = style;
        return this;
    }
}
