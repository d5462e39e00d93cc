/*
 * Pulls punches from one biometric device through a bridge client, stores each one not already
 * held for that device, then recomputes per-user, per-day attendance summaries. SyncDeviceAsync
 * drives the flow: it opens a sync log, picks the start time, fetches, calls StoreRecordsAsync,
 * saves, calls RebuildSummariesAsync, and saves again with the log filled in. The rebuild reads
 * punches back from the database, so it depends on the save before it. Compute, WorkMinutes and
 * Apply turn a day's first and last punch into status and minute counts under AttendanceRules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Domain.Enums;
using PriroNor.Zk.Contracts;

namespace PriroNor.Services.Devices;

/// <summary>
/// يجلب البصمات من الجهاز، يخزّنها بلا تكرار، ثم يعيد حساب ملخصات
/// الدوام لكل طالب/يوم تأثّر.
/// </summary>
public sealed class AttendanceSyncService
{
    /// <summary>
    /// One context is shared by all steps, so added entities stay pending until the next
    /// SaveChangesAsync.
    /// </summary>
    private readonly PriroNorDbContext _db;
    private readonly ZkBridgeClient _bridge;
    private readonly AttendanceRules _rules;
    private readonly IDateTimeProvider _clock;
    private readonly ILogger<AttendanceSyncService> _logger;

    public AttendanceSyncService(PriroNorDbContext db, ZkBridgeClient bridge,
        AttendanceRules rules, IDateTimeProvider clock,
        ILogger<AttendanceSyncService> logger)
    {
        _db = db;
        _bridge = bridge;
        _rules = rules;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// A missing device fails with NO_DEVICE before any log is created, so nothing is written for
    /// it.
    /// </summary>
    public async Task<Result<SyncOutcome>> SyncDeviceAsync(
        int deviceId, DateTime? since, bool clearDeviceAfterFetch = false,
        CancellationToken ct = default)
    {
        var device = await _db.Devices.FirstOrDefaultAsync(d => d.Id == deviceId, ct);
        if (device is null)
            return Result<SyncOutcome>.Failure("الجهاز غير موجود.", "NO_DEVICE");

        var outcome = new SyncOutcome { DeviceId = device.Id, DeviceName = device.Name };
        // The log is added before fetching so that the failure path also saves it.
        var log = new SyncLog { Device = device, DeviceName = device.Name, StartedUtc = _clock.UtcNow };
        _db.SyncLogs.Add(log);

        // الافتراضي: ما بعد آخر بصمة مخزّنة لهذا الجهاز.
        if (since is null)
        {
            // Casting to DateTime? makes MaxAsync return null when the device has no stored
            // punches, so since stays null and is passed to the fetch as null.
            since = await _db.AttendanceRecords
                .Where(r => r.DeviceId == device.Id)
                .MaxAsync(r => (DateTime?)r.PunchTime, ct);
        }

        var fetch = await _bridge.FetchAttendanceAsync(new ZkDeviceInfo
        {
            IpAddress = device.IpAddress,
            Port = device.Port,
            MachineNumber = device.MachineNumber,
            CommKey = device.CommKey
        }, since, clearDeviceAfterFetch, ct);

        // On failure only the log is saved, and LastSyncUtc is left unchanged.
        if (fetch.IsFailure)
        {
            log.FinishedUtc = _clock.UtcNow;
            log.Succeeded = false;
            log.Message = fetch.Error;
            await _db.SaveChangesAsync(ct);
            return Result<SyncOutcome>.Failure(fetch.Error, fetch.ErrorCode);
        }

        var response = fetch.Value;
        outcome.FetchedRecords = response.Records.Count;
        // CapacityWarning stays null when the response has no device status.
        outcome.CapacityWarning = response.DeviceStatus?.CapacityWarning;

        await StoreRecordsAsync(device, response.Records, outcome, ct);
        await _db.SaveChangesAsync(ct); // الملخصات تُحسب من البصمات المخزّنة.
        // The fetched records only choose which users and days to rebuild. The values come from
        // stored punches, whatever device recorded them.
        await RebuildSummariesAsync(response.Records, outcome, ct);

        device.LastSyncUtc = _clock.UtcNow;
        log.FinishedUtc = _clock.UtcNow;
        log.Succeeded = true;
        log.TotalRecords = outcome.FetchedRecords;
        log.NewRecords = outcome.NewRecords;
        // Only summaries changed in place are counted here. Newly created summaries are not
        // included.
        log.UpdatedRecords = outcome.SummariesUpdated;
        log.Message = $"جديد {outcome.NewRecords}، مكرّر {outcome.DuplicateRecords}، " +
                      $"غير مطابق {outcome.UnmatchedUsers}.";
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("اكتملت مزامنة {Device}: {Message}", device.Name, log.Message);
        return Result<SyncOutcome>.Success(outcome);
    }

    // ---- تخزين البصمات مع منع التكرار ----

    private async Task StoreRecordsAsync(BiometricDevice device,
        List<Zk.Contracts.ZkAttendanceRecord> records, SyncOutcome outcome,
        CancellationToken ct)
    {
        // An empty batch leaves all counts at zero.
        if (records.Count == 0) return;

        // Only stored punches at or after the earliest fetched punch can match, so the lookup of
        // existing keys is bounded by it.
        var earliest = records.Min(r => r.PunchTime);

        // البصمات المخزّنة مسبقاً لهذا الجهاز: رقم المستخدم + وقت البصمة.
        var existing = (await _db.AttendanceRecords
            .Where(r => r.DeviceId == device.Id && r.PunchTime >= earliest)
            .Select(r => new { r.DeviceUserNumber, r.PunchTime })
            .ToListAsync(ct))
            .Select(r => (r.DeviceUserNumber, r.PunchTime))
            .ToHashSet();

        // ربط رقم الجهاز بالطالب.
        var studentByDeviceUser = await _db.Students
            .Where(s => s.DeviceUserId != null)
            .Select(s => new { s.Id, s.DeviceUserId, s.FullName })
            .ToDictionaryAsync(s => s.DeviceUserId!.Value, s => (s.Id, s.FullName), ct);

        // Add also records each new key, so a second identical punch within the same batch is
        // counted as a duplicate.
        foreach (var record in records.OrderBy(r => r.PunchTime))
        {
            ct.ThrowIfCancellationRequested();
            var key = (record.UserNumber, record.PunchTime);
            if (!existing.Add(key))
            {
                outcome.DuplicateRecords++;
                continue;
            }

            // An unknown number yields the default tuple (Id 0, FullName null), so such a punch is
            // stored with null StudentId and PersonName. The map above requires each DeviceUserId
            // to be unique, because ToDictionaryAsync throws on a repeated key.
            studentByDeviceUser.TryGetValue(record.UserNumber, out var student);
            var studentId = student.Id;
            // This counts punches, not distinct users: three punches from one unlinked number add
            // 3.
            if (studentId == 0) outcome.UnmatchedUsers++;

            _db.AttendanceRecords.Add(new AttendanceRecord
            {
                DeviceId = device.Id,
                StudentId = studentId == 0 ? null : studentId,
                DeviceUserNumber = record.UserNumber,
                PersonName = student.FullName,
                PunchTime = record.PunchTime,
                PunchType = MapPunchType(record.InOutMode),
                VerifyMode = MapVerifyMode(record.VerifyMode),
                Source = AttendanceSource.Device,
                WorkCode = record.WorkCode
            });
            outcome.NewRecords++;
        }

        if (outcome.UnmatchedUsers > 0)
        {
            outcome.Notes.Add(
                $"{outcome.UnmatchedUsers} بصمة لأرقام غير مربوطة بطلاب. " +
                "اربط أرقام الأجهزة بالطلاب من شاشة الأجهزة ليظهروا بأسمائهم.");
        }
    }

    // ---- إعادة حساب الملخصات ----

    private async Task RebuildSummariesAsync(List<Zk.Contracts.ZkAttendanceRecord> records,
        SyncOutcome outcome, CancellationToken ct)
    {
        if (records.Count == 0) return;

        // Every day between the first and last affected day is queried for every affected user.
        // For example, a batch with user A on Monday and user B on Thursday rebuilds Monday
        // through Thursday for both users.
        var affectedUsers = records.Select(r => r.UserNumber).Distinct().ToList();
        var affectedDays = records.Select(r => DateOnly.FromDateTime(r.PunchTime)).Distinct().ToList();
        var firstDay = affectedDays.Min();
        var lastDay = affectedDays.Max();

        // جميع بصمات المستخدمين المتأثرين خلال هذه الأيام.
        var punches = await _db.AttendanceRecords
            .Where(r => affectedUsers.Contains(r.DeviceUserNumber)
                     && r.PunchTime >= firstDay.ToDateTime(TimeOnly.MinValue)
                     && r.PunchTime <= lastDay.ToDateTime(TimeOnly.MaxValue))
            .Select(r => new { r.DeviceUserNumber, r.PunchTime, r.StudentId, r.PersonName })
            .ToListAsync(ct);

        // Keyed by user number and date. Two stored summaries with the same pair would make
        // ToDictionary throw.
        var existingSummaries = (await _db.AttendanceSummaries
            .Where(s => affectedUsers.Contains(s.DeviceUserNumber)
                     && s.Date >= firstDay && s.Date <= lastDay)
            .ToListAsync(ct))
            .ToDictionary(s => (s.DeviceUserNumber, s.Date));

        // Each group holds at least one punch, so deduped always has a first element.
        foreach (var group in punches.GroupBy(r => (r.DeviceUserNumber, Date: DateOnly.FromDateTime(r.PunchTime))))
        {
            ct.ThrowIfCancellationRequested();
            var ordered = group.Select(r => r.PunchTime).OrderBy(t => t).ToList();
            var deduped = Deduplicate(ordered);
            var first = deduped.First();
            // A single punch left after deduplication gives a check-in with no check-out.
            var last = deduped.Count > 1 ? deduped[^1] : (DateTime?)null;

            var computed = Compute(group.Key.Date, first, last);

            if (existingSummaries.TryGetValue(group.Key, out var summary))
            {
                // Locked summaries keep their values and are counted as skipped.
                if (summary.Closure == ClosureStatus.Locked)
                {
                    outcome.SummariesSkippedClosed++;
                    continue;
                }
                Apply(summary, computed);
                summary.ModifiedAtUtc = _clock.UtcNow;
                outcome.SummariesUpdated++;
            }
            else
            {
                // StudentId and PersonName come from the first punch in the group that carries
                // them. Both stay null if no punch was matched to a student.
                var newSummary = new AttendanceSummary
                {
                    DeviceUserNumber = group.Key.DeviceUserNumber,
                    Date = group.Key.Date,
                    StudentId = group.Select(r => r.StudentId).FirstOrDefault(id => id.HasValue),
                    PersonName = group.Select(r => r.PersonName).FirstOrDefault(n => n is not null)
                };
                Apply(newSummary, computed);
                _db.AttendanceSummaries.Add(newSummary);
                outcome.SummariesCreated++;
            }
        }

        if (outcome.SummariesSkippedClosed > 0)
        {
            outcome.Notes.Add(
                $"{outcome.SummariesSkippedClosed} سجلاً مغلقاً لم يُحدَّث. " +
                "افتح الإغلاق إن أردت إعادة احتسابه.");
        }
    }

    /// <summary>
    /// إزالة البصمات المتقاربة جداً — أزرار الخروج كثيراً ما يعاد الضغط عليها
    /// فيسجّل الجهاز بصمتين بفاصل ثوانٍ.
    /// </summary>
    private List<DateTime> Deduplicate(List<DateTime> punches)
    {
        // Each punch is compared with the last kept punch, not the previous raw one. With a
        // 60-second window, 08:00:00, 08:00:50 and 08:01:20 keep 08:00:00 and 08:01:20. The input
        // must be sorted and non-empty, since punches[0] is read directly.
        var window = TimeSpan.FromSeconds(_rules.DuplicateWindowSeconds);
        var deduped = new List<DateTime> { punches[0] };
        foreach (var punch in punches.Skip(1))
        {
            if (punch - deduped[^1] >= window)
                deduped.Add(punch);
        }
        return deduped;
    }

    private (AttendanceStatus Status, int Late, int Early, int Work, DateTime CheckIn, DateTime? CheckOut) Compute(
        DateOnly date, DateTime checkIn, DateTime? checkOut)
    {
        // On a weekend day there are no late or early-leave minutes, but worked minutes are still
        // computed.
        if (_rules.WeekendDays.Contains(date.DayOfWeek))
        {
            // يوم عطلة: البصمة اختيارية، لا تُحتسب غياباً.
            return (AttendanceStatus.Present, 0, 0, WorkMinutes(checkIn, checkOut), checkIn, checkOut);
        }

        var workStart = date.ToDateTime(_rules.WorkStart);
        var workEnd = date.ToDateTime(_rules.WorkEnd);

        // With WorkStart 08:00, a 10-minute grace and check-in at 08:25, the threshold is 08:10.
        // Late is 15 minutes when counted from the grace end and 25 otherwise. A check-in exactly
        // at 08:10 is not late.
        var lateThreshold = workStart.AddMinutes(_rules.LateGraceMinutes);
        var late = 0;
        var status = AttendanceStatus.Present;
        if (checkIn > lateThreshold)
        {
            var reference = _rules.CountLateFromGraceEnd ? lateThreshold : workStart;
            // Math.Round rounds midpoints to even, so 12.5 minutes becomes 12.
            late = (int)Math.Round((checkIn - reference).TotalMinutes);
            status = AttendanceStatus.Late;
        }

        var early = 0;
        if (checkOut is { } co)
        {
            // With WorkEnd 14:00 and a 15-minute grace, earliestLeave is 13:45, and a 13:30
            // check-out gives 15 early minutes.
            var earliestLeave = workEnd.AddMinutes(-_rules.EarlyLeaveGraceMinutes);
            if (co < earliestLeave)
            {
                early = (int)Math.Round((earliestLeave - co).TotalMinutes);
                // تأخير الحضور يغلب الانصراف المبكر في تصنيف الحالة الأساسي.
                if (status == AttendanceStatus.Present)
                    status = AttendanceStatus.EarlyLeave;
            }
        }

        return (status, late, early, WorkMinutes(checkIn, checkOut), checkIn, checkOut);
    }

    /// <summary>
    /// Minutes are truncated and floored at zero. For example, 08:00 to 13:59:50 gives 359, and no
    /// check-out gives 0.
    /// </summary>
    private static int WorkMinutes(DateTime checkIn, DateTime? checkOut) =>
        checkOut is { } co ? (int)Math.Max(0, (co - checkIn).TotalMinutes) : 0;

    /// <summary>
    /// Overwrites only the six computed fields. StudentId, PersonName and Closure are left as they
    /// are.
    /// </summary>
    private static void Apply(AttendanceSummary summary,
        (AttendanceStatus Status, int Late, int Early, int Work, DateTime CheckIn, DateTime? CheckOut) computed)
    {
        summary.CheckIn = computed.CheckIn;
        summary.CheckOut = computed.CheckOut;
        summary.Status = computed.Status;
        summary.LateMinutes = computed.Late;
        summary.EarlyLeaveMinutes = computed.Early;
        summary.WorkMinutes = computed.Work;
    }

    /// <summary>
    /// Any mode outside 0 to 5 maps to Unknown.
    /// </summary>
    private static PunchType MapPunchType(int inOutMode) => inOutMode switch
    {
        0 => PunchType.CheckIn,
        1 => PunchType.CheckOut,
        2 => PunchType.BreakOut,
        3 => PunchType.BreakIn,
        4 => PunchType.OvertimeIn,
        5 => PunchType.OvertimeOut,
        _ => PunchType.Unknown
    };

    /// <summary>
    /// Only 0, 1, 2 and 15 are recognised. Every other value maps to Unknown.
    /// </summary>
    private static VerifyMode MapVerifyMode(int mode) => mode switch
    {
        0 => VerifyMode.Password,
        1 => VerifyMode.Fingerprint,
        2 => VerifyMode.Card,
        15 => VerifyMode.Face,
        _ => VerifyMode.Unknown
    };
}
