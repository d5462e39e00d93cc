/*
 * A study system lookup row with a name and a sort position.
 */
namespace PriroNor.Domain.Entities;

/// <summary>نظام الدراسة (منتظم، منتسب…).</summary>
public class EduSystem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
