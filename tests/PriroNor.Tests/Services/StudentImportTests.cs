/*
 * Tests NoorStudentImportService and StudentLifecycleService through ServiceDb. The cases are a
 * licensed two-class sheet imported and then imported again, a sheet from an unlicensed school
 * that is rejected, the sheet's school name resolved against the licensed list, and a student
 * missing from a later sheet who is withdrawn and then reinstated. The last case covers the
 * folding that NoorSheetLayout.Normalize applies to header text. TwoClasses gives class 1 two
 * students and class 2 one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.Domain.Abstractions;
using PriroNor.Services.Import;
using Xunit;

namespace PriroNor.Tests.Services;

public class StudentImportTests
{
    private static readonly (string, string[])[] TwoClasses =
        [("1", ["1100000001", "1100000002"]), ("2", ["1100000003"])];

    [Fact]
    public async Task Licensed_sheet_imports_both_classes_and_a_second_run_updates_them()
    {
        using var env = await ServiceDb.OpenAsync();
        var path = env.WriteNoorSheet(ServiceDb.SchoolName, TwoClasses);

        var (result, _) = await env.ImportAsync(path, ServiceDb.LicensedHere());

        Assert.True(result.IsSuccess, result.Error);
        // Two sheets give three students in total, and the academic year is read from the sheet
        // header.
        Assert.Equal((2, 3, "1447"), (result.Value.SheetsProcessed, result.Value.StudentsInserted, result.Value.AcademicYear));
        using (var db = env.Context())
        {
            var students = await db.Students.Include(s => s.Classroom).Include(s => s.Grade).ThenInclude(g => g!.Stage)
                .OrderBy(s => s.NationalId).ToListAsync();
            Assert.Equal(["1", "1", "2"], students.Select(s => s.Classroom!.Name));
            Assert.All(students, s => Assert.Equal(("الأول المتوسط", "المرحلة المتوسطة", true), (s.Grade!.Name, s.Grade.Stage.Name, s.IsActive)));
            Assert.Equal("طالب 1100000002", students[1].FullName);
            // SortOrder comes from the serial in column 1, which is 2 for that student.
            Assert.Equal(2, students[1].SortOrder);
            var school = await db.Schools.SingleAsync();
            // A single school row is created with the licensed ministry number, and every student
            // points to it.
            Assert.Equal((ServiceDb.SchoolNumber, school.Id), (school.MinistryNumber, students[0].SchoolId));
        }

        var (again, _) = await env.ImportAsync(path, ServiceDb.LicensedHere());
        // The second run updates all three students and inserts none, so the student and classroom
        // counts stay at 3 and 2.
        Assert.Equal((0, 3), (again.Value.StudentsInserted, again.Value.StudentsUpdated));
        using (var db = env.Context())
            Assert.Equal((3, 2), (await db.Students.CountAsync(), await db.Classrooms.CountAsync()));
    }

    [Fact]
    public async Task Sheet_of_an_unlicensed_school_is_rejected_and_nothing_is_written()
    {
        using var env = await ServiceDb.OpenAsync();
        var path = env.WriteNoorSheet(ServiceDb.SchoolName, TwoClasses);

        // Only a different school is licensed, so the sheet's school does not match.
        var (result, summary) = await env.ImportAsync(path, ServiceDb.Licensed(new LicensedSchool("70002", "ابتدائية النور")));

        Assert.True(result.IsFailure);
        Assert.Equal("SCHOOL_NOT_LICENSED", result.ErrorCode);
        // The sheet's school name is listed as rejected, and the counts below show nothing was
        // written.
        Assert.Equal([ServiceDb.SchoolName], summary!.RejectedSchools);
        using var db = env.Context();
        Assert.Equal((0, 0, 0), (await db.Schools.CountAsync(), await db.Students.CountAsync(), await db.Classrooms.CountAsync()));
    }

    [Theory]
    [InlineData("مدرسة متوسطة الفاروق", null, "renamed")]
    [InlineData("متوسطة الفاروق الأولى|متوسطة الفاروق الثانية", null, "ambiguous")]
    [InlineData("ثانوية اليرموك", "70001", "manual")]
    public async Task School_name_is_resolved_only_among_the_licensed_schools(string licensed, string? assignTo, string expected)
    {
        using var env = await ServiceDb.OpenAsync();
        var path = env.WriteNoorSheet(ServiceDb.SchoolName, TwoClasses);
        // Each name separated by "|" becomes a licensed school numbered from 70001 upward, so the
        // ambiguous case licenses 70001 and 70002.
        var options = ServiceDb.Licensed(licensed.Split('|').Select((name, i) => new LicensedSchool((70001 + i).ToString(), name)).ToArray());
        options.AssignToMinistryNumber = assignTo;

        var (result, summary) = await env.ImportAsync(path, options);

        // Only the ambiguous case fails. In the renamed case the one licensed name differs from
        // the sheet's name. In the ambiguous case both licensed names extend the sheet's name. In
        // the manual case AssignToMinistryNumber sends the sheet to 70001.
        Assert.Equal(expected != "ambiguous", result.IsSuccess);
        Assert.Equal(expected == "renamed", summary!.RenamedSchools.Count == 1);
        Assert.Equal(expected == "ambiguous", summary.AmbiguousSchools.Count == 1 && summary.RejectedSchools.Count == 1);
        Assert.Equal(expected == "manual", summary.ManuallyAssignedSchools.Count == 1);
    }

    [Fact]
    public async Task Student_missing_from_the_latest_sheet_is_withdrawn_then_reinstated()
    {
        using var env = await ServiceDb.OpenAsync();
        await env.ImportAsync(env.WriteNoorSheet(ServiceDb.SchoolName, TwoClasses), ServiceDb.LicensedHere());
        // The later sheet drops class 2 together with its only student.
        var (latest, _) = await env.ImportAsync(
            env.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001", "1100000002"])), ServiceDb.LicensedHere());

        using var db = env.Context();
        var lifecycle = new StudentLifecycleService(db, new SystemDateTimeProvider(), NullLogger<StudentLifecycleService>.Instance);
        // Missing students are found from the schools the latest import touched and the national
        // IDs it read.
        var missing = await lifecycle.FindMissingAsync(latest.Value.TouchedSchoolIds, latest.Value.ImportedNationalIds);
        Assert.Equal(["1100000003"], missing.Select(m => m.NationalId));

        // Withdrawal returns the number of students changed, here 1.
        Assert.Equal(1, (await lifecycle.WithdrawAsync([missing[0].StudentId])).Value);
        var withdrawn = Assert.Single(await lifecycle.GetWithdrawnAsync());
        Assert.NotNull(withdrawn.WithdrawnAtUtc);
        var student = await db.Students.AsNoTracking().SingleAsync(s => s.Id == withdrawn.StudentId);
        // A withdrawn student is inactive, carries StudentLifecycleService.WithdrawnRegistration
        // and has a termination date.
        Assert.Equal((false, StudentLifecycleService.WithdrawnRegistration), (student.IsActive, student.RegistrationStatus));
        Assert.NotNull(student.TerminationDate);
        // A withdrawn student is no longer reported as missing.
        Assert.Empty(await lifecycle.FindMissingAsync(latest.Value.TouchedSchoolIds, latest.Value.ImportedNationalIds));

        // Reinstating makes the student active again and clears the termination date.
        Assert.Equal(1, (await lifecycle.ReinstateAsync([withdrawn.StudentId])).Value);
        Assert.Empty(await lifecycle.GetWithdrawnAsync());
        student = await db.Students.AsNoTracking().SingleAsync(s => s.Id == withdrawn.StudentId);
        Assert.Equal((true, null), (student.IsActive, student.TerminationDate));
    }

    /// <summary>
    /// The cases fold a hamza on alef to bare alef and drop tatweel and diacritics. They also
    /// lowercase the text and turn the apostrophe and the non-breaking space into spaces, trim a
    /// right-to-left mark and trailing space, and map final alef maqsura to ya.
    /// </summary>
    [Theory]
    [InlineData("اسم الطالب", "إسـم الطَّالب")]
    [InlineData("student s name", "Student's\u00A0Name")]
    [InlineData("م", "\u200Fم ")]
    [InlineData("مستشفي", "مستشفى")]
    public void Header_text_is_folded_before_matching(string expected, string cell)
        => Assert.Equal(expected, NoorSheetLayout.Normalize(cell));
}
