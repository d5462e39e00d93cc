/*
 * A titled SMS body template with an enable flag; the context indexes Code uniquely, so no two
 * templates can share a code.
 */
namespace PriroNor.Domain.Entities;

public class SmsTemplate
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
}
