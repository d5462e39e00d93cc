/*
 * Builds two report documents for the reports page: a grades sheet from students' marks and labels
 * for exam rooms. Each method reads rows without change tracking and projects them in the query.
 * It returns null when no rows come back, so callers get no document. Otherwise it passes the
 * shaped rows to a report class.
 */
using Microsoft.EntityFrameworkCore;
using PriroNor.Controls.Forms;
using PriroNor.Data;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.App.Views;

public sealed partial class ReportsPage : SrPage
{
    private static async Task<QuestPDF.Infrastructure.IDocument?> GradesSheetAsync(
        PriroNorDbContext db, ReportContext context, ReportOptions options)
    {
        var marks = await db.StudentMarks.AsNoTracking()
            .Where(m => m.Student.IsActive)
            .Select(m => new
            {
                m.StudentId, StudentName = m.Student.FullName, m.Student.NationalId,
                m.Student.SortOrder,
                GroupTitle = m.Student.Grade!.Name + " / " + m.Student.Classroom!.Name,
                Subject = m.Subject.Name, m.Mark,
            }).ToListAsync();
        if (marks.Count == 0) return null;

        var subjects = marks.Select(m => m.Subject).Distinct().OrderBy(x => x).ToList();
        // Marks are grouped by grade and classroom title, then by student, and ordered by the
        // student's sort order. Each student needs at most one mark per subject, because
        // ToDictionary throws on a duplicate subject.
        var groups = marks.GroupBy(m => m.GroupTitle)
            .Select(g => new ReportGroup<GradeSheetStudent>(g.Key,
                g.GroupBy(x => x.StudentId).Select(sg => new GradeSheetStudent(
                        sg.First().SortOrder, sg.First().NationalId, sg.First().StudentName,
                        sg.ToDictionary(x => x.Subject, x => x.Mark)))
                    .OrderBy(x => x.Order).ToList()))
            .ToList();
        return new GradesSheetReport(context, options, subjects, groups, 50m);
    }

    private static async Task<QuestPDF.Infrastructure.IDocument?> RoomLabelsAsync(
        PriroNorDbContext db, ReportContext context, ReportOptions options)
    {
        // The last seat is the first seat plus the assigned count minus one; for example, start
        // 101 with 20 assigned gives 101 to 120. A room with no committee gets a fixed placeholder
        // name and no venue.
        var rooms = await db.ExamRooms.AsNoTracking().OrderBy(r => r.SortOrder).Select(r => new RoomLabelRow(r.Name,
            r.Committee != null ? r.Committee.Name : "غير مسندة",
            r.Committee != null ? r.Committee.Venue : null,
            r.SeatStart, r.SeatStart + r.AssignedCount - 1, r.AssignedCount)).ToListAsync();
        return rooms.Count == 0 ? null : new RoomLabelsReport(context, options, rooms);
    }
}
