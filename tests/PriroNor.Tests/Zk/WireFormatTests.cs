/*
 * Checks that bridge requests and responses round-trip through System.Text.Json as single lines,
 * using the same options as both ends. The request keeps its id, protocol version, command, device
 * and options. The response keeps its id, records, and device status or error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroNor.Zk.Contracts;
using Xunit;

namespace PriroNor.Tests.Zk;

public class WireFormatTests
{
    // The options both ends of the pipe use (the bridge's Program and the app's client).
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [Fact]
    public void Request_and_response_survive_one_json_line_each_way()
    {
        var request = new ZkRequest
        {
            Command = ZkCommand.FetchAttendance,
            Device = new ZkDeviceInfo { IpAddress = "127.0.0.1", Port = 4370, MachineNumber = 2, CommKey = "123" },
            Since = new DateTime(2026, 9, 1, 7, 0, 0),
            ClearAfterFetch = true,
        };
        // Without indentation the JSON has no line breaks, so each message fits on one line of the
        // pipe.
        var line = JsonSerializer.Serialize(request, Options);
        Assert.DoesNotContain('\n', line);
        // These options set no naming policy, so camel-case names such as ipAddress must come from
        // the contract types themselves.
        Assert.Contains("\"ipAddress\":\"127.0.0.1\"", line);
        // The command is written as its number, since no enum converter is configured.
        Assert.Contains("\"command\":2", line);

        var back = JsonSerializer.Deserialize<ZkRequest>(line, Options)!;
        // Id and Version are not set in the initializer, so their defaults must survive the round
        // trip.
        Assert.Equal(request.Id, back.Id);
        Assert.Equal(ZkProtocol.Version, back.Version);
        Assert.Equal(ZkCommand.FetchAttendance, back.Command);
        Assert.Equal("123", back.Device.CommKey);
        Assert.Equal(2, back.Device.MachineNumber);
        Assert.Equal(request.Since, back.Since);
        Assert.True(back.ClearAfterFetch);

        var response = ZkResponse.Ok(back.Id);
        response.Records.Add(new ZkAttendanceRecord { UserNumber = 7, PunchTime = new DateTime(2026, 9, 1, 7, 5, 0), VerifyMode = 1 });
        response.DeviceStatus = new ZkDeviceStatus { SerialNumber = "SN1", RecordCount = 1 };
        var echoed = JsonSerializer.Deserialize<ZkResponse>(JsonSerializer.Serialize(response, Options), Options)!;
        Assert.True(echoed.Success);
        Assert.Equal(request.Id, echoed.Id);
        Assert.Equal(7, Assert.Single(echoed.Records).UserNumber);
        // Users comes back as an empty list, not null, even though no users were added.
        Assert.Empty(echoed.Users);
        Assert.Equal("SN1", echoed.DeviceStatus!.SerialNumber);

        // A failure keeps its message and code through serialisation, while null fields are left
        // out when written.
        var failed = JsonSerializer.Deserialize<ZkResponse>(
            JsonSerializer.Serialize(ZkResponse.Fail("x", "تعذّر الاتصال", "DEVICE_ERROR"), Options), Options)!;
        Assert.False(failed.Success);
        Assert.Equal("DEVICE_ERROR", failed.ErrorCode);
        Assert.Equal("تعذّر الاتصال", failed.Error);
    }
}
