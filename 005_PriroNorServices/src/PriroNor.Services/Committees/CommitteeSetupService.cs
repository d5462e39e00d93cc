using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Committees;

/// <summary>
/// إعداد اللجان وتوزيع الطلاب عليها — يعكس الورقة ١ (إعدادات العملية)
/// والورقة ٣ (اللجان) من ملف «توزيع الطلاب على اللجان الامتحانية.xlsm».
///
/// دورة العمل:
///   ١. حدّد عدد اللجان واحسب مجموع سعاتها وقارنه بعدد الطلاب ليتساويا.
///   ٢. كل لجنة تأخذ عدداً من الوحدات: صفاً كاملاً أو فصلاً كاملاً.
///   ٣. مجموع طلاب الوحدات من كل لجنة يطابق سعتها.
///   ٤. ترقيم الجلوس: بدايةٌ لكل وحدة، وترتيبها داخل الوحدة قبل الترقيم.
///
/// ترقيم الجلوس للنظام المنتظم: أرقام الوحدة تُبنى على رقم صفّها
/// (١٠٠١، ٢٠٠١، …) كما في الملف. وللمنتسبين بدايةٌ منفصلة.
/// </summary>
public sealed partial class CommitteeSetupService
{
  private readonly PriroNorDbContext _db;
  private readonly IDateTimeProvider _clock;
  private readonly ILogger<CommitteeSetupService> _logger;

  private static readonly string[] CommitteeNames =
  [
    "اللجنة الأولى","اللجنة الثانية","اللجنة الثالثة","اللجنة الرابعة","اللجنة الخامسة",
    "اللجنة السادسة","اللجنة السابعة","اللجنة الثامنة","اللجنة التاسعة","اللجنة العاشرة",
    "اللجنة الحادية عشرة","اللجنة الثانية عشرة","اللجنة الثالثة عشرة","اللجنة الرابعة عشرة","اللجنة الخامسة عشرة",
    "اللجنة السادسة عشرة","اللجنة السابعة عشرة","اللجنة الثامنة عشرة","اللجنة التاسعة عشرة","اللجنة العشرون",
    "اللجنة الحادية والعشرون","اللجنة الثانية والعشرون","اللجنة الثالثة والعشرون","اللجنة الرابعة والعشرون","اللجنة الخامسة والعشرون",
    "اللجنة السادسة والعشرون","اللجنة السابعة والعشرون","اللجنة الثامنة والعشرون","اللجنة التاسعة والعشرون","اللجنة الثلاثون"
  ];

  public CommitteeSetupService(PriroNorDbContext db, IDateTimeProvider clock, ILogger<CommitteeSetupService> logger)
  {
    _db = db; _clock = clock; _logger = logger;
  }

  /// <summary>
  /// This equals the number of names in CommitteeNames, which is 30.
  /// </summary>
  public static int MaxCommittees => CommitteeNames.Length;

  /// <summary>العدد الإجمالي للطلاب المستمرين — تُقارَن بمجموع سعات اللجان.</summary>
  public Task<int> CountActiveStudentsAsync(CancellationToken ct = default) =>
    _db.Students.CountAsync(s => s.IsActive, ct);

  // ---------------------------------------------------------------
  //  ١. انشاء اللجان
  // ---------------------------------------------------------------

