/*
 * Immutable row of one student's roster details, including an optional seat number.
 */
using PriroNor.Domain.Enums;

namespace PriroNor.Reports.Documents;

public sealed record StudentRosterRow(
    int Order,
    string NationalId,
    string FullName,
    string Grade,
    string Classroom,
    string Section,
    string Nationality,
    int? SeatNumber);
