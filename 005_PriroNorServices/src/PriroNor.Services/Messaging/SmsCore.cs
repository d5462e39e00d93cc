/*
 * Holds the fixed catalogue of SMS provider presets and default message templates, along with the
 * token record for one message and the row record for the message log. Find looks a preset up by
 * its code, and Apply copies that preset's connection fields onto a settings entity. The first
 * preset, the custom one, is both the blank starting point and the fallback for any unknown code.
 * Template bodies carry brace placeholders such as {school}, {student} and {days}, and SmsTokens
 * holds the string values for one message.
 */
namespace PriroNor.Services.Messaging;

/// <summary>
/// قالب جاهز لمزوّد رسائل معروف. يملأ المدخلات بقيم ابتدائية؛ ومع ذلك
/// رابطه قابل للتعديل لأن مزوّدي الشركات يختلفون.
/// </summary>
public sealed record SmsProviderPreset(
    string Code,
    string Name,
    string SendUrl,
    Domain.Entities.SmsHttpMethod Method,
    Domain.Entities.SmsBodyFormat BodyFormat,
    string? BodyTemplate,
    string? Headers,
    string? BalanceUrl,
    string? SuccessMarker,
    string Note)
{
    /// <summary>
    /// Makes any string conversion of a preset yield just its display name, instead of the listing
    /// of every member that a record prints by default.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// The order of All matters: index 0 must stay the custom preset, because Find returns All[0]
/// whenever no code matches.
/// </summary>
public static class SmsProviderPresets
{
    /// <summary>رمز القالب المخصّص الذي يُدخل فيه المستخدم إعدادات مزوّده.</summary>
    public const string CustomCode = "custom";

    /// <summary>
    /// القوالب. الأنماط العامة تغطّي أشيع طرق مزوّدي الرسائل النصية:
    /// رابط فيه القيم (GET) أو رابط يستقبل القيم في جسمه (POST).
    /// </summary>
    public static readonly IReadOnlyList<SmsProviderPreset> All =
    [
        new(CustomCode, "مخصّص (أدخل إعدادات مزوّدك)", "", Domain.Entities.SmsHttpMethod.Get,
            Domain.Entities.SmsBodyFormat.Form, null, null, null, null,
            "انسخ رابط الإرسال من توثيق المزوّد، وضع مكان القيم العناصر النائبة: " +
            "{user} {pass} {sender} {to} {msg}."),

        new("generic.get", "مزوّد عام — طلب GET",
            "https://example.com/api/sendsms?user={user}&pass={pass}&to={to}&message={msg}&sender={sender}",
            Domain.Entities.SmsHttpMethod.Get, Domain.Entities.SmsBodyFormat.Form,
            null, null, "https://example.com/api/balance?user={user}&pass={pass}", null,
            "أشيع نمط لدى المزوّدين المحليين: كل القيم في الرابط. استبدل المضيف والمسار "
            + "وأسماء الحقول بما في توثيق مزوّدك."),

        new("generic.post.form", "مزوّد عام — طلب POST بحقول نموذج",
            "https://example.com/api/sendsms", Domain.Entities.SmsHttpMethod.Post,
            Domain.Entities.SmsBodyFormat.Form,
            "user={user}&pass={pass}&to={to}&message={msg}&sender={sender}",
            null, null, null,
            "القيم تُرسل في جسم الطلب بصيغة application/x-www-form-urlencoded."),

        new("generic.post.json", "مزوّد عام — طلب POST بصيغة JSON",
            "https://example.com/api/v1/messages", Domain.Entities.SmsHttpMethod.Post,
            Domain.Entities.SmsBodyFormat.Json,
            "{\"sender\":\"{sender}\",\"recipients\":[\"{to}\"],\"body\":\"{msg}\"}",
            "Authorization: Bearer {pass}", null, null,
            "للمزوّدين الذين يستخدمون مفتاح واجهة في الترويسة. ضع المفتاح في خانة "
            + "«كلمة المرور / مفتاح الواجهة»."),

        new("whatsapp.gateway", "بوّابة واتساب (طلب POST بصيغة JSON)",
            "https://example.com/api/send", Domain.Entities.SmsHttpMethod.Post,
            Domain.Entities.SmsBodyFormat.Json,
            "{\"token\":\"{pass}\",\"phone\":\"{to}\",\"message\":\"{msg}\"}",
            null, null, null,
            "بعض المدارس تستخدم بوّابة واتساب بدل الرسائل النصية. الآلية نفسها: رابط وقالب جسم."),
    ];

    /// <summary>
    /// Codes are compared with case-sensitive ordinal equality, and an empty, null or unknown code
    /// falls back to the custom preset. For example, Find("GENERIC.GET") returns the custom preset,
    /// whose SendUrl is empty, not the generic GET preset.
    /// </summary>
    public static SmsProviderPreset Find(string code) =>
        All.FirstOrDefault(p => p.Code == code) ?? All[0];

    /// <summary>
    /// Overwrites each provider field unconditionally, nulls included, and leaves any other
    /// settings members untouched.
    /// </summary>
    public static void Apply(Domain.Entities.SmsSettings settings, SmsProviderPreset preset)
    {
        // Storing the code lets a later Find call recover this same preset, as long as the code
        // still exists in All.
        settings.ProviderCode = preset.Code;
        settings.ProviderName = preset.Name;
        // Applying the custom preset sets SendUrl to an empty string, so the user has to enter a
        // URL before the settings can send anything.
        settings.SendUrl = preset.SendUrl;
        settings.Method = preset.Method;
        settings.BodyFormat = preset.BodyFormat;
        // For GET presets BodyTemplate is null, and it replaces any body left over from a POST
        // preset that was applied earlier.
        settings.BodyTemplate = preset.BodyTemplate;
        settings.Headers = preset.Headers;
        settings.BalanceUrl = preset.BalanceUrl;
        settings.SuccessMarker = preset.SuccessMarker;
    }
}

/// <summary>
/// القوالب الجاهزة الخمسة: مخالفة، دعوة ولي أمر، تنبيه غياب، شكر على
/// سلوك متميّز، ورسالة عامة.
/// </summary>
public static class SmsDefaultTemplates
{
    /// <summary>رموز القوالب الجاهزة.</summary>
    public const string Violation = "violation";
    public const string Invitation = "invitation";
    public const string Absence = "absence";
    public const string Distinguished = "distinguished";
    /// <summary>
    /// The General body is just "{school}: {msg}", so the Message token supplies the whole text
    /// after the school name.
    /// </summary>
    public const string General = "general";

    /// <summary>الرمز والاسم والنص والترتيب لكل قالب.</summary>
    public static readonly (string Code, string Name, string Body, int Order)[] All =
    [
        (Violation, "إشعار بمخالفة سلوكية",
            "{school}: نُشعركم بأن الطالب {student} ({grade}) سُجّلت عليه مخالفة سلوكية من "
            + "{degree} بتاريخ {date}. نأمل مراجعة المدرسة.", 1),

        (Invitation, "دعوة وليّ أمر",
            "{school}: نأمل حضوركم لمقابلة إدارة المدرسة بخصوص الطالب {student} ({grade}) "
            + "يوم {date}. شاكرين تعاونكم.", 2),

        (Absence, "تنبيه غياب",
            "{school}: تغيّب الطالب {student} ({grade}) عن الدراسة {days} أيام. "
            + "نأمل متابعة حضوره والتواصل مع المدرسة.", 3),

        (Distinguished, "شكر على سلوك متميّز",
            "{school}: نشكركم على متابعتكم. سجّلنا للطالب {student} ({grade}) سلوكاً متميّزاً "
            + "أُضيفت له درجات في مادة السلوك.", 4),

        (General, "رسالة عامة",
            "{school}: {msg}", 5),
    ];
}

/// <summary>قيم عناصر القالب لرسالة واحدة. العنصر يُستبدل بقيمته عند بناء الرسالة.</summary>
public sealed record SmsTokens
{
    /// <summary>
    /// Every token defaults to an empty string rather than null, so a record built with only some
    /// values set still holds a non-null string for each property.
    /// </summary>
    public string Student { get; init; } = "";
    public string Guardian { get; init; } = "";
    public string Grade { get; init; } = "";
    public string Classroom { get; init; } = "";
    public string School { get; init; } = "";
    public string Degree { get; init; } = "";
    public string Violation { get; init; } = "";
    public string Action { get; init; } = "";
    public string Deduction { get; init; } = "";
    public string Date { get; init; } = "";
    /// <summary>
    /// Days is a string rather than a number, so whoever builds the tokens formats the count that
    /// fills {days} in the absence template.
    /// </summary>
    public string Days { get; init; } = "";
    /// <summary>
    /// Message feeds the {msg} placeholder, which appears only in the General template among the
    /// defaults.
    /// </summary>
    public string Message { get; init; } = "";
}

/// <summary>
/// صفّ في شاشة سجلّ الرسائل.
/// </summary>
public sealed record SmsLogRow(
    long Id,
    DateTime? SentAtUtc,
    string StudentName,
    string PhoneNumber,
    string Body,
    Domain.Entities.SmsStatus Status,
    string? ProviderResponse,
    string? TemplateCode);
