/*
 * Loads attendance summaries for a date range, rolls them up per person into follow-up rows and
 * passes those to AbsenceFollowUpReport. The query only projects flat fields; grouping, counting
 * and sorting run in memory on the loaded list. Null means nothing to report: either there are no
 * summaries, or nobody has an absent, late or excused day.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Infrastructure;
using PriroNor.Data;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.App.Views;

public sealed partial class ReportsPage
{
    /// <summary>Builds the absence follow-up report from the attendance summaries in the given date range.
    /// Returns null when no summaries exist or nobody needs follow-up.</summary>
    private async Task<IDocument?> BuildAbsenceFollowUpDocumentAsync(
        PriroNorDbContext db,
        ReportContext context,
        ReportOptions options,
        DateOnly from,
        DateOnly to)
    {
        // The name falls back from the linked student to the stored person name, then to a fixed
        // placeholder; student-only fields stay null for unlinked rows.
        var rows = await db.AttendanceSummaries
            .AsNoTracking()
            .Where(a => a.Date >= from && a.Date <= to)
            .Select(a => new
            {
                Name = a.Student != null ? a.Student.FullName : a.PersonName ?? "غير معروف",
                NationalId = a.Student != null ? a.Student.NationalId : null,
                Grade = a.Student != null ? a.Student.Grade.Name : null,
                Classroom = a.Student != null ? a.Student.Classroom.Name : null,
                GuardianPhone = a.Student != null ? a.Student.GuardianPhone : null,
                a.StudentId,
                a.DeviceUserNumber,
                Date = a.Date,
                Status = a.Status,
                LateMinutes = a.LateMinutes,
            })
            .ToListAsync()
            .ConfigureAwait(true);

        if (rows.Count == 0)
            return null;

        // Linked rows group by StudentId alone because User is forced to 0; unlinked rows group by
        // device user number. Identity comes from each group's first row, and the last absence is
        // the latest Absent date or null. Example: Absent, Late with 10 minutes, Absent, Present
        // gives 4 days, 2 absent, 1 late and 10 late minutes. Rows sort by absences, then lates,
        // most first.
        var followUps = rows
            .GroupBy(row => (row.StudentId, User: row.StudentId == null ? row.DeviceUserNumber : 0))
            .Select(group => new AbsenceFollowUpRow(
                group.First().Name,
                group.First().NationalId,
                group.First().Grade,
                group.First().Classroom,
                group.First().GuardianPhone,
                group.Count(),
                group.Count(row => row.Status == AttendanceStatus.Absent),
                group.Count(row => row.Status == AttendanceStatus.Excused),
                group.Count(row => row.Status == AttendanceStatus.Late),
                group.Sum(row => row.LateMinutes),
                group.Where(row => row.Status == AttendanceStatus.Absent)
                    .Select(row => (DateOnly?)row.Date)
                    .OrderByDescending(date => date)
                    .FirstOrDefault()))
            .Where(row => row.AbsentDays > 0 || row.LateDays > 0 || row.ExcusedDays > 0)
            .OrderByDescending(row => row.AbsentDays)
            .ThenByDescending(row => row.LateDays)
            .ToList();

        return followUps.Count == 0
            ? null
            : new AbsenceFollowUpReport(
                context,
                options,
                from,
                to,
                followUps,
                alertThreshold: 3);
    }
}
