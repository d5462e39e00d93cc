namespace PriroNor.Domain.Entities;

/// <summary>مرحلة في لائحة السلوك (تجمع درجات المخالفات).</summary>
public class BehaviorStage
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
