/*
 * Checks that NoorGradesPage drops an earlier match and disables writing once a later read fails.
 * The failing read is either a page without the grade table or a bad grade file loaded after a
 * good sheet. Test files are written in code page 1256 into a per-test folder. Pages load into the
 * page's WebView2 by file URI, and grade files open through the page's file dialog, which
 * ModalAnswer fills in with the path.
 */
using System.Text;
using PriroNor.App.Views;
using PriroNor.Controls;
using Xunit;
using static PriroNor.Tests.App.CommitteesPageTests;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class NoorGradesPageTests : IDisposable
{
    /// <summary>
    /// Created per instance and deleted with all its files in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prironor-noor-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task After_a_failed_table_read_or_grade_file_the_old_match_is_not_offered_for_writing()
    {
        NoUiContext();
        string Write(string name, string text) { var path = Path.Combine(_folder, name); File.WriteAllText(path, text, Encoding.GetEncoding(1256)); return path; }
        // One student, 1001, whose grade cell holds an input.
        var sheet = Write("sheet.html", """
            <html><body><table id="ctl00_PlaceHolderMain_DynamicGrid">
            <tr><th>الهوية</th><th>الاسم</th><th>الدرجة</th></tr>
            <tr><td>1001</td><td>أحمد</td><td><input id="m1" /></td></tr>
            </table></body></html>
            """);
        var otherPage = Write("other.html", "<html><body><p>الصفحة الرئيسية</p></body></html>");
        // Tab-separated: ID, an empty field, then the grade 18.
        var grades = Write("grades.asc", "1001\t\t18\r\n");
        var notGrades = Write("notes.txt", "bad line\r\n");

        using var page = new NoorGradesPage();
        await page.OnActivatedAsync();
        var browser = Field<Microsoft.Web.WebView2.WinForms.WebView2>(page, "_browser").CoreWebView2;
        await browser.ExecuteScriptAsync("document.documentElement.outerHTML"); // the start page has loaded
        var (write, preview) = (Field<SrButton>(page, "_write"), Field<SrDataGridView>(page, "_preview"));
        async Task ReadAsync(string path)
        {
            // Navigates the browser, then reads the grade table from whatever page it shows.
            browser.Navigate(new Uri(path).AbsoluteUri);
            await Run(page, "ReadSheetAsync");
        }
        // OpenGradeFile is synchronous, so it is wrapped in a completed task; ModalAnswer types
        // the path into the file dialog.
        Task OpenAsync(string path) => ModalAnswer.OkAsync(() => { Call(page, "OpenGradeFile"); return Task.CompletedTask; }, path);

        await ReadAsync(sheet);
        await OpenAsync(grades);
        // A good sheet plus a good file give one preview row and enable writing.
        Assert.True(write.Enabled);
        Assert.Equal(1, preview.Rows.Count);

        await ReadAsync(otherPage); // moved to a page without the grade table
        // Reading a page without the table clears the preview and disables writing.
        Assert.False(write.Enabled);
        Assert.Equal(0, preview.Rows.Count);

        await ReadAsync(sheet);
        Assert.True(write.Enabled);
        await OpenAsync(notGrades);
        // A bad grade file after a good sheet clears the match too.
        Assert.False(write.Enabled);
        Assert.Equal(0, preview.Rows.Count);
    }
}
