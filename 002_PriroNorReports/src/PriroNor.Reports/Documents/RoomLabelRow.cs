/*
 * Immutable data row pairing a room and committee with venue, seat range and assigned count.
 */
namespace PriroNor.Reports.Documents;

/// <summary>
/// As a positional record, two rows are equal when all six values match.
/// </summary>
public sealed record RoomLabelRow(string RoomName, string CommitteeName, string Venue, int SeatStart, int SeatEnd, int Assigned);
