namespace ScreenTime.Core;

// Seven entries, Monday first (index 0 = Monday ... 6 = Sunday).
// Record equality compares the list reference; use ContentEquals to compare the schedules.
public sealed record Template(IReadOnlyList<DaySchedule> Days)
{
    /// <summary>
    /// Throws if the index is outside the list; callers must map the weekday to 0..6 themselves.
    /// </summary>
    public DaySchedule For(int weekdayIndex) => Days[weekdayIndex];

    /// <summary>
    /// Compares day by day with record value equality, so two templates built from separate lists
    /// still match.
    /// </summary>
    public bool ContentEquals(Template other) =>
        other is not null && Days.Count == other.Days.Count &&
        Days.SequenceEqual(other.Days);
}
