/*
 * Renders the highly confidential report for a case that must be reported at once. The student's
 * fields are prefilled where available, followed by a blank description area, observer and timing
 * fields, one checkbox per entry of the static Actions list, and a principal's signature box with
 * a stamp.
 */
using QuestPDF.Fluent;
using PriroNor.Reports.Infrastructure;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// محضر حالة توجب التبليغ عنها فوراً وفقاً للسياسات التنظيمية لوزارة التعليم. اختيار
/// الإجراءات المتّخذة عبر مربعات اختيار فرعية.
/// </summary>
public sealed class HighRiskReportForm : OfficialFormDocument
{
    /// <summary>
    /// The entries print in this order, and each one becomes one CheckItem, so adding a line adds a
    /// checkbox.
    /// </summary>
    private static readonly string[] Actions =
    [
        "تبليغ إدارة التعليم.",
        "تبليغ الجهات الأمنية.",
        "تبليغ الحماية من العنف الأسري وحماية الطفل.",
        "تبليغ وزارة الصحة.",
        "التواصل مع الأسرة لإخطارها بوضع الحالة.",
        "عقد اجتماع طارئ للجنة التوجيه الطلابي لدراسة الحالة ووضع خطة لمعالجتها بالتكامل مع الجهات ذات العلاقة.",
        "رفع بلاغ عن الحالة في الأنظمة التقنية الخاصة بالبلاغات.",
    ];

    /// <summary>
    /// HighlyConfidential is passed to the base, where the plan form passes None.
    /// </summary>
    public HighRiskReportForm(ReportContext context, ReportOptions options, FormStudent? student)
        : base(context, options, FormSecrecy.HighlyConfidential)
    {
        _student = student;
    }

    private FormStudent? _student;

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("اسم الطالب/الطالبة:", _student?.Name, 1));
            FieldRow(column, ("الصف الدراسي:", _student?.Grade, 2), ("الفصل:", _student?.Classroom, 1));

            column.Item().Element(c => SectionTitle(c, "وصف الحالة"));
            BlankLines(column, 4, 18);

            FieldRow(column, ("اسم راصد الحالة:", null, 1));
            FieldRow(column, ("تاريخ الرصد:", null, 1), ("وقت الرصد:", null, 1));

            column.Item().Element(c => SectionTitle(c, "الإجراءات المتّخذة مع الحالة"));
            foreach (var action in Actions)
            {
                column.Item().Element(c => CheckItem(c, action));
            }

            // As in the plan form, the empty relative item pushes the 230-point signature box to
            // the end of the row, here with withStamp set.
            column.Item().PaddingTop(18).Row(row =>
            {
                row.RelativeItem();
                row.ConstantItem(230).Element(c =>
                    SignatureBox(c, "مدير/مديرة المدرسة", withStamp: true));
            });
        });
    }
}
