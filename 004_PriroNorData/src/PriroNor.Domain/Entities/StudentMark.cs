/*
 * One student's mark in one subject; Mark is nullable, and a subject with marks cannot be deleted.
 */
namespace PriroNor.Domain.Entities;

public class StudentMark
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int SubjectId { get; set; }
    public Subject Subject { get; set; } = null!;
    public decimal? Mark { get; set; }
}
