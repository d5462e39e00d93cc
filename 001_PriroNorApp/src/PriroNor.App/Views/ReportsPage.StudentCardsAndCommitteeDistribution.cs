/*
 * Builds two PDF reports from the database: cards for active students and the assignment of exam
 * rooms to committees. Each builder runs one read-only query sorted for printing, maps each row to
 * a report record, and returns null instead of a document when nothing matches.
 */
namespace PriroNor.App.Views;

using Microsoft.EntityFrameworkCore;

using PriroNor.Controls.Forms;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Infrastructure;

/// <summary>صفحة التقارير الرسمية بصيغة PDF.</summary>
public sealed partial class ReportsPage : SrPage
{
    private async Task<QuestPDF.Infrastructure.IDocument?> BuildAllStudentsCardsAsync(
        PriroNor.Data.PriroNorDbContext db,
        ReportContext context,
        ReportOptions options)
    {
        // Sorts by grade order, then by the student's order within the grade; the photo argument
        // is always null, so no images load here.
        List<StudentCardRow> rows = await db.Students.AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.Grade.SortOrder)
            .ThenBy(s => s.SortOrder)
            .Select(s => new StudentCardRow(
                s.FullName,
                s.NationalId,
                s.Barcode,
                s.Grade.Name,
                s.Classroom == null ? null : s.Classroom.Name,
                s.SeatNumber,
                (byte[]?)null))
            .ToListAsync();

        return rows.Count == 0 ? null : new StudentCardsReport(context, options, rows);
    }

    private async Task<QuestPDF.Infrastructure.IDocument?> BuildCommitteeDistributionAsync(
        PriroNor.Data.PriroNorDbContext db,
        ReportContext context,
        ReportOptions options)
    {
        // Rooms without a committee get a fixed placeholder name and a null venue. The last seat
        // is SeatStart + AssignedCount - 1, so seats 101 with 20 assigned end at 120.
        List<CommitteeRoomRow> rows = await db.ExamRooms.AsNoTracking()
            .OrderBy(r => r.SortOrder)
            .Select(r => new CommitteeRoomRow(
                r.Name,
                r.Committee == null ? "— غير مسندة —" : r.Committee.Name,
                r.Committee == null ? null : r.Committee.Venue,
                r.Capacity,
                r.AssignedCount,
                r.SeatStart,
                r.SeatStart + r.AssignedCount - 1))
            .ToListAsync();

        return rows.Count == 0 ? null : new CommitteeDistributionReport(context, options, rows);
    }
}
