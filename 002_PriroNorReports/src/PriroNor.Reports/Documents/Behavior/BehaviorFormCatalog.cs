/*
 * Catalogues the seventeen behavior and attendance forms and turns a requested kind into its
 * printable document. All holds one info record per kind, giving its title, secrecy level, two
 * flags and a short description, and Find looks a record up by kind. Create maps the same kind to
 * a form class, passing the context, the options and the payload fields that form prints. The
 * record list and the switch are kept apart, so a new kind needs both an entry in All and an arm
 * in Create. The two methods also fail differently on an unknown kind.
 */
using PriroNor.Reports.Infrastructure;
using QuestPDF.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

/// <summary>
/// بطاقة النموذج: ما هو، وما درجة حساسيّته، وهل يلزم ختم المدرسة.
/// </summary>
public sealed partial record BehaviorFormInfo;

/// <summary>
/// سجلّ نماذج السلوك والمواظبة.
/// </summary>
public static class BehaviorFormCatalog
{
    /// <summary>
    /// Each kind appears once, in the same order as the switch in Create. CounsellorReferral,
    /// GuardianNotice, IncidentReport and CommitteeMinutes are Confidential, AbuseReport and
    /// HighRisk are HighlyConfidential, and all the rest are None. Create never reads these
    /// records, so editing a title, flag or description changes no built document.
    /// </summary>
    public static readonly IReadOnlyList<BehaviorFormInfo> All =
    [
        new(BehaviorFormKind.SchoolCommitment,
            "نموذج الالتزام المدرسي", FormSecrecy.None, false, false,
            "يُوقَّع من الطالب ووليّ أمره في بداية العام ويُحفظ لدى وكيل شؤون الطلبة."),
        new(BehaviorFormKind.DistinguishedBehavior,
            "نموذج رصد درجات السلوك المتميّز", FormSecrecy.None, true, false,
            "يُرصد فيه ما يُكسب الطالب درجات فوق الثمانين، بشواهد وباسم الراصد."),
        new(BehaviorFormKind.BehaviorPlan,
            "نموذج خطة تعديل السلوك", FormSecrecy.None, true, false,
            "خطة الموجّه الطلابي: قياس التكرار قبل التدخّل وبعده."),
        new(BehaviorFormKind.TeacherObservation,
            "نموذج رصد المعلّم لمشكلة سلوكية", FormSecrecy.None, false, false,
            "يملأه معلّم المادة داخل الفصل — يُطبع فارغاً لعدّة طلاب."),
        new(BehaviorFormKind.ViolationRecord,
            "نموذج رصد المشكلات السلوكية", FormSecrecy.None, true, false,
            "السجلّ التراكمي للطالب — يُملأ آلياً من مخالفاته المسجّلة."),
        new(BehaviorFormKind.Compensation,
            "نموذج فرص تعويض درجات السلوك الإيجابي", FormSecrecy.None, true, false,
            "ما حُسم من الطالب مقابل فرص استرداده."),
        new(BehaviorFormKind.CounsellorReferral,
            "نموذج إحالة طالب/طالبة", FormSecrecy.Confidential, true, true,
            "إحالة إلى الموجّه الطلابي لدراسة الحالة — يوقّعه وكيل شؤون الطلبة."),
        new(BehaviorFormKind.BehaviorPledge,
            "نموذج تعهّد سلوكي", FormSecrecy.None, true, true,
            "تعهّد الطالب بعدم تكرار المخالفة، بتوقيع وليّ الأمر والمدير."),
        new(BehaviorFormKind.GuardianNotice,
            "نموذج إشعار وليّ الأمر بمشكلة سلوكية", FormSecrecy.Confidential, true, true,
            "شرط في اللائحة قبل التصعيد — تُطبع فيه الإجراءات المقرّرة."),
        new(BehaviorFormKind.GuardianInvitation,
            "خطاب دعوة وليّ الأمر", FormSecrecy.None, true, false,
            "دعوة للحضور، وفي أسفلها ردّ وليّ الأمر ليُعاد موقّعاً."),
        new(BehaviorFormKind.IncidentReport,
            "محضر ضبط الواقعة", FormSecrecy.Confidential, true, true,
            "يُحرَّر وقت الضبط: نوع المشاهدة ومكانها وشهودها."),
        new(BehaviorFormKind.CommitteeMinutes,
            "محضر اجتماع لجنة التوجيه الطلابي", FormSecrecy.Confidential, false, false,
            "بأعضاء اللجنة وصفاتهم كما نصّت عليها اللائحة."),
        new(BehaviorFormKind.AbuseReport,
            "نموذج إبلاغ عن حالة إيذاء لمركز البلاغات", FormSecrecy.HighlyConfidential, true, false,
            "يخرج إلى وزارة الموارد البشرية والتنمية الاجتماعية."),
        new(BehaviorFormKind.HighRisk,
            "نموذج إبلاغ عن حالة عالية الخطورة", FormSecrecy.HighlyConfidential, true, false,
            "بقائمة الجهات التي توجب اللائحة تبليغها."),
        new(BehaviorFormKind.ExcusedAbsence,
            "نموذج إجراءات الغياب بعذر", FormSecrecy.None, true, false,
            "سلّم ٣ ثم ٥ ثم ١٠ أيام، بلا حسم من المواظبة."),
        new(BehaviorFormKind.UnexcusedAbsence,
            "نموذج إجراءات الغياب بدون عذر", FormSecrecy.None, true, false,
            "يُفرد فيه «٣ أيام متّصلة»، ويُحسم من درجة المواظبة."),
        new(BehaviorFormKind.AttendancePledge,
            "نموذج تعهّد بالمواظبة", FormSecrecy.None, true, false,
            "تعهّد الطالب بالالتزام بخطة تحسين الحضور.")
    ];

