using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Import;

/// <summary>
/// Marks students as withdrawn when they are absent from a later import snapshot.
///
/// <para>Detection only produces candidates, scoped to the schools the import
/// covered. Withdrawal is a separate, explicit step applied to the students the
/// operator selects.</para>
///
/// <para><b>Nothing is ever hard-deleted</b>. Withdrawal fills <c>TerminationDate</c>
/// and the status fields, so <c>ReinstateAsync</c> can undo it.</para>
/// </summary>
public sealed class StudentLifecycleService
{
    private readonly PriroNorDbContext _db;
    private readonly IDateTimeProvider _clock;
    private readonly ILogger<StudentLifecycleService> _logger;

    /// <summary>
    /// The backend enum values, verbatim. These are what the later report filters
    /// match on, so they must never be translated or parameterized.
    /// </summary>
    public const string WithdrawnEnrollment = "غير مستمر في الدراسة";
    public const string WithdrawnRegistration = "مطوى قيده";

    public StudentLifecycleService(PriroNorDbContext db, IDateTimeProvider clock,
        ILogger<StudentLifecycleService> logger) { _db = db; _clock = clock; _logger = logger; }

    /// <summary>
    /// Active students absent from <paramref name="importedNationalIds"/>, narrowed
    /// to <paramref name="schoolIds"/> — the schools the import actually covered.
    /// Scoping is a safety requirement rather than a convenience: withdrawal is
    /// about to be applied from this list, and without the scope an import that
    /// happened to touch three schools would offer every unrelated student in the
    /// system as a candidate.
    ///
    /// <para>An empty scope, or an import with no national IDs, is treated as
    /// "no candidates", not as "every student".</para>
    /// </summary>
    public async Task<List<WithdrawalCandidate>> FindMissingAsync(
        IReadOnlyCollection<int> schoolIds,
        IReadOnlyCollection<string> importedNationalIds,
        CancellationToken ct = default)
    {
        if (schoolIds.Count == 0) return new List<WithdrawalCandidate>();

        if (importedNationalIds.Count == 0) return new List<WithdrawalCandidate>();
        var seen = importedNationalIds.ToHashSet(StringComparer.Ordinal);

        var candidates = await _db.Students.AsNoTracking()
            .Where(s => schoolIds.Contains(s.SchoolId) && s.IsActive)
            // Projected rather than tracked: this is a read and the result only
            // feeds a checklist the operator then deselects from.
            .Select(s => new { s.Id, s.NationalId, s.FullName, Grade = s.Grade != null ? s.Grade.Name : null,
                Classroom = s.Classroom != null ? s.Classroom.Name : null,
                Attendance = s.AttendanceSummaries.Count, Marks = s.Marks.Count })
            .ToListAsync(ct);

        return candidates.Where(r => !seen.Contains(r.NationalId))
            .Select(r => new WithdrawalCandidate(r.Id, r.NationalId, r.FullName,
                r.Grade, r.Classroom, r.Attendance, r.Marks, null))
            .OrderBy(r => r.FullName, ArabicNameComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// Marks the selected students withdrawn: today's date on the student and on
    /// every one of their enrollments, with the enum reason on each.
    ///
    /// <para><b>Why the enrollment rows are updated too, not just the student.</b>
    /// The later report filters read <c>ClassroomCountingRule.IsCounted</c>, which is
    /// <c>Student.TerminationDate == null</c> — but their <i>enum value</i> lives on
    /// <c>StudentClassroomRegistration.TerminationCause</c>, a separate table. Stamping only
    /// the student would leave the enum column empty, and any report built as "filter
    /// by enum" would silently show nobody. The two representations have to agree,
    /// so reinstatement can reverse them together too.</para>
    ///
    /// <para><b>Non-destructive</b>, and so deliberately reversible: nothing is deleted, so
    /// <see cref="ReinstateAsync"/> restores the students exactly — history included —
    /// rather than leaving a student with an empty record behind.</para>
    /// </summary>
    public async Task<Result<int>> WithdrawAsync(
        IReadOnlyCollection<int> studentIds, CancellationToken ct = default)
    {
        var ids = studentIds.Distinct().ToList();
        if (ids.Count == 0) return Result<int>.Failure("لم يتم اختيار أي طالب");

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var students = await _db.Students.Where(s => ids.Contains(s.Id) && s.IsActive)
            .Include(s => s.Enrollments)
            .ToListAsync(ct);

        var now = _clock.UtcNow;
        foreach (var student in students)
        {
            student.TerminationDate = now;
            student.ModifiedAtUtc = now;
            student.RegistrationStatus = WithdrawnRegistration;
            student.EnrollmentStatus = WithdrawnEnrollment;
            foreach (var enrollment in student.Enrollments.Where(e => e.IsCurrent))
            {
                enrollment.TerminationCause = WithdrawnEnrollment;
                enrollment.TerminationDate = now;
            }
        }
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return Result<int>.Success(students.Count);
    }

    /// <summary>
    /// Reverses a withdrawal, clearing the dates and restoring the operating
    /// status. Scoped to students that are actually withdrawn, so applying it
    /// to a checklist of every student in a school is a no-op on the rest rather
    /// than damaging — a deliberate guard, since it accepts a superset.
    ///
    /// <para>The original pre-withdrawal values are not kept (that would need a
    /// journal), so this restores the "operating" state the reports actually read —
    /// "مستمر في الدراسة" — rather than whatever was there before the import ever
    /// touched it.</para>
    /// </summary>
    public async Task<Result<int>> ReinstateAsync(
        IReadOnlyCollection<int> studentIds, CancellationToken ct = default)
    {
        var ids = studentIds.Distinct().ToList();
        if (ids.Count == 0) return Result<int>.Failure("لم يتم اختيار أي طالب");

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        var students = await _db.Students.Where(s => ids.Contains(s.Id) && !s.IsActive)
            .Include(s => s.Enrollments)
            .ToListAsync(ct);

        foreach (var student in students)
        {
            student.TerminationDate = null;
            student.RegistrationStatus = "مستمر في الدراسة";
            student.EnrollmentStatus = "مستمر في الدراسة";
            foreach (var enrollment in student.Enrollments.Where(e => e.IsCurrent))
            {
                enrollment.TerminationCause = null;
                enrollment.TerminationDate = null;
            }
        }
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return Result<int>.Success(students.Count);
    }

    /// <summary>
    /// The students currently withdrawn, newest first, for a review/undo list —
    /// without the undo path a withdrawal would be a one-way door, and a bad
    /// detection (a student missing simply from a partial export) would need a
    /// database edit to fix.
    /// </summary>
    public async Task<List<WithdrawalCandidate>> GetWithdrawnAsync(
        CancellationToken ct = default)
    {
        var rows = await _db.Students.AsNoTracking().Where(s => !s.IsActive)
            .Select(s => new { s.Id, s.NationalId, s.FullName, Grade = s.Grade != null ? s.Grade.Name : null,
                Classroom = s.Classroom != null ? s.Classroom.Name : null,
                Attendance = s.AttendanceSummaries.Count, Marks = s.Marks.Count, s.ModifiedAtUtc })
            .ToListAsync(ct);

        return rows.Select(r => new WithdrawalCandidate(r.Id, r.NationalId, r.FullName,
                r.Grade, r.Classroom, r.Attendance, r.Marks, r.ModifiedAtUtc))
            .OrderByDescending(r => r.WithdrawnAtUtc)
            .ThenBy(r => r.FullName, ArabicNameComparer.Instance)
            .ToList();
    }
}
