// Part of the QuestPDF stand-in: breaks styled text into lines by words (measured with the shaped widths)
// and orders each line's pieces for display by their bidi levels.
using System.Text;
using QuestPDF.Infrastructure;

namespace QuestPDF.Text;

/// <summary>
/// Build joins the styled parts into one string with one style per character, then splits it at
/// each newline. For each paragraph, Pieces gets bidi levels from BidiResolver and drops hidden
/// characters and carriage returns. It groups the rest into pieces, starting a new piece at a
/// change of level, style or font, where the font is chosen per character through
/// FontResolver.ForCharacter, and after each space. Break treats pieces up to one ending in a space
/// as a word and moves the word to a new line when it overflows by more than 0.01; a word too wide
/// for any line is split into letters, each kept with its nonspacing marks. Finish reverses runs
/// from the highest level down to the lowest odd one, sets each piece's X, and takes the largest
/// ascent and descent, or the style's own box when the line is empty.
/// </summary>
internal sealed record ResolvedStyle(string? Family, float Size, Color Color, int Weight, float? LineHeight, float WordSpacing, float LetterSpacing)
{
    public static ResolvedStyle From(TextStyle style)
    {
        var s = style.Over(TextStyle.Default);
        return new(s.Family, s.Size ?? 12, s.Colour ?? "#000000", s.Weight ?? 400, s.Height, s.Words ?? 0, s.Letters ?? 0);
    }

    public FontFace Face => FontResolver.Primary(Family, Weight);
}

/// <summary>Text of one level, style and font, ending at the latest after a space.</summary>
internal sealed class Piece(string text, int level, ResolvedStyle style, FontFace face)
{
    public string Text { get; } = text;
    public int Level { get; } = level;
    public ResolvedStyle Style { get; } = style;
    public FontFace Face { get; } = face;
    public float X { get; set; }

    public ShapedRun Run => field ??= Shaper.Shape(Face, Text, (Level & 1) == 1, Style.Size, Style.WordSpacing, Style.LetterSpacing);

    public float Width => Run.Width;

    public Piece WithText(string text) => new(text, Level, Style, Face);

    public (float Ascent, float Descent) Box => TextLayout.Box(Face, Style);
}

internal sealed class TextLine(List<Piece> pieces, float width, float ascent, float descent)
{
    public List<Piece> Pieces { get; } = pieces;
    public float Width { get; } = width;
    public float Ascent { get; } = ascent;
    public float Height { get; } = ascent + descent;
}

internal static class TextLayout
{
    /// <summary>Ascent and descent of a line box; a line-height factor sets the box to that many font sizes.</summary>
    public static (float Ascent, float Descent) Box(FontFace face, ResolvedStyle style)
    {
        var size = style.Size;
        if (style.LineHeight is { } factor)
        {
            var height = factor * size;
            var ascent = height * face.Ascent / (face.Ascent + face.Descent);
            return (ascent, height - ascent);
        }
        return ((face.Ascent + face.Leading / 2) * size, (face.Descent + face.Leading / 2) * size);
    }

    public static List<TextLine> Build(IReadOnlyList<(string Text, ResolvedStyle Style)> parts, bool rtl, float maxWidth)
    {
        var text = new StringBuilder();
        var styles = new List<ResolvedStyle>();
        foreach (var (part, style) in parts)
        {
            text.Append(part);
            styles.AddRange(Enumerable.Repeat(style, part.Length));
        }
        var all = text.ToString();
        var fallback = parts.Count > 0 ? parts[0].Style : ResolvedStyle.From(TextStyle.Empty);
        var lines = new List<TextLine>();
        var start = 0;
        for (var i = 0; i <= all.Length; i++)
        {
            if (i < all.Length && all[i] != '\n')
                continue;
            var style = start < styles.Count ? styles[start] : fallback;
            var paragraph = Pieces(all.Substring(start, i - start), styles.Skip(start).ToList(), rtl);
            Break(paragraph, maxWidth, style, lines);
            start = i + 1;
        }
        return lines;
    }

