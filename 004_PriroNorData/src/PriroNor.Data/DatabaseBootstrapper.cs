/*
 * Opens the school's encrypted SQLite file with a key from the key provider and migrates its
 * schema. Only after that does it keep the key, which every later context and backup needs. A key
 * that does not open the file is reported apart from other failures, and the path is remembered so
 * SetAsideUnreadableDatabase can rename the file and its sidecar files. InitializeAsync must
 * succeed before CreateContext or BackupAsync can be used.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.Extensions.Logging;
using PriroNor.Data.Security;
using PriroNor.Domain.Abstractions;

namespace PriroNor.Data;

/// <summary>
/// يفتح قاعدة بيانات المدرسة المشفّرة بمفتاحها (أو ينشئها) ويحدّث مخططها بالترحيلات،
/// ثم يصنع السياقات لبقية البرنامج.
/// </summary>
public sealed class DatabaseBootstrapper
{
    /// <summary>SQLITE_NOTADB: ما يردّه SQLCipher حين لا يفكّ المفتاح الملف.</summary>
    private const int NotADatabase = 26;

    private readonly IDatabaseKeyProvider _keys;
    private readonly string _dbPath;
    private readonly ILogger<DatabaseBootstrapper> _logger;
    /// <summary>
    /// Stays null until InitializeAsync succeeds. It is the single flag behind IsInitialized and
    /// behind the guards in CreateContext and BackupAsync.
    /// </summary>
    private string? _key;

    public DatabaseBootstrapper(IDatabaseKeyProvider keys, string dbPath, ILogger<DatabaseBootstrapper> logger)
    {
        _keys = keys;
        _dbPath = dbPath;
        _logger = logger;
    }

    public bool IsInitialized => _key is not null;

    /// <summary>مسار الملف الذي لم يُفتح بالمفتاح في آخر تهيئة، وإلا null.</summary>
    public string? UnreadableDatabasePath { get; private set; }

    public async Task<Result> InitializeAsync(string schoolId)
    {
        // Cleared first, so a failed retry leaves the instance uninitialized instead of holding a
        // key from an earlier school.
        _key = null;
        UnreadableDatabasePath = null;
        try
        {
            var key = _keys.GetKey(schoolId);
            // GetFullPath resolves a relative path so its folder can be found and created before
            // the file is opened.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbPath))!);
            using (var db = CreateContext(key))
                await db.Database.MigrateAsync();
            // Stored only after migration succeeds, so a key that failed to open the file is never
            // kept.
            _key = key;
            _logger.LogInformation("فُتحت قاعدة البيانات {Path}.", _dbPath);
            return Result.Success();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == NotADatabase)
        {
            // Set only in the key-mismatch case; other failures leave it null.
            UnreadableDatabasePath = _dbPath;
            _logger.LogWarning(ex, "قاعدة البيانات {Path} لا تُفتح بمفتاح المدرسة {School}.", _dbPath, schoolId);
            return Result.Failure(
                "تعذّر فتح قاعدة البيانات الموجودة على هذا الجهاز بمفتاح هذه المدرسة — " +
                "ربما فُقد مفتاحها، أو استُعيدت نسخة تخصّ مدرسة أخرى.",
                "DB_KEY_MISMATCH");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "فشلت تهيئة قاعدة البيانات {Path}.", _dbPath);
            return Result.Failure("تعذّر فتح قاعدة البيانات: " + ex.Message);
        }
    }

    /// <summary>ينقل الملف المتعذّر وملفاته الملحقة جانباً باسم جديد — لا يحذف شيئاً.</summary>
    public Result SetAsideUnreadableDatabase()
    {
        var path = UnreadableDatabasePath;
        if (path is null)
            return Result.Failure("لا توجد قاعدة بيانات متعذّرة لنقلها.");
        try
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The empty suffix moves the main file; the other suffixes are the journal and WAL
            // sidecar files, and any that do not exist are skipped. All moved files share one
            // stamp: data.db becomes data.db.unreadable-<stamp>, and data.db-wal becomes
            // data.db.unreadable-<stamp>-wal.
            foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
            {
                if (File.Exists(path + suffix))
                    File.Move(path + suffix, $"{path}.unreadable-{stamp}{suffix}");
            }
            _logger.LogWarning("نُقلت قاعدة البيانات المتعذّرة إلى {Path}.unreadable-{Stamp}.", path, stamp);
            // Cleared only after every move has succeeded; if a move throws, the path stays set.
            UnreadableDatabasePath = null;
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "تعذّر نقل {Path} جانباً.", path);
            return Result.Failure("تعذّر نقل قاعدة البيانات جانباً: " + ex.Message);
        }
    }

    public PriroNorDbContext CreateContext()
        => CreateContext(_key ?? throw new InvalidOperationException("قاعدة البيانات غير مهيّأة — سجّل الدخول أولاً."));

    /// <summary>نسخة في المجلد المختار بالمفتاح نفسه، فتبقى مشفّرة. القيمة: مسار النسخة.</summary>
    public async Task<Result<string>> BackupAsync(string folder)
    {
        if (_key is not { } key)
            return Result<string>.Failure("قاعدة البيانات غير مهيّأة.");
        try
        {
            // The copy keeps the file's name and extension with a stamp between them, so data.db
            // becomes data-<stamp>.db in the chosen folder.
            var target = Path.Combine(folder,
                $"{Path.GetFileNameWithoutExtension(_dbPath)}-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(_dbPath)}");
            await Task.Run(() =>
            {
                using var source = SqlCipherConnectionFactory.Create(_dbPath, key);
                using var copy = SqlCipherConnectionFactory.Create(target, key);
                source.Open();
                copy.Open();
                // Both connections use the same key, and the online backup copies the whole source
                // database into the target.
                source.BackupDatabase(copy);
            });
            _logger.LogInformation("نسخة احتياطية: {Path}.", target);
            return Result<string>.Success(target);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "فشلت النسخة الاحتياطية إلى {Folder}.", folder);
            return Result<string>.Failure("تعذّر إنشاء النسخة الاحتياطية: " + ex.Message);
        }
    }

    private PriroNorDbContext CreateContext(string key)
        => new(new DbContextOptionsBuilder<PriroNorDbContext>()
            .UseSqlite(SqlCipherConnectionFactory.Create(_dbPath, key))
            .ReplaceService<ISqliteRelationalConnection, SynchronousSqliteConnection>()
            .Options);
}
