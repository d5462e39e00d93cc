namespace PriroNor.Domain.Enums;

/// <summary>حالة الحضور اليومية. الأرقام ثابتة: الصفحات تصفّي بها وتلوّن.</summary>
public enum AttendanceStatus
{
    Present = 1,
    Absent = 2,
    Excused = 3,
    Late = 4,
    LeaveWithoutPermission = 5,

    /// <summary>خروج قبل نهاية الدوام كما يكشفه الجهاز — هو «خروج بدون إذن».</summary>
    EarlyLeave = LeaveWithoutPermission,

    /// <summary>رمز «خ» في التقرير الشهري — الخروج نفسه.</summary>
    Permission = LeaveWithoutPermission,
}
