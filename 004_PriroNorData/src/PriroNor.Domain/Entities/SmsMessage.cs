/*
 * Holds one outgoing SMS and its delivery state; Status starts at Pending as the enum default. The
 * message may point to a student and, by ID only, to a violation, while the provider response and
 * send time stay null until filled.
 */
namespace PriroNor.Domain.Entities;

public enum SmsStatus
{
    Pending,
    Sent,
    Failed,
}

/// <summary>رسالة أُرسلت أو حوولت، مع ردّ المزوّد.</summary>
public class SmsMessage
{
    public long Id { get; set; }
    public int? StudentId { get; set; }
    public Student? Student { get; set; }
    public long? ViolationId { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? TemplateCode { get; set; }
    public SmsStatus Status { get; set; }
    public string? ProviderResponse { get; set; }
    public DateTime? SentAtUtc { get; set; }
}
