namespace PriroNor.Services.Behavior;

/// <summary>
/// درجة السلوك الفصلية: المتبقّي من الـ80 بعد الحسم، والمضاف من الممارسات الإيجابية حتى 20.
/// </summary>
public sealed record BehaviorScore(decimal Remaining, decimal Added, decimal Deducted, int ViolationCount)
{
    public decimal Total => Remaining + Added;
}
