/*
 * Reads the header block of a worksheet into strings. Labelled fields are found by searching a
 * block of rows for the label and taking the nearest non-empty cell to its left. The school name,
 * directorate and title come from fixed cells. Every value goes through Clean, and any value that
 * is not found stays an empty string. The stage name and its order are derived from the grade
 * text.
 */
using ClosedXML.Excel;

namespace PriroNor.Services.Import;

/// <summary>ترويسة ورقة نور الرسمية.</summary>
public sealed class NoorSheetHeader
{
    public string AcademicYear { get; init; } = string.Empty;
    public string EduSystem { get; init; } = string.Empty;
    public string Grade { get; init; } = string.Empty;
    public string Section { get; init; } = string.Empty;
    public string Classroom { get; init; } = string.Empty;
    public string SchoolName { get; init; } = string.Empty;
    public string Directorate { get; init; } = string.Empty;
    public string ReportTitle { get; init; } = string.Empty;

    /// <summary>
    /// Tests three fragments against the grade text in order, and the first match wins. When none
    /// matches, it returns the unspecified-stage name.
    /// </summary>
    public string StageName
    {
        get
        {
            var g = Grade;
            if (g.Contains("بتدا", StringComparison.Ordinal)) return "المرحلة الابتدائية";
            if (g.Contains("متوسط", StringComparison.Ordinal)) return "المرحلة المتوسطة";
            if (g.Contains("ثانو", StringComparison.Ordinal)) return "المرحلة الثانوية";
            return "غير محددة";
        }
    }

    /// <summary>
    /// Any name other than the three known stages, including the unspecified one, maps to 0.
    /// </summary>
    public int StageOrder => StageName switch
    {
        "المرحلة الابتدائية" => 3,
        "المرحلة المتوسطة" => 4,
        "المرحلة الثانوية" => 5,
        _ => 0
    };

    public bool IsStudentDataList => ReportTitle.Contains("كشف بيانات", StringComparison.Ordinal);

    /// <summary>
    /// Each label has its own row range. The fixed reads are (row, column) pairs, for example the
    /// school name from row 16, column 38.
    /// </summary>
    public static NoorSheetHeader Read(IXLWorksheet sheet)
    {
        return new NoorSheetHeader
        {
            AcademicYear = FindValueAfterLabel(sheet, "العام الدراسي", 1, 12),
            EduSystem = FindValueAfterLabel(sheet, "النظام الدراسي", 1, 12),
            Grade = FindValueAfterLabel(sheet, "الصف", 5, 12),
            Section = FindValueAfterLabel(sheet, "القسم", 8, 16),
            Classroom = FindValueAfterLabel(sheet, "الفصل", 12, 20),
            SchoolName = ReadLongText(sheet, 16, 38),
            Directorate = ReadLongText(sheet, 11, 38),
            ReportTitle = ReadLongText(sheet, 22, 30)
        };
    }

    /// <summary>
    /// Scans columns 10 to 30 of each row in the range. If the label is found but every cell to its
    /// left is blank or ":", the search moves on to later cells. The first value found is returned.
    /// </summary>
    private static string FindValueAfterLabel(IXLWorksheet sheet, string label, int fromRow, int toRow)
    {
        var normalizedLabel = NoorSheetLayout.Normalize(label);
        for (var row = fromRow; row <= toRow; row++)
        for (var col = 10; col <= 30; col++)
        {
            if (!NoorSheetLayout.Normalize(sheet.Cell(row, col).GetString()).Equals(normalizedLabel, StringComparison.Ordinal))
                continue;
            for (var scan = col - 1; scan >= 1; scan--)
            {
                var value = sheet.Cell(row, scan).GetString().Trim();
                if (value.Length > 0 && value != ":")
                    return Clean(value);
            }
        }
        return string.Empty;
    }

    private static string ReadLongText(IXLWorksheet sheet, int row, int col)
        => Clean(sheet.Cell(row, col).GetString());

    /// <summary>
    /// Removes the right-to-left and left-to-right mark characters, then turns non-breaking spaces
    /// and line breaks into plain spaces.
    /// </summary>
    private static string Clean(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var cleaned = value
            .Replace("\u200F", string.Empty)
            .Replace("\u200E", string.Empty)
            .Replace('\u00A0', ' ')
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();

        // إن تلا " - " نصٌّ فيه حروف لاتينية، يُحذف ويُبقى على ما قبله فقط.
        var embeddedLatinStart = cleaned.IndexOf(" - ", StringComparison.Ordinal);
        // A separator at index 0 is ignored, so some text must come before it. Example: "Name -
        // School" becomes "Name".
        if (embeddedLatinStart > 0 && ContainsLatin(cleaned[(embeddedLatinStart + 3)..]))
            cleaned = cleaned[..embeddedLatinStart];

        // Collapses runs of spaces into a single space.
        return string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Only ASCII letters count. Accented Latin letters are not detected.
    /// </summary>
    private static bool ContainsLatin(string value)
    {
        foreach (var ch in value)
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))
                return true;
        return false;
    }
}
