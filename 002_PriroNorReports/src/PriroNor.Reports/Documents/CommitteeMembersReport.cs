/*
 * Renders the committee-members body of a school report as one titled table per committee, each
 * listing its members with an empty signature column. Members are grouped by committee name, and
 * row numbers restart at one inside each group. Cell styling comes from the inherited HeaderCell
 * and BodyCell helpers, and BodyCell also receives the row's index within its group.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents;

/// <summary>أعضاء اللجان + التوقيع.</summary>
public sealed class CommitteeMembersReport : SchoolReportDocument
{
    /// <summary>
    /// Rows in the order supplied, which sets both the committee order and the member order inside
    /// each table.
    /// </summary>
    private readonly IReadOnlyList<CommitteeMemberRow> _members;

    public CommitteeMembersReport(ReportContext context, ReportOptions options, IReadOnlyList<CommitteeMemberRow> members)
        : base(context, options)
    {
        _members = members;
    }

    protected override void ComposeBody(IContainer container)
    {
        // With no members the body is only a centred muted notice, and no tables are built.
        if (_members.Count == 0)
        {
            container.AlignCenter().PaddingTop(40).Text("لا يوجد أعضاء لجان مسجّلون.").FontColor(ReportTheme.Muted);
            return;
        }

        container.Column(column =>
        {
            column.Spacing(12);
            // GroupBy keeps committees in the order their first member appears and keeps members
            // in list order, so a committee whose rows are scattered still ends up in one table.
            foreach (var group in _members.GroupBy(m => m.CommitteeName))
            {
                column.Item().Column(section =>
                {
                    section.Item().Background("#E3F2EF").Padding(5)
                        .Text(group.Key).FontSize(Options.BaseFontSize + 1).SemiBold();
                    section.Item().Table(table =>
                    {
                        // Seven columns, matching the seven header cells and the seven cells added
                        // per member, so changing one set means changing all three. Relative
                        // widths split the width left after the fixed columns: the name gets 3 of
                        // 7.8 shares.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(24);
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1.6f);
                            columns.RelativeColumn(1.6f);
                            columns.ConstantColumn(74);
                            columns.ConstantColumn(74);
                            columns.RelativeColumn(1.6f);
                        });
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("م").SemiBold();
                            header.Cell().Element(HeaderCell).Text("الاسم").SemiBold();
                            header.Cell().Element(HeaderCell).Text("الدور").SemiBold();
                            header.Cell().Element(HeaderCell).Text("المسمّى الوظيفي").SemiBold();
                            header.Cell().Element(HeaderCell).Text("رقم الهوية").SemiBold();
                            header.Cell().Element(HeaderCell).Text("الجوال").SemiBold();
                            header.Cell().Element(HeaderCell).Text("التوقيع").SemiBold();
                        });
                        var rows = group.ToList();
                        for (var i = 0; i < rows.Count; i++)
                        {
                            var m = rows[i];
                            // Copies the counter so each cell lambda captures its own row index
                            // instead of the shared for-loop variable.
                            var index = i;
                            table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Number(i + 1));
                            table.Cell().Element(c => BodyCell(c, index)).Text(m.FullName);
                            table.Cell().Element(c => BodyCell(c, index)).Text(m.Role);
                            table.Cell().Element(c => BodyCell(c, index)).Text(m.JobTitle ?? "—");
                            // The pattern fails both when the wrapped value is null and when it is
                            // empty, so either case prints a dash.
                            table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Ltr(m.NationalId) is { Length: > 0 } id ? id : "—");
                            table.Cell().Element(c => BodyCell(c, index).AlignCenter()).Text(Bidi.Ltr(m.Phone) is { Length: > 0 } p ? p : "—");
                            // An empty cell at least 22 points tall, which leaves room to sign by
                            // hand.
                            table.Cell().Element(c => BodyCell(c, index).MinHeight(22)).Text("");
                        }
                    });
                });
            }
        });
    }
}
