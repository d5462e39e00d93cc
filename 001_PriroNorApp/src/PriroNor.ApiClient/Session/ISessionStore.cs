namespace PriroNor.ApiClient.Session;

/// <summary>The session remembered on this device.</summary>
public interface ISessionStore
{
    UserSession? Load();

    void Save(UserSession session);

    void Clear();
}
