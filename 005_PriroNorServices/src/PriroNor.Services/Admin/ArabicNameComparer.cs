using System.Globalization;

namespace PriroNor.Services;

/// <summary>
/// يرتّب الأسماء ترتيب المعجم العربي (أ ب ت ث ج …)، والأسماء الفارغة تأتي في آخر القائمة.
/// </summary>
public sealed partial class ArabicNameComparer : IComparer<string>
{
    public static ArabicNameComparer Instance { get; } = new();

    private static readonly CompareInfo Collator =
        CultureInfo.GetCultureInfo("ar-SA").CompareInfo;

    private const CompareOptions Options = CompareOptions.None;

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (string.IsNullOrWhiteSpace(x)) return string.IsNullOrWhiteSpace(y) ? 0 : 1;
        if (string.IsNullOrWhiteSpace(y)) return -1;
        return Collator.Compare(Normalize(x), Normalize(y), Options);
    }
}
