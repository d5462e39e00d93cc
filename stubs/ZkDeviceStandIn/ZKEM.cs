// Stands in for zkemkeeper.ZKEM, ZKTeco's Windows COM device library, off Windows: the members the bridge's
// ZkDevice calls by late binding, answering from a device file instead of a device on the network.
// The device at ip:port is the file "<ip>_<port>.json" in the folder named by PRIRONOR_ZK_DEVICES
// (default: "devices" beside the bridge); an address with no such file has no device.
using System.Text.Json;
using PriroNor.Zk.Contracts;

namespace zkemkeeper;

public sealed class ZKEM
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string? _path;
    private DeviceFile _device = new();
    private int _commKey, _lastError, _logCursor = -1, _userCursor = -1;

    public void SetCommPassword(int commKey) => _commKey = commKey;

    /// <summary>
    /// Reads the device file instead of opening a network connection; a missing file, or a CommKey
    /// other than the set comm key, fails and sets the last error to -1.
    /// </summary>
    public bool Connect_Net(string ip, int port)
    {
        var folder = Environment.GetEnvironmentVariable("PRIRONOR_ZK_DEVICES") ?? Path.Combine(AppContext.BaseDirectory, "devices");
        var path = Path.Combine(folder, $"{ip}_{port}.json");
        var device = File.Exists(path) ? JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(path), Json) : null;
        if (device is null || device.CommKey != _commKey)
        {
            _lastError = -1;
            return false;
        }

        (_path, _device) = (path, device);
        return true;
    }

    public void Disconnect() => _path = null;

    public bool EnableDevice(int machine, bool enabled) => _path is not null;

    public bool RefreshData(int machine) => _path is not null;

    public bool GetLastError(ref int code)
    {
        code = _lastError;
        return true;
    }

    public bool GetSerialNumber(int machine, ref string serial) => Read(_device.SerialNumber, ref serial);

    public bool GetFirmwareVersion(int machine, ref string version) => Read(_device.Firmware, ref version);

    /// <summary>
    /// The machine number is ignored throughout; only status codes 1, 2, 3 and 6 answer, and any
    /// other code gives 0 and false.
    /// </summary>
    public bool GetDeviceStatus(int machine, int status, ref int value)
    {
        value = status switch
        {
            1 => _device.Users.Count(u => u.Privilege == 3),
            2 => _device.Users.Count,
            3 => _device.Fingerprints.Count,
            6 => _device.Records.Count,
            _ => 0,
        };
        return _path is not null && status is 1 or 2 or 3 or 6;
    }

    public bool GetDeviceTime(int machine, ref int year, ref int month, ref int day, ref int hour, ref int minute, ref int second)
    {
        var now = DateTime.Now.AddSeconds(_device.ClockOffsetSeconds);
        (year, month, day, hour, minute, second) = (now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
        return _path is not null;
    }

    public bool SetDeviceTime2(int machine, int year, int month, int day, int hour, int minute, int second)
    {
        // Stores the clock as an offset from the local clock in the device file.
        _device.ClockOffsetSeconds = (new DateTime(year, month, day, hour, minute, second) - DateTime.Now).TotalSeconds;
        return Save();
    }

    public bool ReadAllGLogData(int machine)
    {
        _logCursor = 0;
        return _path is not null && _device.Records.Count > 0;
    }

    public bool SSR_GetGeneralLogData(int machine, ref string enrollNumber, ref int verifyMode, ref int inOutMode,
        ref int year, ref int month, ref int day, ref int hour, ref int minute, ref int second, ref int workCode)
    {
        if (_logCursor < 0 || _logCursor >= _device.Records.Count)
        {
            return false;
        }

        var r = _device.Records[_logCursor++];
        var t = r.PunchTime;
        (enrollNumber, verifyMode, inOutMode, workCode) = (r.UserNumber.ToString(), r.VerifyMode, r.InOutMode, r.WorkCode);
        (year, month, day, hour, minute, second) = (t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        return true;
    }

    public bool ClearGLog(int machine)
    {
        _device.Records.Clear();
        return Save();
    }

    public bool ReadAllUserID(int machine)
    {
        _userCursor = 0;
        return _path is not null;
    }

    public bool SSR_GetAllUserInfo(int machine, ref string enrollNumber, ref string name, ref string password,
        ref int privilege, ref bool enabled)
    {
        if (_userCursor < 0 || _userCursor >= _device.Users.Count)
        {
            return false;
        }

        var u = _device.Users[_userCursor++];
        (enrollNumber, name, password, privilege, enabled) = (u.UserNumber.ToString(), u.Name ?? "", "", u.Privilege, u.Enabled);
        return true;
    }

    public bool GetStrCardNumber(int machine, int userNumber, ref string cardNumber) =>
        Read(_device.Users.FirstOrDefault(u => u.UserNumber == userNumber)?.CardNumber, ref cardNumber);

    private bool Read(string? value, ref string target)
    {
        target = value ?? "";
        return _path is not null && value is not null;
    }

    private bool Save()
    {
        if (_path is null)
        {
            return false;
        }

        File.WriteAllText(_path, JsonSerializer.Serialize(_device, Json));
        return true;
    }

    private sealed class DeviceFile
    {
        public string? SerialNumber { get; set; }
        public string? Firmware { get; set; }
        public int CommKey { get; set; }
        public double ClockOffsetSeconds { get; set; }
        public List<ZkDeviceUser> Users { get; set; } = new();
        public List<ZkAttendanceRecord> Records { get; set; } = new();
        public List<Fingerprint> Fingerprints { get; set; } = new();
    }

    /// <summary>A fingerprint template a user has enrolled on the device.</summary>
    private sealed class Fingerprint
    {
        public int UserNumber { get; set; }
    }
}
