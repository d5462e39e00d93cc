/*
 * Keeps the list of subjects with their codes and mark limits: it reads them as display rows and
 * adds, edits or deletes them through the shared database context. Every write first goes through
 * Validate, then a code-uniqueness query, and only then changes the entity and saves. Deleting is
 * allowed only while no student mark refers to the subject; otherwise the caller is told to
 * deactivate it instead.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services;

/// <summary>
/// سطر مادة لعرضها فى الجدول.
/// </summary>
public sealed record SubjectRow(
    int Id,
    int Code,
    string Name,
    decimal MaxMark,
    decimal PassMark,
    bool IsActive);

/// <summary>
/// مواد الدراسة.
/// </summary>
public sealed class SubjectService
{
    private readonly PriroNorDbContext _db;

    public SubjectService(PriroNorDbContext db) => _db = db;

    /// <summary>كل المواد مرتبة بالرقم — المعطلة تُعرض أيضا لإعادة تفعيلها.</summary>
    public async Task<List<SubjectRow>> GetAllAsync(CancellationToken ct = default)
    {
        // Loaded untracked and sorted after loading, so ordering by Code happens in memory;
        // inactive subjects stay in the list.
        var rows = await _db.Subjects.AsNoTracking().ToListAsync(ct);
        return rows.OrderBy(s => s.Code).Select(s => new SubjectRow(s.Id, s.Code, s.Name, s.MaxMark, s.PassMark, s.IsActive)).ToList();
    }

    public async Task<Result<int>> AddAsync(
        int code, string name, decimal maxMark, decimal passMark, bool isActive = true, CancellationToken ct = default)
    {
        // Validation runs before any database query, so invalid input never reaches the database.
        var error = Validate(code, name, maxMark, passMark);
        if (error is not null) return Result<int>.Failure(error.Value.Message, error.Value.ErrorCode);

        // Codes must be unique; the check runs before the insert and returns DUPLICATE_CODE
        // instead of saving.
        if (await _db.Subjects.AnyAsync(s => s.Code == code, ct))
            return Result<int>.Failure($"توجد مادة بالرقم {code} بالفعل.", "DUPLICATE_CODE");

        // SortOrder is set equal to the code, so display order follows the subject number.
        var subject = new Subject
        {
            Code = code,
            Name = name.Trim(),
            MaxMark = maxMark,
            PassMark = passMark,
            SortOrder = code,
            IsActive = isActive
        };
        _db.Subjects.Add(subject);
        await _db.SaveChangesAsync(ct);
        // The Id is read after SaveChangesAsync, once the database has assigned it.
        return Result<int>.Success(subject.Id);
    }

    public async Task<Result> UpdateAsync(
        int id, int code, string name, decimal maxMark, decimal passMark, bool isActive,
        CancellationToken ct = default)
    {
        var error = Validate(code, name, maxMark, passMark);
        if (error is not null) return Result.Failure(error.Value.Message, error.Value.ErrorCode);

        var subject = await _db.Subjects.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (subject is null) return Result.Failure("المادة غير موجودة.", "NOT_FOUND");

        // Excluding the subject's own Id lets an edit keep its current code without being flagged
        // as a duplicate.
        if (await _db.Subjects.AnyAsync(s => s.Code == code && s.Id != id, ct))
            return Result.Failure($"توجد مادة أخرى بالرقم {code}.", "DUPLICATE_CODE");

        subject.Code = code;
        subject.Name = name.Trim();
        subject.MaxMark = maxMark;
        subject.PassMark = passMark;
        // SortOrder is kept equal to Code on every edit, the same as in AddAsync.
        subject.SortOrder = code;
        subject.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// لا يُحذف ما رُصدت له درجات.
    /// لمن لم يُرصد له شيء يُحذف نهائيا (مادة أُضيفت عن طريق الخطأ).
    /// </summary>
    public async Task<Result> DeleteAsync(int id, CancellationToken ct = default)
    {
        var subject = await _db.Subjects.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (subject is null) return Result.Failure("المادة غير موجودة.", "NOT_FOUND");

        // Any mark at all blocks deletion; the count is quoted in the message so the user sees how
        // many marks depend on the subject.
        var scored = await _db.StudentMarks.CountAsync(m => m.SubjectId == id, ct);
        if (scored > 0)
            return Result.Failure(
                $"لا يمكن حذف «{subject.Name}»: لها {scored} درجة مرصودة. " +
                "أوقف تفعيلها بدل حذفها إن لم تعد تُدرَّس.",
                "HAS_MARKS");

        _db.Subjects.Remove(subject);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Returns the first rule that fails as a message and error code, or null when all pass. A pass
    /// mark equal to the maximum is accepted; maxMark 100 with passMark 120 returns PASS_ABOVE_MAX.
    /// </summary>
    private static (string Message, string ErrorCode)? Validate(
        int code, string name, decimal maxMark, decimal passMark)
    {
        if (code <= 0) return ("رقم المادة مطلوب ويكون أكبر من صفر.", "CODE_REQUIRED");
        if (string.IsNullOrWhiteSpace(name)) return ("اسم المادة مطلوب.", "NAME_REQUIRED");
        if (maxMark <= 0) return ("الدرجة العظمى تكون أكبر من صفر.", "INVALID_MAX");
        if (passMark > maxMark)
            return ("درجة النجاح لا تتجاوز الدرجة العظمى — وإلا رسب الجميع.", "PASS_ABOVE_MAX");
        return null;
    }
}
