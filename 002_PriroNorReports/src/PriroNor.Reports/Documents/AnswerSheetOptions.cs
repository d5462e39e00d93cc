/*
 * Holds the student identity record and the init-only answer sheet settings, which default to 40
 * questions, 4 choices, a 4-digit seat number grid and registration marks.
 */
using PriroNor.Reports.Infrastructure;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static QuestPDF.Helpers.Colors;

namespace PriroNor.Reports.Documents;

public sealed record AnswerSheetStudent(string FullName, string NationalId, int? SeatNumber, string Classroom);

public sealed class AnswerSheetOptions
{
    public string? SubjectName { get; init; }
    /// <summary>
    /// Has no initializer, so it stays 0 unless a caller sets it.
    /// </summary>
    public int QuestionsPerPage { get; init; }
    public int QuestionCount { get; init; } = 40;
    public int ChoiceCount { get; init; } = 4;
    public bool IncludeSeatNumberGrid { get; init; } = true;
    public int SeatNumberDigits { get; init; } = 4;
    public bool IncludeRegistrationMarks { get; init; } = true;
}
