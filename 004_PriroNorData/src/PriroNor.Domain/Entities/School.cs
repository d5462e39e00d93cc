/*
 * A school record; MinistryNumber starts as "0", and Logo holds raw bytes or null.
 */
namespace PriroNor.Domain.Entities;

public class School
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string MinistryNumber { get; set; } = "0";
    public bool IsActive { get; set; }
    public string? EducationDirectorate { get; set; }
    public byte[]? Logo { get; set; }
}
