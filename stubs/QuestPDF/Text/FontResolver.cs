// Part of the QuestPDF stand-in: finds fonts by family name (registered, then installed), falls back to
// Noto Naskh Arabic for an absent family and per character to other installed fonts.
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Text;

/// <summary>
/// Registered fonts take precedence over installed ones of the same family, and each Register call
/// clears the family and per-character caches so later lookups see the new font. Typefaces share
/// one FontFace per family name, weight and slant, and each FontFace remembers which codepoints its
/// shaper maps to a non-zero glyph. The OMR and IDAutomationHC39M families get drawn faces that
/// have no typeface, and Has reports every codepoint as present for them.
/// </summary>
internal enum SymbolFont { None, Bubbles, Code39 }

/// <summary>One typeface with its shaper and vertical metrics (per point of font size), or a drawn symbol font.</summary>
internal sealed class FontFace
{
    private readonly Dictionary<int, bool> coverage = [];

    private FontFace(SKTypeface? typeface, HarfBuzzSharp.Font? shaper, int unitsPerEm, SymbolFont symbol, float ascent, float descent, float leading)
    {
        (Typeface, Shaper, UnitsPerEm, Symbol, Ascent, Descent, Leading) = (typeface, shaper, unitsPerEm, symbol, ascent, descent, leading);
    }

    public SKTypeface? Typeface { get; }
    public HarfBuzzSharp.Font? Shaper { get; }
    public int UnitsPerEm { get; }
    public SymbolFont Symbol { get; }
    public float Ascent { get; }
    public float Descent { get; }
    public float Leading { get; }

    public static FontFace ForSymbol(SymbolFont symbol) => new(null, null, 1, symbol, 0.8f, 0.2f, 0);

    public static FontFace ForTypeface(SKTypeface typeface)
    {
        var stream = typeface.OpenStream(out var index);
        var face = new Face(stream.ToHarfBuzzBlob(), index);
        var shaper = new HarfBuzzSharp.Font(face);
        shaper.SetScale(face.UnitsPerEm, face.UnitsPerEm);
        using var font = new SKFont(typeface, 100);
        var metrics = font.Metrics;
        return new(typeface, shaper, face.UnitsPerEm, SymbolFont.None, -metrics.Ascent / 100, metrics.Descent / 100, Math.Max(0, metrics.Leading) / 100);
    }

    public bool Has(int codepoint)
    {
        if (Shaper is null)
            return true;
        if (!coverage.TryGetValue(codepoint, out var has))
            coverage[codepoint] = has = Shaper.TryGetGlyph(codepoint, out var glyph) && glyph != 0;
        return has;
    }
}

internal static class FontResolver
{
    public const string FallbackFamily = "Noto Naskh Arabic";
    private static readonly string[] CharacterFallbacks = [FallbackFamily, "Noto Sans", "DejaVu Sans"];

    private static readonly List<(string Family, SKTypeface Typeface)> Registered = [];
    private static readonly Dictionary<(string, int), FontFace> Primaries = [];
    private static readonly Dictionary<SKTypeface, FontFace> Faces = [];
    private static readonly Dictionary<(FontFace, int, int), FontFace> ByCharacter = [];
    private static readonly FontFace Bubbles = FontFace.ForSymbol(SymbolFont.Bubbles);
    private static readonly FontFace Code39 = FontFace.ForSymbol(SymbolFont.Code39);

    public static void Register(string family, Stream stream)
    {
        var typeface = SKTypeface.FromStream(stream) ?? throw new ArgumentException("The stream holds no font.", nameof(stream));
        lock (Registered)
        {
            Registered.Add((family, typeface));
            Primaries.Clear();
            ByCharacter.Clear();
        }
    }

    /// <summary>The font for a family and weight; an absent family gets Noto Naskh Arabic.</summary>
    public static FontFace Primary(string? family, int weight)
    {
        var key = (family ?? "", weight);
        if (Primaries.TryGetValue(key, out var face))
            return face;
        var typeface = Find(family, weight);
        face = typeface is not null ? Face(typeface)
            : string.Equals(family, "OMR", StringComparison.OrdinalIgnoreCase) ? Bubbles
            : string.Equals(family, "IDAutomationHC39M", StringComparison.OrdinalIgnoreCase) ? Code39
            : Face(Find(FallbackFamily, weight) ?? SKTypeface.Default);
        return Primaries[key] = face;
    }

    /// <summary>The font that draws <paramref name="codepoint"/>: the primary one when it can, else a fallback.</summary>
    public static FontFace ForCharacter(FontFace primary, int codepoint, int weight)
    {
        if (primary.Has(codepoint))
            return primary;
        var key = (primary, codepoint, weight);
        if (ByCharacter.TryGetValue(key, out var face))
            return face;
        face = CharacterFallbacks.Select(x => Find(x, weight)).Where(x => x is not null).Select(x => Face(x!)).FirstOrDefault(x => x.Has(codepoint));
        if (face is null)
        {
            var typeface = SKFontManager.Default.MatchCharacter(null, new SKFontStyle(weight, 5, SKFontStyleSlant.Upright), null, codepoint);
            face = typeface is not null && Face(typeface).Has(codepoint) ? Face(typeface) : primary;
        }
        return ByCharacter[key] = face;
    }

    private static SKTypeface? Find(string? family, int weight)
    {
        if (string.IsNullOrWhiteSpace(family))
            return null;
        var registered = Registered.Where(x => string.Equals(x.Family, family, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Typeface).OrderBy(x => Math.Abs(x.FontWeight - weight)).FirstOrDefault();
        if (registered is not null)
            return registered;
        var typeface = SKFontManager.Default.MatchFamily(family, new SKFontStyle(weight, 5, SKFontStyleSlant.Upright));
        return typeface is not null && string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase) ? typeface : null;
    }

    private static FontFace Face(SKTypeface typeface)
    {
        var key = Faces.Keys.FirstOrDefault(x => x.FamilyName == typeface.FamilyName && x.FontWeight == typeface.FontWeight && x.FontSlant == typeface.FontSlant);
        if (key is not null)
            return Faces[key];
        return Faces[typeface] = FontFace.ForTypeface(typeface);
    }
}
