/*
 * Drives the teachers page through a full cycle: add a teacher, pick them to assign a subject with
 * weekly periods, and clear the form with «جديد» to add a second teacher. It then sorts the
 * teacher and assignment grids by header and checks that picking, unassigning and deleting each
 * act on the clicked row's own record. The delete confirmation is answered by ModalAnswer.
 */
using System.ComponentModel;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Domain.Abstractions;
using PriroNor.Services;
using PriroNor.Services.Import;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class TeachersPageTests
{
    [Fact]
    public async Task A_teacher_is_added_given_a_subject_and_new_clears_the_form_for_the_next()
    {
        NoUiContext();
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using (var db = school.Context())
        {
            // Two subjects, codes 1 and 2. The subject combo lists them as "code — name", starting
            // with the first.
            await new SubjectService(db).AddAsync(1, "رياضيات", 100, 50);
            await new SubjectService(db).AddAsync(2, "علوم", 100, 50);
        }
        using var page = new TeachersPage(school.Context, db => new TeacherService(db),
            db => new TeacherImportService(db, new SystemDateTimeProvider()));
        await page.OnActivatedAsync();
        var grid = Field<SrDataGridView>(page, "_grid");
        var assignments = Field<SrDataGridView>(page, "_assignments");
        var status = Field<SrLabel>(page, "_status");
        Assert.Equal("1 — رياضيات", Field<SrComboBox>(page, "_subject").SelectedItem!.ToString());

        Box(page, "رقم الهوية").Text = "1012345678";
        Box(page, "اسم المعلّم").Text = "محمد سالم";
        Click(page, "حفظ");
        await Until(() => grid.Rows.Count == 1, () => status.Text);

        grid.CurrentCell = grid.Rows[0].Cells[0];
        await Until(() => Box(page, "اسم المعلّم").Text == "محمد سالم", () => status.Text);
        // The six weekly periods typed here are later shown in the teacher grid's Periods column.
        Box(page, "حصص أسبوعية").Text = "6";
        Click(page, "إسناد");
        await Until(() => assignments.Rows.Count == 1, () => status.Text); // the new assignment stays in view
        Assert.Equal("6", grid.Rows[0].Cells["Periods"].Value.ToString());

        Click(page, "جديد");
        Assert.Equal("", Box(page, "اسم المعلّم").Text);
        Box(page, "رقم الهوية").Text = "1087654321";
        Box(page, "اسم المعلّم").Text = "أحمد بدر";
        Click(page, "حفظ");
        await Until(() => grid.Rows.Count == 2, () => status.Text);

        // Sorted by a header click, each row still picks, unassigns and deletes its own record.
        grid.Sort(grid.Columns["Name"], ListSortDirection.Descending);
        grid.CurrentCell = grid.Rows[0].Cells[0];
        await Until(() => Box(page, "اسم المعلّم").Text == "محمد سالم", () => Box(page, "اسم المعلّم").Text);
        // Index 1 is the second subject, «علوم».
        Field<SrComboBox>(page, "_subject").SelectedIndex = 1;
        Click(page, "إسناد");
        await Until(() => assignments.Rows.Count == 2, () => status.Text);
        // In descending order «علوم» precedes «رياضيات». Unassigning row 0 must remove that one
        // and leave «رياضيات».
        assignments.Sort(assignments.Columns["Subject"], ListSortDirection.Descending);
        Assert.Equal("علوم", assignments.Rows[0].Cells["Subject"].Value);
        assignments.CurrentCell = assignments.Rows[0].Cells[0];
        Click(page, "إلغاء الإسناد");
        await Until(() => assignments.Rows.Count == 1, () => status.Text);
        Assert.Equal("رياضيات", assignments.Rows[0].Cells["Subject"].Value);

        grid.Sort(grid.Columns["Name"], ListSortDirection.Descending);
        // After the re-sort, row 1 is «أحمد بدر». The delete must remove that row, not one left at
        // that index before sorting.
        grid.CurrentCell = grid.Rows[1].Cells[0];
        // ModalAnswer answers the delete confirmation that «حذف» opens.
        await ModalAnswer.OkAsync(async () =>
        {
            Click(page, "حذف");
            await Until(() => grid.Rows.Count == 1, () => status.Text);
        });
        Assert.Equal("محمد سالم", grid.Rows[0].Cells["Name"].Value);
    }
}
