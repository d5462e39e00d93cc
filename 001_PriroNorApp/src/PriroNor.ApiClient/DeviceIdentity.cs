namespace PriroNor.ApiClient;

/// <summary>A stable id of this installation, kept in the data folder and sent with each sign-in.</summary>
public static class DeviceIdentity
{
    public static string Get(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "device.id");
        var id = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        if (id.Length > 0) return id;

        id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(path, id);
        return id;
    }
}
