/*
 * A networked fingerprint device with its address, port, machine number and optional comm key;
 * LastSyncUtc is nullable, so a device may have no sync time.
 */
namespace PriroNor.Domain.Entities;

/// <summary>جهاز بصمة ZK على الشبكة.</summary>
public class BiometricDevice
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public int MachineNumber { get; set; }
    public string? CommKey { get; set; }
    public DateTime? LastSyncUtc { get; set; }
}
