/*
 * Builds the highly confidential abuse report as one column: a day, date and time row, the
 * victim's details, the reporter's details, two sections of blank lines for handwriting, and the
 * principal's stamped signature. Only the student's name, national ID and guardian phone and the
 * context's school name come from data. Every other field gets a null value.
 */
using PriroNor.Reports.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// The highly confidential report form for a case of abuse (نموذج البلاغ عن التعرّض للإيذاء):
/// the case's and the reporter's details, a summary of the problem and the actions taken.
/// </summary>
public sealed class AbuseReportForm : OfficialFormDocument
{
    /// <summary>
    /// Optional. Every read in this file uses ?., so a null student passes null for each of its
    /// fields instead of throwing.
    /// </summary>
    private readonly FormStudent? student;

    public AbuseReportForm(ReportContext context, ReportOptions options, FormStudent? student)
        : base(context, options, FormSecrecy.HighlyConfidential)
    {
        this.student = student;
    }

    protected override void ComposeBody(IContainer container)
    {
        container.Column(column =>
        {
            FieldRow(column, ("اليوم:", null, 2), ("التاريخ:", null, 2), ("الساعة:", null, 2));

            column.Item().Element(c => SectionTitle(c, "بيانات الحالة المتعرّضة للعنف"));
            FieldRow(column, ("الاسم:", student?.Name, 3), ("العمر:", null, 1));
            FieldRow(column, ("الحالة الاجتماعية:", null, 1), ("الجنس:", null, 1));
            // The national ID is wrapped in Bidi.Ltr but the name is not. With a null student,
            // Bidi.Ltr receives null.
            FieldRow(column, ("رقم السجل المدني:", Bidi.Ltr(student?.NationalId), 1), ("الجنسية:", null, 1));
            // The mobile field carries the guardian's phone, not a number belonging to the case
            // itself.
            FieldRow(column, ("رقم الهاتف:", null, 1), ("رقم الجوال:", Bidi.Ltr(student?.GuardianPhone), 1));
            FieldRow(column, ("العنوان:", null, 1));

            column.Item().Element(c => SectionTitle(c, "بيانات الجهة المبلِّغة"));
            FieldRow(column, ("اسم المبلِّغ:", null, 3), ("رقم السجل المدني:", null, 2));
            FieldRow(column, ("الجنسية:", null, 2), ("رقم الهاتف:", null, 2), ("رقم الجوال:", null, 2));
            // The reporter's address is filled with the school name, so the school is the
            // reporting party.
            FieldRow(column, ("العنوان:", Context.SchoolName, 1));

            column.Item().Element(c => SectionTitle(c, "ملخّص المشكلة"));
            // Three blank lines at 18 are left for the summary. The actions section below gets the
            // same allowance.
            BlankLines(column, 3, 18);

            column.Item().Element(c => SectionTitle(c, "أبرز الإجراءات المتّخذة"));
            BlankLines(column, 3, 18);

            // The principal's signature with the official stamp.
            column.Item().PaddingTop(16).Row(row =>
            {
                // The empty relative item takes all leftover width, which pushes the fixed
                // 230-wide signature box to the far end of the row.
                row.RelativeItem();
                row.ConstantItem(230).Element(c => SignatureBox(c, "مدير/مديرة المدرسة", withStamp: true));
            });
        });
    }
}
