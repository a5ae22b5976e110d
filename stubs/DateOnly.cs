// Stand-in for .NET 6's DateOnly and TimeOnly, which no served package brings to .NET Framework.
// Compiled into Core's net48 build only, with just the members Core calls; net10.0 uses the real ones.
namespace System;

/// <summary>A calendar date, kept as the number of days since 0001-01-01.</summary>
public readonly record struct DateOnly : IComparable<DateOnly>
{
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));

    public DateTime ToDateTime(TimeOnly time) => new(_dayNumber * TimeSpan.TicksPerDay + time.Ticks);

    public DateOnly AddDays(int days) => new(_dayNumber + days);

    public DayOfWeek DayOfWeek => (DayOfWeek)((_dayNumber + 1) % 7);

    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);

    public static bool operator <(DateOnly a, DateOnly b) => a._dayNumber < b._dayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a._dayNumber > b._dayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a._dayNumber <= b._dayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a._dayNumber >= b._dayNumber;
}

/// <summary>A time of day in ticks since midnight.</summary>
public readonly record struct TimeOnly(long Ticks)
{
    public static TimeOnly MinValue => new(0);
}
