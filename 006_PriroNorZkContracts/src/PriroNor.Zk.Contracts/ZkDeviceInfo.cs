/*
 * JSON connection settings for one ZK device: address, port defaulting to 4370, machine number
 * defaulting to 1, and an optional comm key.
 */
using System.Text.Json.Serialization;

namespace PriroNor.Zk.Contracts;

public sealed class ZkDeviceInfo
{
    [JsonPropertyName("ipAddress")]
    public string IpAddress { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 4370;

    [JsonPropertyName("machineNumber")]
    public int MachineNumber { get; set; } = 1;

    [JsonPropertyName("commKey")]
    public string? CommKey { get; set; }
}
