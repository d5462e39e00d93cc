namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// One behavior form in the list: what it produces and what data it needs.
/// </summary>
public sealed partial record BehaviorFormInfo(
    BehaviorFormKind Kind,
    string Title,
    FormSecrecy Secrecy,
    bool NeedsStudent,
    bool NeedsViolation,
    string Hint)
{
    /// <summary>The form's number, taken from its kind.</summary>
    public int Number => (int)Kind;

    public override string ToString() => $"{Number}. {Title}";
}
