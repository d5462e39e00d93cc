namespace PriroNor.Services.Behavior;

/// <summary>
/// Score limits for student behaviour: a total of 100, of which 80 are the allowance
/// and 20 the distinguished cap.
/// </summary>
public static class BehaviorRules
{
    public const decimal MaxTotal = 100m;
    public const decimal PositiveAllowance = 80m;
    public const decimal DistinguishedCap = 20m;
    public const decimal MaxSingleAward = 6m;
}
