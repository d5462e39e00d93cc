namespace PriroNor.Services.Devices;

/// <summary>
/// قواعد حساب الحضور، تُحمَّل من الإعدادات تحت القسم <see cref="SectionName"/>.
/// </summary>
public sealed class AttendanceRules
{
    public const string SectionName = "Attendance";

    /// <summary>بداية فترة الدوام الصباحية.</summary>
    public TimeOnly WorkStart { get; set; } = new(7, 0);

    /// <summary>نهاية فترة الدوام الصباحية.</summary>
    public TimeOnly WorkEnd { get; set; } = new(14, 0);

    /// <summary>سماحية التأخّر بعد <see cref="WorkStart"/>: وصول أكثر من هذه الدقائق = متأخر.</summary>
    public int LateGraceMinutes { get; set; } = 15;

    /// <summary>سماحية الانصراف المبكر: انصراف قبل <see cref="WorkEnd"/> − هذه الدقائق = انصراف مبكر.</summary>
    public int EarlyLeaveGraceMinutes { get; set; }

    public bool CountLateFromGraceEnd { get; set; }

    /// <summary>أيام نهاية الأسبوع.</summary>
    public HashSet<DayOfWeek> WeekendDays { get; set; } = new() { DayOfWeek.Friday, DayOfWeek.Saturday };

    /// <summary>نافذة تكرار البصمة بالثواني.</summary>
    public int DuplicateWindowSeconds { get; set; } = 60;
}
