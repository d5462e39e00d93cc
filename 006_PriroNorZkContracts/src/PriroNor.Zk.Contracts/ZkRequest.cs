/*
 * Builds a command request as JSON; each new instance starts with ZkProtocol.Version and a fresh
 * id, so callers set only the command, device and options.
 */
using System.Text.Json.Serialization;

namespace PriroNor.Zk.Contracts;

public sealed class ZkRequest
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = ZkProtocol.Version;

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens; a new id is made even when deserializing and
    /// is kept only if the JSON has no id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("command")]
    public ZkCommand Command { get; set; }

    [JsonPropertyName("device")]
    public ZkDeviceInfo Device { get; set; }

    [JsonPropertyName("since")]
    public DateTime? Since { get; set; }

    [JsonPropertyName("clearAfterFetch")]
    public bool ClearAfterFetch { get; set; }
}
