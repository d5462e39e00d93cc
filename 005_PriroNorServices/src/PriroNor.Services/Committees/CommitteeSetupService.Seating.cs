/*
 * Clears exam seating from every student holding a seat number or committee, stamps each one with
 * the current UTC time, and writes all changes in a single save.
 */
using Microsoft.EntityFrameworkCore;

namespace PriroNor.Services.Committees;

public sealed partial class CommitteeSetupService
{
  /// <summary>يمسح رقم الجلوس واللجنة عن كل الطلاب.</summary>
  private async Task ClearStudentSeatingAsync(CancellationToken ct)
  {
    var seated = await _db.Students
      .Where(s => s.SeatNumber != null || s.ExamCommitteeId != null)
      .ToListAsync(ct);
    foreach (var student in seated)
    {
      student.SeatNumber = null;
      student.ExamCommitteeId = null;
      student.ModifiedAtUtc = _clock.UtcNow;
    }
    await _db.SaveChangesAsync(ct);
  }
}
