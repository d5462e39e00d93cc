/*
 * Builds an attendance detail report for an inclusive date range by loading attendance summary
 * rows, grouping them into one entry per person with their days in date order, and sorting people
 * by name. It returns null instead of a document when the range has no rows.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PriroNor.Controls.Forms;
using PriroNor.Data;
using PriroNor.Reports.Documents;
using PriroNor.Services;

namespace PriroNor.App.Views;

public sealed partial class ReportsPage : SrPage
{
    private static async Task<QuestPDF.Infrastructure.IDocument?> BuildAttendanceDetailReportAsync(
        DateOnly from,
        DateOnly to,
        PriroNorDbContext db,
        PriroNor.Reports.Infrastructure.ReportContext context,
        PriroNor.Reports.Infrastructure.ReportOptions options)
    {
        // The query is read-only, so change tracking is off. Rows with no linked student fall back
        // to the stored person name, then to a fixed label.
        var summaries = await db.AttendanceSummaries
            .AsNoTracking()
            .Where(a => a.Date >= from && a.Date <= to)
            .OrderBy(a => a.Date)
            .Select(a => new
            {
                Name = a.Student != null ? a.Student.FullName : (a.PersonName ?? "غير معروف"),
                NationalId = a.Student != null ? a.Student.NationalId : null,
                Grade = a.Student != null ? a.Student.Grade.Name : null,
                Classroom = a.Student != null ? a.Student.Classroom.Name : null,
                a.StudentId,
                a.DeviceUserNumber,
                a.Date,
                a.CheckIn,
                a.CheckOut,
                a.Status,
                a.LateMinutes,
                a.EarlyLeaveMinutes,
                a.WorkMinutes,
                a.Notes
            })
            .ToListAsync(CancellationToken.None);
        // Returning null lets the caller handle an empty range without rendering a blank report.
        if (summaries.Count == 0) return null;
        // Linked rows group by student alone, and unlinked rows by device user number. For
        // example, student 5 on any device gives the key (5, 0), while unlinked device user 12
        // gives (null, 12). Each person's name and class details come from the group's first row.
        var people = summaries
            .GroupBy(r => (r.StudentId, User: r.StudentId == null ? r.DeviceUserNumber : 0))
            .Select(g => new AttendanceDetailPerson(
                Name: g.First().Name,
                NationalId: g.First().NationalId,
                Grade: g.First().Grade,
                Classroom: g.First().Classroom,
                Days: g.OrderBy(x => x.Date).Select(x => new AttendanceDetailDay(
                    Date: x.Date,
                    DayName: DayName(x.Date),
                    CheckIn: x.CheckIn,
                    CheckOut: x.CheckOut,
                    Status: x.Status,
                    LateMinutes: x.LateMinutes,
                    EarlyLeaveMinutes: x.EarlyLeaveMinutes,
                    WorkMinutes: x.WorkMinutes,
                    Notes: x.Notes)).ToList()))
            .OrderBy(p => p.Name, ArabicNameComparer.Instance)
            .ToList();
        return new AttendanceDetailReport(context, options, from, to, people);
    }
}
