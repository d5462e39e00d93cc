/*
 * Drives a fingerprint attendance device by late-binding calls into a COM library. Every call goes
 * through Type.InvokeMember on an object created from a type resolved at runtime, and out
 * parameters are read back from the args array afterwards. Connect must succeed first, because the
 * read, clock and clear methods call EnsureConnected. Bulk reads first load data into the library
 * with one call. They then pull one entry per call until the library returns false or a guard
 * count is reached. Dispose disconnects, re-enables the device and releases the COM object, so
 * each instance is meant for a single session.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using PriroNor.Zk.Contracts;

namespace PriroNor.ZkBridge;

/// <summary>
/// طبقة التغليف حول مكتبة ZKTeco COM (zkemkeeper). تُستدعى دوال كائن COM عبر
/// الارتباط المتأخر (late binding).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ZkDevice : IDisposable
{
    private const string ProgId = "zkemkeeper.ZKEM";
    private object? _com;
    private Type? _type;
    private bool _connected;
    /// <summary>
    /// This starts at 1 and is replaced in Connect. Every per-device call passes it as its first
    /// argument.
    /// </summary>
    private int _machineNumber = 1;

    // Off Windows the device library is its stand-in (stubs/ZkDeviceStandIn).
    private static Type? ComType() => OperatingSystem.IsWindows() ? Type.GetTypeFromProgID(ProgId) : Type.GetType(ProgId + ", ZkDeviceStandIn");

    /// <summary>
    /// Each check resolves the type again and creates no instance. True means the type resolves,
    /// not that any device is reachable.
    /// </summary>
    public static bool IsDriverInstalled => ComType() is not null;

    public bool IsConnected => _connected;

    public void Connect(ZkDeviceInfo device)
    {
        _type = ComType()
            ?? throw new InvalidOperationException(
                "مكتبة جهاز البصمة (zkemkeeper) غير مسجّلة على هذا الجهاز. ثبّت تعريف ZKTeco ثم أعد المحاولة.");

        _com = Activator.CreateInstance(_type)
            ?? throw new InvalidOperationException("تعذّر إنشاء كائن مكتبة الجهاز.");

        // A MachineNumber of zero or below falls back to 1.
        _machineNumber = device.MachineNumber <= 0 ? 1 : device.MachineNumber;

        // The comm password is sent only when CommKey parses as a positive integer. "abc" or "0"
        // is skipped, and a failed SetCommPassword is ignored.
        if (!string.IsNullOrWhiteSpace(device.CommKey) && int.TryParse(device.CommKey, out var commKey) && commKey > 0)
        {
            TryInvoke("SetCommPassword", commKey);
        }

        // Invoke lets exceptions through, unlike TryInvoke. A COM failure here reaches Handle as
        // DEVICE_ERROR, while a plain false return is turned into the message below.
        var connected = Invoke<bool>("Connect_Net", device.IpAddress, device.Port);
        if (!connected)
        {
            var lastError = TryGetLastError();
            throw new InvalidOperationException(
                $"تعذّر الاتصال بالجهاز {device.IpAddress}:{device.Port}. " +
                "تحقّق من الشبكة ومن رقم الجهاز وكلمة مرور الاتصال." +
                (lastError is null ? "" : $" (رمز: {lastError})"));
        }

        // _connected is set before EnableDevice(false), so Disconnect later re-enables the device
        // even if a read in between throws.
        _connected = true;
        TryInvoke("EnableDevice", _machineNumber, false);
    }

    public void Disconnect()
    {
        // Disconnect does nothing when not connected, so calling it twice or calling Dispose after
        // it is harmless.
        if (!_connected)
        {
            return;
        }

        TryInvoke("EnableDevice", _machineNumber, true);
        TryInvoke("Disconnect");
        _connected = false;
    }

    public ZkDeviceStatus ReadStatus()
    {
        EnsureConnected();

        // Each field is read on its own and swallows its own failure. A 0 count or a null string
        // can mean unreadable as well as empty.
        var status = new ZkDeviceStatus
        {
            SerialNumber = ReadOutString("GetSerialNumber"),
            Firmware = ReadOutString("GetFirmwareVersion"),
            UserCount = ReadDeviceStatus(2),   // GET_USER_COUNT
            FingerCount = ReadDeviceStatus(3), // GET_FP_COUNT
            RecordCount = ReadDeviceStatus(6), // GET_ATT_COUNT
            DeviceTime = ReadDeviceTime(),
        };

        // The warning appears only above 80,000 records: 80,001 triggers it, 80,000 does not.
        if (status.RecordCount > 80_000)
        {
            status.CapacityWarning =
                $"ذاكرة الجهاز تحمل {status.RecordCount} سجلاً. " +
                "بعد السحب والتحقق، احذف السجلات من الجهاز لتفادي فقدان بيانات.";
        }

        return status;
    }

    private int ReadDeviceStatus(int option)
    {
        try
        {
            // The status value comes back through the third argument. The call's bool return
            // decides whether that value or 0 is used.
            var args = new object[] { _machineNumber, option, 0 };
            var ok = _type!.InvokeMember("GetDeviceStatus",
                System.Reflection.BindingFlags.InvokeMethod, null, _com, args) is true;
            return ok ? Convert.ToInt32(args[2]) : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private DateTime? ReadDeviceTime()
    {
        try
        {
            // Arguments 1 to 6 return year, month, day, hour, minute and second. An impossible
            // date such as month 0 throws inside the try and yields null.
            var args = new object[] { _machineNumber, 0, 0, 0, 0, 0, 0 };
            var ok = _type!.InvokeMember("GetDeviceTime",
                System.Reflection.BindingFlags.InvokeMethod, null, _com, args) is true;
            return ok
                ? new DateTime(Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), Convert.ToInt32(args[3]),
                               Convert.ToInt32(args[4]), Convert.ToInt32(args[5]), Convert.ToInt32(args[6]))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void SyncClock()
    {
        EnsureConnected();
        // The device is set to this PC's local time. Only a failed SetDeviceTime2 throws, and the
        // RefreshData result is ignored.
        var now = DateTime.Now;
        if (!TryInvoke("SetDeviceTime2", _machineNumber, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second))
        {
            throw new InvalidOperationException("الجهاز لا يدعم ضبط الوقت عن بُعد.");
        }

        TryInvoke("RefreshData", _machineNumber);
    }

    public List<ZkAttendanceRecord> ReadAttendance(DateTime? since, CancellationToken ct)
    {
        EnsureConnected();

        var records = new List<ZkAttendanceRecord>();

        // تحميل جميع سجلات الدخول/الخروج المخزّنة في ذاكرة الجهاز.
        TryInvoke("ReadAllGLogData", _machineNumber);

        var guard = 0;
        // The loop is capped at 500,000 iterations. Skipped entries count toward the cap too, and
        // normally the loop ends when the library returns false.
        while (guard++ < 500_000)
        {
            ct.ThrowIfCancellationRequested();

            // Argument 1 is the enroll number as a string, 2 is the verify mode, 3 is the in/out
            // mode, 4 to 9 are year through second and 10 is the work code.
            var args = new object[] { _machineNumber, string.Empty, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            bool ok;
            try
            {
                ok = _type!.InvokeMember("SSR_GetGeneralLogData",
                        System.Reflection.BindingFlags.InvokeMethod, null, _com, args) is true;
            }
            catch (COMException ex)
            {
                // انقطاع الشبكة/الجهاز أثناء الحلقة يظهر استثناءً بدل فشل ناعم.
                throw new InvalidOperationException(
                    $"انقطع الاتصال أثناء سحب السجلات بعد {records.Count} سجلاً. " +
                    $"({ex.Message})");
            }

            if (!ok)
            {
                break;
            }

            // Entries whose enroll number is not an integer, such as "A12", are dropped.
            if (!int.TryParse(Convert.ToString(args[1]), out var userNumber))
            {
                continue;
            }

            DateTime time;
            try
            {
                time = new DateTime(Convert.ToInt32(args[4]), Convert.ToInt32(args[5]), Convert.ToInt32(args[6]),
                                    Convert.ToInt32(args[7]), Convert.ToInt32(args[8]), Convert.ToInt32(args[9]));
            }
            catch (ArgumentOutOfRangeException)
            {
                continue; // طابع زمني تالف في الجهاز — يُتجاهل دون إسقاط بقية السجلات.
            }

            // The since filter keeps a punch whose time equals since exactly and drops only
            // earlier ones.
            if (since is not null && time < since.Value)
            {
                continue;
            }

            records.Add(new ZkAttendanceRecord
            {
                UserNumber = userNumber,
                PunchTime = time,
                VerifyMode = Convert.ToInt32(args[2]),
                InOutMode = Convert.ToInt32(args[3]),
                WorkCode = Convert.ToInt32(args[10]),
            });
        }

        return records;
    }

    public void ClearAttendance()
    {
        EnsureConnected();
        // A false from ClearGLog throws. Because the device log has no partial result here,
        // callers learn that the records are still on the device.
        if (!TryInvoke("ClearGLog", _machineNumber))
        {
            throw new InvalidOperationException("تعذّر حذف السجلات من الجهاز.");
        }

        TryInvoke("RefreshData", _machineNumber);
    }

    public List<ZkDeviceUser> ReadUsers(CancellationToken ct)
    {
        EnsureConnected();
        var users = new List<ZkDeviceUser>();

        // يُحمّل المستخدمون إلى ذاكرة SDK أولاً.
        TryInvoke("ReadAllUserID", _machineNumber);

        var guard = 0;
        // The loop is capped at 100,000 users.
        while (guard++ < 100_000)
        {
            ct.ThrowIfCancellationRequested();

            // SSR_GetAllUserInfo(id, &dwEnrollNumber, sName, sPassword, iPrivilege, &bEnabled)
            var args = new object[] { _machineNumber, string.Empty, string.Empty, string.Empty, 0, true };
            bool ok;
            try
            {
                ok = _type!.InvokeMember("SSR_GetAllUserInfo",
                        System.Reflection.BindingFlags.InvokeMethod, null, _com, args) is true;
            }
            catch (COMException)
            {
                // انقطاع (أو جهاز بلا مستخدمين) يُنهي القراءة بما سُحب حتى الآن.
                break;
            }

            if (!ok)
            {
                break;
            }

            if (int.TryParse(Convert.ToString(args[1]), out var userNumber))
            {
                users.Add(new ZkDeviceUser
                {
                    UserNumber = userNumber,
                    Name = Convert.ToString(args[2])?.Trim(),
                    Privilege = Convert.ToInt32(args[4]),
                    Enabled = Convert.ToBoolean(args[5]),
                    CardNumber = ReadCardNumber(userNumber),
                });
            }
        }

        return users;
    }

    private string? ReadCardNumber(int userNumber)
    {
        try
        {
            var args = new object[] { _machineNumber, userNumber, string.Empty };
            var ok = _type!.InvokeMember("GetStrCardNumber",
                System.Reflection.BindingFlags.InvokeMethod, null, _com, args) is true;
            var card = ok ? Convert.ToString(args[2])?.Trim() : null;
            // An empty card or "0" is reported as no card (null).
            return string.IsNullOrEmpty(card) || card == "0" ? null : card;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void EnsureConnected()
    {
        if (!_connected || _com is null || _type is null)
        {
            throw new InvalidOperationException("لا يوجد اتصال بالجهاز.");
        }
    }

    /// <summary>
    /// The result is converted with ChangeType. Exceptions from the call itself go to the caller.
    /// </summary>
    private T Invoke<T>(string method, params object[] args)
    {
        var result = _type!.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, _com, args);
        return (T)Convert.ChangeType(result ?? default(T)!, typeof(T));
    }

    private bool TryInvoke(string method, params object[] args)
    {
        try
        {
            var result = _type!.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, _com, args);
            // True for any non-bool result, including null, so void-like calls count as success.
            // False only for a bool false or one of the three caught exception types, and other
            // exceptions still propagate.
            return result is not bool b || b;
        }
        catch (Exception ex) when (ex is MissingMethodException or COMException or System.Reflection.TargetInvocationException)
        {
            return false;
        }
    }

    private string? ReadOutString(string method)
    {
        try
        {
            var args = new object[] { _machineNumber, string.Empty };
            var ok = _type!.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, _com, args) is true;
            return ok ? Convert.ToString(args[1])?.Trim() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private int? TryGetLastError()
    {
        try
        {
            var args = new object[] { 0 };
            _type!.InvokeMember("GetLastError", System.Reflection.BindingFlags.InvokeMethod, null, _com, args);
            // GetLastError writes the device's error code into args[0].
            return Convert.ToInt32(args[0]);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        try
        {
            Disconnect();
        }
        catch (Exception)
        {
            // الإغلاق لا يجب أن يفشل لأي سبب.
        }

        // Only a real COM object is released here. Any other object is simply dropped when the
        // fields are cleared, and a disposed instance then fails EnsureConnected.
        if (_com is not null && Marshal.IsComObject(_com))
        {
            Marshal.FinalReleaseComObject(_com);
        }

        _com = null;
        _type = null;
    }
}
