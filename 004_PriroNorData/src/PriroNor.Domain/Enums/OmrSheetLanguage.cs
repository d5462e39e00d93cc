/*
 * Gives the language of an OMR sheet: Arabic or English.
 */
namespace PriroNor.Domain.Enums;

public enum OmrSheetLanguage
{
    Arabic,
    English,
}
