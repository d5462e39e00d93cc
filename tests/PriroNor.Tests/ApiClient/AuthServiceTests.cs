/*
 * Signs in with AuthService against a SignInServer started on a free loopback port. Each test
 * builds its services with AddPriroNorApi, with Api:BaseUrl aimed at that port and a per-test temp
 * folder for data. The tests cover three cases: an online sign-in that trims the school number and
 * stores the session without the password; a refusal that carries the server's code and message;
 * and offline sign-in from the stored session, which is allowed only inside its grace days.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PriroNor.ApiClient;
using PriroNor.ApiClient.Session;
using PriroNor.Stubs.SignIn;
using Xunit;

namespace PriroNor.Tests.ApiClient;

public sealed class AuthServiceTests : IDisposable
{
    // The stand-in's demo account (stubs/SignInServer/signin-server.json).
    private const string School = "100200";
    private const string Password = "Noor@2026";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and no session
    /// file leaks between tests.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "prironor-auth-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Picked once per instance, so the server and the configured base URL always agree on the
    /// port.
    /// </summary>
    private readonly int _port = FreePort();

    public AuthServiceTests() => Directory.CreateDirectory(_data);

    /// <summary>
    /// Removes the folder and everything the services wrote into it, session.json included.
    /// </summary>
    public void Dispose() => Directory.Delete(_data, recursive: true);

    [Fact]
    public async Task Sign_in_through_the_server_gives_the_school_session_and_no_licence()
    {
        using var server = SignInServer.Start(_port);
        using var services = Services();
        var auth = services.GetRequiredService<AuthService>();

        // The school number is padded with spaces; the next assertions expect the session to hold
        // it trimmed.
        var result = await auth.SignInAsync($" {School} ", Password, DeviceIdentity.Get(_data), "test");

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal(School, result.Value.SchoolId);
        Assert.Equal("ابتدائية نور التجريبية", result.Value.SchoolName);
        Assert.False(result.Value.IsOffline);
        // A second resolution from the same provider exposes the very same session object, so the
        // signed-in session is shared through the provider.
        Assert.Same(result.Value, services.GetRequiredService<AuthService>().Current);
        // The server grants this account no licensed schools, so the list is empty at any moment.
        Assert.Empty(result.Value.AllSchools(DateTime.UtcNow));
        Assert.Equal(School, services.GetRequiredService<ISessionStore>().Load()!.UserName);
        // The plain password must not appear anywhere in the stored session file.
        Assert.DoesNotContain(Password, File.ReadAllText(Path.Combine(_data, "session.json")));
    }

    [Fact]
    public async Task A_wrong_password_is_refused_with_the_servers_message()
    {
        using var server = SignInServer.Start(_port);
        using var services = Services();
        var auth = services.GetRequiredService<AuthService>();

        var result = await auth.SignInAsync(School, "wrong", "device", "test");

        // Both the code and the message text are the server's, passed through unchanged.
        Assert.Equal("INVALID_CREDENTIALS", result.ErrorCode);
        Assert.Equal("الرقم الإحصائي للمدرسة أو كلمة المرور غير صحيحة.", result.Error);
        // A refused sign-in leaves no current session.
        Assert.Null(auth.Current);
    }

    [Fact]
    public async Task With_the_server_down_a_stored_session_signs_in_only_within_a_granted_grace()
    {
        // Signs in online once to leave a stored session, then disposes both the server and that
        // provider, so the sign-ins below find the server down.
        using (SignInServer.Start(_port))
        using (var online = Services())
            Assert.True((await online.GetRequiredService<AuthService>().SignInAsync(School, Password, "device", "test")).IsSuccess);

        using var services = Services();
        var auth = services.GetRequiredService<AuthService>();
        // The session as stored by the online sign-in allows no offline use.
        Assert.Equal("OFFLINE_NOT_ALLOWED", (await auth.SignInAsync(School, Password, "device", "test")).ErrorCode);

        var store = services.GetRequiredService<ISessionStore>();
        var session = store.Load()!;
        // Grants 7 grace days by editing the stored session directly.
        session.OfflineGraceDays = 7;
        store.Save(session);
        // Offline, a wrong password is still refused, so the stored session is checked against the
        // password.
        Assert.Equal("INVALID_CREDENTIALS", (await auth.SignInAsync(School, "wrong", "device", "test")).ErrorCode);
        var accepted = await auth.SignInAsync(School, Password, "device", "test");
        Assert.True(accepted.IsSuccess, accepted.Error);
        Assert.True(accepted.Value.IsOffline);
        // LastOnlineUtc was set moments ago by the online sign-in, so all 7 days remain.
        Assert.Equal(7, auth.OfflineDaysRemaining());

        // 8 days offline is past the 7-day grace, so the same session object, saved again, is
        // refused.
        session.LastOnlineUtc = DateTime.UtcNow.AddDays(-8);
        store.Save(session);
        Assert.Equal("OFFLINE_NOT_ALLOWED", (await auth.SignInAsync(School, Password, "device", "test")).ErrorCode);
    }

    /// <summary>
    /// Each call gives a fresh provider; providers share only the data folder and the port, so
    /// state passes between them only through files.
    /// </summary>
    private ServiceProvider Services()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Api:BaseUrl"] = $"http://127.0.0.1:{_port}/" })
            .Build();
        return new ServiceCollection().AddPriroNorApi(configuration, _data, "test").BuildServiceProvider();
    }

    /// <summary>
    /// Binding port 0 lets the operating system choose a free loopback port; the test reads it back
    /// and releases it for the server.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
