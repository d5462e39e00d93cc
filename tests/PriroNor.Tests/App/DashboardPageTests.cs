/*
 * Checks the four dashboard cards after importing three students in two classrooms, terminating
 * one of them, adding one active committee and adding three attendance rows. The cards are read in
 * child order: active students, classrooms, committees and present today.
 */
using PriroNor.App.Shell;
using PriroNor.Controls;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Tests.Services;
using Xunit;

namespace PriroNor.Tests.App;

public sealed class DashboardPageTests
{
    [Fact]
    public async Task Cards_count_active_students_classrooms_committees_and_today_present()
    {
        using var school = await ServiceDb.OpenAsync();
        var sheet = school.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"]), ("2", ["1100000003"]));
        Assert.True((await school.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using (var db = school.Context())
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // The terminated student drops out of the active count, yet both classrooms still
            // count.
            db.Students.Single(s => s.NationalId == "1100000003").TerminationDate = DateTime.UtcNow;
            db.ExamCommittees.Add(new ExamCommittee { Name = "لجنة 1", Capacity = 20, IsActive = true });
            // Today holds one late and one absent record, and yesterday holds one present record;
            // the expected 1 present today means late counts and both absent and yesterday's
            // record do not.
            db.AttendanceSummaries.AddRange(
                new AttendanceSummary { DeviceUserNumber = 1, Date = today, Status = AttendanceStatus.Late },
                new AttendanceSummary { DeviceUserNumber = 2, Date = today, Status = AttendanceStatus.Absent },
                new AttendanceSummary { DeviceUserNumber = 1, Date = today.AddDays(-1), Status = AttendanceStatus.Present });
            db.SaveChanges();
        }
        using var page = new DashboardPage(school.Context);

        await page.OnActivatedAsync();

        // Cards are ordered by their child index, and each card's Tag holds the label that shows
        // its value.
        var cards = page.Controls[0].Controls.OfType<SrCard>().OrderBy(c => page.Controls[0].Controls.GetChildIndex(c));
        Assert.Equal(["2", "2", "1", "1"], cards.Select(c => ((SrLabel)c.Tag!).Text));
    }
}
