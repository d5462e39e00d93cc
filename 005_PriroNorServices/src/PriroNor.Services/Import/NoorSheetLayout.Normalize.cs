/*
 * Builds the comparison key that school-name matching in the student import compares, so spelling
 * variants of one name give the same string.
 */
using System.Globalization;
using System.Text;

namespace PriroNor.Services.Import;

public sealed partial class NoorSheetLayout
{
    /// <summary>
    /// تطبيع نص للمقارنة: يحذف التشكيل والتطويل وعلامات الاتجاه، ويوحّد الألف والياء،
    /// ويصغّر اللاتينية، ويجعل علامات الترقيم مسافات ويطوي المسافات.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var sb = new StringBuilder(value!.Length);
        foreach (var raw in value)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(raw);
            if (raw == '\u0640' || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.Format) continue;

            var ch = raw switch
            {
                'أ' or 'إ' or 'آ' or 'ٱ' => 'ا',
                'ى' => 'ي',
                _ => char.ToLowerInvariant(raw)
            };

            if (char.IsWhiteSpace(ch) || char.IsPunctuation(ch) || char.IsSymbol(ch))
            {
                // Whitespace, punctuation and symbols collapse into one space, never leading, so
                // «مدرسة، الأمل» and «مدرسة الأمل» both give «مدرسة الامل».
                if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                continue;
            }
            sb.Append(ch);
        }
        // A trailing separator is trimmed; text made only of separators gives an empty string.
        return sb.ToString().TrimEnd();
    }
}
