/*
 * Defines numbered command codes, a protocol version number and a maximum message size.
 */
namespace PriroNor.Zk.Contracts;

public enum ZkCommand
{
    Ping = 0,
    TestConnection = 1,
    FetchAttendance = 2,
    FetchUsers = 3,
    SyncClock = 4,
    Shutdown = 99
}

public static class ZkProtocol
{
    public const int Version = 1;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, that is 8 MiB.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024 * 1024;
}
