// Stand-in for System.DateOnly (.NET 6+), which net48 lacks: a calendar date without a time of day.
using System.ComponentModel;
using System.Globalization;

namespace System;

[TypeConverter(typeof(DateOnlyConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IComparable, IFormattable
{
    private readonly int _dayNumber;

    public DateOnly(int year, int month, int day) => _dayNumber = (int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay);

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public static DateOnly MinValue => new(0);
    public static DateOnly MaxValue => FromDateTime(DateTime.MaxValue);

    public int DayNumber => _dayNumber;
    public int Year => ToDateTime(TimeOnly.MinValue).Year;
    public int Month => ToDateTime(TimeOnly.MinValue).Month;
    public int Day => ToDateTime(TimeOnly.MinValue).Day;
    public DayOfWeek DayOfWeek => ToDateTime(TimeOnly.MinValue).DayOfWeek;
    public int DayOfYear => ToDateTime(TimeOnly.MinValue).DayOfYear;

    /// <summary>
    /// No range check, unlike .NET, which throws ArgumentOutOfRangeException for a day number
    /// outside its valid range.
    /// </summary>
    public static DateOnly FromDayNumber(int dayNumber) => new(dayNumber);
    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));

    public DateTime ToDateTime(TimeOnly time) => new(_dayNumber * TimeSpan.TicksPerDay + time.Ticks);
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => new(_dayNumber * TimeSpan.TicksPerDay + time.Ticks, kind);

    /// <summary>
    /// Likewise unchecked, where .NET's AddDays throws for a result out of range.
    /// </summary>
    public DateOnly AddDays(int days) => new(_dayNumber + days);
    public DateOnly AddMonths(int months) => FromDateTime(ToDateTime(TimeOnly.MinValue).AddMonths(months));
    public DateOnly AddYears(int years) => FromDateTime(ToDateTime(TimeOnly.MinValue).AddYears(years));

    public static DateOnly Parse(string s) => Parse(s, CultureInfo.CurrentCulture);
    /// <summary>
    /// A time of day in the text is accepted and dropped, unlike .NET, whose DateOnly parsing
    /// rejects text holding a time.
    /// </summary>
    public static DateOnly Parse(string s, IFormatProvider? provider) => FromDateTime(DateTime.Parse(s, provider, DateTimeStyles.None));
    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider = null) =>
        FromDateTime(DateTime.ParseExact(s, format, provider ?? CultureInfo.InvariantCulture, DateTimeStyles.None));
    public static bool TryParse(string? s, out DateOnly result) => TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
    public static bool TryParse(string? s, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParse(s, provider, style, out var dt);
        result = ok ? FromDateTime(dt) : default;
        return ok;
    }
    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var dt);
        result = ok ? FromDateTime(dt) : default;
        return ok;
    }

    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);
    /// <summary>
    /// Any non-DateOnly argument gives 1; .NET gives 1 only for null and throws ArgumentException
    /// otherwise.
    /// </summary>
    public int CompareTo(object? obj) => obj is DateOnly d ? CompareTo(d) : 1;
    public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => _dayNumber;

    public static bool operator ==(DateOnly a, DateOnly b) => a._dayNumber == b._dayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a._dayNumber != b._dayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a._dayNumber < b._dayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a._dayNumber > b._dayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a._dayNumber <= b._dayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a._dayNumber >= b._dayNumber;

    public override string ToString() => ToString("d", null);
    public string ToString(string? format) => ToString(format, null);
    public string ToString(IFormatProvider? provider) => ToString("d", provider);
    public string ToString(string? format, IFormatProvider? provider) =>
        ToDateTime(TimeOnly.MinValue).ToString(string.IsNullOrEmpty(format) ? "d" : format, provider);
}

/// <summary>Lets configuration binding and designers read a DateOnly from text.</summary>
public sealed class DateOnlyConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string s ? DateOnly.Parse(s, culture ?? CultureInfo.InvariantCulture) : base.ConvertFrom(context, culture, value);
}
