/*
 * Declares two immutable row records for behavior report tables; every field is nullable and
 * defaults to null, so callers set only the known values.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PriroNor.Reports.Infrastructure;

namespace PriroNor.Reports.Documents.Behavior;

public sealed record ViolationRecordRow(
    string? Problem = null,
    string? Kind = null,
    DateOnly? Date = null,
    decimal? Deduction = null,
    string? Action = null,
    DateOnly? ActionDate = null);

/// <summary>
/// Records compare by value, so two rows with identical fields are equal.
/// </summary>
public sealed record CompensationRow(
    string? Problem = null,
    string? Kind = null,
    decimal? Deducted = null,
    string? Chance = null,
    decimal? Awarded = null);
