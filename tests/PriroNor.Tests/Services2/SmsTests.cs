/*
 * Sends SMS through a local HTTP gateway server that records what it receives, checking phone
 * number normalisation, the message log and error codes, test sends from unsaved settings, and
 * balance queries. Each test instance starts its own gateway on a free loopback port, with one
 * account and a balance of 10. Settings built from provider presets are pointed at that gateway.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using PriroNor.Domain.Entities;
using PriroNor.Services.Messaging;
using PriroNor.Stubs.SmsGateway;
using PriroNor.Tests.Services;
using Xunit;

namespace PriroNor.Tests.Services2;

public sealed class SmsTests : IDisposable
{
    private readonly SmsGatewayServer _gateway = new(FreePort(), "school", "secret", balance: 10);
    private readonly HttpClient _http = new();

    public SmsTests() => _gateway.Start();

    public void Dispose()
    {
        _http.Dispose();
        _gateway.Dispose();
    }

    [Fact]
    public async Task A_guardian_sms_through_the_gateway_is_logged_as_sent_and_a_gateway_error_as_failed()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        // This reuses the behaviour tests' helper, so log rows can be joined to a named student.
        var student = await BehaviorTests.AddStudentAsync(db, "سالم محمد");
        var service = new SmsService(db, _http);
        Assert.True((await service.SaveSettingsAsync(Settings("generic.post.form"))).IsSuccess);
        await service.SeedTemplatesAsync();
        var template = (await service.GetTemplatesAsync()).Single(t => t.Code == SmsDefaultTemplates.Violation);
        var text = SmsService.Render(template.Body, new SmsTokens { School = "متوسطة الاختبار", Student = "سالم محمد", Date = "1448/03/22" });

        // The local number 0501234567 reaches the gateway as 966501234567, while the gateway
        // rejects 12345.
        var sent = await service.SendAsync("0501234567", text, student, null, SmsDefaultTemplates.Violation);
        var failed = await service.SendAsync("12345", text, student, null, SmsDefaultTemplates.Violation);

        Assert.True(sent.IsSuccess);
        Assert.Equal("SEND_FAILED", failed.ErrorCode);
        var received = Assert.Single(_gateway.Received);
        Assert.Equal(("966501234567", text), (received.To, received.Text));
        var log = await service.GetLogAsync();
        // The log lists newest first, so the failed send comes before the sent one.
        Assert.Equal((2, SmsStatus.Failed, SmsStatus.Sent), (log.Count, log[0].Status, log[1].Status));
        Assert.Equal("OK:" + received.Id, log[1].ProviderResponse);
        // The failed row keeps the gateway's HTTP 400 response.
        Assert.Contains("400", log[0].ProviderResponse);
        Assert.All(log, r => Assert.Equal("سالم محمد", r.StudentName));
    }

    [Fact]
    public async Task Test_message_and_balance_go_through_the_unsaved_draft()
    {
        using var env = await ServiceDb.OpenAsync();
        using var db = env.Context();
        var service = new SmsService(db, _http);
        var json = Settings("generic.post.json");
        // The JSON preset's success check looks for the quoted OK in the response body.
        json.SuccessMarker = "\"OK\"";

        // The Arabic-Indic digits are normalised, so this number arrives as 966500000001.
        var test = await service.SendTestAsync(json, "٠٥٠٠٠٠٠٠٠١");
        json.Password = "wrong";
        // With a wrong password the gateway refuses the request, which is reported as HTTP, and
        // nothing more is received.
        var refused = await service.SendTestAsync(json, null);

        Assert.True(test.IsSuccess, test.Error);
        Assert.Equal("HTTP", refused.ErrorCode);
        Assert.Equal(("966500000001", "/api/v1/messages"), (_gateway.Received.Single().To, _gateway.Received.Single().Path));

        // One message was delivered, so the balance of 10 now reads 9, and that result is also
        // stored as the last balance.
        var balance = await service.CheckBalanceAsync(Settings("generic.get"));
        Assert.Equal("balance=9", balance.Value);
        Assert.Equal("balance=9", (await service.GetSettingsAsync()).LastBalance);
        // Both test sends, the accepted one and the refused one, are logged under the template
        // code test.
        Assert.Equal(2, (await service.GetLogAsync()).Count(r => r.TemplateCode == "test"));
    }

    private SmsSettings Settings(string preset) => Settings(preset, _gateway);

    /// <summary>Settings for the stand-in gateway's account, its URLs taken from a provider preset.</summary>
    internal static SmsSettings Settings(string preset, SmsGatewayServer gateway)
    {
        // The named preset is applied first, then its fixed host prefix is swapped for the
        // gateway's base address. A preset without a balance URL leaves BalanceUrl null.
        var settings = new SmsSettings
        {
            IsEnabled = true, Username = "school", Password = "secret", SenderName = "Madrasa", TestNumber = "0500000009",
        };
        SmsProviderPresets.Apply(settings, SmsProviderPresets.Find(preset));
        settings.SendUrl = settings.SendUrl!.Replace("https://example.com/", gateway.BaseAddress.ToString());
        settings.BalanceUrl = settings.BalanceUrl?.Replace("https://example.com/", gateway.BaseAddress.ToString());
        return settings;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is read back and then
    /// released for the gateway.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
