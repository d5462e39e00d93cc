using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;

namespace PriroNor.Services;

/// <summary>
/// بيانات المدرسة وشعارها والعام الدراسى.
/// </summary>
public sealed class SchoolProfileService
{
    private readonly PriroNorDbContext _db;
    private readonly ILogger<SchoolProfileService> _logger;

    /// <summary>
    /// أقصى حجم لملف الشعار قبل معالجته — يحمى من صور عملاقة.
    /// الصورة تُصغَّر لـ <see cref="MaxLogoDimension"/> بكسل ثم تُخزَّن.
    /// </summary>
    public const int MaxLogoFileBytes = 5 * 1024 * 1024;

    public const int MaxLogoDimension = 512;

    public SchoolProfileService(PriroNorDbContext db, ILogger<SchoolProfileService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// سجل المدرسة الفريد، أو null لو لم يكن موجودا.
    /// </summary>
    public Task<School?> GetAsync(CancellationToken ct = default) =>
        _db.Schools.FirstOrDefaultAsync(ct);

    /// <summary>
    /// يحفظ بيانات المدرسة، ويُنشئ سجلها لو لم يكن موجودا. العام الدراسى يُخزّن فى الإعدادات.
    /// </summary>
    public async Task<Result> SaveAsync(
        string name,
        string? directorate,
        string? ministryNumber,
        string? academicYear,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure("اسم المدرسة مطلوب.", "NAME_REQUIRED");

        var school = await _db.Schools.FirstOrDefaultAsync(ct);
        if (school is null)
        {
            school = new School { Name = name.Trim(), MinistryNumber = "0", IsActive = true };
            _db.Schools.Add(school);
        }

        school.Name = name.Trim();
        school.EducationDirectorate = Trim(directorate);
        if (!string.IsNullOrWhiteSpace(ministryNumber))
            school.MinistryNumber = ministryNumber.Trim();

        await SaveSettingAsync("School.AcademicYear", academicYear, ct);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// يضبط الشعار من ملف صورة.
    /// </summary>
    /// <param name="imagePath">مسار ملف الصورة.</param>
    /// <param name="resizer">معالج الصورة: يقرأها ويعيدها مصغَّرة إلى البُعد المعطى.</param>
    public async Task<Result> SetLogoAsync(
        string imagePath,
        Func<string, int, byte[]> resizer,
        CancellationToken ct = default)
    {
        if (!File.Exists(imagePath))
            return Result.Failure("ملف الصورة غير موجود.", "FILE_MISSING");

        var info = new FileInfo(imagePath);
        if (info.Length > MaxLogoFileBytes)
            return Result.Failure(
                $"حجم الصورة {info.Length / 1024 / 1024} ميجابايت. الحد الأقصى {MaxLogoFileBytes / 1024 / 1024} ميجابايت.",
                "TOO_LARGE");

        byte[] processed;
        try { processed = resizer(imagePath, MaxLogoDimension); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "تعذّرت معالجة صورة الشعار.");
            return Result.Failure("تعذّرت قراءة الصورة. تأكّد أنها بصيغة PNG أو JPG سليمة.", "BAD_IMAGE");
        }

        var school = await _db.Schools.FirstOrDefaultAsync(ct);
        if (school is null)
            return Result.Failure("لم تُسجَّل بيانات المدرسة بعد.", "NO_SCHOOL");

        school.Logo = processed;
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("حُدِّث شعار المدرسة ({Bytes} بايت).", processed.Length);
        return Result.Success();
    }

    public async Task<Result> ClearLogoAsync(CancellationToken ct = default)
    {
        var school = await _db.Schools.FirstOrDefaultAsync(ct);
        if (school is null)
            return Result.Failure("لم تُسجَّل بيانات المدرسة بعد.", "NO_SCHOOL");
        school.Logo = null;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>قراءة قيمة إعداد نصي.</summary>
    public async Task<string?> GetSettingAsync(string key, CancellationToken ct = default) =>
        (await _db.Settings.FirstOrDefaultAsync(s => s.Key == key, ct))?.Value;

    /// <summary>
    /// ضبط قيمة إعداد نصي — يُنشأ إن لم يكن موجودا.
    /// </summary>
    public async Task SaveSettingAsync(string key, string? value, CancellationToken ct = default)
    {
        var setting = await _db.Settings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (setting is null)
        {
            _db.Settings.Add(new AppSetting { Key = key, Value = value, Category = "School" });
            return;
        }
        setting.Value = value;
    }

    private static string? Trim(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
