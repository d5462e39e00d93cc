/*
 * Gives the PDF reports their fixed hex colours, plus the Arabic name and fill colour of each
 * attendance status.
 */
using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Infrastructure;

/// <summary>The report palette: rules, muted text and the attendance status colours and names.</summary>
public static class ReportTheme
{
    public const string Absent = "#F8D7DA";
    public const string Line = "#C7CED6";
    public const string Muted = "#6B7480";

    /// <summary>
    /// Absent reuses the public Absent constant. Any value not listed gets a fallback fill, just as
    /// StatusName falls back to «غير محدد».
    /// </summary>
    public static string ForStatus(AttendanceStatus status) => status switch
    {
        AttendanceStatus.Present => "#DFF2E3",
        AttendanceStatus.Absent => Absent,
        AttendanceStatus.Excused => "#DCEBF7",
        AttendanceStatus.Late => "#FFF1CC",
        AttendanceStatus.Permission => "#ECE4F5",
        _ => "#EEF1F4",
    };

    public static string StatusName(AttendanceStatus status) => status switch
    {
        AttendanceStatus.Present => "حاضر",
        AttendanceStatus.Absent => "غائب",
        AttendanceStatus.Excused => "مستأذن",
        AttendanceStatus.Late => "متأخر",
        AttendanceStatus.Permission => "خروج بدون إذن",
        _ => "غير محدد",
    };
}
