using System.Globalization;

namespace PriroNor.Reports.Infrastructure;

/// <summary>
/// Left-to-right runs (numbers, dates, IDs, Latin) inside Arabic text: each is wrapped in a
/// left-to-right isolate (U+2066 … U+2069) so "2026/05/01" never prints as "10/50/6202".
/// </summary>
public static class Bidi
{
    private const char Isolate = '\u2066';
    private const char PopIsolate = '\u2069';

    public static string Ltr(string? text) =>
        string.IsNullOrWhiteSpace(text) ? string.Empty : Isolate + text + PopIsolate;

    public static string Number(int value) => Ltr(value.ToString(CultureInfo.InvariantCulture));

    public static string GregorianDate(DateOnly date) => Ltr(date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));

    public static string GregorianDate(DateTime date) => GregorianDate(DateOnly.FromDateTime(date));

    public static string HijriDate(DateTime date)
    {
        var calendar = new UmAlQuraCalendar();
        var day = date.Date;
        return Ltr($"{calendar.GetYear(day):0000}/{calendar.GetMonth(day):00}/{calendar.GetDayOfMonth(day):00}");
    }

    public static string Time(DateTime time) => Ltr(time.ToString("HH:mm", CultureInfo.InvariantCulture));
}
