using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents;

/// <summary>
/// Flattened view-model row for a single punch-log entry, ready to be handed
/// off to the QuestPDF renderer.
/// </summary>
public sealed record PunchLogRow(
    DateTime PunchTime,
    string PersonName,
    string NationalId,
    string Classroom,
    int DeviceUserNumber,
    string DeviceName,
    PunchType PunchType,
    VerifyMode VerifyMode,
    AttendanceSource Source);
