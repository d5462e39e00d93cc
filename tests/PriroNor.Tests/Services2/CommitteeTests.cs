/*
 * Drives CommitteeSetupService from empty committees to numbered seats: committee creation,
 * capacity checks against the active student count, allocating each unit's students to committees,
 * seat starts, alphabetical reordering, seat numbering and clearing. The first test builds its
 * grades and students by hand, including a terminated student who must be left out. The second
 * imports a Noor sheet and checks that classroom seat starts within a grade follow one another.
 * Results are read back through separate contexts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Services.Committees;
using PriroNor.Tests.Services;
using Xunit;

namespace PriroNor.Tests.Services2;

public sealed class CommitteeTests
{
    [Fact]
    public async Task Students_are_distributed_into_committees_with_seat_numbers_and_cleared()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        var stage = new Stage { Name = "المتوسطة", SortOrder = 4 };
        var regular = new EduSystem { Name = "منتظم" };
        var first = new Grade { Name = "الأول المتوسط", SortOrder = 1, Stage = stage };
        var second = new Grade { Name = "الثاني المتوسط", SortOrder = 2, Stage = stage };
        var school = new School { Name = "متوسطة الاختبار" };
        string[] names = ["يوسف", "أحمد", "بدر", "خالد", "إبراهيم"];
        for (var i = 0; i < names.Length; i++)
            db.Students.Add(new Student { School = school, FullName = names[i], NationalId = "10" + i, Grade = first, EduSystem = regular, SortOrder = i + 1 });
        for (var i = 0; i < 3; i++)
            db.Students.Add(new Student { School = school, FullName = "طالب " + i, NationalId = "20" + i, Grade = second, EduSystem = regular });
        // This student is terminated and has no education system, so it is not counted toward
        // capacity and never gets a seat.
        db.Students.Add(new Student { School = school, FullName = "منسحب", NationalId = "300", Grade = second, TerminationDate = DateTime.Today });
        await db.SaveChangesAsync();

        var service = new CommitteeSetupService(db, new SystemDateTimeProvider(), NullLogger<CommitteeSetupService>.Instance);
        Assert.True((await service.CreateCommitteesAsync(2)).IsSuccess);
        var committees = await service.GetCommitteesAsync();
        // Capacities of 4 + 3 = 7 do not match the eight active students and are refused, while 4
        // + 4 = 8 is accepted.
        Assert.Equal("CAPACITY_MISMATCH", (await service.SaveCapacitiesAsync([committees[0] with { Capacity = 4 }, committees[1] with { Capacity = 3 }])).ErrorCode);
        Assert.True((await service.SaveCapacitiesAsync([committees[0] with { Capacity = 4, Venue = "قاعة 1" }, committees[1] with { Capacity = 4 }])).IsSuccess);

        var kind = DistributionUnitKind.ByGrade;
        var rows = await service.GetUnitAllocationsAsync(kind, first.Id);
        // The first grade's five students are split four to the first committee and one to the
        // second.
        Assert.True((await service.SaveUnitAllocationsAsync(kind, first.Id, [rows[0] with { StudentCount = 4 }, rows[1] with { StudentCount = 1 }])).IsSuccess);
        rows = await service.GetUnitAllocationsAsync(kind, second.Id);
        // Three more students in the first committee would exceed its capacity of 4, which the
        // first grade already fills.
        Assert.Equal("COMMITTEE_OVERFLOW", (await service.SaveUnitAllocationsAsync(kind, second.Id, [rows[0] with { StudentCount = 3 }, rows[1]])).ErrorCode);
        // The second committee then holds 1 + 3 = 4, its full capacity.
        Assert.True((await service.SaveUnitAllocationsAsync(kind, second.Id, [rows[0], rows[1] with { StudentCount = 3 }])).IsSuccess);
        Assert.True(await service.DistributionIsCompleteAsync(DistributionUnitKind.Grade));

        var starts = (await service.ComputeSeatStartsAsync(kind, SeatStartMode.PerUnit)).Value!;
        // Per-unit starts are 1000 × the grade's sort order + 1, so sort orders 1 and 2 give 1001
        // and 2001.
        Assert.Equal(new[] { 1001, 2001 }, starts.Select(u => u.SeatStart));
        Assert.True((await service.SaveSeatStartsAsync(kind, starts)).IsSuccess);
        // The reorder reports the eight active students.
        Assert.Equal(8, (await service.ReorderStudentsAsync(kind, StudentOrderMode.Arabic)).Value);
        var outcome = (await service.ApplySeatNumbersAsync(kind)).Value!;
        Assert.Equal((8, 2), (outcome.StudentsNumbered, outcome.CommitteesUsed));

        using (var check = env.Context())
        {
            var seats = await check.Students.Where(s => s.GradeId == first.Id).OrderBy(s => s.SeatNumber)
                .Select(s => new { s.FullName, s.SeatNumber, s.ExamCommitteeId }).ToListAsync();
            // Seat order follows the Arabic alphabetical order of the names, not the SortOrder
            // given at creation.
            Assert.Equal(new[] { "إبراهيم", "أحمد", "بدر", "خالد", "يوسف" }, seats.Select(s => s.FullName));
            Assert.Equal(new int?[] { 1001, 1002, 1003, 1004, 1005 }, seats.Select(s => s.SeatNumber));
            // The fifth seat lands in the second committee, matching this grade's 4 + 1 split.
            Assert.Equal(committees[1].Id, seats[4].ExamCommitteeId);
            Assert.Null((await check.Students.SingleAsync(s => s.NationalId == "300")).SeatNumber);
        }

        Assert.True((await service.ClearDistributionAsync()).IsSuccess);
        using (var check = env.Context())
        {
            // Clearing removes every seat number, every committee link and all allocation rows.
            Assert.False(await check.Students.AnyAsync(s => s.SeatNumber != null || s.ExamCommitteeId != null));
            Assert.False(await check.CommitteeAllocations.AnyAsync());
        }
    }

    [Fact]
    public async Task Grade_based_seat_starts_of_a_grades_classrooms_follow_one_another()
    {
        using var env = await ServiceDb.OpenAsync();
        // Classroom 1 has two students and classroom 2 has one, all in the single imported grade.
        var sheet = env.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"]), ("2", ["1100000003"]));
        Assert.True((await env.ImportAsync(sheet, ServiceDb.LicensedHere())).Result.IsSuccess);
        using var db = env.Context();
        var service = new CommitteeSetupService(db, new SystemDateTimeProvider(), NullLogger<CommitteeSetupService>.Instance);

        var starts = (await service.ComputeSeatStartsAsync(DistributionUnitKind.Classroom, SeatStartMode.PerUnit)).Value!;
        var first = 1000 * (await db.Grades.SingleAsync()).SortOrder + 1;
        // The second classroom starts right after the first one's two seats, for example 1001 and
        // then 1003 for sort order 1.
        Assert.Equal(new[] { first, first + 2 }, starts.Select(u => u.SeatStart));
        Assert.True((await service.SaveSeatStartsAsync(DistributionUnitKind.Classroom, starts)).IsSuccess);
    }
}
