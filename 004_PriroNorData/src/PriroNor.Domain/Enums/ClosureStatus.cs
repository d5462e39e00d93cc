namespace PriroNor.Domain.Enums;

/// <summary>يوم حضور مقفل لا تغيّره المزامنة.</summary>
public enum ClosureStatus
{
    Open,
    Locked,
}
