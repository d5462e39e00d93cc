/*
 * One listed violation under a violation degree: its text, an optional own deduction, and its
 * position among the degree's types.
 */
namespace PriroNor.Domain.Entities;

public class ViolationType
{
    public int Id { get; set; }
    public int DegreeId { get; set; }
    public ViolationDegree Degree { get; set; } = null!;
    public string Text { get; set; } = string.Empty;

    /// <summary>حسم المخالفة إن عُرِّف؛ يغلب حسم الإجراء.</summary>
    public decimal? Deduction { get; set; }

    public int SortOrder { get; set; }
}
