/*
 * Runs attendance synchronisation end to end through ZkBridgeClient and a bridge process that
 * reads device data from JSON files named by address and port in a temp directory. Each test opens
 * a school database in that directory, adds devices and students, and syncs through
 * AttendanceSyncService either directly or from the devices page. The tests check stored punches,
 * per-day summaries under the attendance rules, linking device users to students, and the error
 * for a device that has no file. The environment variable is set before the client is created, so
 * the bridge process it launches sees the directory.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PriroNor.Data;
using PriroNor.Data.Security;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Services.Devices;
using PriroNor.App.Views;
using PriroNor.Controls;
using PriroNor.Tests.App;
using Xunit;
using static PriroNor.Tests.App.CommitteesPageTests;

namespace PriroNor.Tests.Zk;

// Through the client, the real bridge process (net10.0) and its device stand-in (stubs/ZkDeviceStandIn).
public sealed class AttendanceSyncTests : IDisposable
{
    /// <summary>
    /// One directory per test instance holds the device files and the database, and Dispose deletes
    /// it with its contents.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "prironor-zk-" + Guid.NewGuid().ToString("N"));
    private readonly ZkBridgeClient _bridge;

    public AttendanceSyncTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("PRIRONOR_ZK_DEVICES", _dir); // the bridge it starts inherits it
        // A unique pipe name keeps bridge instances from different tests apart.
        _bridge = new ZkBridgeClient(
            new ZkBridgeOptions { BridgePath = BridgeDll(), PipeName = "PriroNor.Tests." + Guid.NewGuid().ToString("N") },
            NullLogger<ZkBridgeClient>.Instance);
    }

    public void Dispose()
    {
        _bridge.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Sync_stores_the_punches_once_and_summarises_them_by_the_rules()
    {
        // User 15 is linked to the student added below, while user 99 matches no student.
        File.WriteAllText(Path.Combine(_dir, "127.0.0.1_4370.json"), """
            {"records":[
              {"userNumber":15,"punchTime":"2026-09-14T07:40:00","verifyMode":1,"inOutMode":0},
              {"userNumber":15,"punchTime":"2026-09-14T13:30:00","verifyMode":1,"inOutMode":1},
              {"userNumber":99,"punchTime":"2026-09-14T07:05:00","verifyMode":1,"inOutMode":0}]}
            """);
        var boot = await OpenDatabaseAsync();
        var device = new BiometricDevice { Name = "البوابة", IpAddress = "127.0.0.1", Port = 4370, MachineNumber = 1 };
        using (var db = boot.CreateContext())
        {
            db.Devices.Add(device);
            db.Students.Add(new Student { School = new School { Name = "مدرسة" }, NationalId = "1", FullName = "سالم أحمد", DeviceUserId = 15 });
            await db.SaveChangesAsync();
        }
        var rules = new AttendanceRules { CountLateFromGraceEnd = true };

        using (var db = boot.CreateContext())
        {
            // The first sync stores all three punches and reports user 99 once as unmatched.
            var first = await Service(db, rules).SyncDeviceAsync(device.Id, null);
            Assert.True(first.IsSuccess, first.Error);
            Assert.Equal((3, 1), (first.Value.NewRecords, first.Value.UnmatchedUsers));
        }

        using (var db = boot.CreateContext())
        {
            // The same file is read again, so nothing new is stored and the row count stays at
            // three.
            var second = await Service(db, rules).SyncDeviceAsync(device.Id, null);
            Assert.True(second.IsSuccess, second.Error);
            Assert.Equal((0, 1), (second.Value.NewRecords, second.Value.DuplicateRecords));
            Assert.Equal(3, await db.AttendanceRecords.CountAsync());

            // Ordered by device user number, the student's summary (15) comes before the unlinked
            // one (99).
            var summaries = await db.AttendanceSummaries.OrderBy(s => s.DeviceUserNumber).ToListAsync();
            Assert.Equal(2, summaries.Count);
            // 07:40 against 07:00 + 15 minutes' grace counted from the grace's end; out at 13:30 of 14:00.
            Assert.Equal((AttendanceStatus.Late, 25, 30, "سالم أحمد"),
                (summaries[0].Status, summaries[0].LateMinutes, summaries[0].EarlyLeaveMinutes, summaries[0].PersonName));
            Assert.NotNull(summaries[0].StudentId);
            // User 99 punched in at 07:05, inside the grace period, so the summary shows present
            // with no lateness and no student.
            Assert.Equal((AttendanceStatus.Present, 0, (int?)null), (summaries[1].Status, summaries[1].LateMinutes, summaries[1].StudentId));
        }
    }

    [Fact]
    public async Task A_device_added_on_its_screen_shows_its_counts_has_a_user_linked_to_a_student_and_its_punches_pulled_to_that_student()
    {
        PageDriver.NoUiContext();
        // This device has two users and three fingerprint templates. The device on port 4373 below
        // has no file, so it cannot be reached.
        File.WriteAllText(Path.Combine(_dir, "127.0.0.1_4372.json"), """
            {"users":[{"userNumber":7,"name":"SALEM","enabled":true},{"userNumber":1,"name":"ADMIN","privilege":3,"enabled":true}],
             "fingerprints":[{"userNumber":7},{"userNumber":7},{"userNumber":1}],
             "records":[{"userNumber":7,"punchTime":"2026-09-14T07:05:00","verifyMode":1,"inOutMode":0}]}
            """);
        var boot = await OpenDatabaseAsync();
        using (var db = boot.CreateContext())
        {
            db.Students.Add(new Student { School = new School { Name = "مدرسة" }, NationalId = "1100000001", FullName = "سالم أحمد" });
            db.Devices.Add(new BiometricDevice { Name = "المبنى ب", IpAddress = "127.0.0.1", Port = 4373, MachineNumber = 1 }); // no such device
            await db.SaveChangesAsync();
        }
        using var page = new DevicesPage(boot.CreateContext, _bridge, db => Service(db, new AttendanceRules()));
        await page.OnActivatedAsync();
        var status = PageDriver.Field<SrLabel>(page, "_status");

        PageDriver.Box(page, "اسم الجهاز").Text = "البوابة";
        PageDriver.Box(page, "عنوان IP").Text = "127.0.0.1";
        PageDriver.Box(page, "المنفذ").Text = "4372";
        await Run(page, "SaveAsync");
        var devices = PageDriver.Field<SrDataGridView>(page, "_devices");
        // Sorting changes the row order, so the device is then selected by name, not by index.
        devices.Sort(devices.Columns["Name"], ListSortDirection.Descending); // a header click
        devices.CurrentCell = devices.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == "البوابة").Cells[0];
        PageDriver.Click(page, "اختبار الاتصال");
        // The connection test finishes asynchronously, so the status label is polled until it
        // shows the counts.
        await PageDriver.Until(() => status.Text.Contains("المستخدمون"), () => status.Text);
        Assert.Contains("المستخدمون 2، البصمات 3، السجلات 1.", status.Text); // three templates, one admin
        var users = PageDriver.Field<SrDataGridView>(page, "_details");
        PageDriver.Click(page, "قراءة المستخدمين");
        // The test waits until both users are listed before selecting the first one.
        await PageDriver.Until(() => users.Rows.Count == 2, () => status.Text);
        Assert.Equal("SALEM", users.Rows[0].Cells["Name"].Value);
        users.CurrentCell = users.Rows[0].Cells[0];
        PageDriver.Box(page, "هوية الطالب").Text = "1100000001";
        // This links the selected device user to the student with that national id, and the pull
        // that follows attributes the punch to that student.
        await Run(page, "LinkAsync");
        await Run(page, "PullAsync");

        Assert.StartsWith("سُحبت 1 بصمة: جديدة 1، مكرّرة 0، غير مرتبطة 0.", status.Text);
        using var check = boot.CreateContext();
        Assert.Equal("سالم أحمد", (await check.AttendanceSummaries.Include(s => s.Student).SingleAsync()).Student!.FullName);
    }

    [Fact]
    public async Task A_device_that_cannot_be_reached_gives_the_bridges_error()
    {
        var boot = await OpenDatabaseAsync();
        using var db = boot.CreateContext();
        var device = new BiometricDevice { Name = "المبنى ب", IpAddress = "127.0.0.1", Port = 4371, MachineNumber = 1 };
        db.Devices.Add(device);
        await db.SaveChangesAsync();

        // No file exists for port 4371, so the bridge reports the device as unreachable.
        var result = await Service(db, new AttendanceRules()).SyncDeviceAsync(device.Id, null);

        Assert.Equal("DEVICE_ERROR", result.ErrorCode);
        Assert.Contains("127.0.0.1:4371", result.Error);
        // The failed attempt is still written to the sync log.
        Assert.False((await db.SyncLogs.SingleAsync()).Succeeded);
    }

    /// <summary>
    /// Builds the service on the given context with the shared bridge client and the given rules.
    /// </summary>
    private AttendanceSyncService Service(PriroNorDbContext db, AttendanceRules rules) =>
        new(db, _bridge, rules, new SystemDateTimeProvider(), NullLogger<AttendanceSyncService>.Instance);

    private async Task<DatabaseBootstrapper> OpenDatabaseAsync()
    {
        // The database file sits in the test directory and is removed with it. Initialisation must
        // succeed before any context is created from boot.
        var boot = new DatabaseBootstrapper(new DatabaseKeyProvider("test-secret", _dir), Path.Combine(_dir, "school.db"),
            NullLogger<DatabaseBootstrapper>.Instance);
        var opened = await boot.InitializeAsync("100200");
        Assert.True(opened.IsSuccess, opened.Error);
        return boot;
    }

    // The bridge's build output: tests/PriroNor.Tests/bin/<Config>/net48 → 003_PriroNorZkBridge/bin/<Config>/net10.0,
    // or with --artifacts-path: <artifacts>/bin/PriroNor.Tests/<config> → <artifacts>/bin/PriroNor.ZkBridge/<config>.
    private static string BridgeDll()
    {
        // Trimming a trailing separator makes Name the output folder itself. In the repo layout,
        // for example, bin/Debug/net48 gives net48 as Name and Debug as the parent's name.
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var inRepo = Path.Combine(here.FullName, "..", "..", "..", "..", "..", "003_PriroNorZkBridge", "bin", here.Parent!.Name, "net10.0", "PriroNor.ZkBridge.dll");
        // Falls back to the artifacts layout when the in-repo build output does not exist.
        return File.Exists(inRepo) ? inRepo : Path.Combine(here.Parent!.FullName, "..", "PriroNor.ZkBridge", here.Name, "PriroNor.ZkBridge.dll");
    }
}
