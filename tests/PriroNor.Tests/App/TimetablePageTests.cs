/*
 * Checks that a slot assigned in the timetable grid shows its subject and teacher. A single
 * subject and teacher are seeded; the page is hosted in a shown form so its grid lays out. A cell
 * is picked, «إسناد الحصة» is clicked, and the test polls until the cell reads the subject, a
 * newline and the teacher's name.
 */
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Services;
using PriroNor.Services.Timetable;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class TimetablePageTests
{
    [Fact]
    public async Task A_slot_set_in_the_classroom_grid_shows_its_subject_and_teacher()
    {
        NoUiContext();
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using (var db = school.Context())
        {
            await new SubjectService(db).AddAsync(1, "رياضيات", 100, 50);
            await new TeacherService(db).AddAsync("1012345678", "محمد سالم", null, null, null);
        }
        // The page fills a shown 1200×800 form, so its grid is laid out and its cells can be made
        // current.
        using var page = new TimetablePage(school.Context, db => new TimetableService(db)) { Dock = System.Windows.Forms.DockStyle.Fill };
        using var form = new System.Windows.Forms.Form { Width = 1200, Height = 800 };
        form.Controls.Add(page);
        form.Show();
        await page.OnActivatedAsync();
        var grid = Field<SrDataGridView>(page, "_grid");
        var status = Field<SrLabel>(page, "_status");
        var teacher = Field<SrComboBox>(page, "_teacher");
        Assert.Equal("1 — رياضيات", Field<SrComboBox>(page, "_subject").SelectedItem!.ToString());

        // The last entry is the only teacher added above.
        teacher.SelectedIndex = teacher.Items.Count - 1;
        grid.CurrentCell = grid.Rows[1].Cells[1]; // first working day, period 2
        Click(page, "إسناد الحصة");
        // The cell text is built as subject, newline, teacher, for example «رياضيات\nمحمد سالم».
        await Until(() => (grid.Rows[1].Cells[1].Value as string) == "رياضيات\nمحمد سالم", () => status.Text);
    }
}
