/*
 * Paper size for a report: A4, A5 or Quarter.
 */
namespace PriroNor.Domain.Enums;

public enum ReportPaperSize
{
    A4,
    A5,
    Quarter,
}
