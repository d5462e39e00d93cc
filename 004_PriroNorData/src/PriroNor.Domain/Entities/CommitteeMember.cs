/*
 * A member of an exam committee, placed by SortOrder within it; name, role and national ID are
 * required strings, while job title and phone are optional.
 */
namespace PriroNor.Domain.Entities;

/// <summary>عضو في لجنة الاختبارات.</summary>
public class CommitteeMember
{
    public int Id { get; set; }
    public int CommitteeId { get; set; }
    public ExamCommittee Committee { get; set; } = null!;
    public int SortOrder { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string? JobTitle { get; set; }
    public string NationalId { get; set; } = string.Empty;
    public string? Phone { get; set; }
}
