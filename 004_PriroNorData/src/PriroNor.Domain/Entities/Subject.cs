/*
 * A subject with an integer Code that the context keeps unique, plus maximum and pass marks stored
 * as doubles.
 */
namespace PriroNor.Domain.Entities;

public class Subject
{
    public int Id { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal MaxMark { get; set; }
    public decimal PassMark { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
}
