/*
 * Tests the school setup services against a new encrypted database from ServiceDb. The areas
 * covered are teacher import from the generated Excel template, adding, renaming and deleting a
 * subject, and the school profile with its logo and academic-year setting. The timetable is also
 * tested: working days, a teacher booked twice, conflict listing and the load report. Each test
 * opens its own ServiceDb and mostly works through one context. A second context is opened where
 * reading back must come from what was saved.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Services;
using PriroNor.Services.Import;
using PriroNor.Services.Timetable;
using Xunit;

namespace PriroNor.Tests.Services;

public class SchoolSetupTests
{
    [Fact]
    public async Task Teacher_template_is_written_then_imported_with_its_known_subject_and_a_repeated_civil_id_kept_once()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        // The profile and subject code 1 exist before the import, so the sheet's subject name
        // resolves as known. Any subject not found comes back in UnknownSubjects.
        Assert.True((await new SchoolProfileService(db, NullLogger<SchoolProfileService>.Instance)
            .SaveAsync(ServiceDb.SchoolName, null, ServiceDb.SchoolNumber, "1447")).IsSuccess);
        await new SubjectService(db).AddAsync(1, "رياضيات", 100, 50);
        var path = Path.Combine(env.Folder, "teachers.xlsx");

        Assert.True(TeacherImport.WriteTemplate(path).IsSuccess);
        using (var book = new XLWorkbook(path))
        {
            // The second example's teacher again, now with a known subject.
            var sheet = book.Worksheet("المعلّمون");
            (sheet.Cell(4, 1).Value, sheet.Cell(4, 2).Value, sheet.Cell(4, 4).Value) = ("1087654321", "أحمد بدر الزهراني", "رياضيات");
            book.Save();
        }
        var result = await new TeacherImportService(db, new SystemDateTimeProvider()).ImportAsync(path);

        Assert.True(result.IsSuccess, result.Error);
        // Expected result: two teachers inserted, one update for the repeated civil ID rather than
        // a third insert, and two subject assignments.
        Assert.Equal((2, 1, 2), (result.Value.Inserted, result.Value.Updated, result.Value.Assignments));
        Assert.Equal(["انجليزي"], result.Value.UnknownSubjects);
        var teachers = await new TeacherService(db).GetAllAsync();
        Assert.Equal(["أحمد بدر الزهراني", "محمد سالم الحربي"], teachers.Select(t => t.FullName));
        // Each teacher ends with one assignment, including the one whose civil ID appears twice.
        Assert.Equal([1, 1], teachers.Select(t => t.AssignmentCount));
    }

    [Fact]
    public async Task Subject_is_added_renamed_and_deleted()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        var subjects = new SubjectService(db);

        var id = (await subjects.AddAsync(3, "علوم", 100, 50)).Value;
        // Code 3 is already taken, so a second subject with that code is refused.
        Assert.Equal("DUPLICATE_CODE", (await subjects.AddAsync(3, "فيزياء", 100, 50)).ErrorCode);
        Assert.True((await subjects.UpdateAsync(id, 3, "العلوم", 100, 50, true)).IsSuccess);
        Assert.Equal("العلوم", Assert.Single(await subjects.GetAllAsync()).Name);

        Assert.True((await subjects.DeleteAsync(id)).IsSuccess);
        Assert.Empty(await subjects.GetAllAsync());
    }

    [Fact]
    public async Task School_profile_logo_and_academic_year_are_kept()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        var profile = new SchoolProfileService(db, NullLogger<SchoolProfileService>.Instance);
        var image = Path.Combine(env.Folder, "logo.png");
        File.WriteAllBytes(image, [1, 2, 3]);

        Assert.True((await profile.SaveAsync(ServiceDb.SchoolName, "تعليم الرياض", ServiceDb.SchoolNumber, "1447")).IsSuccess);
        // The resize delegate is handed a size. Returning that size as bytes lets the test show
        // below that MaxLogoDimension was passed and its result stored as the logo.
        Assert.True((await profile.SetLogoAsync(image, (_, size) => BitConverter.GetBytes(size))).IsSuccess);

        // A new context reads the stored rows instead of entities the first context is still
        // tracking.
        using var fresh = env.Context();
        var school = await new SchoolProfileService(fresh, NullLogger<SchoolProfileService>.Instance).GetAsync();
        Assert.Equal((ServiceDb.SchoolNumber, "تعليم الرياض"), (school!.MinistryNumber, school.EducationDirectorate));
        Assert.Equal(BitConverter.GetBytes(SchoolProfileService.MaxLogoDimension), school.Logo);
        // SaveAsync also stores the academic year under the setting School.AcademicYear.
        Assert.Equal("1447", await profile.GetSettingAsync("School.AcademicYear"));
        Assert.True((await profile.ClearLogoAsync()).IsSuccess);
    }

    [Fact]
    public async Task Timetable_slot_is_set_a_busy_teacher_refused_and_a_conflict_found()
    {
        using var env = await ServiceDb.OpenAsync();
        // Importing a sheet with two classes of one student each creates the two classrooms used
        // below.
        await env.ImportAsync(env.WriteNoorSheet(ServiceDb.SchoolName, ("1", ["1100000001"]), ("2", ["1100000002"])),
            ServiceDb.LicensedHere());
        using var db = env.Context();
        var subject = (await new SubjectService(db).AddAsync(1, "رياضيات", 100, 50)).Value;
        var teacher = (await new TeacherService(db).AddAsync("1012345678", "محمد سالم", null, null, null)).Value;
        // Ordering by name puts class 1 at index 0 and class 2 at index 1.
        var rooms = await db.Classrooms.OrderBy(c => c.Name).Select(c => c.Id).ToListAsync();
        var timetable = new TimetableService(db);

        Assert.True((await timetable.SaveSettingsAsync(6, [DayOfWeek.Sunday, DayOfWeek.Monday])).IsSuccess);
        Assert.Equal([DayOfWeek.Sunday, DayOfWeek.Monday], (await timetable.GetSettingsAsync()).WorkingDays);
        // Day 2 is not among the working days saved above, so the slot is refused.
        Assert.Equal("NOT_A_WORKING_DAY", (await timetable.SetSlotAsync(rooms[0], 2, 1, subject, teacher, null)).ErrorCode);

        Assert.True((await timetable.SetSlotAsync(rooms[0], 0, 1, subject, teacher, "معمل")).IsSuccess);
        // The same teacher, day and period in a different classroom is refused.
        Assert.Equal("TEACHER_BUSY", (await timetable.SetSlotAsync(rooms[1], 0, 1, subject, teacher, null)).ErrorCode);
        var slot = Assert.Single(await timetable.GetTeacherTimetableAsync(teacher));
        Assert.Equal(("الأول المتوسط / 1", "رياضيات", "معمل"), (slot.ClassroomTitle, slot.SubjectName, slot.Hall));

        // تعارض دخل من غير هذه الشاشة (مثلاً نسخة قديمة) تكشفه قائمة التعارضات.
        db.TimetableEntries.Add(new TimetableEntry { ClassroomId = rooms[1], Day = 0, Period = 1, SubjectId = subject, TeacherId = teacher });
        await db.SaveChangesAsync();
        // The entry added straight through the context skips SetSlotAsync's teacher check.
        // FindConflictsAsync must report that clash once, naming both classrooms.
        var conflict = Assert.Single(await timetable.FindConflictsAsync());
        Assert.Equal(["الأول المتوسط / 1", "الأول المتوسط / 2"], conflict.Classrooms);
        // A teacher with weekly periods assigned and none placed yet is listed too.
        var unplaced = (await new TeacherService(db).AddAsync("1087654321", "أحمد بدر", null, null, null)).Value;
        Assert.True((await new TeacherService(db).AssignAsync(unplaced, subject, null, 4)).IsSuccess);
        // Each tuple is (name, placed, assigned). The new teacher has 4 weekly periods assigned
        // and none placed. The first teacher has two placed slots and no assignment.
        Assert.Equal([("أحمد بدر", 0, 4), ("محمد سالم", 2, 0)], await timetable.GetLoadReportAsync());

        // Clearing the slot in class 2 removes the clash.
        Assert.True((await timetable.ClearSlotAsync(rooms[1], 0, 1)).IsSuccess);
        Assert.Empty(await timetable.FindConflictsAsync());
    }
}
