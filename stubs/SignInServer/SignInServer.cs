// Stands in for the PriroNor sign-in server (an outside service, also the source of the licence).
// Listens on 127.0.0.1, authenticates the accounts in signin-server.json (salted PBKDF2-SHA256 hashes)
// and answers with their school; it grants no licensed school and no offline grace.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriroNor.Stubs.SignIn;

/// <summary>
/// The constructor starts listening at once and serves requests on a background loop until Dispose
/// closes the listener. Only POST /api/auth/sign-in gets an answer; every other request gets a 404
/// JSON error. The user name is trimmed and matched exactly. The password is checked by deriving 32
/// bytes with PBKDF2 (10,000 iterations) from the account's Base64 salt and comparing the Base64
/// result.
/// </summary>
public sealed class SignInServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly List<Account> _accounts;

    public SignInServer(int port, List<Account> accounts)
    {
        _accounts = accounts;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Starts on <paramref name="port"/> with the accounts of the signin-server.json beside the program.</summary>
    public static SignInServer Start(int? port = null)
    {
        var settings = JsonSerializer.Deserialize<Settings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "signin-server.json")), Json)!;
        return new SignInServer(port ?? settings.Port, settings.Accounts);
    }

    public static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--port");
        using var server = Start(i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : null);
        Console.WriteLine($"Sign-in stand-in listening on {server._listener.Prefixes.First()} (Ctrl+C stops it).");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            var (status, answer) = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/auth/sign-in"
                ? SignIn(context.Request)
                : (404, new { code = "NOT_FOUND", message = "لا توجد خدمة بهذا العنوان." });
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer, Json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private (int Status, object Answer) SignIn(HttpListenerRequest request)
    {
        Credentials? sent;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            try { sent = JsonSerializer.Deserialize<Credentials>(reader.ReadToEnd(), Json); }
            catch (JsonException) { sent = null; }
        }

        var account = _accounts.FirstOrDefault(a => a.UserName == sent?.UserName?.Trim());
        if (account is null || sent?.Password is null || Hash(sent.Password, account.Salt) != account.PasswordHash)
            return (401, new { code = "INVALID_CREDENTIALS", message = "الرقم الإحصائي للمدرسة أو كلمة المرور غير صحيحة." });

        return (200, new
        {
            schoolId = account.UserName,
            schoolName = account.SchoolName,
            userName = account.UserName,
            displayName = account.DisplayName,
            offlineGraceDays = 0,
            schools = Array.Empty<object>(),
        });
    }

    private static string Hash(string password, string salt)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 10_000, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(pbkdf2.GetBytes(32));
    }

    public sealed record Account(string UserName, string SchoolName, string? DisplayName, string Salt, string PasswordHash);

    private sealed record Settings(int Port, List<Account> Accounts);

    private sealed record Credentials(string? UserName, string? Password);
}
