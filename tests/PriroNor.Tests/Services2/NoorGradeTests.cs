/*
 * Reads a tab-separated grade file written in the Windows-1256 code page, parses the Noor grade
 * grid from HTML, matches the two by student id, and builds the scripts that fill and save the
 * page. Each test instance writes to its own temp file, which Dispose removes.
 */
using System.Text;
using PriroNor.Domain.Enums;
using PriroNor.Services.Noor;
using Xunit;

namespace PriroNor.Tests.Services2;

public sealed class NoorGradeTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), "prironor-grades-" + Guid.NewGuid().ToString("N") + ".asc");

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void A_windows_1256_grade_file_is_read_and_matched_to_the_noor_sheet()
    {
        // There are five parseable lines, one of which repeats id 1001, plus a malformed line that
        // becomes the single issue.
        File.WriteAllText(_file,
            "1001\tح\t10\t8.5\t18.5\r\n1002\tغ\t\t\t\r\n1003\tض\t\t\t\r\n1004\t\t20\r\n1001\tح\t1\r\nbad line\r\n",
            Encoding.GetEncoding(1256));
        const string html = """
            <html><body><table id="ctl00_PlaceHolderMain_DynamicGrid">
            <tr><th>الهوية</th><th>الاسم</th><th>الدرجة</th><th>الحالة</th></tr>
            <tr><td>1001</td><td>أحمد &amp; علي</td><td><input id="m1" /></td><td><select id="s1"></select></td></tr>
            <tr><td>1002</td><td>بدر</td><td><input id="m2" /></td><td><select id="s2"></select></td></tr>
            <tr><td>1003</td><td>خالد</td><td><input id="m3" /></td><td><select id="s3"></select></td></tr>
            <tr><td>1005</td><td>يوسف</td><td><input id="m5" /></td><td><select id="s5"></select></td></tr>
            </table></body></html>
            """;

        var file = NoorGradeFile.Read(_file).Value!;
        var sheet = NoorGradeSheet.ReadSheet(html, NoorGradeSheet.DefaultMarkColumn).Value!;
        // Passing writeStatuses lets status codes be written to the select fields as well as
        // marks.
        var match = NoorGradeSheet.Match(sheet, file.Entries, writeStatuses: true);

        // Three entries carry a mark (both 1001 lines and 1004), and two carry a status (1002 and
        // 1003).
        Assert.Equal((5, 3, 2, "1001"), (file.Entries.Count, file.WithMark, file.WithStatus, file.Duplicates.Single()));
        Assert.Single(file.Issues);
        Assert.Equal("أحمد & علي", sheet.Rows[0].StudentName);
        // The mark for 1001 is 18.5 from its first line, not the duplicate's 1. Id 1004 gives no
        // write because it is not on the page.
        Assert.Equal(new[] { ("m1", "18.5"), ("s2", "2"), ("s3", "4") }, match.Writes.Select(w => (w.FieldId, w.Value)));
        Assert.Equal(("1005", "1004"), (match.MissingFromFile.Single().StudentId, match.MissingFromPage.Single().StudentId));

        var script = NoorGradeSheet.BuildWriteScript(match.Writes);
        Assert.Contains("document.getElementById('m1')", script);
        Assert.Contains("el.value = '18.5';", script);
        Assert.Contains("'" + NoorGradeSheet.SaveButtonId + "'", NoorGradeSheet.BuildSaveScript());
    }

    [Fact]
    public void A_page_without_the_grade_table_or_mark_fields_is_refused()
    {
        // A table with another id is not the grade grid. A grid whose mark column holds no input
        // field gives NO_MARK_FIELDS.
        Assert.Equal("GRID_NOT_FOUND", NoorGradeSheet.ReadSheet("<html><table id='x'></table></html>", 2).ErrorCode);
        Assert.Equal("NO_MARK_FIELDS", NoorGradeSheet.ReadSheet(
            "<table id='ctl00_PlaceHolderMain_DynamicGrid'><tr><th>h</th></tr><tr><td>1</td><td>n</td><td>x</td></tr></table>", 2).ErrorCode);
    }
}
