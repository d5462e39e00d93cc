/*
 * Immutable record that pairs a title with a read-only list of rows of any type.
 */
namespace PriroNor.Reports.Documents;

public sealed record ReportGroup<T>(string Title, IReadOnlyList<T> Rows);
