namespace PriroNor.Reports.Documents.Behavior;

/// <summary>The seventeen behaviour and attendance forms, numbered as the regulation lists them.</summary>
public enum BehaviorFormKind
{
    SchoolCommitment = 1,
    DistinguishedBehavior,
    BehaviorPlan,
    TeacherObservation,
    ViolationRecord,
    Compensation,
    CounsellorReferral,
    BehaviorPledge,
    GuardianNotice,
    GuardianInvitation,
    IncidentReport,
    CommitteeMinutes,
    AbuseReport,
    HighRisk,
    ExcusedAbsence,
    UnexcusedAbsence,
    AttendancePledge,

    // The forms page's names for the same forms.
    MeetingRequest = GuardianInvitation,
    ConfiscationReceipt = IncidentReport,
    PabQuestions = TeacherObservation,
    AbsentStudentLetter = AttendancePledge,
    IncidentMinutes = ViolationRecord,
    DisciplinaryCommitteeLetter = CommitteeMinutes,
}

/// <summary>How closely a form is held.</summary>
public enum FormSecrecy
{
    None,
    Confidential,
    HighlyConfidential,

    /// <summary>The forms page's name for «سرّي للغاية».</summary>
    Restricted = HighlyConfidential,
}
