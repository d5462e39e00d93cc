/*
 * Configures an HTTP SMS provider as one settings row: the send address, GET or POST, a form or
 * JSON body, credentials, sender, country code and quiet hours. SmsBodyFormat.FormFields has the
 * same value as Form, so both names store and compare as one value.
 */
namespace PriroNor.Domain.Entities;

public enum SmsHttpMethod
{
    Get,
    Post,
}

public enum SmsBodyFormat
{
    /// <summary>
    /// Form is 0, the default for a new settings row, and FormFields below aliases it.
    /// </summary>
    Form,
    Json,

    /// <summary>اسم صفحة الإعدادات لـ<see cref="Form"/>.</summary>
    FormFields = Form,
}

/// <summary>إعدادات مزوّد الرسائل — صف واحد (Id = 1).</summary>
public class SmsSettings
{
    public int Id { get; set; }
    public bool IsEnabled { get; set; }
    public string ProviderCode { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string? SendUrl { get; set; }
    public SmsHttpMethod Method { get; set; }
    public SmsBodyFormat BodyFormat { get; set; }
    public string? BodyTemplate { get; set; }

    /// <summary>ترويسة في كل سطر: «الاسم: القيمة».</summary>
    public string? Headers { get; set; }

    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SenderName { get; set; }
    public string? BalanceUrl { get; set; }
    /// <summary>
    /// New settings rows start with country code 966 unless it is changed.
    /// </summary>
    public string CountryCode { get; set; } = "966";
    public string? SuccessMarker { get; set; }
    public string? TestNumber { get; set; }
    public int QuietFromHour { get; set; }
    public int QuietToHour { get; set; }
    public string? LastBalance { get; set; }
    public DateTime? LastBalanceAtUtc { get; set; }
}
