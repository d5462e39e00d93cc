/*
 * Three punch sources: a device, a barcode, or manual entry.
 */
namespace PriroNor.Domain.Enums;

/// <summary>مصدر البصمة.</summary>
public enum AttendanceSource
{
    Device,
    Barcode,
    Manual,
}
