/*
 * One violation logged against a student, carrying its escalation order, optional remedial action
 * and deduction. Its violation type cannot be deleted while violations reference it. Follow-up
 * flags pair with nullable dates for action execution and counsellor referral.
 */
namespace PriroNor.Domain.Entities;

/// <summary>مخالفة مسجّلة على طالب، بخطوة تصعيدها وحسمها كما كانا وقت التسجيل.</summary>
public class StudentViolation
{
    public long Id { get; set; }
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int ViolationTypeId { get; set; }
    public ViolationType ViolationType { get; set; } = null!;
    public DateOnly OccurredOn { get; set; }
    public int Term { get; set; }
    public int ActionOrder { get; set; }
    /// <summary>
    /// RemedialActionId is nullable, so a violation can have an ActionOrder with no remedial action
    /// row attached.
    /// </summary>
    public int? RemedialActionId { get; set; }
    public RemedialAction? RemedialAction { get; set; }
    public decimal Deduction { get; set; }
    public string? Notes { get; set; }
    public string? RecordedBy { get; set; }
    public bool GuardianNotified { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid? BatchId { get; set; }
    public bool ActionExecuted { get; set; }
    public DateOnly? ActionExecutedOn { get; set; }
    public bool ReferredToCounsellor { get; set; }
    public DateOnly? ReferredToCounsellorOn { get; set; }
    public string? AttachmentPath { get; set; }
}
