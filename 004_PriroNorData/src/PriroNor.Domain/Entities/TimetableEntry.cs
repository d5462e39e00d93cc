/*
 * Places one subject in one classroom slot by day and period; the teacher and hall are optional,
 * and each reference pairs a key with its navigation property.
 */
namespace PriroNor.Domain.Entities;

/// <summary>حصة في جدول فصل: اليوم (0 = الأحد … 6 = السبت) والحصة (1..12).</summary>
public class TimetableEntry
{
    public int Id { get; set; }
    public int ClassroomId { get; set; }
    public Classroom Classroom { get; set; } = null!;
    public int Day { get; set; }
    public int Period { get; set; }
    public int SubjectId { get; set; }
    public Subject Subject { get; set; } = null!;
    public int? TeacherId { get; set; }
    public Teacher? Teacher { get; set; }
    public string? Hall { get; set; }
}
