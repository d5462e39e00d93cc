/*
 * Finds the column of each student field by reading the group header row and the sub header row of
 * every column, and data rows start just below them. Column numbers are 1-based and 0 means not
 * found. IsUsable and DescribeMissing both check the three columns needed for reading. Detect
 * tries the sub header of each column first and falls back to the group header, so the order of
 * the checks decides which field a column is given.
 */
using ClosedXML.Excel;

namespace PriroNor.Services.Import;

/// <summary>
/// تحديد موضع الأعمدة في ورقة «كشف بيانات الطلاب» من ملفات نور المختلفة.
/// يعتمد على عناوين المجموعة (الصف 25) والعناوين الفرعية (الصف 26).
/// </summary>
public sealed partial class NoorSheetLayout
{
    public const int GroupHeaderRow = 25;
    public const int SubHeaderRow = 26;
    public const int FirstDataRow = 27;

    /// <summary>م</summary>
    public int SerialColumn { get; private set; }
    /// <summary>اسم الطالب</summary>
    public int NameArabicColumn { get; private set; }
    /// <summary>الجنسية</summary>
    public int NationalityColumn { get; private set; }
    /// <summary>نوعها — نوع الهوية</summary>
    public int IdTypeColumn { get; private set; }
    /// <summary>رقمها — رقم الهوية</summary>
    public int IdNumberColumn { get; private set; }
    /// <summary>تاريخها — تاريخ الهوية</summary>
    public int IdIssueDateColumn { get; private set; }
    /// <summary>مصدرها — مصدر الهوية</summary>
    public int IdSourceColumn { get; private set; }
    /// <summary>رقم السفر</summary>
    public int PassportColumn { get; private set; }
    /// <summary>تاريخ الميلاد</summary>
    public int BirthDateColumn { get; private set; }
    /// <summary>سجل الطالب</summary>
    public int EnrollmentColumn { get; private set; }
    /// <summary>حالة القيد</summary>
    public int RegistrationColumn { get; private set; }
    /// <summary>تاريخ الالتحاق بالمدرسة</summary>
    public int JoinDateColumn { get; private set; }
    /// <summary>معدل العام السابق (0 إن لم يوجد)</summary>
    public int PreviousAverageColumn { get; private set; }
    /// <summary>ملاحظات</summary>
    public int NotesColumn { get; private set; }

    public bool HasPreviousAverage => PreviousAverageColumn > 0;

    /// <summary>الحد الأدنى للقراءة: التسلسل والاسم ورقم الهوية.</summary>
    public bool IsUsable => SerialColumn > 0 && NameArabicColumn > 0 && IdNumberColumn > 0;

    /// <summary>
    /// Lists the labels of the missing required columns, joined with an Arabic comma. It returns an
    /// empty string when IsUsable is true.
    /// </summary>
    public string DescribeMissing()
    {
        var missing = new List<string>();
        if (SerialColumn == 0) missing.Add("م");
        if (NameArabicColumn == 0) missing.Add("اسم الطالب");
        if (IdNumberColumn == 0) missing.Add("رقم الهوية");
        return string.Join("، ", missing);
    }

    public static NoorSheetLayout Detect(IXLWorksheet sheet)
    {
        var layout = new NoorSheetLayout();
        // At least 60 columns are always scanned, even when fewer are used or LastColumnUsed
        // returns null.
        var lastCol = Math.Max(sheet.LastColumnUsed()?.ColumnNumber() ?? 0, 60);

        for (var col = 1; col <= lastCol; col++)
        {
            var group = Normalize(sheet.Cell(GroupHeaderRow, col).GetString());
            var sub = Normalize(sheet.Cell(SubHeaderRow, col).GetString());

            // Every sub header match ends with continue, so a column claimed here is never tested
            // against the group header. These assignments do not check for zero, so the last
            // matching column wins.
            if (sub.Length > 0)
            {
                if (Matches(sub, "رقمها")) { layout.IdNumberColumn = col; continue; }
                if (Matches(sub, "نوعها")) { layout.IdTypeColumn = col; continue; }
                if (Matches(sub, "تاريخها")) { layout.IdIssueDateColumn = col; continue; }
                if (Matches(sub, "مصدرها")) { layout.IdSourceColumn = col; continue; }
                if (Matches(sub, "السفر")) { layout.PassportColumn = col; continue; }
                if (Matches(sub, "سجل الطالب")) { layout.EnrollmentColumn = col; continue; }
                if (Matches(sub, "حالة القيد")) { layout.RegistrationColumn = col; continue; }
                if (Matches(sub, "تاريخ الالتحاق")) { layout.JoinDateColumn = col; continue; }
                if (Matches(sub, "date of birth")) { layout.BirthDateColumn = col; continue; }
                if (Matches(sub, "nationality")) { layout.NationalityColumn = col; continue; }
                // This overwrites any name column already taken from a group header, because the
                // sub header match has no zero check.
                if (Matches(sub, "student s name") || Matches(sub, "students name")) { layout.NameArabicColumn = col; continue; }
                // Marks a sub header starting with the grade word under an average group. With
                // several such columns, the last one is kept.
                if (sub.StartsWith("الصف", StringComparison.Ordinal) && Matches(group, "معدل")) { layout.PreviousAverageColumn = col; continue; }
            }

            // An empty group cell skips the column, even when its sub header was non-empty but
            // matched nothing.
            if (group.Length == 0) continue;

            // In this else-if chain, a group cell matching several labels gets only the first. The
            // serial label is a single character that Matches always rejects, so Exact is used for
            // it.
            if (Matches(group, "ملاحظات")) layout.NotesColumn = col;
            else if (Exact(group, "م") && layout.SerialColumn == 0) layout.SerialColumn = col;
            else if (Matches(group, "معدل")) layout.PreviousAverageColumn = col;
            else if (Matches(group, "الجنسية") && layout.NationalityColumn == 0) layout.NationalityColumn = col;
            else if (Matches(group, "اسم الطالب") && layout.NameArabicColumn == 0) layout.NameArabicColumn = col;
            else if (Matches(group, "تاريخ الميلاد") && layout.BirthDateColumn == 0) layout.BirthDateColumn = col;
        }

        return layout;
    }

    /// <summary>تطابق جزئي بعد التطبيع، ولا يُقبل نص متوقع من حرف واحد.</summary>
    private static bool Matches(string normalizedCell, string expected)
    {
        // The length check applies to the expected text after normalization. A one-character
        // target returns false even when the cell contains it.
        var target = Normalize(expected);
        return target.Length > 1 && normalizedCell.Contains(target, StringComparison.Ordinal);
    }

    private static bool Exact(string normalizedCell, string expected)
        => normalizedCell.Equals(Normalize(expected), StringComparison.Ordinal);
}
