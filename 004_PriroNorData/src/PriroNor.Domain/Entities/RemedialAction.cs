namespace PriroNor.Domain.Entities;

/// <summary>خطوة في سلّم الإجراءات التربوية لدرجة؛ Order يبدأ من 1.</summary>
public class RemedialAction
{
    public int Id { get; set; }
    public int DegreeId { get; set; }
    public ViolationDegree Degree { get; set; } = null!;
    public int Order { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Details { get; set; }
    public decimal Deduction { get; set; }
}
