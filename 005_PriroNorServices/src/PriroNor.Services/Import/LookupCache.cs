/*
 * Preloads the education systems, stages, sections, grades, classrooms and students from the
 * context into dictionaries keyed by normalized name or composite key, so an import can resolve
 * each row without a query per row. The GetOrAdd methods return the cached entity if there is one.
 * Otherwise they build one, add it to the passed context and cache it, so a later call with the
 * same name returns that same unsaved instance. Classrooms are keyed by grade id, so classrooms
 * under grades that have no id yet are matched by grade reference through a separate pending map.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Data;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Import;

/// <summary>هياكل مرجعية محمّلة مرة واحدة لدفعات الاستيراد الكبيرة.</summary>
internal sealed class LookupCache
{
    private readonly Dictionary<string, EduSystem> _eduSystems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Stage> _stages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Section> _sections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Grade> _grades = new(StringComparer.Ordinal);
    /// <summary>
    /// Key is the grade's id plus the normalized name. A classroom created under a grade whose Id
    /// is still 0 is not stored here.
    /// </summary>
    private readonly Dictionary<(int GradeId, string Name), Classroom> _classrooms = [];
    /// <summary>
    /// Holds every classroom created through this cache with its normalized name, so a repeat
    /// request under an unsaved grade returns the same instance.
    /// </summary>
    private readonly Dictionary<Classroom, string> _pendingClassroomKeys = [];
    private readonly Dictionary<(int SchoolId, string NationalId), Student> _students = [];
    /// <summary>
    /// Shared by systems and sections and starting at 0, so the first one created gets SortOrder 1
    /// whatever sort orders the loaded rows already use.
    /// </summary>
    private int _nextSortOrder;

    public static async Task<LookupCache> LoadAsync(PriroNorDbContext db, CancellationToken ct)
    {
        var cache = new LookupCache();

        // Rows whose names normalize to the same key overwrite each other, so the last row loaded
        // is the one kept.
        foreach (var row in await db.EduSystems.ToListAsync(ct))
            cache._eduSystems[Key(row.Name)] = row;
        foreach (var row in await db.Stages.ToListAsync(ct))
            cache._stages[Key(row.Name)] = row;
        foreach (var row in await db.Sections.ToListAsync(ct))
            cache._sections[Key(row.Name)] = row;
        foreach (var row in await db.Grades.ToListAsync(ct))
            cache._grades[Key(row.Name)] = row;
        foreach (var row in await db.Classrooms.ToListAsync(ct))
            cache._classrooms[(row.GradeId, Key(row.Name))] = row;

        // Student keys use the raw NationalId with no normalization, so FindStudent and
        // TrackStudent callers must pass the identical text.
        var students = await db.Students
            .Select(s => new { s.SchoolId, s.NationalId, Entity = s })
            .ToListAsync(ct);
        foreach (var s in students)
            cache._students[(s.SchoolId, s.NationalId)] = s.Entity;

        return cache;
    }

    public Student? FindStudent(int schoolId, string nationalId)
        => _students.GetValueOrDefault((schoolId, nationalId));

    /// <summary>
    /// Registering a newly created student lets later rows with the same school and id find it
    /// instead of creating a second one.
    /// </summary>
    public void TrackStudent(int schoolId, string nationalId, Student student)
        => _students[(schoolId, nationalId)] = student;

    public EduSystem GetOrAddEduSystem(PriroNorDbContext db, string name)
        => GetOrAdd(_eduSystems, db.EduSystems, name, () => new EduSystem
        {
            Name = Fallback(name, "غير محدد"),
            SortOrder = ++_nextSortOrder
        });

    /// <summary>
    /// Unlike systems and sections, the sort order comes from the caller and not from the shared
    /// counter.
    /// </summary>
    public Stage GetOrAddStage(PriroNorDbContext db, string name, int order)
        => GetOrAdd(_stages, db.Stages, name, () => new Stage
        {
            Name = Fallback(name, "غير محددة"),
            SortOrder = order
        });

    public Section GetOrAddSection(PriroNorDbContext db, string name)
        => GetOrAdd(_sections, db.Sections, name, () => new Section
        {
            Name = Fallback(name, "قسم عام"),
            SortOrder = ++_nextSortOrder
        });

    /// <summary>
    /// The count is read before the new grade is cached. Example: stage SortOrder 4 with 3 grades
    /// cached gives 4 * 100 + 3 = 403.
    /// </summary>
    public Grade GetOrAddGrade(PriroNorDbContext db, string name, Stage stage)
        => GetOrAdd(_grades, db.Grades, name, () => new Grade
        {
            Name = Fallback(name, "غير محدد"),
            Stage = stage,
            SortOrder = stage.SortOrder * 100 + _grades.Count
        });

    public Classroom GetOrAddClassroom(PriroNorDbContext db, string name, Grade grade)
    {
        var normalized = Key(Fallback(name, "1"));
        // A grade with Id 0 has never been placed in the id-keyed map, so it is looked up only
        // through the pending scan below.
        if (grade.Id != 0 && _classrooms.TryGetValue((grade.Id, normalized), out var existing))
            return existing;

        // This is a linear scan over every classroom created so far, compared by grade reference
        // and normalized name.
        foreach (var pending in _pendingClassroomKeys)
        {
            var (candidate, candidateKey) = pending;
            if (ReferenceEquals(candidate.Grade, grade) && candidateKey == normalized)
                return candidate;
        }

        var created = new Classroom
        {
            Name = Fallback(name, "1"),
            Grade = grade
        };
        db.Classrooms.Add(created);
        _pendingClassroomKeys[created] = normalized;
        // Unsaved grades are left out here because the key would be 0 for all of them.
        if (grade.Id != 0)
            _classrooms[(grade.Id, normalized)] = created;
        return created;
    }

    private static T GetOrAdd<T>(
        Dictionary<string, T> cache,
        DbSet<T> set,
        string name,
        Func<T> factory) where T : class
    {
        // The key comes from the name as passed, while the stored Name is the trimmed value or the
        // default. All blank names therefore share one key.
        var key = Key(name);
        if (cache.TryGetValue(key, out var existing))
            return existing;

        var created = factory();
        set.Add(created);
        cache[key] = created;
        return created;
    }

    private static string Fallback(string? value, string defaultValue)
        => string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();

    private static string Key(string? value)
        => NoorSheetLayout.Normalize(value);
}
