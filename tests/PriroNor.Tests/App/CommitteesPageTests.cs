/*
 * Walks CommitteesPage's distribution steps by calling its private methods through reflection,
 * over an import of three students in one classroom. The test creates two committees and gives
 * them capacities 2 and 1. It auto-fills and saves the allocation, moves to step 2, computes seat
 * starts and applies seats. Then it checks the database for seats 1001 to 1003 spread over two
 * committees. Call and Run are shared helpers that other page tests import statically.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Controls.Theming;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Committees;
using PriroNor.Tests.Services;
using Xunit;

namespace PriroNor.Tests.App;

public sealed class CommitteesPageTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task The_distribution_steps_run_in_order_and_number_the_seats()
    {
        ThemeManager.RightToLeft = true;
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002", "1100000003"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using var page = new CommitteesPage(school.Context, db => new CommitteeSetupService(db, new SystemDateTimeProvider(), NullLogger<CommitteeSetupService>.Instance));
        using (var db = school.Context())
            Assert.True((await new CommitteeSetupService(db, new SystemDateTimeProvider(), NullLogger<CommitteeSetupService>.Instance).CreateCommitteesAsync(2)).IsSuccess);
        using var host = new Form { Width = 1200, Height = 900 };
        // This page is docked in a shown 1200×900 form rather than driven without a window.
        page.Dock = DockStyle.Fill; host.Controls.Add(page); host.Show();
        await page.OnActivatedAsync();

        var capacities = PageDriver.Field<SrDataGridView>(page, "_committeeGrid");
        Assert.Equal(2, capacities.Rows.Count);
        foreach (var (row, seats) in new[] { (0, "2"), (1, "1") })
        {
            // Column 1 holds a committee's capacity; after the value is set, the edit handler is
            // invoked directly with the row and column.
            capacities.Rows[row].Cells[1].Value = seats;
            Call(page, "OnCommitteeCellEdited", row, 1);
        }
        await Run(page, "SaveCapacitiesAsync");

        var allocations = PageDriver.Field<SrDataGridView>(page, "_allocationGrid");
        Assert.Equal(2, allocations.Rows.Count);
        Call(page, "AutoFillUnit");
        // Column 4 holds the allocation; auto-fill gives each committee its full capacity, 2 and
        // 1, which together cover all three students.
        Assert.Equal(["2", "1"], allocations.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[4].Value.ToString()));
        await Run(page, "SaveUnitAsync");

        await Run(page, "GoToStepAsync", 2);
        await Run(page, "ComputeSeatStartsAsync");
        // The confirmation that seat application opens is answered with its accept button.
        await ModalAnswer.OkAsync(() => Run(page, "ApplySeatsAsync"));

        using var check = school.Context();
        // Three students numbered in sequence from 1001.
        Assert.Equal([1001, 1002, 1003], await check.Students.OrderBy(s => s.SeatNumber).Select(s => s.SeatNumber ?? 0).ToListAsync());
        Assert.Equal(2, await check.Students.Select(s => s.ExamCommitteeId).Distinct().CountAsync());
    }

    /// <summary>
    /// Looks up a private instance method by name and returns what it returns; a misspelt name
    /// fails with a null reference.
    /// </summary>
    internal static object? Call(object owner, string name, params object[] args) => owner.GetType().GetMethod(name, Private)!.Invoke(owner, args);

    /// <summary>
    /// For async private methods: the result is cast to Task for awaiting.
    /// </summary>
    internal static Task Run(object owner, string name, params object[] args) => (Task)Call(owner, name, args)!;
}
