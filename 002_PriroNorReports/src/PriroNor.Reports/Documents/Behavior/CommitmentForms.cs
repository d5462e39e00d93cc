/*
 * Three printable pledge forms for school behavior and attendance are built on
 * OfficialFormDocument, each with no secrecy marking. Each constructor only stores the data it is
 * given. Layout happens later, when ComposeBody is called. The forms accept a null student, and
 * where used a null violation or date, by passing null values into the field rows instead of
 * throwing. SchoolCommitmentForm groups its two parts with the local Side helper. The other two
 * forms stack field rows and end with a three-party signature block.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>تعهّد طالب/وليّ أمر (نموذج 5).</summary>
public sealed class SchoolCommitmentForm : OfficialFormDocument
{
    /// <summary>
    /// Fixed pledge text that appears only in the student part of the commitment form.
    /// </summary>
    private const string StudentPledge =
        "نعم أنا الطالب/الطالبة الموضّح اسمه وبياناته أعلاه، قد اطّلعت على محتوى قواعد " +
        "السلوك والمواظبة. وبناءً عليه أتعهّد أن ألتزم بالأنظمة والتعليمات الخاصة بقواعد السلوك والمواظبة.";

    /// <summary>
    /// Guardian pledge text; it ends by introducing the contact-number rows that ComposeBody places
    /// after it.
    /// </summary>
    private const string GuardianPledge =
        "نعم أنا وليّ أمر الطالب/الطالبة الموضّح اسمه وبياناته أعلاه، قد اطّلعت على محتوى قواعد السلوك والمواظبة. " +
        "وبناءً عليه أتعهّد أن أتعاون مع إدارة المدرسة في سبيل مصلحة ابني/ابنتي، ليكون ملتزماً بالأنظمة والتعليمات " +
        "الخاصة بقواعد السلوك والمواظبة، وأتحمّل مسؤولية صحّة أرقام التواصل التالية:";

    private readonly FormStudent _student;

    public SchoolCommitmentForm(ReportContext context, ReportOptions options,
                                FormStudent student) : base(context, options, FormSecrecy.None)
    {
        _student = student;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            // الجزء المخصَّص للطالب/الطالبة: البيانات ونصّ التعهّد والتوقيع.
            column.Item().Element(c => Side(c, "خاصّ بالطالب/الطالبة", inner =>
            {
                FieldRow(inner, ("الاسم:", _student?.Name, 1));
                FieldRow(inner,
                    ("المرحلة:", _student?.Stage, 1),
                    ("الصف:", _student?.Grade, 1));

                inner.Item().Element(c2 => Paragraph(c2, StudentPledge));

                // Signature and date get null values here; the code supplies only their labels.
                FieldRow(inner,
                    ("التوقيع:", null, 1),
                    ("التاريخ:", null, 1));
            }));

            // الجزء المخصَّص لوليّ الأمر: نصّ التعهّد ثمّ البيانات وأرقام التواصل.
            column.Item().PaddingTop(14).Element(c => Side(c, "خاصّ بوليّ الأمر", inner =>
            {
                // Unlike the student part, the guardian part puts its pledge before the fields, so
                // the contact numbers it mentions appear below it.
                inner.Item().Element(c2 => Paragraph(c2, GuardianPledge));

                FieldRow(inner, ("الاسم:", _student?.GuardianName, 1));
                FieldRow(inner,
                    ("التوقيع:", null, 1),
                    ("التاريخ:", null, 1));
                FieldRow(inner,
                    ("العمل:", null, 1),
                    ("هاتف العمل:", null, 1));
                FieldRow(inner,
                    ("هاتف المنزل:", null, 1),
                    ("رقم الجوال:", Bidi.Ltr(_student?.GuardianPhone), 1));
                FieldRow(inner, ("رقم آخر:", null, 1));
            }));

            // The note lines size their text from Options.BaseFontSize, so changing that option
            // rescales them along with the rest of the body.
            column.Item().PaddingTop(16).Text("ملحوظة:").FontSize(Options.BaseFontSize).Bold();
            column.Item().PaddingTop(2).Text("• يؤخذ توقيع الطالب ووليّ الأمر في بداية العام الدراسي.")
                .FontSize(Options.BaseFontSize);
            column.Item().Text("• تُحفظ النماذج في ملف خاص لدى وكيل/وكيلة شؤون الطلبة.")
                .FontSize(Options.BaseFontSize);
        });
    }

    /// <summary>حاوية جانبيّة مؤطَّرة: رأس بعنوان (الطالب/وليّ الأمر) ثمّ محتواها.</summary>
    private void Side(IContainer container, string title, System.Action<ColumnDescriptor> body)
    {
        // Frames each part with a 0.8 border in the theme line color. The row then splits into a
        // fixed 34-wide title strip and a content area.
        container.Border(0.8f).BorderColor(ReportTheme.Line).Row(row =>
        {
            row.ConstantItem(34).Background("#E3F2EF").AlignCenter().AlignMiddle()
                .Text(title).FontSize(Options.BaseFontSize - 1).SemiBold();

            // RelativeItem takes all the width left after the constant title strip, and the
            // caller's body lambda fills its column.
            row.RelativeItem().Padding(10).Column(body);
        });
    }
}

/// <summary>تعهّد بعدم تكرار مشكلة سلوكية (نموذج 6).</summary>
public sealed class BehaviorPledgeForm : OfficialFormDocument
{
    private readonly FormStudent _student;
    private readonly FormViolation _violation;

    public BehaviorPledgeForm(ReportContext context, ReportOptions options,
                              FormStudent student, FormViolation violation)
        : base(context, options, FormSecrecy.None)
    {
        _student = student;
        _violation = violation;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("أنا الطالب/الطالبة:", _student?.Name, 1));
            FieldRow(column,
                ("بالصف:", _student?.Grade, 1),
                ("الفصل:", _student?.Classroom, 1));

            FieldRow(column,
                ("أنّني قمت في يوم:", null, 1),
                ("الموافق:", _violation is null ? null : Bidi.GregorianDate(_violation.OccurredOn), 1));

            FieldRow(column, ("بمشكلة سلوكية من الدرجة:", _violation?.DegreeTitle, 1));
            FieldRow(column, ("وهي:", _violation?.TypeText, 1));

            column.Item().PaddingTop(12)
                .Text("وأتعهّد بعدم تكرار أيّ مشكلة سلوكية مستقبلاً، وعلى ذلك جرى التوقيع.")
                .FontSize(Options.BaseFontSize);

            // Uses the same three signatory titles, in the same order, as AttendancePledgeForm.
            Signatures(column, new[] { "الطالب/الطالبة", "وليّ الأمر", "مدير/مديرة المدرسة" });
        });
    }
}

/// <summary>تعهّد الغياب (نموذج 8).</summary>
public sealed class AttendancePledgeForm : OfficialFormDocument
{
    private readonly FormStudent _student;
    /// <summary>
    /// Number of days absent without excuse; zero or a negative count is not printed.
    /// </summary>
    private readonly int _absentDays;
    /// <summary>
    /// Optional date shown beside the absence count; null passes a null value to that field.
    /// </summary>
    private readonly System.DateOnly? _since;

    public AttendancePledgeForm(ReportContext context, ReportOptions options,
                                FormStudent student, int absentDays, System.DateOnly? since)
        : base(context, options, FormSecrecy.None)
    {
        _student = student;
        _absentDays = absentDays;
        _since = since;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("أنا الطالب/الطالبة:", _student?.Name, 1));
            FieldRow(column,
                ("بالصف:", _student?.Grade, 1),
                ("الفصل:", _student?.Classroom, 1));

            FieldRow(column,
                ("أنّني تغيّبت عن الحضور للمدرسة بدون عذر لمدة:", _absentDays > 0 ? Bidi.Number(_absentDays) + " أيام" : null, 3),
                ("بتاريخ:", _since is { } d ? Bidi.GregorianDate(d) : null, 2));

            column.Item().PaddingTop(12)
                .Text("وأتعهّد بالالتزام بالخطة التربوية والعلاجية المقدّمة لتحسين الحضور، وعلى ذلك جرى التوقيع.")
                .FontSize(Options.BaseFontSize);

            Signatures(column, new[] { "الطالب/الطالبة", "وليّ الأمر", "مدير/مديرة المدرسة" });
        });
    }
}
