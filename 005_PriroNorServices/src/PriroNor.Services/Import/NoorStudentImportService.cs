/*
 * Imports student lists from a Noor Excel workbook. Every worksheet is read first with ClosedXML;
 * a sheet is kept only when its header marks it as a student data list and a usable column layout
 * is found. Each distinct school name is then resolved against the licensed schools before
 * anything is written. One transaction then finds or creates schools, gets or adds reference rows
 * through LookupCache, and inserts or updates students keyed by school and national ID.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services.Import;

/// <summary>
/// استيراد ملف «كشف بيانات الطلاب» من نور: المدارس والمراحل والصفوف والفصول والطلاب في معاملة واحدة.
/// لا يُقبل كشف مدرسة خارج مدارس الترخيص، ولا يُطوى قيد أحد هنا (ذلك في <see cref="StudentLifecycleService"/>).
/// </summary>
public sealed class NoorStudentImportService
{
    private readonly PriroNorDbContext _db;
    private readonly IDateTimeProvider _clock;
    private readonly ILogger<NoorStudentImportService> _logger;

    public NoorStudentImportService(PriroNorDbContext db, IDateTimeProvider clock,
        ILogger<NoorStudentImportService> logger) { _db = db; _clock = clock; _logger = logger; }

    /// <summary>ملخّص آخر استيراد — يبقى عند الفشل ليُشرح سبب الرفض.</summary>
    public ImportSummary? LastSummary { get; private set; }

    /// <summary>
    /// A usable sheet after parsing; holding its rows lets the workbook be closed before any
    /// database work starts.
    /// </summary>
    private sealed record SheetData(string Name, NoorSheetHeader Header, List<NoorStudentRow> Rows);

    public async Task<Result<ImportSummary>> ImportAsync(string path, ImportOptions options,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        // The summary is published before any check, so even a missing-file failure leaves the
        // caller a fresh summary rather than the previous run's.
        var summary = LastSummary = new ImportSummary();
        if (!File.Exists(path)) return Result<ImportSummary>.Failure("الملف غير موجود.", "FILE_NOT_FOUND");

        var sheets = new List<SheetData>();
        try
        {
            using var workbook = new XLWorkbook(path);
            var all = workbook.Worksheets.ToList();
            for (var i = 0; i < all.Count; i++)
            {
                // Checked once per sheet; the OperationCanceledException passes the filter below
                // and reaches the caller instead of becoming READ_FAILED.
                ct.ThrowIfCancellationRequested();
                var sheet = all[i];
                var header = NoorSheetHeader.Read(sheet);
                var layout = header.IsStudentDataList ? NoorSheetLayout.Detect(sheet) : null;
                // Both kinds of skip count in SheetsSkipped, but only a student-list sheet whose
                // layout lacks columns records an error naming them; other sheets are skipped
                // silently.
                if (layout is null || !layout.IsUsable)
                {
                    summary.SheetsSkipped++;
                    if (layout is not null)
                        summary.AddError(sheet.Name, NoorSheetLayout.SubHeaderRow, "أعمدة ناقصة: " + layout.DescribeMissing());
                }
                else
                {
                    if (layout.HasPreviousAverage) summary.SheetsWithShiftedLayout.Add(sheet.Name);
                    sheets.Add(new SheetData(sheet.Name, header, ReadRows(sheet, layout)));
                }
                progress?.Report((i + 1, all.Count));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result<ImportSummary>.Failure("تعذّرت قراءة الملف: " + ex.Message, "READ_FAILED");
        }

        if (sheets.Count == 0)
            return Result<ImportSummary>.Failure("لا توجد في الملف ورقة «كشف بيانات الطلاب» صالحة.", "NO_STUDENT_SHEETS");

        // Header details in the summary come from the first usable sheet only, and that sheet's
        // directorate is also the one offered to schools below.
        var first = sheets[0].Header;
        summary.SchoolName = first.SchoolName;
        summary.Directorate = first.Directorate;
        summary.AcademicYear = first.AcademicYear;

        // قيد الترخيص: تُحسم مدرسة كل ورقة قبل أي كتابة، ومدرسة واحدة مرفوضة ترفض الملف كله.
        var owners = new Dictionary<string, LicensedSchool>(StringComparer.Ordinal);
        // Each distinct name is resolved once, with ordinal comparison; ResolveSchool itself adds
        // any failure to RejectedSchools, which the check below reads.
        foreach (var name in sheets.Select(s => s.Header.SchoolName).Distinct())
            if (ResolveSchool(name, options, summary) is { } school) owners[name] = school;
        if (summary.RejectedSchools.Count > 0)
            return Result<ImportSummary>.Failure(
                "الكشف يخص مدرسة غير مرخّصة لهذا الحساب: " + string.Join("، ", summary.RejectedSchools), "SCHOOL_NOT_LICENSED");

        // One transaction covers both saves, so new schools are not kept if students fail; if
        // cancellation escapes, disposing the uncommitted transaction rolls it back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var schools = new Dictionary<string, School>(StringComparer.Ordinal);
            foreach (var licensed in owners.Values.Distinct())
            {
                // Schools are matched by ministry number, not name; a missing one is created with
                // the licensed name and number and marked active.
                var school = await _db.Schools.FirstOrDefaultAsync(s => s.MinistryNumber == licensed.MinistryNumber, ct);
                if (school is null)
                {
                    school = new School { Name = licensed.Name, MinistryNumber = licensed.MinistryNumber, IsActive = true };
                    _db.Schools.Add(school);
                }
                if (string.IsNullOrWhiteSpace(school.EducationDirectorate) && first.Directorate.Length > 0)
                    school.EducationDirectorate = first.Directorate;
                schools[licensed.MinistryNumber] = school;
            }
            // Saving here gives new schools their ids, which the loop below needs for school.Id on
            // students and in TouchedSchoolIds.
            await _db.SaveChangesAsync(ct);

            var cache = await LookupCache.LoadAsync(_db, ct);
            // One timestamp for the whole run, so every updated student gets the same
            // ModifiedAtUtc; new students leave it unset.
            var now = _clock.UtcNow;
            foreach (var sheet in sheets)
            {
                var h = sheet.Header;
                var school = schools[owners[h.SchoolName].MinistryNumber];
                summary.TouchedSchoolIds.Add(school.Id);

                // Reference rows come from the sheet header, the stage feeding the grade and the
                // grade feeding the classroom, so every student on a sheet shares them.
                var eduSystem = cache.GetOrAddEduSystem(_db, h.EduSystem);
                var section = cache.GetOrAddSection(_db, h.Section);
                var grade = cache.GetOrAddGrade(_db, h.Grade, cache.GetOrAddStage(_db, h.StageName, h.StageOrder));
                var classroom = cache.GetOrAddClassroom(_db, h.Classroom, grade);

                foreach (var row in sheet.Rows)
                {
                    // A row with a name but no ID reaches here from ReadRows, so it can be skipped
                    // with a warning that names the student.
                    if (row.NationalId.Length == 0)
                    {
                        summary.RowsSkipped++;
                        summary.AddWarning(sheet.Name, row.SourceRow, $"«{row.FullNameArabic}» بلا رقم هوية فلم يُستورد.");
                        continue;
                    }
                    // The ID set spans all sheets: the first row with an ID wins, and any later
                    // row with it is skipped with a warning.
                    if (!summary.ImportedNationalIds.Add(row.NationalId))
                    {
                        summary.RowsSkipped++;
                        summary.AddWarning(sheet.Name, row.SourceRow, $"رقم الهوية {row.NationalId} مكرّر في الملف.");
                        continue;
                    }

                    // Matched by school and national ID; a new student is also tracked in the
                    // cache alongside the context.
                    var student = cache.FindStudent(school.Id, row.NationalId);
                    if (student is null)
                    {
                        student = new Student { SchoolId = school.Id, NationalId = row.NationalId };
                        _db.Students.Add(student);
                        cache.TrackStudent(school.Id, row.NationalId, student);
                        summary.StudentsInserted++;
                    }
                    else
                    {
                        student.ModifiedAtUtc = now;
                        summary.StudentsUpdated++;
                    }

                    // Every field is overwritten from the row: a blank nationality or status cell
                    // clears the stored value, and SortOrder takes the sheet's serial number.
                    student.FullName = row.FullNameArabic;
                    student.Nationality = row.Nationality;
                    student.EnrollmentStatus = row.EnrollmentStatus;
                    student.RegistrationStatus = row.RegistrationStatus;
                    student.SortOrder = row.Serial;
                    student.EduSystem = eduSystem;
                    student.Section = section;
                    student.Grade = grade;
                    student.Classroom = classroom;
                }
                summary.SheetsProcessed++;
            }

            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            _logger.LogInformation("استيراد نور: {Inserted} جديد، {Updated} محدَّث، {Skipped} متخطّى.",
                summary.StudentsInserted, summary.StudentsUpdated, summary.RowsSkipped);
            return Result<ImportSummary>.Success(summary);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await tx.RollbackAsync(CancellationToken.None);
            _logger.LogError(ex, "فشل استيراد نور.");
            return Result<ImportSummary>.Failure("تعذّر الاستيراد: " + (ex.InnerException ?? ex).Message, "IMPORT_FAILED");
        }
    }

    /// <summary>
    /// Parses rows from the layout's first data row through the last used row, keeping only rows
    /// with a name or ID and an integer serial.
    /// </summary>
    private static List<NoorStudentRow> ReadRows(IXLWorksheet sheet, NoorSheetLayout layout)
    {
        // Column 0 means the layout has no such column and reads as null, like a cell that is
        // blank after trimming.
        string? Text(int row, int col) => col == 0 ? null : sheet.Cell(row, col).GetString().Trim() is { Length: > 0 } s ? s : null;

        var rows = new List<NoorStudentRow>();
        var last = sheet.LastRowUsed()?.RowNumber() ?? 0;
        for (var r = NoorSheetLayout.FirstDataRow; r <= last; r++)
        {
            var name = Text(r, layout.NameArabicColumn);
            var id = Text(r, layout.IdNumberColumn);
            if (name is null && id is null) continue;
            if (!int.TryParse(Text(r, layout.SerialColumn), out var serial)) continue;   // سطر تذييل لا طالب

            rows.Add(new NoorStudentRow
            {
                SourceRow = r,
                Serial = serial,
                NationalId = id ?? string.Empty,
                FullNameArabic = name ?? string.Empty,
                Nationality = Text(r, layout.NationalityColumn),
                EnrollmentStatus = Text(r, layout.EnrollmentColumn),
                RegistrationStatus = Text(r, layout.RegistrationColumn)
            });
        }
        return rows;
    }

    /// <summary>
    /// يحسم مدرسة الورقة بين مدارس الترخيص: الإسناد اليدوي أولاً، ثم الاسم المطابق بعد التطبيع،
    /// ثم اسم قريب واحد (يُسجَّل تغيير الصياغة). ما عدا ذلك مرفوض، والملتبس يُذكر بمرشّحيه.
    /// </summary>
    private static LicensedSchool? ResolveSchool(string name, ImportOptions options, ImportSummary summary)
    {
        var licensed = options.LicensedSchools;
        // A manual assignment replaces name matching for every sheet: if no licensed school has
        // that ministry number, the sheet's school is rejected without trying its name.
        if (options.AssignToMinistryNumber is { Length: > 0 } number)
        {
            var chosen = licensed.FirstOrDefault(s => s.MinistryNumber == number);
            if (chosen is not null)
            {
                summary.ManuallyAssignedSchools.Add($"{name} ← {chosen.Name} ({chosen.MinistryNumber})");
                return chosen;
            }
        }
        else
        {
            // Normalization makes variants equal: a sheet name «مدرسة الأمل» matches a licensed
            // «مدرسة الامل» because أ becomes ا.
            var key = NoorSheetLayout.Normalize(name);
            var exact = licensed.Where(s => NoorSheetLayout.Normalize(s.Name) == key).ToList();
            if (exact.Count == 1) return exact[0];

            // Two or more licensed names normalizing alike become the candidates as they are; only
            // with no exact match is the close-name test run.
            var close = exact.Count > 1 ? exact : licensed.Where(s => IsCloseName(s.Name, name)).ToList();
            if (close.Count == 1)
            {
                summary.RenamedSchools.Add($"{name} ← {close[0].Name}");
                return close[0];
            }
            // Several candidates are listed with their ministry numbers, and the name is still
            // rejected below.
            if (close.Count > 1)
                summary.AmbiguousSchools.Add($"{name}: {string.Join("، ", close.Select(s => $"{s.Name} ({s.MinistryNumber})"))}");
        }

        summary.RejectedSchools.Add(name.Length > 0 ? name : "(بلا اسم مدرسة)");
        return null;
    }

    /// <summary>
    /// اسمان متقاربان: الكلمات نفسها بأي ترتيب (دون كلمة «مدرسة»)، أو كلمات أحدهما كلها في الآخر
    /// وهي كلمتان فأكثر.
    /// </summary>
    private static bool IsCloseName(string a, string b)
    {
        // Words come from the normalized name, dropping empty pieces and both spellings of the
        // word for school: «مدرسة الأمل» yields {الامل}.
        static HashSet<string> Words(string s) => NoorSheetLayout.Normalize(s).Split(' ')
            .Where(w => w.Length > 0 && w != "مدرسة" && w != "مدرسه").ToHashSet(StringComparer.Ordinal);

        var x = Words(a);
        var y = Words(b);
        if (x.Count == 0 || y.Count == 0) return false;
        if (x.SetEquals(y)) return true;
        var (small, large) = x.Count <= y.Count ? (x, y) : (y, x);
        // Otherwise the smaller set needs two or more words, all inside the larger: {النور,
        // الاهلية} is close to {النور, الاهلية, للبنين}, but {النور} alone is not close to {النور,
        // الاهلية}.
        return small.Count >= 2 && small.IsSubsetOf(large);
    }
}
