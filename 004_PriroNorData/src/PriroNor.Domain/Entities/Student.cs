namespace PriroNor.Domain.Entities;

/// <summary>طالب كما يصدّره نور، مع ما تضيفه المدرسة: رقم الجهاز والجلوس والترتيب.</summary>
public class Student
{
    public int Id { get; set; }
    public int SchoolId { get; set; }
    public School School { get; set; } = null!;
    public string NationalId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;

    /// <summary>تاريخ طيّ القيد؛ null = مستمر.</summary>
    public DateTime? TerminationDate { get; set; }

    /// <summary>مستمر في الدراسة — يتبع <see cref="TerminationDate"/> دائماً، ويُخزَّن لتصفّي به الاستعلامات.</summary>
    public bool IsActive
    {
        get => TerminationDate == null;
        private set { }
    }

    public string? RegistrationStatus { get; set; }
    public string? EnrollmentStatus { get; set; }
    public string? Nationality { get; set; }
    public string? GuardianName { get; set; }
    public string? GuardianPhone { get; set; }
    public string? Barcode { get; set; }

    public int? EduSystemId { get; set; }
    public EduSystem? EduSystem { get; set; }
    public int? SectionId { get; set; }
    public Section? Section { get; set; }
    public int? GradeId { get; set; }
    public Grade? Grade { get; set; }
    public int? ClassroomId { get; set; }
    public Classroom? Classroom { get; set; }

    /// <summary>رقم المستخدم في جهاز البصمة.</summary>
    public int? DeviceUserId { get; set; }

    /// <summary>ترتيب نور.</summary>
    public int SortOrder { get; set; }

    /// <summary>ترتيب الطالب داخل وحدته قبل ترقيم الجلوس؛ 0 = لم يُرتَّب.</summary>
    public int DisplayOrder { get; set; }

    public int? SeatNumber { get; set; }
    public int? ExamCommitteeId { get; set; }
    public ExamCommittee? ExamCommittee { get; set; }
    public int? ExamRoomId { get; set; }
    public ExamRoom? ExamRoom { get; set; }

    public DateTime? ModifiedAtUtc { get; set; }

    public ICollection<StudentClassroomRegistration> Enrollments { get; set; } = new List<StudentClassroomRegistration>();
    public ICollection<AttendanceSummary> AttendanceSummaries { get; set; } = new List<AttendanceSummary>();
    public ICollection<StudentMark> Marks { get; set; } = new List<StudentMark>();
}
