/*
 * Page orientation for a report: portrait or landscape.
 */
namespace PriroNor.Domain.Enums;

public enum ReportOrientation
{
    Portrait,
    Landscape,
}
