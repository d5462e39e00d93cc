/*
 * Checks OmrPrintPage's cascading pickers. The test picks grade 1, its first classroom and a
 * student, then switches to the second classroom. That classroom's student must still be listed
 * after the switch, so the earlier pick must not empty the list.
 */
using System.Net.Http;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Reports;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class OmrPrintPageTests
{
    [Fact]
    public async Task A_student_picked_in_one_classroom_does_not_empty_the_next_classrooms_list()
    {
        NoUiContext();
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"]), ("2", ["1100000003"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        var auth = new AuthService(new HttpClient(), new FileSessionStore(Path.Combine(school.Folder, "session.json")));
        using var page = new OmrPrintPage(school.Context, new ReportService(), auth);
        await page.OnActivatedAsync();
        var (grade, classroom, student) = (Field<SrComboBox>(page, "_grade"), Field<SrComboBox>(page, "_classroom"), Field<SrComboBox>(page, "_student"));
        string Listed() => string.Join("، ", student.Items.Cast<object>());

        grade.SelectedIndex = 1;
        // Three entries: a leading entry ahead of the two classrooms.
        await Until(() => classroom.Items.Count == 3, () => string.Join("، ", classroom.Items.Cast<object>()));
        classroom.SelectedIndex = 1;
        // The leading entry plus the classroom's two students.
        await Until(() => student.Items.Count == 3, Listed);
        student.SelectedIndex = 1;

        classroom.SelectedIndex = 2;
        // After switching, the list holds the leading entry and the second classroom's one
        // student.
        await Until(() => Listed() == "الكل، طالب 1100000003", Listed);
    }
}
