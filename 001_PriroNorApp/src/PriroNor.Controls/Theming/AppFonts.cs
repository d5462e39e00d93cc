/*
 * Picks the interface font family once, on first use, and hands out fonts in it. Create builds new
 * fonts that the caller owns, while Shared caches one font per size and style for reuse. Resolve
 * sets both the family and the text saying where it came from, so PrimarySource reads
 * PrimaryFamily first.
 */
using System.Drawing.Text;

namespace PriroNor.Controls.Theming;

/// <summary>
/// خط الواجهة العربي: «Sakkal Majalla» إن وُجد، وإلا أول بديل مثبّت
/// (Noto Naskh Arabic ثم Noto Sans Arabic من حزمة fonts-noto-core).
/// </summary>
public static class AppFonts
{
    private const string Preferred = "Sakkal Majalla";
    private static readonly string[] Fallbacks = { "Noto Naskh Arabic", "Noto Sans Arabic", "DejaVu Sans" };
    private static FontFamily? _family;
    private static string _source = string.Empty;
    private static readonly Dictionary<(float, FontStyle), Font> SharedFonts = new();

    public static FontFamily PrimaryFamily => _family ??= Resolve();

    /// <summary>مصدر الخط الفعلي، يُعرض في معلومات النظام.</summary>
    public static string PrimarySource
    {
        get
        {
            // Forces Resolve to run if it has not run yet, since _source is only filled there.
            _ = PrimaryFamily;
            return _source;
        }
    }

    public static Font Create(float size) => Create(size, FontStyle.Regular);

    /// <summary>
    /// Styles the family lacks fall back to Regular, so asking for Bold on a family without a bold
    /// face yields a regular font.
    /// </summary>
    internal static Font Create(float size, FontStyle style) =>
        new(PrimaryFamily, size, PrimaryFamily.IsStyleAvailable(style) ? style : FontStyle.Regular);

    /// <summary>خط مشترك لا يُتلف، لعناصر المكتبة.</summary>
    internal static Font Shared(float size, FontStyle style = FontStyle.Regular)
    {
        var key = (size, style);
        // Cached fonts are kept for the life of the process, and callers must not dispose them.
        if (!SharedFonts.TryGetValue(key, out var font))
            SharedFonts[key] = font = Create(size, style);
        return font;
    }

    private static FontFamily Resolve()
    {
        using var installed = new InstalledFontCollection();
        var names = new HashSet<string>(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        if (names.Contains(Preferred))
        {
            _source = "مثبّت في النظام";
            return new FontFamily(Preferred);
        }
        // Where keeps the Fallbacks order, so the first listed family that is installed wins.
        // Names are matched case-insensitively.
        foreach (var name in Fallbacks.Where(names.Contains))
        {
            _source = $"غير مثبّت — يُستخدم بديله {name}";
            return new FontFamily(name);
        }
        _source = "غير مثبّت — يُستخدم خط النظام الافتراضي";
        return FontFamily.GenericSansSerif;
    }
}
