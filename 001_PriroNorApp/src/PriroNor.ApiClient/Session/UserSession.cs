using PriroNor.ApiClient.Contracts;

namespace PriroNor.ApiClient.Session;

/// <summary>
/// The signed-in school and its licence as the server last granted it. Stored on this device
/// (with a salted hash of the password, never the password) for offline sign-in within the grace.
/// </summary>
public sealed class UserSession
{
    public string SchoolId { get; set; } = "";
    public string? SchoolName { get; set; }
    public string UserName { get; set; } = "";
    public string? DisplayName { get; set; }
    public bool IsOffline { get; set; }
    public List<LicensedSchoolDto> Schools { get; set; } = [];
    public int OfflineGraceDays { get; set; }
    public DateTime LastOnlineUtc { get; set; }
    public string? PasswordSalt { get; set; }
    public string? PasswordHash { get; set; }

    /// <summary>The licensed schools whose term has not passed at <paramref name="utcNow"/>.</summary>
    public IEnumerable<LicensedSchoolDto> AllSchools(DateTime utcNow) =>
        Schools.Where(s => s.ExpiresAtUtc > utcNow);
}
