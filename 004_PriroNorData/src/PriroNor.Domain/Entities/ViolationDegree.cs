namespace PriroNor.Domain.Entities;

/// <summary>درجة مخالفة (الأولى … الخامسة) لمرحلة، حضورياً أو عن بعد.</summary>
public class ViolationDegree
{
    public int Id { get; set; }
    public int StageId { get; set; }
    public BehaviorStage Stage { get; set; } = null!;
    public int Number { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsRemote { get; set; }
    public decimal DefaultDeduction { get; set; }
}
