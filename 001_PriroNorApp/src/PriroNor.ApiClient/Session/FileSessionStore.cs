using System.Text.Json;

namespace PriroNor.ApiClient.Session;

/// <summary>Keeps the remembered session as a JSON file in the data folder.</summary>
public sealed class FileSessionStore(string path) : ISessionStore
{
    public UserSession? Load()
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<UserSession>(File.ReadAllText(path)); }
        catch (JsonException) { return null; }
    }

    public void Save(UserSession session) => File.WriteAllText(path, JsonSerializer.Serialize(session));

    public void Clear() => File.Delete(path);
}
