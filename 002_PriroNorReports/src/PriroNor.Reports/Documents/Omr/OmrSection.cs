using System.Collections.Generic;
using QuestPDF.Helpers;
using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents.Omr;

/// <summary>
///     One group (الشعبة) on a sheet: a number box plus that group's marking boxes.
/// </summary>
/// <param name="Kind">Which marking grid the group carries.</param>
/// <param name="Count">How many boxes the group's number has.</param>
/// <param name="OptionsPerQuestion">
///     Marking boxes per digit position when <paramref name="Kind"/> is
///     <see cref="OmrSectionKind.MultipleChoice"/>.
/// </param>
/// <param name="Columns">How many digits to lay out across.</param>
/// <param name="Marks">
///     Highest score a <see cref="OmrSectionKind.Score"/> group lets the checker mark.
/// </param>
/// <param name="RatingStep">
///     Value of one box in a <see cref="OmrSectionKind.Score"/> group; <c>0</c> is the default.
/// </param>
/// <param name="TitleArabic">Arabic group title.</param>
/// <param name="TitleEnglish">English group title.</param>
/// <param name="Group">
///     0 for an ordinary group, or the 1-based number of the block the group belongs to.
/// </param>
/// <param name="GroupColumn">The checker column a block member writes; <c>0</c> on ordinary groups.</param>
/// <param name="GroupWeight">The weight kind of a block member; <c>0</c> elsewhere.</param>
/// <param name="InSideColumn">Prints the section in the side column beside the form header.</param>
public sealed record OmrSection(
    OmrSectionKind Kind,
    int Count,
    int OptionsPerQuestion = 0,
    int Columns = 1,
    decimal Marks = 0m,
    decimal RatingStep = 0m,
    string? TitleArabic = null,
    string? TitleEnglish = null,
    int Group = 0,
    int GroupColumn = 0,
    int GroupWeight = 0,
    bool InSideColumn = false);

/// <summary>
///     A printable attendance / seat-number sheet: the school header, the exam details,
///     the student's details and the marking groups.  On a teacher (مشرف) key sheet
///     the boxes carry <see cref="OmrSheetData.TeacherKeyBarcode"/>.
/// </summary>
/// <param name="Code">Stable form code, e.g. "ATTENDANCE".</param>
/// <param name="TitleArabic">Arabic sheet title.</param>
/// <param name="TitleEnglish">English sheet title.</param>
/// <param name="Paper">A4 or A5.</param>
/// <param name="Orientation">Portrait or landscape.</param>
/// <param name="HeaderStyle">School-header block style.</param>
/// <param name="Sections">The groups to print; empty when the sheet has none.</param>
/// <param name="ShowHandwrittenName">
///     Prints the name / national-ID / seat-number block as handwriting fields.  On by default.
/// </param>
/// <param name="ShowGraderSignatures">Prints the graders' signature and score fields.</param>
/// <param name="NumberSections">Prints 1-based numbers next to the group titles.  Off by default.</param>
public sealed record OmrSheetTemplate(
    string Code,
    string TitleArabic,
    string TitleEnglish,
    ReportPaperSize Paper,
    ReportOrientation Orientation,
    OmrHeaderStyle HeaderStyle,
    IReadOnlyList<OmrSection> Sections,
    bool ShowHandwrittenName = true,
    bool ShowGraderSignatures = false,
    bool NumberSections = false)
{
    /// <summary>
    /// The page size of the sheet: landscape turns A4/A5 to the wider edge.
    /// </summary>
    public PageSize PageSize()
    {
        // Any paper value other than A4 falls through to A5, so a new paper size added to the enum
        // would silently print on A5 until this line handles it.
        var basePage = Paper == ReportPaperSize.A4 ? PageSizes.A4 : PageSizes.A5;
        // Only Landscape turns the page to the wider edge; every other orientation value keeps the
        // portrait page.
        return Orientation == ReportOrientation.Landscape
            ? basePage.Landscape()
            : basePage;
    }

    /// <summary>Arabic or English title for the chosen language.</summary>
    public string Title(OmrSheetLanguage language) =>
        language == OmrSheetLanguage.English ? TitleEnglish : TitleArabic;

    /// <summary>Paper and orientation text, e.g. "A5 portrait" / "A5 طولي".</summary>
    public string Summary(OmrSheetLanguage language)
    {
        // This must stay in step with the paper choice in PageSize, which also treats every paper
        // other than A4 as A5.
        var size = Paper == ReportPaperSize.A4 ? "A4" : "A5";
        // Only English gets English words; every other language value gets the Arabic terms.
        var orientation = language == OmrSheetLanguage.English
            ? (Orientation == ReportOrientation.Landscape ? "landscape" : "portrait")
            : (Orientation == ReportOrientation.Landscape ? "عرضي" : "طولي");
        // The paper always comes first and the orientation word second, for example "A4 landscape"
        // in English or "A4 عرضي" in Arabic.
        return $"{size} {orientation}";
    }

    /// <summary>
    /// True when the template has no sections, so it can be printed on any paper.
    /// </summary>
    public bool FitsAnyPaper => Sections.Count == 0;

    /// <summary>
    /// The same template on <paramref name="paper"/>; the template itself when it
    /// doesn't <see cref="FitsAnyPaper"/> or when the paper is unchanged.
    /// </summary>
    public OmrSheetTemplate OnPaper(ReportPaperSize paper) =>
        !FitsAnyPaper || paper == Paper ? this : this with { Paper = paper };

    /// <summary>
    /// This always uses the Arabic title and Arabic summary, whatever language the sheet is printed
    /// in, for example "ATTENDANCE — &lt;Arabic title&gt; (A5 طولي)".
    /// </summary>
    public override string ToString() =>
        $"{Code} — {TitleArabic} ({Summary(OmrSheetLanguage.Arabic)})";
}
