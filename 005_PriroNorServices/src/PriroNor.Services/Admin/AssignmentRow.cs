namespace PriroNor.Services;

/// <summary>إسناد واحد لمعلّم: المادة والفصل وعدد الحصص الأسبوعية.</summary>
public sealed record AssignmentRow(
    int Id, int SubjectId, string SubjectName, int? ClassroomId, string ClassroomName, int WeeklyPeriods);
