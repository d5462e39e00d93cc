/*
 * Two immutable records with value equality: a slot pairing a classroom, day, period and subject
 * with an optional teacher, and a conflict listing classroom names for one teacher, day and
 * period.
 */
using System.Collections.Generic;

namespace PriroNor.Services.Timetable
{
    public sealed record TimetableSlot(
        int Id,
        int ClassroomId,
        string ClassroomTitle,
        int Day,
        int Period,
        int SubjectId,
        string SubjectName,
        int? TeacherId,
        string TeacherName,
        string Hall);

    public sealed record TimetableConflict(
        int TeacherId,
        string TeacherName,
        int Day,
        int Period,
        IReadOnlyList<string> Classrooms);
}
