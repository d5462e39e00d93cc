/*
 * Records one positive action for a student on a date and in a term, with its own Points value
 * beside the action's; OccurredOn is stored as ISO text.
 */
namespace PriroNor.Domain.Entities;

public class StudentPositiveRecord
{
    public long Id { get; set; }
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int ActionId { get; set; }
    public PositiveBehaviorAction Action { get; set; } = null!;
    public DateOnly OccurredOn { get; set; }
    public int Term { get; set; }
    public decimal Points { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
