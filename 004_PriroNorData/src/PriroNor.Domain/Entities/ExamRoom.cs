namespace PriroNor.Domain.Entities;

/// <summary>قاعة اختبار: سعتها وعدد من أُسند إليها وأول رقم جلوس فيها.</summary>
public class ExamRoom
{
    public int Id { get; set; }
    public int? CommitteeId { get; set; }
    public ExamCommittee? Committee { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public int Capacity { get; set; }
    public int AssignedCount { get; set; }
    public int SeatStart { get; set; }
}
