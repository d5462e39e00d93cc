/*
 * Loads data for three PDF reports: a punch log over a date range, a roster of active students
 * grouped by grade and classroom, and seat cards. Each builder reads without change tracking,
 * projects rows in the query and returns null instead of a document when no rows match.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Controls.Forms;
using PriroNor.Data;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.App.Views;

public sealed partial class ReportsPage : SrPage
{
    private static async Task<QuestPDF.Infrastructure.IDocument?> BuildPunchLogAsync(
        PriroNorDbContext db, ReportContext context, ReportOptions options,
        DateOnly from, DateOnly to)
    {
        // The range is inclusive of both days: start is midnight of from and end is the last tick
        // of to, so from = to covers that whole single day.
        var start = from.ToDateTime(TimeOnly.MinValue);
        var end = to.ToDateTime(TimeOnly.MaxValue);

        var rows = await db.AttendanceRecords.AsNoTracking()
            .Where(r => r.PunchTime >= start && r.PunchTime <= end)
            .OrderBy(r => r.PunchTime)
            .Select(r => new PunchLogRow(
                r.PunchTime,
                r.Student != null ? r.Student.FullName : r.PersonName ?? "غير معروف",
                r.Student != null ? r.Student.NationalId : null,
                r.Student != null ? r.Student.Classroom!.Name : null,
                r.DeviceUserNumber,
                r.Device != null ? r.Device.Name : null,
                r.PunchType,
                r.VerifyMode,
                r.Source))
            .ToListAsync();

        return rows.Count == 0 ? null : new PunchLogReport(context, options, from, to, rows);
    }

    /// <summary>
    /// The seats flag is passed unchanged to the report; the query is the same either way.
    /// </summary>
    private static async Task<QuestPDF.Infrastructure.IDocument?> BuildStudentRosterAsync(
        PriroNorDbContext db, ReportContext context, ReportOptions options, bool seats)
    {
        var students = await db.Students.AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.Grade.SortOrder)
            .ThenBy(s => s.Classroom.Name)
            .ThenBy(s => s.SortOrder)
            .Select(s => new
            {
                GroupTitle = s.Grade.Name + " / " + s.Classroom.Name,
                Row = new StudentRosterRow(
                    s.SortOrder, s.NationalId, s.FullName,
                    s.Grade.Name, s.Classroom.Name, s.Section.Name,
                    s.Nationality, s.SeatNumber),
            })
            .ToListAsync();

        if (students.Count == 0) return null;

        // The key is the title text, so classrooms with the same grade and classroom names merge
        // into one group.
        var groups = students
            .GroupBy(x => x.GroupTitle)
            .Select(g => new ReportGroup<StudentRosterRow>(g.Key,
                g.Select(x => x.Row).ToList()))
            .ToList();

        return new StudentRosterReport(context, options, groups, seats);
    }

    private static async Task<QuestPDF.Infrastructure.IDocument?> BuildSeatCardsAsync(
        PriroNorDbContext db, ReportContext context, ReportOptions options)
    {
        var rows = await db.Students.AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.Grade.SortOrder)
            .ThenBy(s => s.Classroom.Name)
            .ThenBy(s => s.SeatNumber)
            .Select(s => new SeatCardRow(
                s.FullName, s.NationalId,
                s.SeatNumber, s.ExamCommittee!.Name, s.ExamRoom!.Name,
                s.Grade.Name, s.Classroom.Name))
            .ToListAsync();

        return rows.Count == 0 ? null
            : new SeatCardsReport(context, options, rows);
    }
}
