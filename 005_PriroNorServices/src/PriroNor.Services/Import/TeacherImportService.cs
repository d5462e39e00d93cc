/*
 * Imports teacher rows read from a file into the database inside one transaction, attaching every
 * new teacher to the lowest-Id school. Rows with a non-digit or empty civil id, or an empty name,
 * are skipped and reported. Teachers are matched by civil id and updated, or inserted when absent.
 * When a row names a known subject, a school-wide assignment with no classroom is added unless one
 * already exists. Any exception rolls back all of it.
 */
using Microsoft.EntityFrameworkCore;

using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Import;

public sealed class TeacherImportService
{
    private readonly PriroNorDbContext _db;
    private readonly IDateTimeProvider _clock;

    public TeacherImportService(PriroNorDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<Result<TeacherImportSummary>> ImportAsync(string path, CancellationToken ct = default)
    {
        var rows = TeacherImport.Read(path);
        if (rows.IsFailure)
        {
            return Result<TeacherImportSummary>.Failure(rows.Error, rows.ErrorCode);
        }

        // Without any school the import fails before any data is touched.
        var school = await _db.Schools.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        if (school is null)
        {
            return Result<TeacherImportSummary>.Failure(
                "لا توجد مدرسة بعد. استورد كشوف الطلاب أولاً.", "NO_SCHOOL");
        }

        var summary = new TeacherImportSummary();
        // Subjects are loaded once and untracked; the match below normalizes both names and
        // compares them ordinally.
        var subjects = await _db.Subjects.AsNoTracking().Select(s => new { s.Id, s.Name }).ToListAsync(ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            foreach (var row in rows.Value!)
            {
                // char.IsAsciiDigit accepts only 0 to 9, so "12a", Arabic-Indic digits or an empty
                // id are all skipped.
                if (row.CivilId.Length == 0 || !row.CivilId.All(char.IsAsciiDigit))
                {
                    summary.Issues.Add($"السطر {row.SourceRow}: سجل المعلّم يجب أن يكون أرقاماً.");
                    summary.Skipped++;
                    continue;
                }
                if (row.FullName.Length == 0)
                {
                    summary.Issues.Add($"السطر {row.SourceRow}: اسم المعلّم فارغ.");
                    summary.Skipped++;
                    continue;
                }

                // معلّم أُضيف من سطر سابق في الملف ولم يُحفظ بعد يُعدّ موجوداً.
                var teacher = _db.Teachers.Local.FirstOrDefault(t => t.CivilId == row.CivilId)
                    ?? await _db.Teachers.FirstOrDefaultAsync(t => t.CivilId == row.CivilId, ct);
                if (teacher is null)
                {
                    teacher = new Teacher { CivilId = row.CivilId, SchoolId = school.Id, IsActive = true };
                    _db.Teachers.Add(teacher);
                    summary.Inserted++;
                }
                else
                {
                    // For an existing teacher only the timestamp, name and optional title change;
                    // IsActive and SchoolId are left as stored.
                    teacher.ModifiedAtUtc = _clock.UtcNow;
                    summary.Updated++;
                }
                teacher.FullName = row.FullName;
                // A null specialty keeps the stored JobTitle instead of clearing it.
                if (row.Specialty is not null)
                {
                    teacher.JobTitle = row.Specialty;   // التخصص يُحفَظ
                }

                if (row.SubjectName is null)
                {
                    continue;
                }

                var subject = subjects.FirstOrDefault(s =>
                    NoorSheetLayout.Normalize(s.Name).Equals(NoorSheetLayout.Normalize(row.SubjectName), StringComparison.Ordinal));
                if (subject is null)
                {
                    // Each unknown raw subject name is reported once even when repeated across
                    // rows.
                    if (!summary.UnknownSubjects.Contains(row.SubjectName))
                    {
                        summary.UnknownSubjects.Add(row.SubjectName);
                    }
                    continue;
                }

                // الصف غير مذكور → NULL
                await _db.SaveChangesAsync(ct);   // ليحصل المعلّم الجديد على رقم
                // The save just above also flushes assignments added for earlier rows, so a
                // repeated teacher-subject pair in the file is found here and not added twice.
                var exists = await _db.TeacherAssignments.AnyAsync(
                    a => a.TeacherId == teacher.Id && a.SubjectId == subject.Id && a.ClassroomId == null, ct);
                if (!exists)
                {
                    _db.TeacherAssignments.Add(new TeacherAssignment
                    {
                        TeacherId = teacher.Id,
                        SubjectId = subject.Id,
                        ClassroomId = null,
                        WeeklyPeriods = 0,
                    });
                    summary.Assignments++;
                }
            }

            // Persists teachers from trailing rows that had no subject or an unknown one.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return Result<TeacherImportSummary>.Success(summary);
        }
        catch (Exception ex)
        {
            // The rollback also undoes the saves made inside the loop, so a failure leaves nothing
            // from this file.
            await tx.RollbackAsync(ct);
            return Result<TeacherImportSummary>.Failure($"تعذّر الاستيراد: {ex.Message}", "IMPORT_FAILED");
        }
    }
}
