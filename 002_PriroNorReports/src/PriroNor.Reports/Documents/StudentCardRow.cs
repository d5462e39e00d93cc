namespace PriroNor.Reports.Documents;

/// <summary>صف طالب لطباعة بطاقات الهوية (اختياري الوجه والشعبة والمقعد).</summary>
public sealed record StudentCardRow(
    string FullName,
    string NationalId,
    string Barcode,
    string Grade,
    string? Classroom,
    int? SeatNumber,
    byte[]? Photo);
