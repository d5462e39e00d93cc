/*
 * Builds two PDF report documents for the reports page from the database: OMR answer sheets and a
 * daily attendance report. Both read with AsNoTracking, project rows into report data objects, and
 * return null when there are no rows. The sheet builder takes its template, language and exam date
 * from page controls. The attendance builder uses only its arguments.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Infrastructure;
using PriroNor.Controls.Forms;
using PriroNor.Data;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Documents.Omr;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.App.Views
{
    public sealed partial class ReportsPage
    {
        // OMR answer cards: a single blank sheet, or one filled sheet per active student
        // ordered by seat number, then by sort order.
        private async Task<QuestPDF.Infrastructure.IDocument?> BuildPreparedSheetsAsync(
            PriroNor.Reports.Infrastructure.ReportContext context, bool blank, PriroNorDbContext db)
        {
            // If nothing is selected, or the selection is not an OmrTemplateChoice, the template
            // falls back to the catalog entry found by this fixed key.
            var template = (_omrTemplate.SelectedItem as OmrTemplateChoice)?.Template
                ?? OmrTemplateCatalog.Find("4-1");
            // Only index 1 gives English; every other index, including -1 when nothing is
            // selected, gives Arabic.
            OmrSheetLanguage language = _omrLanguage.SelectedIndex == 1 ? OmrSheetLanguage.English : OmrSheetLanguage.Arabic;
            var examDate = DateOnly.FromDateTime(_to.Value.Date);
            // A blank sheet carries only the school header and date, and returns before any
            // database query.
            if (blank)
                return new OmrSheetDocument(template, new OmrSheetData
                {
                    SchoolName = context.SchoolName,
                    Logo = context.Logo,
                    ExamDate = examDate
                }, language);
            // The projection runs in the query, so each related name becomes null when its
            // relation is missing.
            var students = await db.Students.AsNoTracking()
                .Where(s => s.IsActive)
                .Select(s => new
                {
                    FullName = s.FullName,
                    NationalId = s.NationalId,
                    SeatNumber = s.SeatNumber,
                    SortOrder = s.SortOrder,
                    Grade = s.Grade != null ? s.Grade.Name : null,
                    Classroom = s.Classroom != null ? s.Classroom.Name : null,
                    Committee = s.ExamCommittee != null ? s.ExamCommittee.Name : null,
                    Room = s.ExamRoom != null ? s.ExamRoom.Name : null
                })
                .ToListAsync();
            // With no active students there is nothing to print, so the caller gets no document.
            if (students.Count == 0) return null;
            // Sorting runs in memory after the query; a missing seat number becomes int.MaxValue,
            // so seats 3, none, 1 come out as 1, 3, none, and equal seats fall back to SortOrder.
            var sheets = students
                .OrderBy(r => r.SeatNumber ?? int.MaxValue)
                .ThenBy(r => r.SortOrder)
                .Select(r => new OmrSheetData
                {
                    SchoolName = context.SchoolName,
                    Logo = context.Logo,
                    ExamDate = examDate,
                    StudentName = r.FullName,
                    NationalId = r.NationalId,
                    SeatNumber = r.SeatNumber,
                    Grade = r.Grade,
                    Classroom = r.Classroom,
                    CommitteeName = r.Committee,
                    CommitteeRoom = r.Room
                })
                .ToList();
            return new OmrSheetDocument(template, sheets, language);
        }

        // Daily attendance: every summary recorded for the date, ordered by person name.
        private static async Task<QuestPDF.Infrastructure.IDocument?> BuildAttendanceDailyAsync(
            DateOnly date, PriroNorDbContext db, ReportContext context, ReportOptions options)
        {
            // Name and national ID come from the linked student when there is one; otherwise the
            // row uses the recorded person name, or a fixed fallback text if that is null.
            var rows = await db.AttendanceSummaries
                .AsNoTracking()
                .Where(a => a.Date == date)
                .OrderBy(a => a.PersonName)
                .Select(a => new AttendanceReportRow(
                    a.Student != null ? a.Student.FullName : a.PersonName ?? "غير معروف",
                    a.Student != null ? a.Student.NationalId : null,
                    a.Student != null ? a.Student.Classroom.Name : null,
                    a.CheckIn,
                    a.CheckOut,
                    a.Status,
                    a.LateMinutes,
                    a.Notes))
                .ToListAsync();
            return rows.Count == 0 ? null : new AttendanceDailyReport(context, options, date, rows);
        }
    }
}
