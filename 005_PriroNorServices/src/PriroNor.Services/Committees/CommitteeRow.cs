namespace PriroNor.Services.Committees;

/// <summary>لجنة في شاشة السعات: اسمها ومقرّها وسعتها.</summary>
public sealed record CommitteeRow(int Id, string Name, string? Venue, int Capacity);

/// <summary>وحدة التوزيع: صف كامل أو فصل كامل. (ByGrade/ByClassroom اسما الشاشة للقيمتين نفسيهما.)</summary>
public enum DistributionUnitKind
{
    Grade = 0,
    ByGrade = Grade,
    Classroom = 1,
    ByClassroom = Classroom,
}

/// <summary>بداية أرقام الجلوس: متسلسلة من رقم واحد، أو مدى مستقل لكل وحدة مبني على رقم صفّها.</summary>
public enum SeatStartMode
{
    Sequential,
    PerUnit,
}

/// <summary>ترتيب الطلاب داخل الوحدة: هجائياً بالاسم (Arabic في الشاشة)، أو بترتيب نور (MoeSchool).</summary>
public enum StudentOrderMode
{
    ByName = 0,
    Arabic = ByName,
    MoeSchool = 1,
}
