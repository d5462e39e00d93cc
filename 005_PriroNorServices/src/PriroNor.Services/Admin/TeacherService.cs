/*
 * Manages teachers and their teaching assignments, each linking a teacher to a subject and
 * optionally one classroom, with a weekly period count. A teacher's load is the sum of their
 * assignments' periods, computed in the list query, which is why AssignAsync refuses an identical
 * repeat. Every add or edit goes through Validate and a civil-id uniqueness query, and a teacher
 * with any assignment cannot be deleted. GetUnassignedSubjectsAsync complements this by listing
 * active subjects that no assignment covers.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services;

/// <summary>
/// المعلّمون وتوزيع الحصص — داخل المدرسة.
///
/// <para><b>الإسناد هو المفتاح:</b> (معلّم + مادة + صف) مع العدد. حصص المعلّم كلّها = ما تجمع من
/// إساناته، مهما توزّعت على الفصول. وتكرار الإسناد يُضاعف نصابه فيبدو ناقصاً دائماً فلا تُنفَّذ الحصة
/// — لذلك يُرفض التكرار هنا.</para>
///
/// <para>المواد غير المُسندة عموداً مستقلاً: لأنها تأخذ حصصاً في الجدول ولا يحتسب عليه أحد —
/// فلا تختفي من نصاب أحد ولا ينتبه لها أحد.</para>
/// </summary>
public sealed class TeacherService
{
    private readonly PriroNorDbContext _db;
    public TeacherService(PriroNorDbContext db) => _db = db;

    // ---------------------------------------------------------------
    // القائمة
    // ---------------------------------------------------------------
    public async Task<List<TeacherRow>> GetAllAsync(CancellationToken ct = default)
    {
        // Count and Sum are projected inside the query, so each row carries its assignment count
        // and total weekly periods; a teacher with assignments of 4 and 3 periods shows 2 and 7.
        var rows = await _db.Teachers.AsNoTracking().Select(t => new TeacherRow(
            t.Id, t.CivilId, t.FullName, t.JobTitle, t.Phone, t.Email, t.IsActive,
            t.Assignments.Count, t.Assignments.Sum(a => a.WeeklyPeriods)))
            .ToListAsync(ct);
        // Sorted in memory with ArabicNameComparer, which places blank names after all others.
        return rows.OrderBy(t => t.FullName, ArabicNameComparer.Instance).ToList();
    }

    // ---------------------------------------------------------------
    // الإضافة والتعديل والحذف
    // ---------------------------------------------------------------
    public async Task<Result<int>> AddAsync(string civilId, string fullName, string? jobTitle,
        string? phone, string? email, bool isActive = true, CancellationToken ct = default)
    {
        // The pattern binds Validate's result to bad and fails early when it holds an error.
        if (Validate(civilId, fullName) is var bad && bad is not null) return Result<int>.Failure(bad.Value.Message, bad.Value.ErrorCode);

        // The civil id is trimmed before the duplicate check, so " 123 " is matched against a
        // stored "123".
        var civil = civilId.Trim();
        if (await _db.Teachers.AnyAsync(t => t.CivilId == civil, ct))
            return Result<int>.Failure($"يوجد معلّم برقم الهوية {civil}.", "DUPLICATE_ID");

        // The teacher is attached to the school with the lowest Id; if there is no school,
        // NO_SCHOOL is returned and nothing is added.
        var school = await _db.Schools.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        if (school is null) return Result<int>.Failure("لا توجد مدرسة بعد. استورد كشوف نور أولاً.", "NO_SCHOOL");

        var teacher = new Teacher
        {
            CivilId = civil, FullName = fullName.Trim(), JobTitle = Trim(jobTitle),
            Phone = Trim(phone), Email = Trim(email), SchoolId = school.Id, IsActive = isActive,
        };
        _db.Teachers.Add(teacher);
        await _db.SaveChangesAsync(ct);
        return Result<int>.Success(teacher.Id);
    }

    public async Task<Result> UpdateAsync(int id, string civilId, string fullName, string? jobTitle,
        string? phone, string? email, bool isActive, CancellationToken ct = default)
    {
        if (Validate(civilId, fullName) is var bad && bad is not null) return Result.Failure(bad.Value.Message, bad.Value.ErrorCode);

        var teacher = await _db.Teachers.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (teacher is null) return Result.Failure("المعلّم غير موجود.", "NOT_FOUND");

        var civil = civilId.Trim();
        // The teacher's own row is excluded, so saving an unchanged civil id is not treated as a
        // duplicate.
        if (await _db.Teachers.AnyAsync(t => t.CivilId == civil && t.Id != id, ct))
            return Result.Failure($"يوجد معلّم آخر برقم الهوية {civil}.", "DUPLICATE_ID");

        teacher.CivilId = civil;
        teacher.FullName = fullName.Trim();
        teacher.JobTitle = Trim(jobTitle);
        teacher.Phone = Trim(phone);
        teacher.Email = Trim(email);
        teacher.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>يُرفض الحذف ما دام للمعلّم إسنادات.</summary>
    public async Task<Result> DeleteAsync(int id, CancellationToken ct = default)
    {
        var teacher = await _db.Teachers.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (teacher is null) return Result.Failure("المعلّم غير موجود.", "NOT_FOUND");

        // Any assignment blocks deletion; the message asks the user to remove the assignments
        // first or to deactivate the teacher.
        var assigned = await _db.TeacherAssignments.CountAsync(a => a.TeacherId == id, ct);
        if (assigned > 0)
            return Result.Failure(
                $"لا يمكن حذف «{teacher.FullName}»: له {assigned} إسناداً. " +
                "احذف إسناداته أولاً، أو أوقف تفعيله إن ترك المدرسة.", "HAS_ASSIGNMENTS");

        _db.Teachers.Remove(teacher);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    // ---------------------------------------------------------------
    // الإسنادات
    // ---------------------------------------------------------------
    public async Task<List<AssignmentRow>> GetAssignmentsAsync(int teacherId, CancellationToken ct = default)
        => await _db.TeacherAssignments.AsNoTracking()
            .Where(a => a.TeacherId == teacherId)
            .OrderBy(a => a.Subject.Code)
            .Select(a => new AssignmentRow(
                a.Id, a.SubjectId, a.Subject.Name, a.ClassroomId,
                a.Classroom != null ? a.Classroom.Grade.Name + " / " + a.Classroom.Name : "الصف كاملاً",
                a.WeeklyPeriods))
            .ToListAsync(ct);

    /// <summary>الإسناد المكرّر يُرفض — تكراره يضاعف نصاب المعلّم.</summary>
    public async Task<Result> AssignAsync(int teacherId, int subjectId, int? classroomId, int weeklyPeriods, CancellationToken ct = default)
    {
        // Zero periods is accepted; only negative counts are refused.
        if (weeklyPeriods < 0) return Result.Failure("عدد الحصص لا يكون بالسالب.", "INVALID_PERIODS");
        // Teacher and subject existence are checked separately, so the caller gets a distinct
        // error code for each.
        if (!await _db.Teachers.AnyAsync(t => t.Id == teacherId, ct)) return Result.Failure("المعلّم غير موجود.", "NOT_FOUND");
        if (!await _db.Subjects.AnyAsync(s => s.Id == subjectId, ct)) return Result.Failure("المادة غير موجودة.", "SUBJECT_NOT_FOUND");

        // A duplicate is the same teacher, subject and classroom value; the same subject in a
        // different classroom is a separate assignment and is allowed.
        if (await _db.TeacherAssignments.AnyAsync(a => a.TeacherId == teacherId && a.SubjectId == subjectId
            && a.ClassroomId == classroomId, ct))
            return Result.Failure("هذا الإسناد موجود بالفعل — تكراره يضاعف نصاب الحصص.", "DUPLICATE_ASSIGNMENT");

        _db.TeacherAssignments.Add(new TeacherAssignment
        { TeacherId = teacherId, SubjectId = subjectId, ClassroomId = classroomId, WeeklyPeriods = weeklyPeriods });
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result> RemoveAssignmentAsync(int id, CancellationToken ct = default)
    {
        // Removes by assignment Id alone, without reference to the teacher.
        var a = await _db.TeacherAssignments.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (a is null) return Result.Failure("الإسناد غير موجود.", "NOT_FOUND");
        _db.TeacherAssignments.Remove(a);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>المواد الفعّالة التي لم يُسند درس منها لأحد.</summary>
    public async Task<List<string>> GetUnassignedSubjectsAsync(CancellationToken ct = default)
    {
        // The distinct subject Ids are loaded first, and the list is then used in the subject
        // query as a membership filter.
        var assigned = await _db.TeacherAssignments.AsNoTracking().Select(a => a.SubjectId).Distinct().ToListAsync(ct);

        var rows = await _db.Subjects.AsNoTracking()
            .Where(s => s.IsActive && !assigned.Contains(s.Id))
            .Select(s => s.Code + " — " + s.Name)
            .ToListAsync(ct);
        // The ordinal sort on the composed label compares text, not numbers: codes 9 and 10 give
        // "10 — …" before "9 — …" because '1' precedes '9'.
        return rows.OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Blank or whitespace-only optional fields are stored as null, not as empty text.
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static (string Message, string ErrorCode)? Validate(string civilId, string fullName)
    {
        if (string.IsNullOrWhiteSpace(civilId)) return ("رقم هوية المعلّم مطلوب.", "ID_REQUIRED");
        // IsAsciiDigit accepts only 0–9 after trimming, so "12a3" is refused, and so are
        // Arabic-Indic digits.
        if (!civilId.Trim().All(char.IsAsciiDigit)) return ("رقم الهوية يُكتب أرقاماً فقط.", "ID_NOT_NUMERIC");
        if (string.IsNullOrWhiteSpace(fullName)) return ("اسم المعلّم مطلوب.", "NAME_REQUIRED");
        return null;
    }
}
