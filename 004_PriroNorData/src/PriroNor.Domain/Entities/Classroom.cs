namespace PriroNor.Domain.Entities;

public class Classroom
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int GradeId { get; set; }
    public Grade Grade { get; set; } = null!;

    /// <summary>أول رقم جلوس للفصل حين يوزَّع فصلاً كاملاً.</summary>
    public int SeatStart { get; set; }
}
