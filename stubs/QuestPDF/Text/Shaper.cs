// Part of the QuestPDF stand-in: shapes text runs with HarfBuzz (Arabic joining, lam-alef, mirroring) and draws
// them with their source text, so a PDF reader extracts the words in logical order. Combining marks are drawn as
// outlines outside that text: raised on their own baseline they would split a PDF reader's line.
using System.Globalization;
using System.Text;
using HarfBuzzSharp;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Buffer = HarfBuzzSharp.Buffer;

namespace QuestPDF.Text;

/// <summary>
/// Shape caches each run by face, text, direction, size and spacing, and empties the cache once it
/// holds more than 50,000 entries; symbol faces get only a width from SymbolFonts. ShapeText scales
/// HarfBuzz advances from font units to points by size / UnitsPerEm. It adds word spacing after
/// each space cluster and letter spacing between glyphs, with none for right-to-left runs. Each
/// non-mark glyph's cluster becomes a UTF-8 byte offset into the mark-free text, which Draw hands
/// to the text blob along with the glyph positions.
/// </summary>
internal sealed class ShapedRun
{
    public required FontFace Face { get; init; }
    public required string Text { get; init; }
    public required float Size { get; init; }
    public required float Width { get; init; }
    public ushort[] Glyphs { get; init; } = [];
    public SKPoint[] Positions { get; init; } = [];
    public byte[] Utf8 { get; init; } = [];
    public uint[] Clusters { get; init; } = [];
    public ushort[] Marks { get; init; } = [];
    public SKPoint[] MarkPositions { get; init; } = [];
}

internal static class Shaper
{
    private static readonly Dictionary<(FontFace, string, bool, float, float, float), ShapedRun> Cache = [];

    /// <summary>Without the optional ligatures (the Allah ligature) a PDF reader gives Arabic names back letter for letter.</summary>
    private static readonly Feature[] RtlFeatures = [Feature.Parse("-liga")];

    public static ShapedRun Shape(FontFace face, string text, bool rtl, float size, float wordSpacing, float letterSpacing)
    {
        var key = (face, text, rtl, size, wordSpacing, letterSpacing);
        if (Cache.TryGetValue(key, out var run))
            return run;
        if (Cache.Count > 50_000)
            Cache.Clear();
        return Cache[key] = face.Shaper is null
            ? new ShapedRun { Face = face, Text = text, Size = size, Width = SymbolFonts.Width(face.Symbol, text, size) }
            : ShapeText(face, text, rtl, size, wordSpacing * size, rtl ? 0 : letterSpacing * size);
    }

    private static ShapedRun ShapeText(FontFace face, string text, bool rtl, float size, float wordSpacing, float letterSpacing)
    {
        using var buffer = new Buffer();
        buffer.AddUtf16(text);
        buffer.Direction = rtl ? HarfBuzzSharp.Direction.RightToLeft : HarfBuzzSharp.Direction.LeftToRight;
        buffer.GuessSegmentProperties();
        // One cluster per character, so each glyph maps to the character it draws.
        buffer.ClusterLevel = ClusterLevel.MonotoneCharacters;
        face.Shaper!.Shape(buffer, rtl ? RtlFeatures : []);

        var infos = buffer.GlyphInfos;
        var positions = buffer.GlyphPositions;
        var scale = size / face.UnitsPerEm;
        bool IsMark(int index) => index < text.Length
            && char.GetUnicodeCategory(text[index]) is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark;

        // UTF-8 offsets of the characters in the run's text without its marks.
        var offsets = new int[text.Length + 1];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            offsets[i + 1] = offsets[i] + (IsMark(i) ? 0 : char.IsHighSurrogate(c) ? 4 : char.IsLowSurrogate(c) ? 0 : c < 0x80 ? 1 : c < 0x800 ? 2 : 3);
        }

        var glyphs = new List<ushort>();
        var points = new List<SKPoint>();
        var clusters = new List<uint>();
        var marks = new List<ushort>();
        var markPoints = new List<SKPoint>();
        float pen = 0;
        for (var i = 0; i < infos.Length; i++)
        {
            var cluster = (int)infos[i].Cluster;
            var point = new SKPoint(pen + positions[i].XOffset * scale, -positions[i].YOffset * scale);
            if (IsMark(cluster))
            {
                marks.Add((ushort)infos[i].Codepoint);
                markPoints.Add(point);
            }
            else
            {
                glyphs.Add((ushort)infos[i].Codepoint);
                points.Add(point);
                clusters.Add((uint)offsets[Math.Min(cluster, text.Length)]);
            }
            pen += positions[i].XAdvance * scale;
            if (cluster < text.Length && text[cluster] == ' ')
                pen += wordSpacing;
            if (i < infos.Length - 1)
                pen += letterSpacing;
        }
        var plain = new string(text.Where((_, i) => !IsMark(i)).ToArray());
        return new ShapedRun
        {
            Face = face, Text = text, Size = size, Width = pen,
            Glyphs = glyphs.ToArray(), Positions = points.ToArray(), Utf8 = Encoding.UTF8.GetBytes(plain), Clusters = clusters.ToArray(),
            Marks = marks.ToArray(), MarkPositions = markPoints.ToArray()
        };
    }

    /// <summary>Draws a run with its baseline at <paramref name="baseline"/>; symbol fonts fill the line box top to bottom.</summary>
    public static void Draw(SKCanvas canvas, ShapedRun run, float x, float baseline, float top, float bottom, Color color)
    {
        if (run.Face.Symbol != SymbolFont.None)
        {
            SymbolFonts.Draw(canvas, run.Face.Symbol, run.Text, x, top, bottom, run.Size, color);
            return;
        }
        using var paint = new SKPaint
        {
            Typeface = run.Face.Typeface, TextSize = run.Size, Color = new SKColor(color.Argb),
            IsAntialias = true, SubpixelText = true, TextEncoding = SKTextEncoding.GlyphId
        };
        if (run.Marks.Length > 0)
        {
            using var font = new SKFont(run.Face.Typeface, run.Size);
            for (var i = 0; i < run.Marks.Length; i++)
            {
                using var outline = font.GetGlyphPath(run.Marks[i]);
                if (outline is null)
                    continue;
                outline.Offset(x + run.MarkPositions[i].X, baseline + run.MarkPositions[i].Y);
                canvas.DrawPath(outline, paint);
            }
        }
        if (run.Glyphs.Length == 0)
            return;
        using var builder = new SKTextBlobBuilder();
#pragma warning disable CS0612, CS0618 // Only the SKPaint overload carries the source text and clusters into the PDF.
        var buffer = builder.AllocatePositionedRun(paint, run.Glyphs.Length, run.Utf8.Length, null);
        buffer.SetGlyphs(run.Glyphs);
        buffer.SetPositions(run.Positions);
        buffer.SetText(run.Utf8);
        buffer.SetClusters(run.Clusters);
#pragma warning restore CS0612, CS0618
        using var blob = builder.Build();
        canvas.DrawText(blob, x, baseline, paint);
    }
}
