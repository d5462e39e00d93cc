namespace PriroNor.Services.Committees;

/// <summary>
/// A slice of a grade's students that the operator allocates to committees on its own.
/// </summary>
public sealed record DistributionUnit(
    int Id,
    int GradeId,
    string Title,
    int SortOrder,
    int StudentCount,
    int SeatStart,
    int AllocatedCount)
{
    /// <summary>
    /// Equality only, so a unit allocated past its size, say 32 of 30, reads as incomplete with
    /// Remaining at -2; a unit with zero students counts as complete.
    /// </summary>
    public bool IsComplete => AllocatedCount == StudentCount;

    /// <summary>How many students of this unit are still waiting for a committee.</summary>
    public int Remaining => StudentCount - AllocatedCount;
}

/// <summary>One committee and its relation to a single split unit.</summary>
public sealed record UnitAllocationRow(
    int CommitteeId,
    string CommitteeName,
    int Capacity,
    int UsedByOtherUnits,
    int StudentCount)
{
    /// <summary>Seats left in that committee after the other units took their share.</summary>
    public int FreeCapacity => Capacity - UsedByOtherUnits;
}
