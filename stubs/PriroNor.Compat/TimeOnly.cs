// Stand-in for System.TimeOnly (.NET 6+), which net48 lacks: a time of day without a date.
using System.ComponentModel;
using System.Globalization;

namespace System;

[TypeConverter(typeof(TimeOnlyConverter))]
public readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>, IComparable, IFormattable
{
    private readonly long _ticks;

    public TimeOnly(long ticks)
    {
        if ((ulong)ticks >= TimeSpan.TicksPerDay) throw new ArgumentOutOfRangeException(nameof(ticks));
        _ticks = ticks;
    }

    /// <summary>
    /// Hour and minute are not range-checked one by one, so TimeOnly(0, 90) gives 01:30 here, where
    /// .NET throws.
    /// </summary>
    public TimeOnly(int hour, int minute) : this(new TimeSpan(hour, minute, 0).Ticks) { }
    public TimeOnly(int hour, int minute, int second) : this(new TimeSpan(hour, minute, second).Ticks) { }

    public static TimeOnly MinValue => new(0L);
    public static TimeOnly MaxValue => new(TimeSpan.TicksPerDay - 1);

    public long Ticks => _ticks;
    public int Hour => new TimeSpan(_ticks).Hours;
    public int Minute => new TimeSpan(_ticks).Minutes;
    public int Second => new TimeSpan(_ticks).Seconds;

    public static TimeOnly FromDateTime(DateTime dateTime) => new(dateTime.TimeOfDay.Ticks);
    public static TimeOnly FromTimeSpan(TimeSpan timeSpan) => new(timeSpan.Ticks);
    public TimeSpan ToTimeSpan() => new(_ticks);

    /// <summary>
    /// This uses the invariant culture, while .NET's TimeOnly.Parse(string) uses the current
    /// culture.
    /// </summary>
    public static TimeOnly Parse(string s) => Parse(s, CultureInfo.InvariantCulture);
    public static TimeOnly Parse(string s, IFormatProvider? provider) =>
        TimeSpan.TryParse(s, provider, out var span) ? FromTimeSpan(span) : FromDateTime(DateTime.Parse(s, provider));

    public int CompareTo(TimeOnly other) => _ticks.CompareTo(other._ticks);
    public int CompareTo(object? obj) => obj is TimeOnly t ? CompareTo(t) : 1;
    public bool Equals(TimeOnly other) => _ticks == other._ticks;
    public override bool Equals(object? obj) => obj is TimeOnly t && Equals(t);
    public override int GetHashCode() => _ticks.GetHashCode();

    public static bool operator ==(TimeOnly a, TimeOnly b) => a._ticks == b._ticks;
    public static bool operator !=(TimeOnly a, TimeOnly b) => a._ticks != b._ticks;
    public static bool operator <(TimeOnly a, TimeOnly b) => a._ticks < b._ticks;
    public static bool operator >(TimeOnly a, TimeOnly b) => a._ticks > b._ticks;
    public static bool operator <=(TimeOnly a, TimeOnly b) => a._ticks <= b._ticks;
    public static bool operator >=(TimeOnly a, TimeOnly b) => a._ticks >= b._ticks;
    /// <summary>
    /// The result can be negative here (01:00 − 23:00 gives −22 hours), whereas .NET's TimeOnly
    /// wraps round the clock and gives 2 hours.
    /// </summary>
    public static TimeSpan operator -(TimeOnly a, TimeOnly b) => new(a._ticks - b._ticks);

    public override string ToString() => ToString("t", null);
    public string ToString(string? format) => ToString(format, null);
    public string ToString(string? format, IFormatProvider? provider) =>
        new DateTime(_ticks).ToString(string.IsNullOrEmpty(format) ? "t" : format, provider);
}

/// <summary>Lets configuration binding read a TimeOnly such as "07:00".</summary>
public sealed class TimeOnlyConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string s ? TimeOnly.Parse(s, CultureInfo.InvariantCulture) : base.ConvertFrom(context, culture, value);
}
