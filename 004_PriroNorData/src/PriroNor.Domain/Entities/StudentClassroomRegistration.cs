namespace PriroNor.Domain.Entities;

/// <summary>قيد الطالب في فصل؛ سبب الإنهاء يحمل قيمة نور كما هي.</summary>
public class StudentClassroomRegistration
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int? ClassroomId { get; set; }
    public Classroom? Classroom { get; set; }
    public bool IsCurrent { get; set; }
    public string? TerminationCause { get; set; }
    public DateTime? TerminationDate { get; set; }
}
