/*
 * Builds two report documents from database queries: a list of committee members, and a month grid
 * of each person's daily attendance. Both builders read without change tracking and return null
 * when the query finds no rows. Otherwise they pass the shaped rows, with the shared report
 * context and options, to a report document class.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Helpers;
using PriroNor.Controls.Forms;
using PriroNor.Data;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Infrastructure;
namespace PriroNor.App.Views;

public sealed partial class ReportsPage : SrPage
{
    private async Task<QuestPDF.Infrastructure.IDocument?> BuildCommitteeMembersDocument(PriroNorDbContext db, ReportContext context, ReportOptions options)
    {
        var members = await db.CommitteeMembers.AsNoTracking().OrderBy(m => m.Committee.Name).ThenBy(m => m.SortOrder)
            .Select(m => new CommitteeMemberRow(m.Committee.Name, m.FullName, m.Role, m.JobTitle, m.NationalId, m.Phone)).ToListAsync();
        return members.Count == 0 ? null : new CommitteeMembersReport(context, options, members);
    }

    private async Task<QuestPDF.Infrastructure.IDocument?> BuildAttendanceMonthlyDocument(PriroNorDbContext db, ReportContext context, ReportOptions options, DateOnly anchor)
    {
        // Suppose the anchor is in February of a leap year: first is 1 February, and adding a
        // month then taking a day gives 29 February.
        var first = new DateOnly(anchor.Year, anchor.Month, 1);
        var last = first.AddMonths(1).AddDays(-1);

        var raw = await db.AttendanceSummaries.AsNoTracking()
            .Where(a => a.Date >= first && a.Date <= last)
            .Select(a => new
            {
                Name = a.Student != null ? a.Student.FullName : (a.PersonName ?? "غير معروف"),
                NationalId = a.Student != null ? a.Student.NationalId : null,
                Classroom = a.Student != null ? a.Student.Classroom.Name : null,
                a.StudentId, a.DeviceUserNumber, a.Date, a.Status, a.LateMinutes
            })
            .ToListAsync();

        if (raw.Count == 0) return null;

        // Rows with a student group by student id, and the user part is set to zero so device
        // numbers cannot split them. Rows without a student group by device user number.
        var rows = raw.GroupBy(r => (r.StudentId, User: r.StudentId == null ? r.DeviceUserNumber : 0))
            .Select(g => new MonthlyAttendanceRow(
                g.First().Name,
                g.First().NationalId,
                g.First().Classroom,
                g.ToDictionary(x => x.Date.Day, x => x.Status),
                g.Count(x => x.Status == AttendanceStatus.Present),
                g.Count(x => x.Status == AttendanceStatus.Absent),
                g.Count(x => x.Status == AttendanceStatus.Late),
                g.Sum(x => x.LateMinutes)))
            .OrderBy(r => r.Name)
            .ToList();

        return new AttendanceMonthlyReport(context, options, anchor.Year, anchor.Month, rows);
    }
}