    /// <summary>
    /// A linear scan returns the first entry whose Kind matches. A kind with no entry makes First
    /// throw InvalidOperationException rather than returning null, unlike Create, which throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static BehaviorFormInfo Find(BehaviorFormKind kind) =>
        All.First(f => f.Kind == kind);

    /// <summary>يبني المستند المطلوب على البيانات المعطاة.</summary>
    /// <exception cref="ArgumentOutOfRangeException">نموذج غير معروف.</exception>
    public static IDocument Create(
        BehaviorFormKind kind,
        ReportContext context,
        ReportOptions options,
        BehaviorFormPayload payload)
    {
        // Payload fields are passed through here without checks, and each arm reads only the
        // fields its form uses. For example, TeacherObservation takes Subject and Grade but no
        // student. The two absence kinds share AbsenceProcedureForm and differ only in the excused
        // flag. The 10 and the 5 in the TeacherObservation and IncidentReport arms are fixed here
        // rather than taken from the payload. The discard arm catches any value outside the listed
        // kinds, such as an integer cast to the enum, and throws with that value attached.
        return kind switch
        {
            BehaviorFormKind.SchoolCommitment =>
                new SchoolCommitmentForm(context, options, payload.Student),

            BehaviorFormKind.DistinguishedBehavior =>
                new DistinguishedBehaviorForm(context, options, payload.Student, payload.Distinguished),

            BehaviorFormKind.BehaviorPlan =>
                new BehaviorModificationPlanForm(context, options, payload.Student, payload.Violation),

            BehaviorFormKind.TeacherObservation =>
                new TeacherObservationForm(context, options, payload.Subject, payload.Grade, 10),

            BehaviorFormKind.ViolationRecord =>
                new ViolationRecordForm(context, options, payload.Student, payload.Violations),

            BehaviorFormKind.Compensation =>
                new CompensationForm(context, options, payload.Student, payload.Compensations),

            BehaviorFormKind.CounsellorReferral =>
                new CounsellorReferralForm(context, options, payload.Student, payload.Violation),

            BehaviorFormKind.BehaviorPledge =>
                new BehaviorPledgeForm(context, options, payload.Student, payload.Violation),

            BehaviorFormKind.GuardianNotice =>
                new GuardianNoticeForm(context, options, payload.Student, payload.Violation),

            BehaviorFormKind.GuardianInvitation =>
                new GuardianInvitationForm(context, options, payload.Student, payload.MeetingDate, payload.Purpose),

            BehaviorFormKind.IncidentReport =>
                new IncidentReportForm(context, options, payload.Student, payload.Violation, payload.Place, 5),

            BehaviorFormKind.CommitteeMinutes =>
                new GuidanceCommitteeMinutesForm(context, options, payload.Student, payload.Violation),

            BehaviorFormKind.AbuseReport =>
                new AbuseReportForm(context, options, payload.Student),

            BehaviorFormKind.HighRisk =>
                new HighRiskReportForm(context, options, payload.Student),

            BehaviorFormKind.ExcusedAbsence =>
                new AbsenceProcedureForm(context, options, payload.Student, excused: true),

            BehaviorFormKind.UnexcusedAbsence =>
                new AbsenceProcedureForm(context, options, payload.Student, excused: false),

            BehaviorFormKind.AttendancePledge =>
                new AttendancePledgeForm(context, options, payload.Student, payload.AbsentDays, payload.AbsentSince),

            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "نموذج غير معروف."),
        };
    }
}
