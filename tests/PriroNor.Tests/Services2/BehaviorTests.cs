/*
 * Exercises the behaviour module against a fresh service database: seeding and restoring the
 * default catalogue, escalating remedial actions for repeated violations with their score
 * deductions, follow-up flags on recorded violations, and absence alerts built from daily
 * attendance summaries. Each test opens its own database through ServiceDb and builds
 * BehaviorService over one context. Catalogue counts are read through a separate context, so they
 * reflect only what was saved. AddStudentAsync is shared with other test classes to create a saved
 * student.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Services.Behavior;
using PriroNor.Tests.Services;
using Xunit;

namespace PriroNor.Tests.Services2;

public sealed class BehaviorTests
{
    [Fact]
    public async Task Seeding_twice_leaves_one_catalogue_and_restoring_returns_only_what_is_missing()
    {
        using var env = await ServiceDb.OpenAsync();
        using (var db = env.Context())
            Assert.True((await new BehaviorSeeder(db).EnsureInitializedAsync()).IsSuccess);
        // CountsAsync returns a value tuple, so each later Assert.Equal against first compares all
        // five counts at once.
        var first = await CountsAsync(env);
        Assert.Equal(2, first.Stages);
        Assert.True(first.Degrees >= 9 && first.Types > first.Degrees && first.Positive > 0);

        using (var db = env.Context())
        {
            Assert.True((await new BehaviorSeeder(db).EnsureInitializedAsync()).IsSuccess);
            Assert.Equal(first, await CountsAsync(env));

            // A type the school deleted stays deleted at sign-in; «restore defaults» brings it back once.
            var service = new BehaviorService(db, new SystemDateTimeProvider());
            var type = await db.ViolationTypes.OrderBy(t => t.Id).FirstAsync();
            Assert.True((await service.DeleteTypeAsync(type.Id)).IsSuccess);
            // Seeding again after the delete must not bring the type back, which is why the count
            // ends exactly one below the seeded total.
            await new BehaviorSeeder(db).EnsureInitializedAsync();
            Assert.Equal(first.Types - 1, await db.ViolationTypes.CountAsync());
        }
        using (var db = env.Context())
        {
            // Restoring twice and then matching the first counts shows that restore adds back only
            // the one deleted type and creates no duplicates on a second call.
            Assert.True((await new BehaviorSeeder(db).RestoreDefaultsAsync()).IsSuccess);
            Assert.True((await new BehaviorSeeder(db).RestoreDefaultsAsync()).IsSuccess);
        }
        Assert.Equal(first, await CountsAsync(env));
    }

    [Fact]
    public async Task A_recorded_violation_escalates_through_the_degree_actions_and_lowers_the_score()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        await new BehaviorSeeder(db).EnsureInitializedAsync();
        var student = await AddStudentAsync(db);
        var service = new BehaviorService(db, new SystemDateTimeProvider());
        var degree = (await service.GetDegreesAsync()).First(d => d.Number == 1);
        var type = (await service.GetTypesAsync(degree.Id)).First();
        var actions = await service.GetActionsAsync(degree.Id);
        var steps = actions.Count;
        var day = new DateOnly(2026, 9, 14);

        // Before anything is recorded, the preview points to the first action of the degree, which
        // the test expects to carry no deduction.
        var preview = (await service.PreviewAsync(student, type.Id)).Value!;
        Assert.Equal((1, 0m, false), (preview.ActionOrder, preview.Deduction, preview.IsLastAction));

        // This records one more violation than the degree has actions, all for the same type and
        // day, so the last record has to reuse the final step.
        for (var i = 0; i < steps + 1; i++)
            Assert.True((await service.RecordViolationAsync(student, type.Id, day, 1, null, "الوكيل", false)).IsSuccess);

        // The ladder ends on its last step and stays there.
        var rows = await service.GetStudentViolationsAsync(student);
        // Rows come newest first. With 4 actions the orders 1,2,3,4,4 are expected reversed, as
        // 4,4,3,2,1.
        Assert.Equal(Enumerable.Range(1, steps).Append(steps).Reverse(), rows.Select(r => r.ActionOrder));
        preview = (await service.PreviewAsync(student, type.Id)).Value!;
        Assert.Equal((steps, true), (preview.ActionOrder, preview.IsLastAction));

        var positive = (await service.GetPositiveActionsAsync()).First();
        await service.RecordPositiveAsync(student, positive.Id, day, 1, null);
        var score = await service.GetScoreAsync(student, 1);
        // Each action is counted once, plus the final action again for the extra record. For
        // example, deductions 0,1,2,3 give 6 + 3 = 9.
        var deducted = actions.Sum(a => a.Deduction) + actions[steps - 1].Deduction;
        Assert.Equal(deducted, rows.Sum(r => r.Deduction));
        // The score starts at 80, loses the deductions and gains the positive action's points.
        // With 9 deducted and 2 points, the total is 73.
        Assert.Equal((deducted, 80m - deducted + positive.Points), (score.Deducted, score.Total));
        // Everything was recorded under 1, so asking for 2 shows nothing deducted.
        Assert.Equal(0m, (await service.GetScoreAsync(student, 2)).Deducted);
    }

    [Fact]
    public async Task Violation_follow_up_marks_refers_and_deletes_records()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        await new BehaviorSeeder(db).EnsureInitializedAsync();
        var student = await AddStudentAsync(db);
        var service = new BehaviorService(db, new SystemDateTimeProvider());
        var type = await db.ViolationTypes.FirstAsync();
        var day = new DateOnly(2026, 9, 14);
        // These are two violations of the same type on consecutive days, and their ids drive the
        // follow-up calls below.
        var first = (await service.RecordViolationAsync(student, type.Id, day, 1, null, "الوكيل", false)).Value;
        var second = (await service.RecordViolationAsync(student, type.Id, day.AddDays(1), 1, null, "الوكيل", false)).Value;

        // Each follow-up call returns how many records it changed.
        Assert.Equal(1, (await service.MarkExecutedAsync([first], day.AddDays(2))).Value);
        Assert.Equal(1, (await service.ReferToCounsellorAsync([second], day.AddDays(2))).Value);
        Assert.Equal(2, (await service.MarkGuardianNotifiedAsync([first, second])).Value);
        // Only the second record stays pending, because referral to the counsellor and the
        // guardian notice do not count as executing the action.
        Assert.Equal(new[] { second }, (await service.GetPendingActionsAsync()).Select(r => r.Id));
        // The search range is inclusive and covers a single day here, so the second day's record
        // is left out.
        Assert.Equal(new[] { first }, (await service.SearchAsync(null, day, day)).Select(r => r.Id));

        Assert.True((await service.DeleteViolationAsync(first)).IsSuccess);
        // A second delete of the same id reports NOT_FOUND instead of succeeding again.
        Assert.Equal("NOT_FOUND", (await service.DeleteViolationAsync(first)).ErrorCode);
        // The type still has the second violation attached, so deleting it is refused.
        Assert.Equal("IN_USE", (await service.DeleteTypeAsync(type.Id)).ErrorCode);
        // A fresh context reads what was saved, not the entities tracked by db.
        using var check = env.Context();
        var kept = await check.StudentViolations.SingleAsync();
        Assert.True(kept.ReferredToCounsellor && kept.GuardianNotified && kept.ReferredToCounsellorOn == day.AddDays(2));
    }

    [Fact]
    public async Task Absence_alerts_count_absent_days_in_the_period()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        var student = await AddStudentAsync(db);
        var day = new DateOnly(2026, 9, 13);
        // Offsets 0 and 2 are absences inside the seven-day window, offset 1 is a present day, and
        // offset 9 falls outside the window.
        foreach (var (offset, status) in new[] { (0, AttendanceStatus.Absent), (1, AttendanceStatus.Present), (2, AttendanceStatus.Absent), (9, AttendanceStatus.Absent) })
            db.AttendanceSummaries.Add(new AttendanceSummary { StudentId = student, Date = day.AddDays(offset), Status = status });
        await db.SaveChangesAsync();
        var service = new BehaviorService(db, new SystemDateTimeProvider());

        // With a threshold of 2, the student qualifies with exactly two absences, the later one at
        // offset 2. With a threshold of 3 there is no alert, so the threshold acts as a minimum
        // count.
        var alert = Assert.Single(await service.GetAbsenceAlertsAsync(day, day.AddDays(7), 2));
        Assert.Equal((student, 2, day.AddDays(2)), (alert.StudentId, alert.AbsentDays, alert.LastAbsence));
        Assert.Empty(await service.GetAbsenceAlertsAsync(day, day.AddDays(7), 3));
    }

    /// <summary>
    /// This reuses the first saved school or attaches a new one. The national id is ten characters,
    /// "1" plus nine hex digits from a new Guid, so repeated calls do not collide. It returns the
    /// id assigned on save.
    /// </summary>
    internal static async Task<int> AddStudentAsync(PriroNorDbContext db, string name = "أحمد علي")
    {
        var school = await db.Schools.FirstOrDefaultAsync() ?? new School { Name = "متوسطة الاختبار", MinistryNumber = "100200" };
        var student = new Student { School = school, FullName = name, NationalId = "1" + Guid.NewGuid().ToString("N").Substring(0, 9) };
        db.Students.Add(student);
        await db.SaveChangesAsync();
        return student.Id;
    }

    /// <summary>
    /// Each count runs through its own context, so entities still tracked by the caller's context
    /// do not affect the result.
    /// </summary>
    private static async Task<(int Stages, int Degrees, int Types, int Actions, int Positive)> CountsAsync(ServiceDb env)
    {
        using var db = env.Context();
        return (await db.BehaviorStages.CountAsync(), await db.ViolationDegrees.CountAsync(),
            await db.ViolationTypes.CountAsync(), await db.RemedialActions.CountAsync(),
            await db.PositiveBehaviorActions.CountAsync());
    }
}
