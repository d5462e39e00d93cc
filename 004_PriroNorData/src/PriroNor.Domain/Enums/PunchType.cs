namespace PriroNor.Domain.Enums;

/// <summary>نوع البصمة، من InOutMode في أجهزة ZK (0..5).</summary>
public enum PunchType
{
    CheckIn,
    CheckOut,
    BreakOut,
    BreakIn,
    OvertimeIn,
    OvertimeOut,
    Unknown,
}
