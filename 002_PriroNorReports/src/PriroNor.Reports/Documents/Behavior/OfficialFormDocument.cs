/*
 * Extends the school report document with the pieces the behaviour forms are built from. The
 * constructor's secrecy level decides, in the header hook, whether a framed mark is drawn. The
 * protected helpers each add one item or fill one container, and several end in LabelledLine,
 * which draws a label beside an underlined value or blank.
 */
using PriroNor.Reports.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// Base of the official behaviour forms: the school header with the secrecy mark, and the
/// building blocks the forms are made of (labelled fill-in lines, boxes, check items, signatures).
/// </summary>
public abstract class OfficialFormDocument : SchoolReportDocument
{
    /// <summary>Colour of the lines a form is filled in on.</summary>
    protected const string FillLine = "#9AA0A6";

    private readonly FormSecrecy secrecy;

    protected OfficialFormDocument(ReportContext context, ReportOptions options, FormSecrecy secrecy = FormSecrecy.None)
        : base(context, options)
    {
        this.secrecy = secrecy;
    }

    protected override void ComposeHeaderExtras(IContainer container)
    {
        // With no secrecy, the slot gets zero height, so the header takes no extra space.
        if (secrecy == FormSecrecy.None)
        {
            container.Height(0);
            return;
        }
        // Confidential prints the shorter label. HighlyConfidential, and Restricted which shares
        // its value, print the longer one.
        container.PaddingTop(4).AlignCenter().Border(1).BorderColor("#B3261E").PaddingHorizontal(12).PaddingVertical(1)
            .Text(secrecy == FormSecrecy.Confidential ? "سرّي" : "سرّي للغاية").Bold().FontColor("#B3261E");
    }

    /// <summary>The student's name, grade and classroom, with the stage, national ID and gender where the form asks.</summary>
    protected void StudentHeader(ColumnDescriptor column, FormStudent? student,
        bool showStage = true, bool showNationalId = true, bool gender = false)
    {
        // The first row is always drawn, and weights 3:2:1 give the name half of the width left
        // after spacing. A null student leaves every slot blank.
        FieldRow(column, ("اسم الطالب/الطالبة:", student?.Name, 3), ("الصف:", student?.Grade, 2), ("الفصل:", student?.Classroom, 1));
        var more = new List<(string Label, string? Value, int Weight)>();
        if (showStage) more.Add(("المرحلة:", student?.Stage, 2));
        if (showNationalId) more.Add(("رقم الهوية:", Bidi.Ltr(student?.NationalId), 2));
        // Gender is passed as null, so it always prints as a blank line to write on.
        if (gender) more.Add(("الجنس:", null, 1));
        if (more.Count > 0) FieldRow(column, more.ToArray());
    }

    /// <summary>One line of labelled fields, sharing the width by weight.</summary>
    protected void FieldRow(ColumnDescriptor column, params (string Label, string? Value, int Weight)[] fields)
    {
        column.Item().PaddingTop(7).Row(row =>
        {
            row.Spacing(12);
            // RelativeItem(weight) shares the row width in proportion to the weights. For example,
            // weights 2, 2 and 1 give 40%, 40% and 20% of what remains after the 12-unit gaps.
            foreach (var (label, value, weight) in fields)
                row.RelativeItem(weight).Element(c => LabelledLine(c, label, value));
        });
    }

    protected void SectionTitle(IContainer container, string title) =>
        container.PaddingTop(12).Background("#E3F2EF").PaddingVertical(3).PaddingHorizontal(6)
            .Text(title).Bold().FontSize(Options.BaseFontSize + 0.5f).FontColor("#0E6B5C");

    protected void BlankLines(ColumnDescriptor column, int count, float lineHeight)
    {
        // Each blank line is an empty item of the given height with a bottom rule. A count of zero
        // or less adds nothing.
        for (var i = 0; i < count; i++)
            column.Item().Height(lineHeight).BorderBottom(0.7f).BorderColor(FillLine);
    }

    protected void SignatureBox(IContainer container, string title, bool withStamp = false) =>
        container.Column(box =>
        {
            box.Item().AlignCenter().Text(title).SemiBold();
            box.Item().PaddingTop(6).Element(c => Field(c, "الاسم:"));
            box.Item().PaddingTop(6).Element(c => Field(c, "التوقيع:"));
            if (withStamp)
                box.Item().PaddingTop(6).AlignCenter().Text("الختم").FontColor(ReportTheme.Muted);
        });

    /// <summary>Signature boxes side by side at the foot of the form; a single one takes the end half.</summary>
    protected void Signatures(ColumnDescriptor column, params string[] titles) =>
        column.Item().PaddingTop(24).Row(row =>
        {
            row.Spacing(16);
            // With one title, an empty relative item comes first, so the box gets the second of
            // two equal shares. With more titles, the boxes split the row evenly.
            if (titles.Length == 1) row.RelativeItem();
            foreach (var title in titles)
                row.RelativeItem().Element(c => SignatureBox(c, title));
        });

    protected void CheckItem(IContainer container, string text) =>
        container.PaddingTop(4).Row(row =>
        {
            // A 10×10 bordered empty square is the box to tick; AutoItem keeps it at that size
            // while the text takes the rest of the row.
            row.AutoItem().PaddingTop(2).PaddingLeft(6).Width(10).Height(10).Border(0.9f).BorderColor("#1A1F26");
            row.RelativeItem().Text(text).FontSize(Options.BaseFontSize);
        });

    /// <summary>A label followed by an empty line to write on.</summary>
    protected void Field(IContainer container, string label) => LabelledLine(container, label, null);

    protected void Paragraph(IContainer container, string text) =>
        container.PaddingTop(6).Text(text).FontSize(Options.BaseFontSize).LineHeight(1.5f);

    protected IContainer FormHeaderCell(IContainer container) =>
        container.Background("#E3F2EF").Border(0.6f).BorderColor(ReportTheme.Line)
            .PaddingVertical(4).PaddingHorizontal(3).AlignCenter().AlignMiddle();

    /// <summary>
    /// Returns the bordered cell container for the caller to put content in. height fixes the
    /// cell's height, minHeight lets it grow, and either may be omitted.
    /// </summary>
    protected IContainer FormCell(IContainer container, float? height = null, float? minHeight = null)
    {
        container = container.Border(0.6f).BorderColor(ReportTheme.Line);
        if (height is { } h) container = container.Height(h);
        if (minHeight is { } m) container = container.MinHeight(m);
        return container.PaddingHorizontal(3).AlignMiddle();
    }

    private void LabelledLine(IContainer container, string label, string? value) =>
        container.Row(row =>
        {
            row.AutoItem().AlignBottom().PaddingLeft(4).Text(label).SemiBold();
            // A missing value prints a single space, so the underlined slot still holds one line
            // of text and keeps its height.
            row.RelativeItem().AlignBottom().BorderBottom(0.7f).BorderColor(FillLine)
                .PaddingHorizontal(3).PaddingBottom(1).Text(string.IsNullOrEmpty(value) ? " " : value);
        });
}
