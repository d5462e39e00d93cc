using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents.Omr;

/// <summary>
/// The named OMR templates — forms 4-1…4-5, 201/202/206 and the short-paper
/// 5-1/5-2 — plus the plain header-only sheets.
/// </summary>
public static class OmrTemplateCatalog
{
    /// <summary>Every template: the official family plus the plain ones.</summary>
    public static readonly IReadOnlyList<OmrSheetTemplate> All =
    [
        // --- Form 4 family (official A4) ----------------------------------
        new("4-1", "ورقة كاملة — صواب واختيار ومزاوجة", "Full sheet — true/false, choice, matching",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.TrueFalse, 30, OptionsPerQuestion: 2, Columns: 2),
                new OmrSection(OmrSectionKind.MultipleChoice, 30, OptionsPerQuestion: 4,
                               Columns: 2),
                new OmrSection(OmrSectionKind.Matching, 10, OptionsPerQuestion: 11,
                               Columns: 1),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        new("4-2", "صواب وخطأ واختيار من متعدد", "True/false and multiple choice",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.TrueFalse, 30, OptionsPerQuestion: 2, Columns: 2),
                new OmrSection(OmrSectionKind.MultipleChoice, 30, OptionsPerQuestion: 4,
                               Columns: 2),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        new("4-3", "اختيار موسّع مع صواب وخطأ", "Extended choice with true/false",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.TrueFalse, 15, OptionsPerQuestion: 2, Columns: 1),
                new OmrSection(OmrSectionKind.MultipleChoice, 45, OptionsPerQuestion: 4,
                               Columns: 3),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        new("4-4", "اختيار من متعدد — ستون سؤالاً", "Multiple choice — sixty questions",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.MultipleChoice, 60, OptionsPerQuestion: 4,
                               Columns: 4),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        new("4-5", "اختيار من متعدد — خمسون سؤالاً", "Multiple choice — fifty questions",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.MultipleChoice, 50, OptionsPerQuestion: 4,
                               Columns: 5),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        new("201", "ورقة شاملة — كل أنواع الأسئلة", "Comprehensive sheet — all question types",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.TrueFalse, 20, OptionsPerQuestion: 2, Columns: 2),
                new OmrSection(OmrSectionKind.Matching, 10, OptionsPerQuestion: 11,
                               Columns: 1),
                new OmrSection(OmrSectionKind.MultipleChoice, 50, OptionsPerQuestion: 4,
                               Columns: 5),
                new OmrSection(OmrSectionKind.Essay, 5, Marks: 3, RatingStep: 0.5m),
                new OmrSection(OmrSectionKind.Completion, 10, Columns: 2, Marks: 1, RatingStep: 1),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        // Form 202: true/false, the 60-question choice block, then the essay block.
        new("202", "اختيار موسّع مع أسئلة مقالية", "Extended choice with essay questions",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.TrueFalse, 15, OptionsPerQuestion: 2, Columns: 1),
                new OmrSection(OmrSectionKind.MultipleChoice, 60, OptionsPerQuestion: 4,
                               Columns: 4),
                new OmrSection(OmrSectionKind.Essay, 5, Marks: 3, RatingStep: 0.5m),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
            ]),

        // Form 206: true/false, the big choice block, then the
        // ten-question matching block.
        new("206", "ورقة موسّعة — صواب ومزاوجة", "Extended sheet — true/false and matching",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.TrueFalse, 30, OptionsPerQuestion: 2, Columns: 3),
                new OmrSection(OmrSectionKind.MultipleChoice, 60, OptionsPerQuestion: 4,
                               Columns: 5),
                new OmrSection(OmrSectionKind.Matching, 10, OptionsPerQuestion: 11,
                               Columns: 1),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        new("5-1", "ورقة مختصرة — صواب واختيار", "Short sheet — true/false and choice",
            ReportPaperSize.Quarter, ReportOrientation.Landscape, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.TrueFalse, 10, OptionsPerQuestion: 2, Columns: 1),
                new OmrSection(OmrSectionKind.MultipleChoice, 30, OptionsPerQuestion: 4,
                               Columns: 3),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
                new OmrSection(OmrSectionKind.ExtraMarks, 1),
            ]),

        new("5-2", "اختيار مختصر — خمسون سؤالاً", "Short choice — fifty questions",
            ReportPaperSize.Quarter, ReportOrientation.Landscape, OmrHeaderStyle.Official,
            [
                new OmrSection(OmrSectionKind.MultipleChoice, 50, OptionsPerQuestion: 4,
                               Columns: 5),
                new OmrSection(OmrSectionKind.Practical, 1, Marks: 20, RatingStep: 1),
            ]),

        // --- Plain templates ----------------------------------------------
        new("Empty", "ترويسة فقط — لورق التظليل الجاهز", "Header only — for pre-printed sheets",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official, []),

        new("JPG", "ترويسة مع تصميم مرفوع", "Header with uploaded design",
            ReportPaperSize.A4, ReportOrientation.Portrait, OmrHeaderStyle.Official, []),
    ];

    /// <summary>Looks a template up by code; throws when the code is unknown.</summary>
    public static OmrSheetTemplate Find(string code) =>
        All.FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentOutOfRangeException(nameof(code), code, "نموذج تظليل غير معروف.");

    /// <summary>
    /// The templates a paper size can carry — those of that exact size and
    /// the shared plain sheets, each laid onto that paper.
    /// </summary>
    public static IReadOnlyList<OmrSheetTemplate> ForPaper(ReportPaperSize paper) =>
        All.Where(t => t.Paper == paper || t.FitsAnyPaper)
            .Select(t => t.OnPaper(paper))
            .ToList();

    /// <summary>Whether a template with this code exists.</summary>
    public static bool Exists(string code) =>
        All.Any(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));
}
