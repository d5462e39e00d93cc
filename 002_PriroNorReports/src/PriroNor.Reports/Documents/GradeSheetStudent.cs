namespace PriroNor.Reports.Documents;

/// <summary>الطالب مع درجات المواد.</summary>
public sealed record GradeSheetStudent(int Order, string NationalId, string FullName, IReadOnlyDictionary<string, decimal?> Marks);
