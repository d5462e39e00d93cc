/*
 * Drives the subjects form through its own boxes and buttons. It saves a new subject, picks it
 * from the grid, edits it and confirms the stored values through SubjectService. It then adds a
 * second subject, sorts the grid by code descending and checks that row 0 loads its own subject.
 */
using System.ComponentModel;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Services;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class SubjectsPageTests
{
    [Fact]
    public async Task A_subject_is_added_from_the_form_then_picked_from_the_grid_and_edited()
    {
        // Must precede the page's construction so that its awaits resume off an unpumped WinForms
        // context.
        NoUiContext();
        using var school = await ServiceDb.OpenAsync();
        using var page = new SubjectsPage(school.Context, db => new SubjectService(db));
        await page.OnActivatedAsync();
        var grid = Field<SrDataGridView>(page, "_grid");
        var status = Field<SrLabel>(page, "_status");

        Box(page, "رقم المادة").Text = "3";
        Box(page, "اسم المادة").Text = "العلوم";
        Click(page, "حفظ");
        await Until(() => grid.Rows.Count == 1, () => status.Text);

        // Picking the row is expected to fill the form, which turns the next save into an edit.
        grid.CurrentCell = grid.Rows[0].Cells[0];
        Assert.Equal("العلوم", Box(page, "اسم المادة").Text);
        Box(page, "اسم المادة").Text = "العلوم الطبيعية";
        (Box(page, "الدرجة العظمى").Text, Box(page, "درجة النجاح").Text) = ("40", "20");
        Click(page, "حفظ");
        await Until(() => (string)grid.Rows[0].Cells[1].Value == "العلوم الطبيعية", () => status.Text);

        using var db = school.Context();
        var subject = Assert.Single(await new SubjectService(db).GetAllAsync());
        // The tuple compares the code and name together with decimal marks 40 and 20.
        Assert.Equal((3, "العلوم الطبيعية", 40m, 20m), (subject.Code, subject.Name, subject.MaxMark, subject.PassMark));

        // Sorted by a header click, a row still loads its own subject.
        Click(page, "جديدة");
        (Box(page, "رقم المادة").Text, Box(page, "اسم المادة").Text) = ("5", "لغتي");
        Click(page, "حفظ");
        await Until(() => grid.Rows.Count == 2, () => status.Text);
        // In descending code order, 5 comes before 3. Row 0 must load «لغتي», not the row that
        // held index 0 before the sort.
        grid.Sort(grid.Columns["Code"], ListSortDirection.Descending);
        grid.CurrentCell = grid.Rows[0].Cells[0];
        Assert.Equal("لغتي", Box(page, "اسم المادة").Text);
    }
}
