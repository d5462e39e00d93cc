/*
 * A praised behaviour with its points; Points is stored as a double.
 */
namespace PriroNor.Domain.Entities;

public class PositiveBehaviorAction
{
    public int Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public decimal Points { get; set; }
    public int SortOrder { get; set; }
}
