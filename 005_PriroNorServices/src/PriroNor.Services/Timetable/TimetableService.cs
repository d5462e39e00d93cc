/*
 * Reads and stores the timetable range (periods per day and working days) as two key/value setting
 * rows, and uses that range to check every write made through SetSlotAsync. Reads turn timetable
 * entries into TimetableSlot records sorted by day, then period, for a classroom, a teacher, or a
 * student through that student's classroom. SetSlotAsync checks the range, the subject, and
 * whether the teacher already sits in another classroom at that day and period. It then inserts or
 * updates the entry for that classroom, day and period. FindConflictsAsync and GetLoadReportAsync
 * report double-booked teachers and compare scheduled periods with assigned weekly periods.
 */
using PriroNor.Data;
using Microsoft.EntityFrameworkCore;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Timetable;

/// <summary>خدمة الجدول الدراسي والتعارضات.</summary>
public sealed class TimetableService
{
    /// <summary>
    /// The context is the only state; every method queries it directly, and SaveSettingsAsync and
    /// SetSlotAsync commit through it.
    /// </summary>
    private readonly PriroNorDbContext _db;
    public TimetableService(PriroNorDbContext db) => _db = db;

    /// <summary>
    /// GetSettingsAsync reads these two rows and SaveSettingsAsync writes them.
    /// </summary>
    private const string PeriodsKey = "Timetable.PeriodsPerDay";
    private const string DaysKey = "Timetable.WorkingDays";

    // =============================================================
    // النطاق الزمني — يُقرأ من الإعدادات (AppSetting) مع افتراضي
    // عند غياب القيمة أو عدم صلاحيتها.
    // =============================================================

    /// <summary>نطاق الجدول: عدد الحصص في اليوم وأيام الدوام.</summary>
    public async Task<TimetableSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        // Only the two range rows are loaded into a key-to-value map; a missing key means the
        // default below is kept.
        var values = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == PeriodsKey || s.Key == DaysKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // The stored value replaces the default only if it parses as an int from 1 to 12; "8"
        // gives 8, while "15" or "abc" keep the default.
        var periods = TimetableSettings.Default.PeriodsPerDay;
        if (values.TryGetValue(PeriodsKey, out var p) && int.TryParse(p, out var parsed)
            && parsed is > 0 and <= 12) periods = parsed;

