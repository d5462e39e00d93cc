using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>صف بيانات عضو في لجنة.</summary>
public sealed record CommitteeMemberRow(
    string CommitteeName,
    string FullName,
    string Role,
    string? JobTitle,
    string NationalId,
    string? Phone);
