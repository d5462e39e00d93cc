namespace PriroNor.Domain.Entities;

/// <summary>وحدة موزّعة على لجنة: صف كامل (ClassroomId = null) أو فصل، ومدى أرقام جلوسها.</summary>
public class CommitteeAllocation
{
    public int Id { get; set; }
    public int CommitteeId { get; set; }
    public ExamCommittee Committee { get; set; } = null!;
    public int GradeId { get; set; }
    public int? ClassroomId { get; set; }
    public int StudentCount { get; set; }
    public int SortOrder { get; set; }
    public int SeatFrom { get; set; }
    public int SeatTo { get; set; }
}
