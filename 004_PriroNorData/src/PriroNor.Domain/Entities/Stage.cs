namespace PriroNor.Domain.Entities;

/// <summary>المرحلة الدراسية (ابتدائي، متوسط، ثانوي).</summary>
public class Stage
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