    private static List<Piece> Pieces(string text, List<ResolvedStyle> styles, bool rtl)
    {
        var levels = BidiResolver.Resolve(text, rtl, out var hidden);
        var pieces = new List<Piece>();
        var buffer = new StringBuilder();
        (int Level, ResolvedStyle Style, FontFace Face)? current = null;
        for (var i = 0; i < text.Length; i++)
        {
            if (hidden[i] || text[i] == '\r')
                continue;
            var pair = char.IsHighSurrogate(text[i]) && i + 1 < text.Length;
            var codepoint = pair ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
            var style = styles[i];
            var face = current is { } run && run.Style == style && !char.IsLetter(text[i]) && run.Face.Has(codepoint)
                ? run.Face
                : FontResolver.ForCharacter(style.Face, codepoint, style.Weight);
            var afterSpace = buffer.Length > 0 && buffer[buffer.Length - 1] == ' ' && text[i] != ' ';
            if (current is not { } same || same.Level != levels[i] || same.Style != style || same.Face != face || afterSpace)
            {
                if (current is { } done)
                    pieces.Add(new Piece(buffer.ToString(), done.Level, done.Style, done.Face));
                buffer.Clear();
                current = (levels[i], style, face);
            }
            buffer.Append(text[i]);
            if (pair)
                buffer.Append(text[++i]);
        }
        if (current is { } last)
            pieces.Add(new Piece(buffer.ToString(), last.Level, last.Style, last.Face));
        return pieces;
    }

    /// <summary>Fills lines word by word; a word longer than a line is split between characters.</summary>
    private static void Break(List<Piece> pieces, float maxWidth, ResolvedStyle style, List<TextLine> lines)
    {
        var line = new List<Piece>();
        float width = 0;
        var word = new List<Piece>();
        for (var i = 0; i < pieces.Count; i++)
        {
            word.Add(pieces[i]);
            if (i < pieces.Count - 1 && !pieces[i].Text.EndsWith(" "))
                continue;
            var trimmed = word.Sum(x => x.Width) - TrailingSpace(word[^1]);
            if (line.Count > 0 && width + trimmed > maxWidth + 0.01f)
            {
                lines.Add(Finish(line, style));
                line = [];
                width = 0;
            }
            if (line.Count == 0 && trimmed > maxWidth + 0.01f)
            {
                foreach (var letter in word.SelectMany(Letters))
                {
                    if (line.Count > 0 && width + letter.Width - TrailingSpace(letter) > maxWidth + 0.01f)
                    {
                        lines.Add(Finish(line, style));
                        line = [];
                        width = 0;
                    }
                    line.Add(letter);
                    width += letter.Width;
                }
            }
            else
            {
                line.AddRange(word);
                width += word.Sum(x => x.Width);
            }
            word.Clear();
        }
        lines.Add(Finish(line, style));
    }

    private static IEnumerable<Piece> Letters(Piece piece)
    {
        for (var i = 0; i < piece.Text.Length; i++)
        {
            var length = char.IsHighSurrogate(piece.Text[i]) && i + 1 < piece.Text.Length ? 2 : 1;
            while (i + length < piece.Text.Length && char.GetUnicodeCategory(piece.Text[i + length]) == System.Globalization.UnicodeCategory.NonSpacingMark)
                length++;
            yield return piece.WithText(piece.Text.Substring(i, length));
            i += length - 1;
        }
    }

    private static float TrailingSpace(Piece piece) =>
        piece.Text.EndsWith(" ") ? piece.Width - piece.WithText(piece.Text.TrimEnd(' ')).Width : 0;

    /// <summary>Drops the line's trailing spaces and puts its pieces in display order (UAX #9 rule L2).</summary>
    private static TextLine Finish(List<Piece> pieces, ResolvedStyle style)
    {
        while (pieces.Count > 0 && pieces[^1].Text.EndsWith(" "))
        {
            var trimmed = pieces[^1].Text.TrimEnd(' ');
            if (trimmed.Length > 0)
            {
                pieces[^1] = pieces[^1].WithText(trimmed);
                break;
            }
            pieces.RemoveAt(pieces.Count - 1);
        }

        if (pieces.Count > 0)
        {
            var highest = pieces.Max(x => x.Level);
            var lowestOdd = pieces.Select(x => x.Level).Where(x => (x & 1) == 1).DefaultIfEmpty(highest + 1).Min();
            for (var level = highest; level >= lowestOdd; level--)
            {
                for (var i = 0; i < pieces.Count; i++)
                {
                    if (pieces[i].Level < level)
                        continue;
                    var end = i;
                    while (end < pieces.Count && pieces[end].Level >= level)
                        end++;
                    pieces.Reverse(i, end - i);
                    i = end;
                }
            }
        }

        float x = 0, ascent = 0, descent = 0;
        foreach (var piece in pieces)
        {
            piece.X = x;
            x += piece.Width;
            var (a, d) = piece.Box;
            ascent = Math.Max(ascent, a);
            descent = Math.Max(descent, d);
        }
        if (pieces.Count == 0)
            (ascent, descent) = Box(style.Face, style);
        return new TextLine(pieces, x, ascent, descent);
    }
}
