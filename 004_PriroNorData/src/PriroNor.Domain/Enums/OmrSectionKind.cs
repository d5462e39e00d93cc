/*
 * Names the nine kinds of section an OMR sheet can hold.
 */
namespace PriroNor.Domain.Enums;

public enum OmrSectionKind
{
    MultipleChoice,
    TrueFalse,
    Matching,
    Essay,
    Completion,
    Practical,
    ExtraMarks,
    Score,
    WritingLines,
}
