namespace PriroNor.ApiClient.Contracts;

/// <summary>Body of <c>POST api/auth/sign-in</c>.</summary>
public sealed record SignInRequest(string UserName, string Password, string DeviceId, string AppVersion);

/// <summary>A school the licence covers, until its term ends.</summary>
public sealed record LicensedSchoolDto(string SchoolId, string? SchoolName, DateTime ExpiresAtUtc);

/// <summary>The server's answer to a good sign-in: the school, and the licence (schools, offline grace).</summary>
public sealed class SignInResponse
{
    public string SchoolId { get; set; } = "";
    public string? SchoolName { get; set; }
    public string UserName { get; set; } = "";
    public string? DisplayName { get; set; }
    public int OfflineGraceDays { get; set; }
    public List<LicensedSchoolDto> Schools { get; set; } = [];
}

/// <summary>The server's answer to a refused request.</summary>
public sealed record ApiError(string? Code, string? Message);
