namespace PriroNor.Domain.Enums;

/// <summary>حالة الطالب في رصد الدرجة: بلا حالة (عليه درجة)، غائب، حاضر، موقوف (غش).</summary>
public enum MarkStatus
{
    None,
    Absent,
    Present,
    Suspended,
}
