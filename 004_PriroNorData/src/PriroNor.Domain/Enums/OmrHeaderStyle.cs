/*
 * Names three header layouts an OMR sheet can take.
 */
namespace PriroNor.Domain.Enums;

public enum OmrHeaderStyle
{
    Official,
    OfficialAbove,
    SideColumn,
}
