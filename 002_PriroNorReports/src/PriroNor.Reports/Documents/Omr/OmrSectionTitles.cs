/*
 * Builds a section heading in Arabic or English: picks that language's label set, takes the
 * section's own title or its kind's default label, then may prefix an ordinal from the section's
 * position among the template's numbered-kind sections.
 */
using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents.Omr;

public static class OmrSectionTitles
{
    /// <summary>The heading a section shows. Numbers them when the template asks; a blank title falls back to the
    /// kind's own name, and an explicit title is always used as it is.</summary>
    public static string Resolve(OmrSheetTemplate template, OmrSection section, OmrSheetLanguage language)
    {
        var labels = Labels(language);
        var title = BaseTitle(section, language, labels);

        // Practical and ExtraMarks sections never get an ordinal, even when the template numbers
        // sections.
        if (!template.NumberSections || !IsNumbered(section.Kind))
        {
            return title;
        }

        // Unnumbered kinds are dropped before counting, so they don't shift the ordinals. A
        // section not found in that list gives -1 and keeps its bare title.
        var index = template.Sections.Where(s => IsNumbered(s.Kind)).ToList().IndexOf(section);
        // Past the end of the ordinals, the last ordinal repeats: with five ordinals, index 7 uses
        // the fifth.
        return index < 0 ? title : labels.Ordinals[Math.Min(index, labels.Ordinals.Length - 1)] + ": " + title;
    }

    public static bool IsNumbered(OmrSectionKind kind) => kind is OmrSectionKind.TrueFalse
        or OmrSectionKind.MultipleChoice or OmrSectionKind.Matching or OmrSectionKind.Essay or OmrSectionKind.Completion;

    public static OmrLabels Labels(OmrSheetLanguage language) => language == OmrSheetLanguage.English
        ? OmrLabels.English
        : OmrLabels.Arabic;

    private static string BaseTitle(OmrSection section, OmrSheetLanguage language, OmrLabels labels)
    {
        var explicitTitle = language == OmrSheetLanguage.English ? section.TitleEnglish : section.TitleArabic;

        // A kind not listed here with a blank title gets an empty heading.
        return string.IsNullOrWhiteSpace(explicitTitle) ? section.Kind switch
        {
            OmrSectionKind.TrueFalse => labels.TrueFalse,
            OmrSectionKind.MultipleChoice => labels.MultipleChoice,
            OmrSectionKind.Matching => labels.Matching,
            OmrSectionKind.Essay => labels.Essay,
            OmrSectionKind.Completion => labels.Completion,
            OmrSectionKind.Practical => labels.Practical,
            OmrSectionKind.ExtraMarks => labels.ExtraMarks,
            _ => string.Empty,
        } : explicitTitle;
    }
}
