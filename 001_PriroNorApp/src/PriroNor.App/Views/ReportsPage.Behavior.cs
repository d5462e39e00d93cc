/*
 * Builds the behaviour PDF for a date range from violations by active students, or returns null
 * when there are none. In detailed mode each violation becomes one row, newest first. Otherwise
 * violations are grouped per student and joined in memory with each student's summed positive
 * points from a second query. Each student then gets a score, and the rows are sorted lowest score
 * first. Both modes pass their rows to BehaviorReport with the other list left empty.
 */
using PriroNor.ApiClient;
using PriroNor.Data;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using System.Net.Http;
using PriroNor.Reports.Documents;
using PriroNor.Reports.Infrastructure;
using PriroNor.Services.Behavior;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;

namespace PriroNor.App.Views;

public sealed partial class ReportsPage : SrPage
{
    private async Task<QuestPDF.Infrastructure.IDocument?> BuildBehaviorPdfAsync(
        DateOnly from,
        DateOnly to,
        PriroNorDbContext db,
        bool detailed,
        PriroNor.Reports.Infrastructure.ReportContext context,
        PriroNor.Reports.Infrastructure.ReportOptions options)
    {
        // Both date bounds are inclusive, and the projection reads only the columns the report
        // needs. Grade, classroom and action title come out null when that link is missing.
        var rows = await db.StudentViolations.AsNoTracking()
            .Where(v => v.OccurredOn >= from && v.OccurredOn <= to && v.Student.IsActive)
            .Select(v => new
            {
                v.OccurredOn,
                v.StudentId,
                StudentName = v.Student.FullName,
                v.Student.NationalId,
                Grade = v.Student.Grade != null ? v.Student.Grade.Name : null,
                Classroom = v.Student.Classroom != null ? v.Student.Classroom.Name : null,
                DegreeTitle = v.ViolationType.Degree.Title,
                TypeText = v.ViolationType.Text,
                v.ActionOrder,
                ActionTitle = v.RemedialAction != null ? v.RemedialAction.Title : null,
                v.Deduction,
                v.GuardianNotified
            })
            .ToListAsync();

        // Positive records alone never produce a report, because the early return depends only on
        // violations.
        if (rows.Count == 0) return null;

        if (detailed)
        {
            var data = rows
                .OrderByDescending(r => r.OccurredOn)
                .Select(r => new BehaviorReportRow(
                    r.OccurredOn,
                    r.StudentName,
                    r.NationalId,
                    r.Grade,
                    r.Classroom,
                    r.DegreeTitle,
                    r.TypeText,
                    r.ActionOrder,
                    r.ActionTitle,
                    r.Deduction,
                    r.GuardianNotified))
                .ToList();

            return new BehaviorReport(context, options, from, to, data, Array.Empty<BehaviorSummaryRow>(), detailed: true);
        }

        // Points are summed per student in the database. Only students who also have violations in
        // the range get a summary row.
        var awards = await db.StudentPositiveRecords.AsNoTracking()
            .Where(r => r.OccurredOn >= from && r.OccurredOn <= to)
            .GroupBy(r => r.StudentId)
            .Select(g => new { StudentId = g.Key, Points = g.Sum(x => x.Points) })
            .ToListAsync();

        var summary = rows
            .GroupBy(r => r.StudentId)
            .Select(g =>
            {
                var first = g.First();
                decimal totalDeduction = g.Sum(x => x.Deduction);
                // A student with no positive records in the range gets zero points.
                var award = awards.FirstOrDefault(a => a.StudentId == g.Key)?.Points ?? 0m;
                // Deductions are taken from the allowance with a floor of zero, then capped awards
                // are added; with an allowance of 20, deductions of 25 and awards of 3 under a cap
                // of 5, the total is 0 + 3 = 3.
                return new BehaviorSummaryRow(first.StudentName, first.NationalId, first.Grade, first.Classroom, g.Count(), totalDeduction, award, Math.Max(0m, BehaviorRules.PositiveAllowance - totalDeduction) + Math.Min(BehaviorRules.DistinguishedCap, award));
            })
            .OrderBy(s => s.Total)
            .ToList();

        return new BehaviorReport(context, options, from, to, Array.Empty<BehaviorReportRow>(), summary, detailed: false);
    }
}
