namespace PriroNor.Domain.Entities;

/// <summary>إسناد مادة لمعلّم في فصل، أو في الصف كاملاً حين يكون الفصل null.</summary>
public class TeacherAssignment
{
    public int Id { get; set; }
    public int TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
    public int SubjectId { get; set; }
    public Subject Subject { get; set; } = null!;
    public int? ClassroomId { get; set; }
    public Classroom? Classroom { get; set; }
    public int WeeklyPeriods { get; set; }
}
