/*
 * An exam committee; deleting one nulls the links from students and rooms, but the delete is
 * refused while allocations reference it.
 */
namespace PriroNor.Domain.Entities;

public class ExamCommittee
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Venue { get; set; }
    public int Capacity { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public DateTime? ModifiedAtUtc { get; set; }
}
