/*
 * Withdraws two of three imported students, then reinstates one from the withdrawn page. The grid
 * is sorted first, and the row is picked by national ID rather than by position. A background loop
 * clicks «متابعة» on any modal form while the private ReinstateAsync runs. The test checks both
 * the remaining grid row and the set of active students in the database.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Import;
using PriroNor.Tests.Services;
using Xunit;
using static PriroNor.Tests.App.PageDriver;

namespace PriroNor.Tests.App;

public sealed class WithdrawnStudentsPageTests
{
    [Fact]
    public async Task The_selected_withdrawn_student_is_reinstated_after_the_confirmation()
    {
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002", "1100000003"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        // One factory serves both the withdrawal here and the page, so both use the same lifecycle
        // setup.
        StudentLifecycleService Lifecycle(PriroNor.Data.PriroNorDbContext db) => new(db, new SystemDateTimeProvider(), NullLogger<StudentLifecycleService>.Instance);
        using (var db = school.Context())
            Assert.True((await Lifecycle(db).WithdrawAsync(await db.Students.Where(s => s.NationalId != "1100000001").Select(s => s.Id).ToListAsync())).IsSuccess);
        using var page = new WithdrawnStudentsPage(school.Context, Lifecycle);
        await page.OnActivatedAsync();
        var grid = Field<SrDataGridView>(page, "_grid");
        Assert.Equal(2, grid.Rows.Count);

        grid.Sort(grid.Columns["NationalId"], ListSortDirection.Descending); // a header click
        // The row is found by its value, so the descending sort cannot change which student is
        // reinstated.
        grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["NationalId"].Value == "1100000003").Selected = true;
        using var stop = new CancellationTokenSource();
        // The loop polls every 100 ms. BeginInvoke runs the click on each modal form's own thread,
        // and the loop ends when stop is cancelled.
        _ = Task.Run(async () =>
        {
            for (; !stop.IsCancellationRequested; await Task.Delay(100))
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    form.BeginInvoke(new Action(() => All(form).OfType<SrButton>().FirstOrDefault(b => b.Text == "متابعة")?.PerformClick()));
        });
        // ReinstateAsync is awaited directly. Its confirmation is answered by the loop above.
        await (Task)typeof(WithdrawnStudentsPage).GetMethod("ReinstateAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(page, [])!;
        stop.Cancel();

        Assert.Equal(["1100000002"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["NationalId"].Value));
        using var check = school.Context();
        // 1100000003 is active again next to the never-withdrawn 1100000001.
        Assert.Equal(["1100000001", "1100000003"], await check.Students.Where(s => s.IsActive).OrderBy(s => s.NationalId).Select(s => s.NationalId).ToListAsync());
    }
}