        var days = TimetableSettings.Default.WorkingDays;
        if (values.TryGetValue(DaysKey, out var d) && !string.IsNullOrWhiteSpace(d))
        {
            // Trace for "2, 0,9,x,0": the parts parse to 2, 0, 9, -1, 0; the range filter keeps 2,
            // 0, 0; Distinct and OrderBy give 0, 2, which is Sunday and Tuesday.
            var parsedDays = d.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x.Trim(), out var n) ? n : -1)
                .Where(n => n is >= 0 and <= 6)   // 0=الأحد … 6=السبت
                .Distinct().OrderBy(n => n)
                .Select(n => (DayOfWeek)n).ToList();
            if (parsedDays.Count > 0) days = parsedDays;   // قائمة فارغة = يبقى الافتراضي
        }

        // Each part falls back to its default on its own, so a bad day list does not discard a
        // valid period count.
        return new TimetableSettings(periods, days);
    }

    /// <summary>
    /// حفظ نطاق الجدول. يرفض إن وُجدت حصص مسجّلة خارج النطاق
    /// الجديد ويُسمّي بعضها بدل أن تختفي حصص دون تفسير.
    /// </summary>
    public async Task<Result> SaveSettingsAsync(int periodsPerDay, IReadOnlyCollection<DayOfWeek> workingDays,
        CancellationToken ct = default)
    {
        // This is the same 1..12 range that GetSettingsAsync accepts, so a saved count is read
        // back instead of being replaced by the default.
        if (periodsPerDay is < 1 or > 12)
            return Result.Failure("عدد الحصص بين 1 و12.", "INVALID_PERIODS");
        if (workingDays.Count == 0)
            return Result.Failure("اختر يوم دوام واحداً على الأقل.", "NO_DAYS");
        // Days become ints because entries store Day as an int; the same list feeds the range
        // query and the comma-joined stored value.
        var days = workingDays.Select(d => (int)d).ToList();

        // Matches entries past the new last period or on a day no longer worked; at most five are
        // fetched, only to name them in the message, and nothing is saved if any exist.
        var outOfRange = await _db.TimetableEntries.AsNoTracking()
            .Where(e => e.Period > periodsPerDay || !days.Contains(e.Day))
            .Select(e => new { e.Day, e.Period, Classroom = e.Classroom.Grade.Name + " / " + e.Classroom.Name })
            .Take(5).ToListAsync(ct);
        if (outOfRange.Count > 0)
        {
            var sample = string.Join("، ", outOfRange.Select(o =>
                $"{o.Classroom} {TimetableSettings.DayName((DayOfWeek)o.Day)} الحصة {o.Period}"));
            return Result.Failure($"توجد حصص خارج النطاق الجديد فستختفي من الجدول: {sample}. " +
                "احذفها أولاً أو أبقِ النطاق كما هو.", "ENTRIES_OUT_OF_RANGE");
        }

        // Both rows are staged first and committed by the single SaveChangesAsync below, so the
        // two values are written together.
        await SetSettingAsync(PeriodsKey, periodsPerDay.ToString(), ct);
        await SetSettingAsync(DaysKey, string.Join(',', days), ct);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Upsert on a tracked row: adds a new AppSetting when the key is absent, otherwise changes the
    /// loaded row; it does not save, so the caller must call SaveChangesAsync.
    /// </summary>
    private async Task SetSettingAsync(string key, string value, CancellationToken ct)
    {
        var row = await _db.Settings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row is null) _db.Settings.Add(new AppSetting { Key = key, Value = value });
        else row.Value = value;
    }

    // ---------------------------------------------------------
    // عرض الجدول
    // ---------------------------------------------------------

    /// <summary>جدول فصل.</summary>
    public Task<List<TimetableSlot>> GetClassroomTimetableAsync(int classroomId, CancellationToken ct = default)
        => LoadAsync(e => e.ClassroomId == classroomId, ct);

    /// <summary>جدول معلّم.</summary>
    public Task<List<TimetableSlot>> GetTeacherTimetableAsync(int teacherId, CancellationToken ct = default)
        => LoadAsync(e => e.TeacherId == teacherId, ct);

    /// <summary>جدول الطالب = جدول فصله.</summary>
    public async Task<Result<List<TimetableSlot>>> GetStudentTimetableAsync(int studentId,
        CancellationToken ct = default)
    {
        // Projecting ClassroomId yields null both for an unknown student id and for a student with
        // no classroom, so both give NO_CLASSROOM, as does a stored 0.
        var classroomId = await _db.Students.AsNoTracking()
            .Where(s => s.Id == studentId).Select(s => s.ClassroomId).FirstOrDefaultAsync(ct);
        if (classroomId is null or 0)
            return Result<List<TimetableSlot>>.Failure("الطالب غير مُسنَد إلى فصل، فلا جدول له.", "NO_CLASSROOM");

        return Result<List<TimetableSlot>>.Success(await GetClassroomTimetableAsync(classroomId.Value, ct));
    }

    /// <summary>
    /// The filter is an expression tree, so it runs in the database query; sorting happens in
    /// memory after projection.
    /// </summary>
    private async Task<List<TimetableSlot>> LoadAsync(
        System.Linq.Expressions.Expression<Func<TimetableEntry, bool>> filter, CancellationToken ct)
    {
        var rows = await _db.TimetableEntries.AsNoTracking()
            .Where(filter)
            .Select(e => new
            {
                e.Id, e.ClassroomId,
                GradeName = e.Classroom.Grade.Name,
                ClassName = e.Classroom.Name,
                e.Day, e.Period,
                e.SubjectId, SubjectName = e.Subject.Name,
                e.TeacherId,
                TeacherName = e.Teacher == null ? null : e.Teacher.FullName,
                e.Hall,
            })
            .ToListAsync(ct);

        // The classroom label joins grade and class names, e.g. grade "G3" and class "A" give "G3
        // / A".
        return rows.OrderBy(r => r.Day).ThenBy(r => r.Period)
            .Select(r => new TimetableSlot(r.Id, r.ClassroomId, r.GradeName + " / " + r.ClassName,
                r.Day, r.Period, r.SubjectId, r.SubjectName, r.TeacherId, r.TeacherName, r.Hall))
            .ToList();
    }

    // ---------------------------------------------------------
    // التعديل
    // ---------------------------------------------------------

    /// <summary>
    /// وضع (أو تعديل) حصة. عدد الحصص وأيام الدوام يُقرآن من الإعدادات.
    /// يرفض إن كان المعلّم مشغولاً في الوقت نفسه في فصل آخر.
    /// </summary>
    public async Task<Result> SetSlotAsync(int classroomId, int day, int period, int subjectId,
        int? teacherId, string? hall, CancellationToken ct = default)
    {
        // The range is read on every call, so checks follow the most recently saved settings.
        var settings = await GetSettingsAsync(ct);
        // With 7 periods per day, periods 0 and 8 are both rejected.
        if (period < 1 || period > settings.PeriodsPerDay)
            return Result.Failure($"رقم الحصة بين 1 و{settings.PeriodsPerDay}.", "INVALID_PERIOD");
        if (!settings.WorkingDays.Contains((DayOfWeek)day))
            return Result.Failure("هذا اليوم ليس من أيام الدوام.", "NOT_A_WORKING_DAY");
        if (!await _db.Subjects.AnyAsync(s => s.Id == subjectId, ct))
            return Result.Failure("المادة غير موجودة.", "SUBJECT_NOT_FOUND");

        // The current classroom is excluded because replacing its own slot is not a clash; only
        // the first clashing classroom is named.
        if (teacherId is not null)
        {
            var busy = await _db.TimetableEntries.AsNoTracking()
                .Where(e => e.TeacherId == teacherId && e.Day == day && e.Period == period
                            && e.ClassroomId != classroomId)
                .Select(e => e.Classroom.Grade.Name + " / " + e.Classroom.Name)
                .FirstOrDefaultAsync(ct);
            if (busy is not null)
                return Result.Failure($"المعلّم مشغول في «{busy}» في {TimetableSettings.DayName((DayOfWeek)day)} " +
                                       $"الحصة {period}.", "TEACHER_BUSY");
        }

        // A tracked lookup on classroom, day and period, so an existing slot is overwritten in
        // place instead of duplicated.
        var entry = await _db.TimetableEntries
            .FirstOrDefaultAsync(e => e.ClassroomId == classroomId && e.Day == day && e.Period == period, ct);
        if (entry is null)
        {
            entry = new TimetableEntry { ClassroomId = classroomId, Day = day, Period = period };
            _db.TimetableEntries.Add(entry);
        }
        entry.SubjectId = subjectId;
        entry.TeacherId = teacherId;
        // A blank or whitespace hall is stored as null; otherwise the trimmed text is stored.
        entry.Hall = string.IsNullOrWhiteSpace(hall) ? null : hall.Trim();
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>مسح حصة.</summary>
    public async Task<Result> ClearSlotAsync(int classroomId, int day, int period, CancellationToken ct = default)
    {
        // ExecuteDeleteAsync deletes in the database without loading entities or calling
        // SaveChangesAsync; its row count tells an empty slot apart from a cleared one.
        var removed = await _db.TimetableEntries
            .Where(e => e.ClassroomId == classroomId && e.Day == day && e.Period == period)
            .ExecuteDeleteAsync(ct);
        return removed == 0 ? Result.Failure("الخانة فارغة أصلاً.", "EMPTY_SLOT") : Result.Success();
    }

    /// <summary>مسح جدول فصل بالكامل (قبل إعادة تعبئته).</summary>
    public async Task<Result<int>> ClearClassroomAsync(int classroomId, CancellationToken ct = default)
        => Result<int>.Success(await _db.TimetableEntries
            .Where(e => e.ClassroomId == classroomId).ExecuteDeleteAsync(ct));

    // ---------------------------------------------------------
    // اكتشاف التعارضات (شبكة المعلّمين)
    // ---------------------------------------------------------

    /// <summary>
    /// التعارضات: معلّم في أكثر من فصل في الوقت نفسه.
    /// </summary>
    public async Task<List<TimetableConflict>> FindConflictsAsync(CancellationToken ct = default)
    {
        // Only entries that have a teacher are loaded; grouping then runs in memory.
        var rows = await _db.TimetableEntries.AsNoTracking()
            .Where(e => e.TeacherId != null)
            .Select(e => new
            {
                TeacherId = e.TeacherId!.Value,
                TeacherName = e.Teacher!.FullName,
                e.Day, e.Period,
                Classroom = e.Classroom.Grade.Name + " / " + e.Classroom.Name,
            })
            .ToListAsync(ct);

        // Groups by teacher, day and period; a group is a conflict when it holds more than one
        // distinct classroom label, e.g. one teacher at Sunday period 2 in "G1 / A" and "G2 / B"
        // gives one conflict listing both, in ordinal order.
        return rows.GroupBy(e => new { e.TeacherId, e.TeacherName, e.Day, e.Period })
            .Where(g => g.Select(x => x.Classroom).Distinct().Count() > 1)
            .Select(g => new TimetableConflict(
                g.Key.TeacherId, g.Key.TeacherName, g.Key.Day, g.Key.Period,
                g.Select(x => x.Classroom).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList()))
            .OrderBy(c => c.Day).ThenBy(c => c.Period)
            .ToList();
    }

    /// <summary>
    /// نصاب المعلّمين: المجدوَل مقابل المسند.
    /// </summary>
    public async Task<List<(string Teacher, int Scheduled, int Assigned)>> GetLoadReportAsync(
        CancellationToken ct = default)
    {
        // Scheduled load is the count of timetable entries per teacher.
        var scheduled = await _db.TimetableEntries.AsNoTracking().Where(e => e.TeacherId != null)
            .GroupBy(e => new { e.TeacherId, e.Teacher!.FullName })
            .Select(g => new { g.Key.TeacherId, g.Key.FullName, Count = g.Count() })
            .ToListAsync(ct);
        // Assigned load is the sum of WeeklyPeriods per teacher; in the merge a scheduled teacher
        // with no assignments gets 0, e.g. 5 entries and assignments of 3 and 2 give (name, 5, 5).
        var assigned = await _db.TeacherAssignments.AsNoTracking()
            .GroupBy(a => new { a.TeacherId, a.Teacher.FullName })
            .Select(g => new { g.Key.TeacherId, g.Key.FullName, Total = g.Sum(x => x.WeeklyPeriods) })
            .ToListAsync(ct);

        // المقارنة العربية، لا المدمجة: عرض هذا الجدول لمستخدم عربي.
        return scheduled
            .Select(s => (s.FullName, s.Count, assigned.FirstOrDefault(a => a.TeacherId == s.TeacherId)?.Total ?? 0))
            // المسند إليه بلا حصة في الجدول بعد: مجدوَله صفر.
            .Concat(assigned.Where(a => scheduled.All(s => s.TeacherId != a.TeacherId)).Select(a => (a.FullName, 0, a.Total)))
            .OrderBy(x => x.FullName, ArabicNameComparer.Instance)
            .ToList();
    }
}
