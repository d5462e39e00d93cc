using PriroNor.Services.Import;

namespace PriroNor.Services;

public sealed partial class ArabicNameComparer
{
    /// <summary>الطيّ العربي نفسه الذي يطابق به الاستيراد (الألف والياء والتشكيل) قبل المقارنة.</summary>
    private static string Normalize(string? value) => NoorSheetLayout.Normalize(value);
}
