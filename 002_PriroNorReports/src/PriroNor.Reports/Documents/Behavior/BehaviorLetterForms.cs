/*
 * Builds the bodies of three official letters as PDF content with QuestPDF: a referral of a
 * student to the counsellor, a behaviour notice to a guardian, and an invitation for a guardian to
 * attend with a reply section. Each class overrides only ComposeBody of OfficialFormDocument. It
 * stacks items in one column using inherited helpers such as FieldRow, BlankLines and
 * SignatureBox, and sizes its fonts from Options.BaseFontSize. The secrecy level goes to the base
 * constructor: Confidential for the referral and the notice, None for the invitation.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

// ─────────────────────────────────────────────────────────────────────────
//  نماذج ذات صياغة مترابطة: خطاب إحالة، إشعار وليّ الأمر، دعوة الحضور.
// ─────────────────────────────────────────────────────────────────────────

/// <summary>إحالة طالب/طالبة إلى الموجّه الطلابي لدراسة الحالة.</summary>
public sealed class CounsellorReferralForm(
    ReportContext context, ReportOptions options,
    FormStudent student, FormViolation violation)
    : OfficialFormDocument(context, options, FormSecrecy.Confidential)
{
    /// <summary>
    /// Lays out the body top to bottom: the addressee line, a greeting, the student and violation
    /// fields, blank lines, a request to study the case, and the signature block.
    /// </summary>
    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().PaddingTop(6).Text("المكرم الموجّه الطلابي / الموجّهة الطلابية")
                .FontSize(Options.BaseFontSize + 0.5f).SemiBold();
            column.Item().PaddingTop(4).Text("السلام عليكم ورحمة الله وبركاته")
                .FontSize(Options.BaseFontSize);

            // Each tuple passes FieldRow a label, a value and a number. The null-conditional
            // access means a missing student or violation passes null values rather than throwing.
            FieldRow(column, ("نحيل إليكم الطالب/الطالبة:", student?.Name, 3),
                             ("بالصف:", student?.Grade, 2));
            FieldRow(column, ("ذي المشكلة السلوكية من الدرجة:", violation?.DegreeTitle, 2),
                             ("وهي:", violation?.TypeText, 3));

            BlankLines(column, 3, 18f);

            column.Item().PaddingTop(14).Text(
                    "يُرجى منكم متابعة الطالب/الطالبة ودراسة حالته/حالتها، ووضع الحلول التربوية والعلاجية المناسبة.")
                .FontSize(Options.BaseFontSize);

            // The empty RelativeItem takes up all the width left over, which pushes the fixed
            // 230-point signature box to the far side of the row.
            column.Item().PaddingTop(24).Row(row =>
            {
                row.RelativeItem();
                row.ConstantItem(230).Element(c =>
                    SignatureBox(c, "وكيل/وكيلة شؤون الطلبة", withStamp: true));
            });
        });
    }
}

/// <summary>إشعار وليّ الأمر بوقوع مشكلة سلوكية — شرط للتصعيد.</summary>
public sealed class GuardianNoticeForm(
    ReportContext context, ReportOptions options,
    FormStudent student, FormViolation violation)
    : OfficialFormDocument(context, options, FormSecrecy.Confidential)
{
    /// <summary>
    /// Gives the guardian the student's name and grade, the degree and type of the violation, and
    /// its date and deducted marks. It then prints three numbered action lines and ends with a
    /// signature block.
    /// </summary>
    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("المكرم وليّ أمر الطالب/الطالبة:", student?.Name, 3),
                             ("بالصف:", student?.Grade, 2));
            column.Item().PaddingTop(6).Text("السلام عليكم ورحمة الله وبركاته")
                .FontSize(Options.BaseFontSize);

            FieldRow(column, ("نُشعركم بأن الطالب/الطالبة قام/قامت بمشكلة سلوكية من الدرجة:",
                violation?.DegreeTitle, 2));
            FieldRow(column, ("وهي:", violation?.TypeText, 1));
            // The date and deduction row is added only when a violation exists, because it reads
            // violation fields directly. A deduction of zero or less prints the "none" phrase.
            // Otherwise the "0.##" format drops trailing zeros, so 1.5 prints as "1.5" and 2
            // prints as "2".
            if (violation is not null)
                FieldRow(column,
                    ("بتاريخ:", Bidi.GregorianDate(violation.OccurredOn), 2),
                    ("والدرجات المحسومة:",
                        violation.Deduction > 0 ? violation.Deduction.ToString("0.##") : "لا يوجد", 2));

            column.Item().PaddingTop(12)
                .Text("وقد قُرّرت الإجراءات التالية حياله/حيالها وفق ما ورد في قواعد السلوك والمواظبة:")
                .FontSize(Options.BaseFontSize).SemiBold();

            // A null violation or a null Actions list both give an empty collection, so the loop
            // below only draws blank lines.
            var actions = violation?.Actions ?? [];
            // Always draws exactly three lines. Actions past the third are not printed, and
            // missing ones leave their line empty.
            for (var i = 0; i < 3; i++)
            {
                var text = i < actions.Count ? actions[i] : null;
                var number = Bidi.Ltr($"{i + 1}.");
                column.Item().PaddingTop(8).Row(row =>
                {
                    // A 20-point column holds the number. Both cells align to the bottom so the
                    // number sits level with the underlined text.
                    row.ConstantItem(20).AlignBottom()
                        .Text(number).FontSize(Options.BaseFontSize).SemiBold();
                    row.RelativeItem().AlignBottom()
                        .BorderBottom(0.7f).BorderColor(FillLine)
                        .PaddingBottom(1).PaddingHorizontal(3)
                        .Text(text ?? " ").FontSize(Options.BaseFontSize);
                });
            }

            column.Item().PaddingTop(14).Text(
                    "لذا يُرجى منكم المتابعة والتعاون مع المدرسة بما يسهم في انضباط سلوك ابنكم/ابنتكم.")
                .FontSize(Options.BaseFontSize);

            column.Item().PaddingTop(24).Row(row =>
            {
                row.RelativeItem();
                row.ConstantItem(230).Element(c =>
                    SignatureBox(c, "مدير/مديرة المدرسة", withStamp: true));
            });
        });
    }
}

/// <summary>خطاب دعوة لوليّ الأمر مع ردّ يُعاد موقّعاً.</summary>
public sealed class GuardianInvitationForm(
    ReportContext context, ReportOptions options,
    FormStudent student, DateOnly? meetingDate, string purpose)
    : OfficialFormDocument(context, options, FormSecrecy.None)
{
    /// <summary>
    /// Asks the guardian to come in on a given day and date for a stated purpose, followed by the
    /// principal's signature. Below a rule, a reply section offers two tick boxes and a guardian
    /// signature.
    /// </summary>
    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("المكرم وليّ أمر الطالب/الطالبة:", student?.Name, 3),
                             ("بالصف:", student?.Grade, 2));
            column.Item().PaddingTop(6).Text("السلام عليكم ورحمة الله وبركاته")
                .FontSize(Options.BaseFontSize);

            // When meetingDate is null, both the day name and the date are null.
            FieldRow(column,
                ("نأمل منكم الحضور إلى المدرسة في يوم:", DayName(meetingDate), 2),
                ("الموافق:", meetingDate is { } d ? Bidi.GregorianDate(d) : null, 2));
            FieldRow(column, ("لمقابلة مدير/مديرة المدرسة، وذلك بهدف:", purpose, 1));

            BlankLines(column, 3, 18f);

            column.Item().PaddingTop(14)
                .Text("شاكرين لكم تعاونكم معنا لتحقيق مصلحة الطالب.")
                .FontSize(Options.BaseFontSize);

            column.Item().PaddingTop(18).Row(row =>
            {
                row.RelativeItem();
                row.ConstantItem(230).Element(c =>
                    SignatureBox(c, "مدير/مديرة المدرسة", withStamp: true));
            });

            // ── الردّ ───────────────────────────────────────────────────
            column.Item().PaddingTop(22).BorderTop(1).BorderColor(ReportTheme.Line).PaddingTop(10).Column(reply =>
            {
                reply.Item().Text("ردّ وليّ الأمر:")
                    .Bold().FontSize(Options.BaseFontSize + 0.5f).FontColor("#0E6B5C");

                reply.Item().Element(c => CheckItem(c,
                    "أقرّ بالعلم، وسأحضر في الموعد المحدّد."));

                // Here the tick box is drawn by hand as a 10×10 bordered square next to Field,
                // because this option's text is followed by a space for the guardian to write a
                // day.
                reply.Item().PaddingTop(4).Row(row =>
                {
                    row.AutoItem().PaddingTop(2).PaddingLeft(6)
                        .Width(10).Height(10).Border(0.9f).BorderColor("#1A1F26");
                    row.RelativeItem().Element(c => Field(c,
                        "أقرّ بالعلم، وأرغب بتغيير الموعد (خلال الأسبوع نفسه)، وذلك في يوم:"));
                });

                reply.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem();
                    row.ConstantItem(230).Element(c => SignatureBox(c, "وليّ الأمر"));
                });
            });
        });
    }

    /// <summary>
    /// Maps the date's weekday to its Arabic name. A null date, or any value outside the seven
    /// named days, falls to the discard arm and returns null.
    /// </summary>
    private static string DayName(DateOnly? date) => date?.DayOfWeek switch
    {
        DayOfWeek.Sunday => "الأحد",
        DayOfWeek.Monday => "الاثنين",
        DayOfWeek.Tuesday => "الثلاثاء",
        DayOfWeek.Wednesday => "الأربعاء",
        DayOfWeek.Thursday => "الخميس",
        DayOfWeek.Friday => "الجمعة",
        DayOfWeek.Saturday => "السبت",
        _ => null,
    };
}
