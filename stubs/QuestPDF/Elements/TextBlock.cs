// Stands in for QuestPDF's text element: styled spans and page numbers, wrapped into lines that start at the
// right when the content runs right to left, and continued on the next page line by line.
using System.Globalization;
using QuestPDF.Infrastructure;
using QuestPDF.Text;

namespace QuestPDF.Elements;

internal enum PageNumber { None, Current, Total }

internal sealed class TextSpan(string text, PageNumber kind)
{
    public string Text { get; } = text;
    public PageNumber Kind { get; } = kind;
    public TextStyle Style { get; set; } = TextStyle.Empty;
}

internal sealed class TextBlock : Element
{
    private readonly Dictionary<(float, string), List<TextLine>> layouts = [];
    private TextStyle inherited = TextStyle.Empty;
    private int firstLine;

    internal List<TextSpan> Spans { get; } = [];
    internal TextStyle Style { get; set; } = TextStyle.Empty;

    internal override void Prepare(bool rtl, TextStyle style)
    {
        base.Prepare(rtl, style);
        inherited = style;
    }

    internal override void Reset() => firstLine = 0;

    private List<TextLine> Lines(float width, PageContext context)
    {
        var parts = Spans.Select(span => (
            Text: span.Kind switch
            {
                PageNumber.Current => context.PageNumber.ToString(CultureInfo.InvariantCulture),
                PageNumber.Total => context.TotalPages.ToString(CultureInfo.InvariantCulture),
                _ => span.Text
            },
            Style: ResolvedStyle.From(span.Style.Over(Style.Over(inherited))))).ToList();
        var key = ((float)Math.Round(width, 2), string.Join("\u0001", parts.Select(x => x.Text)));
        if (!layouts.TryGetValue(key, out var lines))
        {
            if (layouts.Count > 8)
                layouts.Clear();
            layouts[key] = lines = TextLayout.Build(parts, Rtl, width);
        }
        return lines;
    }

    /// <summary>How many lines from <see cref="firstLine"/> fit <paramref name="height"/>.</summary>
    private int Fitting(List<TextLine> lines, float height, out float used, out float width)
    {
        used = width = 0;
        var count = 0;
        for (var i = firstLine; i < lines.Count && used + lines[i].Height <= height + SpacePlan.Epsilon; i++, count++)
        {
            used += lines[i].Height;
            width = Math.Max(width, lines[i].Width);
        }
        return count;
    }

    internal override SpacePlan Measure(Size space, PageContext context)
    {
        var lines = Lines(space.Width, context);
        if (firstLine >= lines.Count)
            return SpacePlan.Full(0, 0);
        var count = Fitting(lines, space.Height, out var height, out var width);
        if (count == 0)
        {
            if (!context.Force)
                return SpacePlan.Wrap;
            (count, height, width) = (1, lines[firstLine].Height, lines[firstLine].Width);
        }
        return firstLine + count == lines.Count ? SpacePlan.Full(width, height) : SpacePlan.Partial(width, height);
    }

    internal override void Draw(Size space, PageContext context)
    {
        var lines = Lines(space.Width, context);
        var count = Math.Max(Fitting(lines, space.Height, out _, out _), Math.Min(1, lines.Count - firstLine));
        float top = 0;
        foreach (var line in lines.Skip(firstLine).Take(count))
        {
            if (context.Canvas is { } canvas)
            {
                // Each line starts at the left, or at the right for right-to-left content;
                // QuestPDF's text can also be centred or justified, which this stub never does.
                var start = Rtl ? space.Width - line.Width : 0;
                var baseline = top + line.Ascent;
                foreach (var piece in line.Pieces)
                {
                    var (ascent, descent) = piece.Box;
                    Shaper.Draw(canvas, piece.Run, start + piece.X, baseline, baseline - ascent, baseline + descent, piece.Style.Color);
                }
            }
            top += line.Height;
        }
        firstLine += count;
    }
}
