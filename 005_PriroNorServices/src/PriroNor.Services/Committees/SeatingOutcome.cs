/*
 * Bundles two counts, students numbered and committees used, into one value.
 */
namespace PriroNor.Services.Committees;

public sealed record SeatingOutcome(int StudentsNumbered, int CommitteesUsed);
