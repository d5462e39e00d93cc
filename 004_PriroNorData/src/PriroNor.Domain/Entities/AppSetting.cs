/*
 * A string-keyed setting row; the context makes Key the primary key, so keys are unique.
 */
namespace PriroNor.Domain.Entities;

/// <summary>إعداد مفتاح/قيمة (مثل School.AcademicYear).</summary>
public class AppSetting
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? Category { get; set; }
}
