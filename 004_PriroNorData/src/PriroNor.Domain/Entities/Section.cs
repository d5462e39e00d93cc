/*
 * A section lookup row with a name and a sort position.
 */
namespace PriroNor.Domain.Entities;

public class Section
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
