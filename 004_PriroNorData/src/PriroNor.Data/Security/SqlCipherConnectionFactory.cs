using System.Data;
using Microsoft.Data.Sqlite;

namespace PriroNor.Data.Security;

/// <summary>
/// اتصالات SQLCipher: مزوّد "sqlite3" في SQLitePCLRaw يُوجَّه إلى libsqlcipher بملف dllmap بجانبه،
/// ويُرسَل المفتاح بعد كل فتح قبل أي قراءة.
/// </summary>
public static class SqlCipherConnectionFactory
{
    private static readonly object Gate = new();
    private static bool _initialized;

    /// <summary>يضبط المزوّد مرة واحدة ويتحقق أن المكتبة المحمّلة هي SQLCipher، لا SQLite بلا تشفير.</summary>
    public static void Initialize()
    {
        lock (Gate)
        {
            if (_initialized) return;
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
            using var probe = new SqliteConnection("Data Source=:memory:");
            probe.Open();
            using var command = probe.CreateCommand();
            command.CommandText = "PRAGMA cipher_version;";
            if (command.ExecuteScalar() is not string { Length: > 0 })
                throw new InvalidOperationException("مكتبة التشفير SQLCipher غير متاحة — ثبّت libsqlcipher.");
            _initialized = true;
        }
    }

    /// <summary>اتصال بالملف يُفتح بالمفتاح الخام (ست عشري) ويُفعّل المفاتيح الأجنبية.</summary>
    public static SqliteConnection Create(string path, string hexKey)
    {
        Initialize();
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        connection.StateChange += (_, e) =>
        {
            if (e.CurrentState != ConnectionState.Open) return;
            using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA key = \"x'{hexKey}'\"; PRAGMA foreign_keys = ON;";
            command.ExecuteNonQuery();
        };
        return connection;
    }
}
