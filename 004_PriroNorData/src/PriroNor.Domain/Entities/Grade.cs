namespace PriroNor.Domain.Entities;

public class Grade
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    /// <summary>أول رقم جلوس للصف حين يوزَّع صفاً كاملاً.</summary>
    public int SeatStart { get; set; }

    public int StageId { get; set; }
    public Stage Stage { get; set; } = null!;
}
