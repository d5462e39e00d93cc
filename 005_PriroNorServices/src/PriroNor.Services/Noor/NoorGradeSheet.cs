/*
 * Parses the grade-entry page's HTML with regular expressions into one row per student, holding
 * the ids of that row's mark input and status select. Match then pairs those rows with
 * results-file entries by student id and produces at most one field write per row.
 * BuildWriteScript turns the writes into JavaScript that sets each field and raises a change
 * event, without saving. Saving is a separate snippet from BuildSaveScript that clicks the page's
 * save button.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Enums;

namespace PriroNor.Services.Noor;

/// <summary>طالب في صفحة رصد الدرجات مع خانات إدخاله.</summary>
/// <param name="MarkFieldId">خانة الدرجة، أو null إن لم توجد في عمود الدرجة.</param>
public sealed record NoorSheetRow(
    string StudentId,
    string StudentName,
    string? MarkFieldId,
    string? StatusFieldId);

/// <summary>جدول رصد الدرجات من نور مستخرجاً من HTML صفحته.</summary>
/// <remarks>
/// الجدول ذو المعرّف <c>ctl00_PlaceHolderMain_DynamicGrid</c>؛ أول صف فيه رأسيّ،
/// والعمودان الأولان هما رقم الطالب واسمه، ثم خانة الدرجة، وبعدها قائمة الحالة.
/// </remarks>
public sealed class NoorSheetSnapshot
{
    /// <summary>
    /// Rows keep page order without the header row, and a row is kept even when its mark cell held
    /// no input with an id.
    /// </summary>
    public List<NoorSheetRow> Rows { get; } = new();

    public int RowsWithoutMarkField => Rows.Count(r => r.MarkFieldId is null);
}

/// <summary>خانة تُملأ.</summary>
public sealed record NoorWriteItem(string StudentId, string FieldId, string Value, bool IsStatus);

/// <summary>
/// Output of Match: the fields to fill, plus the ids found on only one side.
/// </summary>
public sealed class NoorMatchResult
{
    public List<NoorWriteItem> Writes { get; } = new();

    /// <summary>طالب على الصفحة لا ظهر له صف في الملف.</summary>
    public List<NoorSheetRow> MissingFromFile { get; } = new();

    /// <summary>هويّة في الملف لا يخصّها أي طالب على الصفحة.</summary>
    public List<NoorGradeEntry> MissingFromPage { get; } = new();

    /// <summary>
    /// Each page row adds at most one write, so MarkWrites plus StatusWrites always equals
    /// Writes.Count.
    /// </summary>
    public int MarkWrites => Writes.Count(w => !w.IsStatus);
    public int StatusWrites => Writes.Count(w => w.IsStatus);
}

public static class NoorGradeSheet
{
    /// <summary>معرّف جسم جدول رصد الدرجات في نور.</summary>
    public const string GridElementId = "ctl00_PlaceHolderMain_DynamicGrid";

    /// <summary>معرّف زر «حفظ» في صفحة الرصد.</summary>
    public const string SaveButtonId = "ctl00_PlaceHolderMain_ibtnSave";

    /// <summary>ترتيب عمود الدرجة: العمود الأول هو الرقم التعريفي، والثاني اسم الطالب.</summary>
    public const int DefaultMarkColumn = 2;

    /// <summary>
    /// Evaluated in the page, this returns the whole document's HTML as a string, the form
    /// ReadSheet takes.
    /// </summary>
    public const string ReadPageScript = "document.documentElement.outerHTML";

    /// <summary>يستخرج جدول الرصد من HTML صفحة نور.</summary>
    /// <param name="markColumn">فهرس عمود الدرجة في الصف (0-based).</param>
    public static Result<NoorSheetSnapshot> ReadSheet(string? html, int markColumn)
    {
        if (string.IsNullOrWhiteSpace(html))
            return Result<NoorSheetSnapshot>.Failure("الصفحة فارغة.", "EMPTY_PAGE");
        // A column below 2 would point at the id or name cell rather than a mark field.
        if (markColumn < 2)
        {
            return Result<NoorSheetSnapshot>.Failure(
                "عمود الدرجة يبدأ من 2: العمودان الأول والثاني هما الهوية والاسم.", "INVALID_COLUMN");
        }

        // grid runs from the table's opening tag to the first closing table tag after it, or to
        // the end of the page if none follows.
        var grid = ExtractTable(html, GridElementId);
        if (grid is null)
        {
            return Result<NoorSheetSnapshot>.Failure(
                "لم يُعثر على جدول الرصد في الصفحة. تأكّد أنك في صفحة رصد درجات المادة داخل نور، ثم أعد المحاولة.",
                "GRID_NOT_FOUND");
        }

        var snapshot = new NoorSheetSnapshot();
        // أول صف رأسيّة
        foreach (var row in ExtractRows(grid).Skip(1))
        {
            var cells = ExtractCells(row);
            // Rows with fewer than two cells, or with an empty id cell, are dropped silently
            // rather than reported.
            if (cells.Count < 2) continue;

            var studentId = StripTags(cells[0]);
            if (studentId.Length == 0) continue;
            var name = StripTags(cells[1]);

            // With markColumn 2 and a three-cell row, the mark id comes from cells[2], while index
            // 3 is out of range so the status id is null.
            string? markId = markColumn < cells.Count ? FirstElementId(cells[markColumn], "input") : null;
            string? statusId = markColumn + 1 < cells.Count ? FirstElementId(cells[markColumn + 1], "select") : null;
            snapshot.Rows.Add(new NoorSheetRow(studentId, name, markId, statusId));
        }

        if (snapshot.Rows.Count == 0)
            return Result<NoorSheetSnapshot>.Failure("جدول الرصد موجود لكنه بلا صفوف طلاب.", "NO_ROWS");

        // Rows exist but no mark inputs were found in that column, which points to a wrong column
        // number rather than an empty class.
        if (snapshot.Rows.All(r => r.MarkFieldId is null))
        {
            return Result<NoorSheetSnapshot>.Failure(
                $"لم توجد خانات درجات في العمود {markColumn}. " +
                "غيّر رقم عمود الدرجة ليطابق الجدول المعروض.", "NO_MARK_FIELDS");
        }

        return Result<NoorSheetSnapshot>.Success(snapshot);
    }

    /// <summary>يطابق طلاب الصفحة مع ملف النتائج ويبني قائمة الخانات المراد ملؤها.</summary>
    public static NoorMatchResult Match(
        NoorSheetSnapshot sheet,
        IReadOnlyCollection<NoorGradeEntry> grades,
        bool writeStatuses)
    {
        var result = new NoorMatchResult();
        // When the file repeats an id, the first entry in file order is used and later ones are
        // ignored here.
        var byId = grades.GroupBy(g => g.StudentId).ToDictionary(g => g.Key, g => g.First());
        var matched = new HashSet<string>(StringComparer.Ordinal);

        foreach (var row in sheet.Rows)
        {
            if (!byId.TryGetValue(row.StudentId, out var grade))
            {
                result.MissingFromFile.Add(row);
                continue;
            }
            matched.Add(row.StudentId);

            // HasMark needs Status None, so the two branches never compete. A present student with
            // mark 0 or no mark gets no write at all.
            if (grade.HasMark && row.MarkFieldId is not null)
            {
                result.Writes.Add(new NoorWriteItem(
                    row.StudentId, row.MarkFieldId, grade.Mark!.Value.ToString("0.##", CultureInfo.InvariantCulture), false));
            }
            else if (writeStatuses && grade.Status != MarkStatus.None && row.StatusFieldId is not null)
            {
                result.Writes.Add(new NoorWriteItem(
                    row.StudentId, row.StatusFieldId, StatusValue(grade.Status), true));
            }
        }

        // Unmatched entries are listed once per file line, so an unknown id that appears twice
        // shows up twice.
        foreach (var grade in grades.Where(g => !matched.Contains(g.StudentId)))
            result.MissingFromPage.Add(grade);

        return result;
    }

    /// <summary>قيم قائمة «الحالة» المنسدلة: غائب=2، غش=4 (الحاضر–3 في حال أراده المستخدم).</summary>
    private static string StatusValue(MarkStatus status) => status switch
    {
        MarkStatus.Present => "3",
        MarkStatus.Absent => "2",
        MarkStatus.Suspended => "4",
        _ => "0",
    };

    /// <summary>سكربت يكتب الخانات دفعة واحدة دون حفظ، ويعيد ملخّصاً JSON.</summary>
    public static string BuildWriteScript(IReadOnlyCollection<NoorWriteItem> writes)
    {
        // Each write gets its own inner function, so the return on a missing element skips only
        // that field.
        var sb = new StringBuilder();
        sb.AppendLine("(function () {");
        sb.AppendLine("  var written = 0, missing = [];");
        foreach (var w in writes)
        {
            sb.AppendLine("  (function () {");
            sb.AppendLine($"    var el = document.getElementById({Quote(w.FieldId)});");
            sb.AppendLine($"    if (!el) {{ missing.push({Quote(w.StudentId)}); return; }}");
            sb.AppendLine($"    el.value = {Quote(w.Value)};");
            // The change event bubbles, so page handlers on the field or its ancestors see the new
            // value.
            sb.AppendLine("    el.dispatchEvent(new Event('change', { bubbles: true }));");
            sb.AppendLine("    written++;");
            sb.AppendLine("  })();");
        }
        // The result is a JSON string such as {"written":3,"missing":["id"]}, where missing lists
        // the student ids whose field was absent.
        sb.AppendLine("  return JSON.stringify({ written: written, missing: missing });");
        sb.AppendLine("})();");
        return sb.ToString();
    }

    /// <summary>
    /// Returns 'no-button' when the save button is absent and 'clicked' after clicking it; the
    /// outcome of the save itself is not reported.
    /// </summary>
    public static string BuildSaveScript()
        => "(function () { var b = document.getElementById(" + Quote(SaveButtonId) +
           "); if (!b) return 'no-button'; b.click(); return 'clicked'; })();";

    /// <summary>
    /// Backslashes are escaped before quotes so the added escapes are not doubled: a'b becomes
    /// 'a\'b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    // ------------------------------------------------------------------
    // استخراج جدول HTML محمول — بلا محرّك DOM.
    // ------------------------------------------------------------------

    private static string? ExtractTable(string html, string id)
    {
        // Matches the opening table tag whose id attribute equals id exactly, in either quote
        // style, case-insensitively, with other attributes allowed around it.
        var at = Regex.Match(html,
            "<table[^>]*id\\s*=\\s*[\"']" + Regex.Escape(id) + "[\"'][^>]*>", RegexOptions.IgnoreCase);
        if (!at.Success) return null;

        var start = at.Index;
        var end = html.IndexOf("</table", start, StringComparison.OrdinalIgnoreCase);
        return end < 0 ? html[start..] : html[start..end];
    }

    /// <summary>
    /// The lazy group with Singleline spans line breaks and stops at the first closing row tag,
    /// returning each row's inner HTML.
    /// </summary>
    private static List<string> ExtractRows(string table)
        => Regex.Matches(table, "<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Cast<Match>()
            .Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// Header and data cells are both matched, and each cell's inner HTML is returned.
    /// </summary>
    private static List<string> ExtractCells(string row)
        => Regex.Matches(row, "<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Cast<Match>()
            .Select(m => m.Groups[1].Value).ToList();

    private static string? FirstElementId(string cell, string tag)
    {
        // The [^>]* keeps the match inside a single tag, and the id value of the first matching
        // tag is returned trimmed.
        var m = Regex.Match(cell, "<" + tag + "[^>]*\\bid\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static string StripTags(string cell)
    {
        // Tags become spaces so text in neighbouring elements stays separate, then entities are
        // decoded and whitespace collapsed: "<b>A</b><br>B" yields "A B".
        var text = Regex.Replace(cell, "<[^>]+>", " ");
        return Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " ").Trim();
    }
}
