/*
 * Tests DatabaseBootstrapper on real files in a temporary folder for each test. Every bootstrapper
 * is built from a DatabaseKeyProvider over that folder, and InitializeAsync is called with a
 * school number before CreateContext. The tests check that the file on disk lacks the plain SQLite
 * header and opens again with the same number. They also check that a different number is refused
 * with DB_KEY_MISMATCH until the old file is set aside, that a backup opens with the same number,
 * that migrations create every mapped column, and that date, decimal and IsActive queries run
 * through EF Core on SQLite.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.Data;
using PriroNor.Data.Security;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using Xunit;

namespace PriroNor.Tests.Data;

public sealed class DatabaseBootstrapperTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own folder,
    /// and Dispose removes that folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "prironor-data-" + Guid.NewGuid().ToString("N"));

    private string DbPath => Path.Combine(_dir, "PriroNor.db");

    /// <summary>
    /// The optional path lets the backup test open the copied file with the same secret and folder.
    /// </summary>
    private DatabaseBootstrapper Bootstrapper(string? path = null) =>
        new(new DatabaseKeyProvider("test-secret", _dir), path ?? DbPath, NullLogger<DatabaseBootstrapper>.Instance);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task A_new_school_database_is_encrypted_and_opens_again_with_its_key()
    {
        var first = Bootstrapper();
        Assert.True((await first.InitializeAsync("1001")).IsSuccess);
        await using (var db = first.CreateContext())
        {
            db.Schools.Add(new School { Name = "متوسطة الفاروق", IsActive = true });
            await db.SaveChangesAsync();
        }

        // An unencrypted SQLite file begins with the 16-byte header "SQLite format 3" followed by
        // a NUL. The test asserts that this header is absent.
        var header = new byte[16];
        using (var file = File.OpenRead(DbPath))
            file.Read(header, 0, header.Length);
        Assert.False(Encoding.ASCII.GetString(header).StartsWith("SQLite format 3"));

        // A separate bootstrapper instance, given only the same secret, folder and school number,
        // must open the file and read the saved school.
        var again = Bootstrapper();
        Assert.True((await again.InitializeAsync("1001")).IsSuccess);
        await using var reopened = again.CreateContext();
        Assert.Equal("متوسطة الفاروق", (await reopened.Schools.SingleAsync()).Name);
    }

    [Fact]
    public async Task Another_schools_key_fails_with_key_mismatch_and_set_aside_keeps_the_old_file()
    {
        var boot = Bootstrapper();
        Assert.True((await boot.InitializeAsync("1001")).IsSuccess);
        await using (var db = boot.CreateContext())
        {
            db.Schools.Add(new School { Name = "أ" });
            await db.SaveChangesAsync();
        }
        // The size is recorded so the file set aside later can be shown to be the old file,
        // unchanged.
        var size = new FileInfo(DbPath).Length;

        // Initializing the same instance again with another school number fails and leaves it
        // uninitialized, with UnreadableDatabasePath pointing at the existing file.
        var other = await boot.InitializeAsync("2002");
        Assert.Equal("DB_KEY_MISMATCH", other.ErrorCode);
        Assert.False(boot.IsInitialized);
        Assert.Equal(DbPath, boot.UnreadableDatabasePath);

        // Setting the file aside must leave exactly one PriroNor.db.unreadable-* file, with the
        // original size.
        Assert.True(boot.SetAsideUnreadableDatabase().IsSuccess);
        var kept = Assert.Single(Directory.GetFiles(_dir, "PriroNor.db.unreadable-*"));
        Assert.Equal(size, new FileInfo(kept).Length);

        // With the old file moved away, the new number starts an empty database.
        Assert.True((await boot.InitializeAsync("2002")).IsSuccess);
        await using var fresh = boot.CreateContext();
        Assert.Equal(0, await fresh.Schools.CountAsync());
    }

    [Fact]
    public async Task A_backup_stays_encrypted_and_opens_with_the_schools_key()
    {
        var boot = Bootstrapper();
        await boot.InitializeAsync("1001");
        await using (var db = boot.CreateContext())
        {
            db.Schools.Add(new School { Name = "أ" });
            await db.SaveChangesAsync();
        }

        // BackupAsync writes into the test folder and returns the path of a new file, not the live
        // file.
        var backup = await boot.BackupAsync(_dir);

        Assert.True(backup.IsSuccess);
        Assert.NotEqual(DbPath, backup.Value);
        // The copy is opened through its own bootstrapper with the same school number and holds
        // the one saved school.
        var copy = Bootstrapper(backup.Value);
        Assert.True((await copy.InitializeAsync("1001")).IsSuccess);
        await using var restored = copy.CreateContext();
        Assert.Equal(1, await restored.Schools.CountAsync());
    }

    [Fact]
    public async Task The_migrations_build_every_column_of_the_model()
    {
        var boot = Bootstrapper();
        await boot.InitializeAsync("1001");
        await using var db = boot.CreateContext();

        // No migration may be pending right after InitializeAsync.
        Assert.Empty(db.Database.GetPendingMigrations());
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        connection.Open();
        foreach (var entity in db.Model.GetEntityTypes())
        {
            var columns = new HashSet<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"PRAGMA table_info(\"{entity.GetTableName()}\")";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    columns.Add(reader.GetString(1));
            }
            // Every mapped property needs a column of the same name, and the failure message names
            // the missing table.column.
            foreach (var property in entity.GetProperties())
                Assert.True(columns.Contains(property.GetColumnName()), $"{entity.GetTableName()}.{property.GetColumnName()} is missing");
        }
        connection.Close();
    }

    [Fact]
    public async Task Queries_compare_dates_sum_decimals_and_follow_withdrawal_in_sql()
    {
        var boot = Bootstrapper();
        await boot.InitializeAsync("1001");
        await using (var db = boot.CreateContext())
        {
            var school = new School { Name = "أ" };
            var stays = new Student { School = school, NationalId = "1", FullName = "أحمد" };
            var leaves = new Student { School = school, NationalId = "2", FullName = "خالد" };
            var action = new PositiveBehaviorAction { Text = "مشاركة", Points = 2.5m };
            db.AddRange(stays, leaves, action);
            await db.SaveChangesAsync();
            // These records need the Ids that the first SaveChangesAsync assigned, so they are
            // added after that call.
            db.StudentPositiveRecords.AddRange(
                new StudentPositiveRecord { StudentId = stays.Id, ActionId = action.Id, OccurredOn = new DateOnly(2026, 9, 14), Points = 2.5m, Term = 1 },
                new StudentPositiveRecord { StudentId = stays.Id, ActionId = action.Id, OccurredOn = new DateOnly(2026, 10, 2), Points = 1.25m, Term = 1 });
            db.AttendanceSummaries.AddRange(
                new AttendanceSummary { DeviceUserNumber = 7, StudentId = stays.Id, Date = new DateOnly(2026, 9, 9), Status = AttendanceStatus.Absent },
                new AttendanceSummary { DeviceUserNumber = 7, StudentId = stays.Id, Date = new DateOnly(2026, 9, 10), Status = AttendanceStatus.Absent });
            // Setting a TerminationDate is expected to make this student inactive, which the
            // IsActive queries below rely on.
            leaves.TerminationDate = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        await using var read = boot.CreateContext();
        // 2.5 + 1.25 must sum to exactly 3.75 in the query.
        Assert.Equal(3.75m, await read.StudentPositiveRecords.SumAsync(r => (decimal?)r.Points));
        var from = new DateOnly(2026, 9, 10);
        // Between 10 and 30 September inclusive, only the entry for the 10th matches, so the entry
        // for the 9th must compare as earlier.
        Assert.Equal(1, await read.AttendanceSummaries.CountAsync(a => a.Date >= from && a.Date <= new DateOnly(2026, 9, 30)));
        // Only the 2 October record falls after 30 September, so the other record (14 September)
        // must not match.
        Assert.Equal(1, await read.StudentPositiveRecords.CountAsync(r => r.OccurredOn > new DateOnly(2026, 9, 30)));
        Assert.Equal("أحمد", (await read.Students.SingleAsync(s => s.IsActive)).FullName);
        Assert.Equal("خالد", (await read.Students.SingleAsync(s => !s.IsActive)).FullName);
    }
}
