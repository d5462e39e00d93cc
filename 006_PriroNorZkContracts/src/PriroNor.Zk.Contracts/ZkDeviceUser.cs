/*
 * One user held on a device, as carried in JSON: number, optional name and card number, a raw
 * integer privilege, and an enabled flag.
 */
using System.Text.Json.Serialization;

namespace PriroNor.Zk.Contracts;

public sealed class ZkDeviceUser
{
    [JsonPropertyName("userNumber")]
    public int UserNumber { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("privilege")]
    public int Privilege { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("cardNumber")]
    public string? CardNumber { get; set; }
}
