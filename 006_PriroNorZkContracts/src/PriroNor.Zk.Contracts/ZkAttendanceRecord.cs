/*
 * Holds one attendance punch as a JSON object, with each property bound to a fixed camelCase name
 * so renaming a C# property leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace PriroNor.Zk.Contracts;

public sealed class ZkAttendanceRecord
{
    [JsonPropertyName("userNumber")]
    public int UserNumber { get; set; }

    /// <summary>
    /// Has no offset field, so the Kind read back from JSON depends on whether the timestamp text
    /// carries Z or an offset.
    /// </summary>
    [JsonPropertyName("punchTime")]
    public DateTime PunchTime { get; set; }

    [JsonPropertyName("verifyMode")]
    public int VerifyMode { get; set; }

    [JsonPropertyName("inOutMode")]
    public int InOutMode { get; set; }

    [JsonPropertyName("workCode")]
    public int WorkCode { get; set; }
}
