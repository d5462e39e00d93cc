namespace PriroNor.Domain.Enums;

/// <summary>طريقة التحقق في جهاز البصمة.</summary>
public enum VerifyMode
{
    Password,
    Fingerprint,
    Card,
    Face,
    Unknown,
}
