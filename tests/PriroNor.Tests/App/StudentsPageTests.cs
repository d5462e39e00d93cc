/*
 * Covers the students page's filters. The classroom combo and the search box narrow the grid after
 * ReloadAsync, which is called through reflection. Picking an education system narrows the grade
 * list. Switching schools re-scopes the grades and resets the system filter. A context factory
 * that throws is reported on the summary label instead of escaping.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using PriroNor.Domain.Entities;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class StudentsPageTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task Classroom_filter_and_search_narrow_the_list()
    {
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"]), ("2", ["1100000003"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using var page = new StudentsPage(school.Context);
        await page.OnActivatedAsync();
        var grid = Field<SrDataGridView>(page, "_grid");
        // Three students in classes "1" and "2" give three rows before any filter.
        Assert.Equal(3, grid.Rows.Count);

        var classroom = Field<SrComboBox>(page, "_classroomFilter");
        // The entry is found by its text, since its index depends on the page's ordering.
        classroom.SelectedIndex = classroom.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("2");
        // ReloadAsync is called directly, with no token to cancel, so the grid is filled when it
        // returns.
        await Reload(page);
        Assert.Equal(["1100000003"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["NationalId"].Value));
        // The summary reports the shown count out of the total: one of three.
        Assert.Equal("معروض 1 من 3", Field<SrLabel>(page, "_summary").Text);

        // Index 0 is taken as the unfiltered entry. The search "0002" then matches only
        // 1100000002.
        classroom.SelectedIndex = 0;
        Field<SrTextBox>(page, "_search").Text = "0002";
        await Reload(page);
        Assert.Equal(["1100000002"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["NationalId"].Value));
    }

    [Fact]
    public async Task A_school_switch_rescopes_the_grades_and_a_failed_filter_load_is_reported()
    {
        using var school = await ServiceDb.OpenAsync();
        Assert.True((await school.ImportAsync(school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001"])), ServiceDb.LicensedHere())).Result.IsSuccess);
        using (var db = school.Context())
        {
            // This grade belongs to a second school and a new system, so it only appears under
            // their filters.
            var grade = new Grade { Name = "الأول الثانوي", SortOrder = 10, Stage = await db.Stages.FirstAsync() };
            db.Students.Add(new Student { School = new School { Name = "ثانوية الأندلس" }, EduSystem = new EduSystem { Name = "انتساب" }, Grade = grade, FullName = "منتسب", NationalId = "1200000001" });
            await db.SaveChangesAsync();
        }
        var unavailable = false;
        using var page = new StudentsPage(() => unavailable ? throw new IOException("قاعدة البيانات غير متاحة") : school.Context());
        await page.OnActivatedAsync();
        var grades = Field<SrComboBox>(page, "_gradeFilter");
        static void Pick(SrComboBox combo, string label) => combo.SelectedIndex = combo.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf(label);

        Pick(Field<SrComboBox>(page, "_systemFilter"), "انتساب");
        // Two items means one leading entry plus the single grade under that system.
        await Until(() => grades.Items.Count == 2 && grades.Items[1].ToString() == "الأول الثانوي", () => string.Join("، ", grades.Items.Cast<object>()));
        // The other school has no such system: its grades are listed under «all systems».
        Pick(Field<SrComboBox>(page, "_schoolFilter"), ServiceDb.SchoolName);
        await Until(() => grades.Items.Count == 2 && grades.Items[1].ToString() == "الأول المتوسط", () => string.Join("، ", grades.Items.Cast<object>()));
        // The new school lacks the chosen system, so the system filter falls back to index 0.
        Assert.Equal(0, Field<SrComboBox>(page, "_systemFilter").SelectedIndex);

        unavailable = true;
        // Calling the handler directly with the factory failing must set an error summary, not
        // throw.
        await (Task)typeof(StudentsPage).GetMethod("OnSchoolChangedAsync", Private)!.Invoke(page, [])!;
        Assert.StartsWith("تعذّر", Field<SrLabel>(page, "_summary").Text);
    }

    private static Task Reload(StudentsPage page) =>
        (Task)typeof(StudentsPage).GetMethod("ReloadAsync", Private)!.Invoke(page, [CancellationToken.None])!;
}
