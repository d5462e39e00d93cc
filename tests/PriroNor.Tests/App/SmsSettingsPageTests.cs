/*
 * Checks that after the templates grid is sorted by code, picking its first row loads that
 * template into the form, and saving writes the new body onto the same code in the database.
 */
using System.ComponentModel;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Services.Messaging;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class SmsSettingsPageTests
{
    [Fact]
    public async Task A_template_picked_from_the_sorted_list_is_edited_and_saved_onto_itself()
    {
        // Must run before the page is built, so that its awaits don't wait on an unpumped WinForms
        // context.
        NoUiContext();
        using var http = new HttpClient();
        using var school = await ServiceDb.OpenAsync();
        using (var db = school.Context()) await new SmsService(db, http).SeedTemplatesAsync();
        using var page = new SmsSettingsPage(school.Context, db => new SmsService(db, http));
        await page.OnActivatedAsync();
        var grid = Field<SrDataGridView>(page, "_templateGrid");
        var status = Field<SrLabel>(page, "_status");

        Field<SrTabStrip>(page, "_tabs").SelectedIndex = 1;
        grid.Sort(grid.Columns[0], ListSortDirection.Ascending); // a click on the code header
        // Setting CurrentCell is what loads the row into the form. The title box is checked
        // against column 1.
        grid.CurrentCell = grid.Rows[0].Cells[0];
        var code = (string)grid.Rows[0].Cells[0].Value;
        Assert.Equal(grid.Rows[0].Cells[1].Value, Box(page, "عنوان القالب").Text);
        Box(page, "نصّ الرسالة").Text = "نصّ معدّل";
        Click(page, "حفظ القالب");
        // Saving is asynchronous, so this polls the status label for the saved message.
        await Until(() => status.Text.StartsWith("حُفظ قالب"), () => status.Text);

        using var check = school.Context();
        Assert.Equal("نصّ معدّل", (await check.SmsTemplates.SingleAsync(t => t.Code == code)).Body);
    }
}