  /// <summary>
  /// يُنشئ عدد اللجان المطلوب ويستبدل اللجان السابقة. السعات تبقى صفراً حتى يُدخلها المستخدم
  /// ويشترط تساوي مجموعها مع عدد الطلاب. لا يُمكن الحذف الجزئي لأن التوزيع يُفهرس بمعرّفات اللجان.
  /// </summary>
  public async Task<Result<int>> CreateCommitteesAsync(int count, CancellationToken ct = default)
  {
    if (count <= 0) return Result<int>.Failure("اكتب عدد اللجان.", "COUNT_REQUIRED");
    if (count > MaxCommittees)
      return Result<int>.Failure($"أقصى عدد لجان متاح {MaxCommittees}.", "COUNT_TOO_LARGE");

    try
    {
      // مسح التوزيع أولاً لاحترام المفتاح الأجنبي، ثم اللجان.
      await _db.CommitteeAllocations.ExecuteDeleteAsync(ct);
      await ClearStudentSeatingAsync(ct);
      await _db.ExamCommittees.ExecuteDeleteAsync(ct);

      // count was checked against MaxCommittees, so CommitteeNames[i] is always in range.
      // SortOrder is 1-based.
      for (var i = 0; i < count; i++)
      {
        _db.ExamCommittees.Add(new ExamCommittee
        {
          Name = CommitteeNames[i],
          Capacity = 0,
          IsActive = true,
          SortOrder = i + 1,
        });
      }
      await _db.SaveChangesAsync(ct);
      _logger.LogInformation("أُنشئت {Count} لجنة.", count);
      return Result<int>.Success(count);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "فشل إنشاء اللجان.");
      return Result<int>.Failure("تعذّر إنشاء اللجان: " + ex.Message, "CREATE_FAILED");
    }
  }

  // ---------------------------------------------------------------
  //  ٢. سعات اللجان
  // ---------------------------------------------------------------

  public async Task<List<CommitteeRow>> GetCommitteesAsync(CancellationToken ct = default) =>
    await _db.ExamCommittees
      .AsNoTracking()
      .OrderBy(c => c.SortOrder).ThenBy(c => c.Id)
      .Select(c => new CommitteeRow(c.Id, c.Name, c.Venue, c.Capacity))
      .ToListAsync(ct);

  /// <summary>
  /// يحفظ السعات والمقارّ بعد التحقق من أن مجموع السعات يطابق عدد الطلاب.
  /// </summary>
  public async Task<Result> SaveCapacitiesAsync(
    IReadOnlyCollection<CommitteeRow> rows, CancellationToken ct = default)
  {
    if (rows.Count == 0)
      return Result.Failure("لا توجد لجان. حدّد عدد اللجان أولاً.", "NO_COMMITTEES");
    if (rows.Any(r => r.Capacity < 0))
      return Result.Failure("سعة اللجنة لا تكون بالسالب.", "NEGATIVE_CAPACITY");

    var students = await CountActiveStudentsAsync(ct);
    if (students == 0)
      return Result.Failure("لا يوجد طلاب مستمرون. استورد كشوف نور أولاً.", "NO_STUDENTS");

    // The sum is over the rows as passed, not over the stored committees.
    var sum = rows.Sum(r => r.Capacity);
    if (sum != students)
    {
      // For example, capacities totalling 310 against 300 students report 10 seats over.
      var diff = Math.Abs(sum - students);
      return Result.Failure(sum > students
        ? $"مجموع السعات {sum} مقعداً يزيد {diff} مقعداً عن عدد الطلاب {students}."
        : $"مجموع السعات {sum} مقعداً ينقص {diff} مقعداً عن عدد الطلاب {students}.",
        "CAPACITY_MISMATCH");
    }

    try
    {
      var committees = await _db.ExamCommittees.ToListAsync(ct);
      foreach (var committee in committees)
      {
        var row = rows.FirstOrDefault(r => r.Id == committee.Id);
        // A stored committee with no matching row keeps its old capacity and venue.
        if (row is null) continue;
        committee.Capacity = row.Capacity;
        // A blank venue is stored as null.
        committee.Venue = string.IsNullOrWhiteSpace(row.Venue) ? null : row.Venue.Trim();
        committee.ModifiedAtUtc = _clock.UtcNow;
      }
      await _db.SaveChangesAsync(ct);
      return Result.Success();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "فشل حفظ سعات اللجان.");
      return Result.Failure("تعذّر الحفظ: " + ex.Message, "SAVE_FAILED");
    }
  }

  /// <summary>هل مجموع سعات اللجان يساوي عدد الطلاب؟ شرط التوزيع.</summary>
  public async Task<bool> CapacitiesAreCompleteAsync(CancellationToken ct = default)
  {
    var students = await CountActiveStudentsAsync(ct);
    // With no students the result is false, so all-zero capacities never count as complete.
    if (students == 0) return false;
    var sum = await _db.ExamCommittees.SumAsync(c => c.Capacity, ct);
    return sum == students;
  }

  // ---------------------------------------------------------------
  //  ٣. توزيع الوحدات على اللجان
  // ---------------------------------------------------------------

  /// <summary>
  /// الوحدات المتاحة للتوزيع بحسب المستوى: صفوف كاملة، أو فصول كل الصفوف.
  /// العدد الفعلي من الطلاب المستمرين لا من أعداد الصفوف في نور (قد تختلف).
  /// </summary>
  public async Task<List<DistributionUnit>> GetUnitsAsync(
    DistributionUnitKind kind, CancellationToken ct = default)
  {
    if (kind == DistributionUnitKind.Grade)
    {
      // Active students with no grade fall in no unit, although CountActiveStudentsAsync counts
      // them.
      var counts = await _db.Students.AsNoTracking()
        .Where(s => s.IsActive && s.Grade != null)
        .GroupBy(s => new { s.GradeId, s.Grade!.Name, s.Grade.SortOrder, s.Grade.SeatStart })
        .Select(g => new { g.Key.GradeId, g.Key.Name, g.Key.SortOrder, g.Key.SeatStart,
          Count = g.Count() })
        .ToListAsync(ct);

      // Grade units only count allocations with no classroom. Grade-level and class-level
      // distributions are kept as separate sets.
      var allocated = await _db.CommitteeAllocations.AsNoTracking()
        .Where(a => a.ClassroomId == null)
        .GroupBy(a => a.GradeId)
        .Select(g => new { GradeId = g.Key, Total = g.Sum(x => x.StudentCount) })
        .ToListAsync(ct);

      // For a grade unit, Id and GradeId are both the grade id.
      return counts.Select(g => new DistributionUnit(
          g.GradeId!.Value, g.GradeId!.Value, g.Name, g.SortOrder,
          g.Count, g.SeatStart,
          allocated.FirstOrDefault(a => a.GradeId == g.GradeId)?.Total ?? 0))
        .OrderBy(u => u.SortOrder).ToList();
    }

    // In classroom mode a student needs both a classroom and a grade to be counted.
    var classCounts = await _db.Students.AsNoTracking()
      .Where(s => s.IsActive && s.Classroom != null && s.Grade != null)
      .GroupBy(s => new
      {
        s.ClassroomId, ClassName = s.Classroom!.Name,
        s.GradeId, GradeName = s.Grade!.Name,
        s.Grade.SortOrder,
        SeatStart = s.Classroom.SeatStart,
      })
      .Select(g => new
      {
        g.Key.ClassroomId, g.Key.ClassName, g.Key.GradeId, g.Key.GradeName,
        g.Key.SortOrder, g.Key.SeatStart, Count = g.Count(),
      })
      .ToListAsync(ct);

    var allocatedByClass = await _db.CommitteeAllocations.AsNoTracking()
      .Where(a => a.ClassroomId != null)
      .GroupBy(a => a.ClassroomId!.Value)
      .Select(g => new { ClassroomId = g.Key, Total = g.Sum(x => x.StudentCount) })
      .ToListAsync(ct);

    return classCounts.Select(g => new DistributionUnit(
        g.ClassroomId!.Value, g.GradeId!.Value,
        g.GradeName + " / " + g.ClassName,
        g.SortOrder, g.Count, g.SeatStart,
        allocatedByClass.FirstOrDefault(a => a.ClassroomId == g.ClassroomId)?.Total ?? 0))
      // ترتيب طبيعي: الصف ثم الفصل (ج ١/١، ج ١/٢، ج ٢/١ …) لا ترتيب الإدخال.
      .OrderBy(u => u.SortOrder).ThenBy(u => NaturalKey(u.Title)).ToList();
  }

  /// <summary>رقم ترتيب الفصل الطبيعي: ج ١/١٠ بعد ج ١/٩ لا قبله.</summary>
  private static (int Number, string Letter) NaturalKey(string title)
  {
    var slash = title.LastIndexOf('/');
    var suffix = slash < 0 ? title : title[(slash + 1)..].Trim();
    // A numeric suffix after the last slash sorts by value, so 10 comes after 9. A non-numeric
    // suffix gets int.MaxValue and sorts after all numbered classes, then by its text.
    return int.TryParse(suffix, out var n) ? (n, "") : (int.MaxValue, suffix);
  }

  /// <summary>أعداد وحدة مُوزَّعة على اللجان، مع سعة كل لجنة والحمولة الواقعة عليها من غير هذه الوحدة.</summary>
  public async Task<List<UnitAllocationRow>> GetUnitAllocationsAsync(
    DistributionUnitKind kind, int unitId, CancellationToken ct = default)
  {
    var committees = await _db.ExamCommittees.AsNoTracking()
      .OrderBy(c => c.SortOrder).ThenBy(c => c.Id)
      .Select(c => new { c.Id, c.Name, c.Capacity })
      .ToListAsync(ct);

    var byClass = kind == DistributionUnitKind.Classroom;
    var allocations = await _db.CommitteeAllocations.AsNoTracking()
      .Where(a => byClass ? a.ClassroomId != null : a.ClassroomId == null)
      .Select(a => new { a.CommitteeId, a.GradeId, a.ClassroomId, a.StudentCount })
      .ToListAsync(ct);

    return committees.Select(c =>
    {
      // Matching is by classroom id in class mode and by grade id in grade mode. Only allocations
      // of the same kind were loaded.
      var mine = allocations.FirstOrDefault(a => a.CommitteeId == c.Id &&
        (byClass ? a.ClassroomId == unitId : a.GradeId == unitId));
      // الحمولة الواقعة على هذه اللجنة من الوحدات الأخرى من المستوى نفسه.
      var theirs = allocations.Where(a => a.CommitteeId == c.Id &&
        !(byClass ? a.ClassroomId == unitId : a.GradeId == unitId)).ToList();
      // This is the load from other units of the same kind only.
      var otherLoad = theirs.Sum(a => a.StudentCount);
      return new UnitAllocationRow(c.Id, c.Name, c.Capacity, otherLoad, mine?.StudentCount ?? 0);
    }).ToList();
  }

  /// <summary>
  /// يحفظ توزيع وحدة واحدة على اللجان. القاعدتان:
  /// <list type="bullet">
  /// <item>العدد الممنوح لا يزيد عن المقاعد الحرّة في اللجنة (سعتها ناقص ما يشغله الآخرون).</item>
  /// <item>مجموع ما وُزّع من الوحدة يطابق عدد طلابها — لا يُسمح بتوزيع جزئي.</item>
  /// </list>
  /// </summary>
  public async Task<Result> SaveUnitAllocationsAsync(
    DistributionUnitKind kind, int unitId,
    IReadOnlyCollection<UnitAllocationRow> rows, CancellationToken ct = default)
  {
    var units = await GetUnitsAsync(kind, ct);
    var unit = units.FirstOrDefault(u => u.Id == unitId);
    if (unit is null) return Result.Failure("الوحدة غير موجودة.", "UNIT_NOT_FOUND");

    if (rows.Any(r => r.StudentCount < 0))
      return Result.Failure("العدد لا يكون بالسالب.", "NEGATIVE_COUNT");

    // FreeCapacity and the counts come from the rows as passed in; capacities are not re-read from
    // the database here.
    var overflow = rows.FirstOrDefault(r => r.StudentCount > r.FreeCapacity);
    if (overflow is not null)
      return Result.Failure(
        $"«{overflow.CommitteeName}» لا تتّسع لأكثر من {overflow.FreeCapacity} من هذه الوحدة " +
        $"(سعتها {overflow.Capacity} وشغل غيرُها {overflow.UsedByOtherUnits}).",
        "COMMITTEE_OVERFLOW");

    var total = rows.Sum(r => r.StudentCount);
    // Zero rows are allowed as long as the total equals the unit's student count. Units always
    // hold at least one student, so an all-zero submission fails.
    if (total != unit.StudentCount)
      return Result.Failure(
        $"وُزّع {total} من {unit.StudentCount} طالباً في «{unit.Title}». " +
        "يجب توزيع طلاب الوحدة كاملين.",
        "UNIT_INCOMPLETE");

    try
    {
      var byClass = kind == DistributionUnitKind.Classroom;
      // In grade mode only rows with no classroom are replaced, so classroom-level rows of the
      // same grade are kept.
      var current = await _db.CommitteeAllocations
        .Where(a => byClass ? a.ClassroomId == unitId : a.ClassroomId == null && a.GradeId == unitId)
        .ToListAsync(ct);
      // The old rows are removed and the new ones added in the same SaveChangesAsync call.
      _db.CommitteeAllocations.RemoveRange(current);

      // SortOrder follows the order of the rows passed in and skips zero rows.
      // ApplySeatNumbersAsync uses it to decide which committee gets the lowest seats.
      var order = 0;
      foreach (var row in rows.Where(r => r.StudentCount > 0))
      {
        _db.CommitteeAllocations.Add(new CommitteeAllocation
        {
          CommitteeId = row.CommitteeId,
          GradeId = unit.GradeId,
          ClassroomId = byClass ? unitId : null,
          StudentCount = row.StudentCount,
          SortOrder = order++,
        });
      }
      await _db.SaveChangesAsync(ct);
      return Result.Success();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "فشل حفظ توزيع الوحدة.");
      return Result.Failure("تعذّر الحفظ: " + ex.Message, "SAVE_FAILED");
    }
  }

  public async Task<bool> DistributionIsCompleteAsync(
    DistributionUnitKind kind, CancellationToken ct = default)
  {
    var units = await GetUnitsAsync(kind, ct);
    // An empty unit list counts as incomplete.
    return units.Count > 0 && units.All(u => u.IsComplete);
  }

  /// <summary>يمسح كل التوزيع والترقيم ليُعاد الإعداد من بدايته.</summary>
  public async Task<Result> ClearDistributionAsync(CancellationToken ct = default)
  {
    try
    {
      await _db.CommitteeAllocations.ExecuteDeleteAsync(ct);
      await ClearStudentSeatingAsync(ct);
      return Result.Success();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "فشل مسح التوزيع.");
      return Result.Failure("تعذّر المسح: " + ex.Message, "CLEAR_FAILED");
    }
  }

  // ---------------------------------------------------------------
  //  ٤. ترقيم الجلوس
  // ---------------------------------------------------------------

  /// <summary>
  /// يحسب بداية كل وحدة: إما متتابعةً من رقم بداية واحد، وإما مبنيةً على رقم الصف كما في الملف
  /// (١٠٠١ لصف١، ٢٠٠١ لصف٢ …)، والوحدة التي لا منتظم فيها تُزاح بـ٩٠٠٠٠٠ فلا تتداخل مع غيرها.
  /// </summary>
  public async Task<Result<List<DistributionUnit>>> ComputeSeatStartsAsync(
    DistributionUnitKind kind, SeatStartMode mode, int sequentialStart = 1001,
    CancellationToken ct = default)
  {
    var units = await GetUnitsAsync(kind, ct);
    if (units.Count == 0)
      return Result<List<DistributionUnit>>.Failure("لا توجد وحدات.", "NO_UNITS");

    var result = new List<DistributionUnit>(units.Count);
    if (mode == SeatStartMode.Sequential)
    {
      var next = sequentialStart;
      foreach (var u in units)
      {
        // Sequential mode gives each unit the next free number. From 1001, a 30-student unit
        // leaves 1031 for the next one.
        result.Add(u with { SeatStart = next });
        next += u.StudentCount;
      }
    }
    else
    {
      // فصول الصف الواحد تتتابع من رقم صفّها، كلٌّ بعد سابقه.
      var usedInGrade = new Dictionary<int, int>();
      foreach (var u in units)
      {
        // يكفي طالب منتظم واحد في الوحدة لتُعدّ منتظمة؛ فالوحدة المختلطة
        // (ج ٢/١ مثلاً: ١٤ منتظماً، ٩ منتسبين) تأخذ أرقام صفّها.
        var hasRegular = await _db.Students.AsNoTracking()
          .Where(s => s.IsActive && s.EduSystem != null &&
                      (kind == DistributionUnitKind.Grade ? s.GradeId == u.Id : s.ClassroomId == u.Id))
          .AnyAsync(s => s.EduSystem!.Name.Contains("منتظم"), ct);
        // A missing key leaves used at 0, so the first unit of each grade starts at the grade's
        // base. The counter grows for every unit, regular or not. Numbering therefore follows the
        // unit order from GetUnitsAsync.
        usedInGrade.TryGetValue(u.GradeId, out var used);
        usedInGrade[u.GradeId] = used + u.StudentCount;
        // Seat numbers are built as 1000 × grade SortOrder + 1 + students already numbered in that
        // grade. For example, a grade with SortOrder 2 whose first class has 30 students gives
        // 2001 for that class and 2031 for the next. Ranges of neighbouring grades stay apart only
        // while a grade has fewer than 1000 students.
        var serial = 1000 * u.SortOrder + 1 + used;
        // A unit with no regular student gets the same serial shifted by 900000, e.g. 2001 becomes
        // 902001.
        result.Add(u with { SeatStart = hasRegular ? serial : 900000 + serial });
      }
    }
    return Result<List<DistributionUnit>>.Success(result);
  }

  public async Task<Result> SaveSeatStartsAsync(
    DistributionUnitKind kind, IReadOnlyCollection<DistributionUnit> units,
    CancellationToken ct = default)
  {
    // ApplySeatNumbersAsync also treats a start of zero or less as unset.
    if (units.Any(u => u.SeatStart <= 0))
      return Result.Failure("رقم بداية الجلوس يجب أن يكون أكبر من صفر.", "INVALID_START");

    // تداخل مديات الوحدات خطأ.
    var ordered = units.OrderBy(u => u.SeatStart).ToList();
    for (var i = 1; i < ordered.Count; i++)
    {
      var prevEnd = ordered[i - 1].SeatStart + ordered[i - 1].StudentCount - 1;
      if (ordered[i].SeatStart <= prevEnd)
        return Result.Failure(
          $"مدى «{ordered[i - 1].Title}» ({ordered[i - 1].SeatStart}–{prevEnd}) يتداخل مع " +
          $"«{ordered[i].Title}» الذي يبدأ من {ordered[i].SeatStart}.",
          "RANGE_OVERLAP");
    }

    try
    {
      if (kind == DistributionUnitKind.Grade)
      {
        foreach (var grade in await _db.Grades.ToListAsync(ct))
        {
          var u = units.FirstOrDefault(x => x.Id == grade.Id);
          // A grade with no matching unit keeps its current SeatStart.
          if (u is not null) grade.SeatStart = u.SeatStart;
        }
      }
      else
      {
        foreach (var classroom in await _db.Classrooms.ToListAsync(ct))
        {
          var u = units.FirstOrDefault(x => x.Id == classroom.Id);
          // A classroom with no matching unit keeps its current SeatStart.
          if (u is not null) classroom.SeatStart = u.SeatStart;
        }
      }
      await _db.SaveChangesAsync(ct);
      return Result.Success();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "فشل حفظ بدايات أرقام الجلوس.");
      return Result.Failure("تعذّر الحفظ: " + ex.Message, "SAVE_FAILED");
    }
  }

  /// <summary>
  /// يُعيد ترتيب الطلاب داخل كل وحدة (بالاسم أو بترتيب الكشف)، فيجري الترقيم على الترتيب المحفوظ.
  /// </summary>
  public async Task<Result<int>> ReorderStudentsAsync(
    DistributionUnitKind kind, StudentOrderMode mode, CancellationToken ct = default)
  {
    try
    {
      var students = await _db.Students.Where(s => s.IsActive).ToListAsync(ct);
      if (students.Count == 0)
        return Result<int>.Failure("لا يوجد طلاب.", "NO_STUDENTS");

      // Students with no grade, or no classroom in class mode, share key 0 and are ordered
      // together as one group.
      Func<Student, int> key = kind == DistributionUnitKind.Grade
        ? s => s.GradeId ?? 0
        : s => s.ClassroomId ?? 0;
      foreach (var unit in students.GroupBy(key))
      {
        var ordered = mode == StudentOrderMode.ByName
          ? unit.OrderBy(s => s.FullName, ArabicNameComparer.Instance).ToList()
          : unit.OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
          // DisplayOrder is 1-based; 0 is reserved for "not ordered" in ApplySeatNumbersAsync.
          ordered[i].DisplayOrder = i + 1;
          ordered[i].ModifiedAtUtc = _clock.UtcNow;
        }
      }
      await _db.SaveChangesAsync(ct);
      return Result<int>.Success(students.Count);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "فشل إعادة ترتيب الطلاب.");
      return Result<int>.Failure("تعذّر الترتيب: " + ex.Message, "REORDER_FAILED");
    }
  }

  /// <summary>
  /// يرقّم الجلوس وحدةً وحدة: يبدأ العدّ من بداية الوحدة، ويُرتَّب طلابها على الترتيب
  /// المحفوظ ثم يُسندون إلى لجانها بالتسلسل، ويُحفظ مدى أرقام كل لجنة من الوحدة.
  /// </summary>
  public async Task<Result<SeatingOutcome>> ApplySeatNumbersAsync(
    DistributionUnitKind kind, CancellationToken ct = default)
  {
    var units = await GetUnitsAsync(kind, ct);
    if (units.Count == 0)
      return Result<SeatingOutcome>.Failure("لا توجد وحدات للتوزيع.", "NO_UNITS");

    var incomplete = units.FirstOrDefault(u => !u.IsComplete);
    if (incomplete is not null)
      return Result<SeatingOutcome>.Failure(
        $"«{incomplete.Title}» لم يُوزَّع كاملاً: {incomplete.AllocatedCount} من {incomplete.StudentCount}.",
        "DISTRIBUTION_INCOMPLETE");

    var missingStart = units.FirstOrDefault(u => u.SeatStart <= 0);
    if (missingStart is not null)
      return Result<SeatingOutcome>.Failure(
        $"لم تُحدَّد بداية أرقام الجلوس لـ«{missingStart.Title}».",
        "NO_SEAT_START");

    try
    {
      var byClass = kind == DistributionUnitKind.Classroom;
      var numbered = 0;
      // Each distinct committee is counted once across all units.
      var used = new HashSet<int>();

      foreach (var unit in units)
      {
        // These entities are tracked, so one SaveChangesAsync at the end writes every unit.
        var students = await _db.Students
          .Where(s => s.IsActive && (byClass ? s.ClassroomId == unit.Id : s.GradeId == unit.Id))
          .ToListAsync(ct);

        // ترتيب داخل الوحدة: من له ترتيب محفوظ أولاً، ثم ترتيب الكشف العام.
        var ordered = students
          .OrderBy(s => s.DisplayOrder == 0 ? int.MaxValue : s.DisplayOrder)
          .ThenBy(s => s.SortOrder)
          .ThenBy(s => s.Id)
          .ToList();

        var allocations = await _db.CommitteeAllocations
          .Where(a => byClass ? a.ClassroomId == unit.Id : a.ClassroomId == null && a.GradeId == unit.Id)
          .OrderBy(a => a.SortOrder).ThenBy(a => a.CommitteeId)
          .ToListAsync(ct);

        var next = unit.SeatStart;
        var index = 0;
        // Committees take consecutive numbers in allocation SortOrder. Starting at 2001 with
        // allocations of 20 and 10, the seats are 2001–2020 and 2021–2030.
        foreach (var allocation in allocations)
        {
          allocation.SeatFrom = next;
          // Stops early if the unit has fewer students than allocated. An allocation that receives
          // nobody ends with SeatTo = SeatFrom − 1.
          for (var i = 0; i < allocation.StudentCount && index < ordered.Count; i++, index++)
          {
            ordered[index].SeatNumber = next++;
            ordered[index].ExamCommitteeId = allocation.CommitteeId;
            ordered[index].ModifiedAtUtc = _clock.UtcNow;
            numbered++;
          }
          allocation.SeatTo = next - 1;
          used.Add(allocation.CommitteeId);
        }
      }

      await _db.SaveChangesAsync(ct);
      _logger.LogInformation("رُقّم {Count} طالباً على {Committees} لجنة.", numbered, used.Count);
      return Result<SeatingOutcome>.Success(new SeatingOutcome(numbered, used.Count));
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "فشل ترقيم الجلوس.");
      return Result<SeatingOutcome>.Failure("تعذّر الترقيم: " + ex.Message, "SEATING_FAILED");
    }
  }

}
