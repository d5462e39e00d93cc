namespace PriroNor.Reports.Documents.Omr;

public sealed partial class OmrSheetDocument
{
    /// <summary>Western digits to Arabic-Indic ones (٠…٩) for the Arabic sheet's bubble labels.</summary>
    private static string ToArabicDigits(string text) =>
        new(text.Select(c => c is >= '0' and <= '9' ? (char)('\u0660' + (c - '0')) : c).ToArray());
}
