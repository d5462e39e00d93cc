/*
 * Holds one teacher of a school: identity and name, optional job title and contact details, an
 * active flag, the last UTC change time, and subject assignments that start as an empty list.
 */
namespace PriroNor.Domain.Entities;

public class Teacher
{
    public int Id { get; set; }
    public int SchoolId { get; set; }
    public string CivilId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;

    /// <summary>المسمّى؛ الاستيراد يضع فيه التخصص.</summary>
    public string? JobTitle { get; set; }

    public string? Phone { get; set; }
    public string? Email { get; set; }
    public bool IsActive { get; set; }
    public DateTime? ModifiedAtUtc { get; set; }
    public ICollection<TeacherAssignment> Assignments { get; set; } = new List<TeacherAssignment>();
}
