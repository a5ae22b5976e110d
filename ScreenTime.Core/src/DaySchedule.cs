namespace ScreenTime.Core;

// All times are minutes after weekday midnight, local time, 0..1440.
public sealed record DaySchedule(int AllowanceMin, int StartMin, int EndMin);
