// Part of the QuestPDF stand-in: the two symbol fonts the reports name and no machine has, drawn directly.
// "OMR": "¡" an empty bubble, "¢" a filled one, any other character a bubble with that character inside.
// "IDAutomationHC39M": Code 39 bars from the top of the line to the baseline (narrow 0.06 em, wide 3 narrow,
// one narrow gap between characters).
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Text;

/// <summary>
/// Width and Draw use the same geometry, so a shaped run is exactly as wide as what gets drawn. A
/// bubble takes one font size per character. A Code 39 character takes its bars and spaces plus one
/// narrow gap; letters are upper-cased first, and characters with no pattern are skipped. Bubble
/// labels use the Noto Sans face from FontResolver at 0.55 of the size.
/// </summary>
internal static class SymbolFonts
{
    private const float BubbleInk = 0.947f;
    private const float Narrow = 0.06f;
    private const float Wide = 3 * Narrow;

    /// <summary>Code 39 patterns: bar, space, bar, ... (9 elements), 1 = wide.</summary>
    private static readonly Dictionary<char, string> Code39 = new()
    {
        ['0'] = "000110100", ['1'] = "100100001", ['2'] = "001100001", ['3'] = "101100000", ['4'] = "000110001",
        ['5'] = "100110000", ['6'] = "001110000", ['7'] = "000100101", ['8'] = "100100100", ['9'] = "001100100",
        ['A'] = "100001001", ['B'] = "001001001", ['C'] = "101001000", ['D'] = "000011001", ['E'] = "100011000",
        ['F'] = "001011000", ['G'] = "000001101", ['H'] = "100001100", ['I'] = "001001100", ['J'] = "000011100",
        ['K'] = "100000011", ['L'] = "001000011", ['M'] = "101000010", ['N'] = "000010011", ['O'] = "100010010",
        ['P'] = "001010010", ['Q'] = "000000111", ['R'] = "100000110", ['S'] = "001000110", ['T'] = "000010110",
        ['U'] = "110000001", ['V'] = "011000001", ['W'] = "111000000", ['X'] = "010010001", ['Y'] = "110010000",
        ['Z'] = "011010000", ['-'] = "010000101", ['.'] = "110000100", [' '] = "011000100", ['*'] = "010010100",
        ['$'] = "010101000", ['/'] = "010100010", ['+'] = "010001010", ['%'] = "000101010"
    };

    private static string? Pattern(char c) => Code39.TryGetValue(char.ToUpperInvariant(c), out var p) ? p : null;

    private static float CharacterWidth(string pattern) => pattern.Sum(x => x == '1' ? Wide : Narrow) + Narrow;

    public static float Width(SymbolFont font, string text, float size) => font == SymbolFont.Bubbles
        ? text.Length * size
        : text.Select(Pattern).Where(x => x is not null).Sum(x => CharacterWidth(x!)) * size;

    public static void Draw(SKCanvas canvas, SymbolFont font, string text, float x, float top, float bottom, float size, Color color)
    {
        using var paint = new SKPaint { Color = new SKColor(color.Argb), IsAntialias = true };
        if (font == SymbolFont.Code39)
        {
            var baseline = top + 0.8f * (bottom - top);
            foreach (var pattern in text.Select(Pattern).Where(p => p is not null))
            {
                for (var i = 0; i < pattern!.Length; i++)
                {
                    var width = (pattern[i] == '1' ? Wide : Narrow) * size;
                    if (i % 2 == 0)
                        canvas.DrawRect(new SKRect(x, top, x + width, baseline), paint);
                    x += width;
                }
                x += Narrow * size;
            }
            return;
        }

        var stroke = 0.06f * size;
        var radius = (BubbleInk * size - stroke) / 2;
        var middle = (top + bottom) / 2;
        foreach (var c in text)
        {
            var centre = x + size / 2;
            x += size;
            if (c == ' ')
                continue;
            paint.Style = c == '\u00A2' ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
            paint.StrokeWidth = stroke;
            canvas.DrawCircle(centre, middle, radius, paint);
            if (c is '\u00A1' or '\u00A2')
                continue;
            var label = FontResolver.Primary("Noto Sans", 400);
            using var ink = new SKPaint { Color = paint.Color, IsAntialias = true, Typeface = label.Typeface, TextSize = 0.55f * size };
            var width = ink.MeasureText(c.ToString());
            canvas.DrawText(c.ToString(), centre - width / 2, middle + 0.55f * size * 0.36f, ink);
        }
    }
}
