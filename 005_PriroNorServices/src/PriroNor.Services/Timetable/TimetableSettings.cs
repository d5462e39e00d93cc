namespace PriroNor.Services.Timetable;

/// <summary>واقع المدرسة الذي ينبني عليه جدول الحصص.</summary>
/// <param name="PeriodsPerDay">عدد حصص اليوم الدراسي.</param>
/// <param name="WorkingDays">أيام العمل.</param>
public sealed record TimetableSettings(int PeriodsPerDay, IReadOnlyList<DayOfWeek> WorkingDays)
{
    /// <summary>7 حصص، الأحد إلى الخميس.</summary>
    public static TimetableSettings Default { get; } = new(
        7, [DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday]);

    public static string DayName(DayOfWeek day) => day switch
    {
        DayOfWeek.Sunday => "الأحد", DayOfWeek.Monday => "الاثنين", DayOfWeek.Tuesday => "الثلاثاء",
        DayOfWeek.Wednesday => "الأربعاء", DayOfWeek.Thursday => "الخميس", DayOfWeek.Friday => "الجمعة",
        _ => "السبت",
    };
}
