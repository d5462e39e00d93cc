/*
 * Reply envelope for a device request, carried in JSON: the id given to Ok or Fail, a success
 * flag, message and error fields, elapsed time, optional device status, and record and user lists
 * that start empty rather than null.
 */
using System.Text.Json.Serialization;

namespace PriroNor.Zk.Contracts;

public sealed class ZkResponse
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("elapsedMilliseconds")]
    public long ElapsedMilliseconds { get; set; }

    [JsonPropertyName("deviceStatus")]
    public ZkDeviceStatus? DeviceStatus { get; set; }

    [JsonPropertyName("records")]
    public List<ZkAttendanceRecord> Records { get; set; } = new();

    [JsonPropertyName("users")]
    public List<ZkDeviceUser> Users { get; set; } = new();

    public static ZkResponse Ok(string id) => new() { Id = id, Success = true };

    /// <summary>
    /// Fail puts the text in Error, not Message, and leaves both lists empty.
    /// </summary>
    public static ZkResponse Fail(string id, string message, string errorCode) =>
        new() { Id = id, Success = false, Error = message, ErrorCode = errorCode };
}
