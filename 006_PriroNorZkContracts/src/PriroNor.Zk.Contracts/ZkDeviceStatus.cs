/*
 * Carries a device status snapshot as JSON; the text fields and DeviceTime are nullable and stay
 * null when absent, while the counts read as zero when missing.
 */
using System.Text.Json.Serialization;

namespace PriroNor.Zk.Contracts;

public sealed class ZkDeviceStatus
{
    [JsonPropertyName("serialNumber")]
    public string? SerialNumber { get; set; }

    [JsonPropertyName("firmware")]
    public string? Firmware { get; set; }

    /// <summary>
    /// Nullable, so a missing or null deviceTime stays null instead of becoming DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("deviceTime")]
    public DateTime? DeviceTime { get; set; }

    [JsonPropertyName("userCount")]
    public int UserCount { get; set; }

    [JsonPropertyName("recordCount")]
    public int RecordCount { get; set; }

    [JsonPropertyName("fingerCount")]
    public int FingerCount { get; set; }

    [JsonPropertyName("capacityWarning")]
    public string? CapacityWarning { get; set; }
}
