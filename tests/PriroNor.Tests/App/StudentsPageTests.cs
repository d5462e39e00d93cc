using System.Reflection;
using System.Windows.Forms;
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
        Assert.Equal(3, grid.Rows.Count);

        var classroom = Field<SrComboBox>(page, "_classroomFilter");
        classroom.SelectedIndex = classroom.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("2");
        await Reload(page);
        Assert.Equal(["1100000003"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["NationalId"].Value));
        Assert.Equal("معروض 1 من 3", Field<SrLabel>(page, "_summary").Text);

        classroom.SelectedIndex = 0;
        Field<SrTextBox>(page, "_search").Text = "0002";
        await Reload(page);
        Assert.Equal(["1100000002"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["NationalId"].Value));
    }

    private static Task Reload(StudentsPage page) =>
        (Task)typeof(StudentsPage).GetMethod("ReloadAsync", Private)!.Invoke(page, [CancellationToken.None])!;
}
