using System.Security.Cryptography;
using System.Text;

namespace PriroNor.Data.Security;

public interface IDatabaseKeyProvider
{
    /// <summary>مفتاح قاعدة بيانات المدرسة: 32 بايتاً بصيغة ست عشرية.</summary>
    string GetKey(string schoolId);
}

/// <summary>
/// يشتق مفتاح كل مدرسة من سرّ التطبيق وملحٍ عشوائي يُحفظ في مجلد البيانات أول مرة:
/// السرّ واحد في كل نسخة من البرنامج، فالملح يجعل المفتاح خاصاً بهذا الجهاز.
/// فقد الملح يعني فقد المفتاح.
/// </summary>
public sealed class DatabaseKeyProvider : IDatabaseKeyProvider
{
    private const int Iterations = 100_000;
    private readonly string _appSecret;
    private readonly string _saltPath;

    public DatabaseKeyProvider(string appSecret, string dataDirectory)
    {
        _appSecret = appSecret;
        _saltPath = Path.Combine(dataDirectory, "database.salt");
    }

    public string GetKey(string schoolId)
    {
        var salt = LoadOrCreateSalt().Concat(Encoding.UTF8.GetBytes(schoolId)).ToArray();
        using var kdf = new Rfc2898DeriveBytes(_appSecret, salt, Iterations, HashAlgorithmName.SHA256);
        return string.Concat(kdf.GetBytes(32).Select(b => b.ToString("X2")));
    }

    private byte[] LoadOrCreateSalt()
    {
        if (File.Exists(_saltPath))
            return File.ReadAllBytes(_saltPath);
        var salt = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(salt);
        Directory.CreateDirectory(Path.GetDirectoryName(_saltPath)!);
        File.WriteAllBytes(_saltPath, salt);
        return salt;
    }
}
