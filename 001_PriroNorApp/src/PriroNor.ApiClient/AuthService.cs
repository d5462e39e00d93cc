/*
 * Signs in by posting the trimmed user name, password, device id and app version to the sign-in
 * server. A good answer becomes a UserSession that is saved through ISessionStore and exposed as
 * Current. Only a transport failure, HttpRequestException or TaskCanceledException (which includes
 * timeouts), falls back to SignInOffline. A server answer with an error status is returned as a
 * failure and is not tried offline. The offline path reloads the saved session and accepts it only
 * when the name matches, the password hashes to the stored value and the clock is inside the
 * stored grace.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PriroNor.ApiClient.Contracts;
using PriroNor.ApiClient.Session;
using PriroNor.Domain.Abstractions;

namespace PriroNor.ApiClient;

/// <summary>
/// Signs the school in against the sign-in server, which also grants the licence (licensed schools,
/// offline grace). Only when the server can't be reached, the stored session of the same school and
/// password is accepted, within the grace the server last granted.
/// </summary>
public sealed class AuthService(HttpClient http, ISessionStore store)
{
    private const string SignInPath = "api/auth/sign-in";

    /// <summary>
    /// PBKDF2 round count. Changing it makes every stored hash mismatch, so offline sign-in fails
    /// until the next online sign-in stores a new hash.
    /// </summary>
    private const int HashIterations = 10_000;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The session of the last successful sign-in.</summary>
    public UserSession? Current { get; private set; }

    public async Task<Result<UserSession>> SignInAsync(string userName, string password, string deviceId, string appVersion)
    {
        // The trimmed name is both sent and stored, so the offline check compares trimmed names.
        // The password is used as typed.
        userName = userName.Trim();
        var body = new StringContent(
            JsonSerializer.Serialize(new SignInRequest(userName, password, deviceId, appVersion), Json),
            Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            response = await http.PostAsync(SignInPath, body).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return SignInOffline(userName, password);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A body that isn't an ApiError gives null, so the message falls back to the
                // numeric status with code "HTTP".
                var error = TryRead<ApiError>(text);
                return Result<UserSession>.Failure(
                    error?.Message ?? $"ردّ خادم الدخول بالحالة {(int)response.StatusCode}.",
                    error?.Code ?? "HTTP");
            }

            var answer = TryRead<SignInResponse>(text);
            if (answer is null)
                return Result<UserSession>.Failure("ردّ خادم الدخول بما لا يُفهم.", "BAD_RESPONSE");

            // A fresh salt is made on each online sign-in, so the stored hash changes each time
            // even for the same password.
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            var session = new UserSession
            {
                SchoolId = answer.SchoolId,
                SchoolName = answer.SchoolName,
                UserName = userName,
                DisplayName = answer.DisplayName,
                Schools = answer.Schools,
                OfflineGraceDays = answer.OfflineGraceDays,
                LastOnlineUtc = DateTime.UtcNow,
                PasswordSalt = Convert.ToBase64String(salt),
                PasswordHash = Hash(password, salt),
            };
            // This replaces whatever session was saved before, so afterwards offline sign-in works
            // only for this user name.
            store.Save(session);
            Current = session;
            return Result<UserSession>.Success(session);
        }
    }

    /// <summary>Days of offline grace left for an offline session; null when signed in online.</summary>
    public int? OfflineDaysRemaining()
    {
        if (Current is not { IsOffline: true } session) return null;
        // Example: last online 5.3 days ago with a grace of 7 leaves 1.7 days, reported as 2. A
        // passed grace reports 0, never a negative number.
        var left = session.LastOnlineUtc.AddDays(session.OfflineGraceDays) - DateTime.UtcNow;
        return Math.Max(0, (int)Math.Ceiling(left.TotalDays));
    }

    private Result<UserSession> SignInOffline(string userName, string password)
    {
        var stored = store.Load();
        if (stored?.PasswordSalt is null || stored.UserName != userName)
            return Result<UserSession>.Failure(
                "تعذّر الاتصال بخادم الدخول، ولا توجد جلسة محفوظة لهذه المدرسة على هذا الجهاز.", "SERVER_UNREACHABLE");

        if (Hash(password, Convert.FromBase64String(stored.PasswordSalt)) != stored.PasswordHash)
            return Result<UserSession>.Failure("كلمة المرور لا تطابق آخر دخول محفوظ لهذه المدرسة.", "INVALID_CREDENTIALS");

        var now = DateTime.UtcNow;
        // A clock earlier than the last online time is refused too. With a grace of 7, a session
        // last online 7 or more days ago is refused, and a grace of 0 never allows offline work.
        if (now < stored.LastOnlineUtc || now >= stored.LastOnlineUtc.AddDays(stored.OfflineGraceDays))
            return Result<UserSession>.Failure(
                "تعذّر الاتصال بخادم الدخول، والرخصة لا تسمح بالعمل دون اتصال الآن. اتصل بالإنترنت وأعد المحاولة.",
                "OFFLINE_NOT_ALLOWED");

        // The flag is set only on the loaded object and is not saved back. OfflineDaysRemaining
        // keys on it.
        stored.IsOffline = true;
        Current = stored;
        return Result<UserSession>.Success(stored);
    }

    private static string Hash(string password, byte[] salt)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, HashIterations, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(pbkdf2.GetBytes(32));
    }

    private static T? TryRead<T>(string text) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(text, Json); }
        catch (JsonException) { return null; }
    }
}
