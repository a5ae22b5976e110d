namespace ScreenTime.Core;

/// <summary>Fires one notification when time-left crosses 10/5/1 min — once per
/// crossing within a continuous-countdown window. A cutoff moving later (a late sync
/// or the schedule extending time-left) opens a new window and re-arms the thresholds.</summary>
public sealed class WarningTracker
{
    private static readonly int[] ThresholdsMin = { 1, 5, 10 };
    private static readonly TimeSpan RearmJitter = TimeSpan.FromSeconds(60);
    private int _lowestFired = int.MaxValue;
    private DateTimeOffset? _cutoff;

    /// <summary>Returns the threshold (min) to notify, or null. Call each tick.</summary>
    public int? Check(int timeLeftSeconds, DateTimeOffset cutoff)
    {
        // A cutoff that moves later by more than the jitter means a new, later-ending
        // window appeared, so the thresholds re-arm.
        if (_cutoff is null || cutoff > _cutoff.Value + RearmJitter)
        { _lowestFired = int.MaxValue; _cutoff = cutoff; }
        // Thresholds run in ascending order, so the smallest tier reached wins. With 4 min left, 5
        // fires; at 30 s, 1 fires. If the first tick already shows 30 s left, only 1 fires and 5
        // and 10 are skipped.
        foreach (var t in ThresholdsMin)
        {
            if (timeLeftSeconds <= t * 60)
            {
                if (t >= _lowestFired) return null;   // this tier already fired this window
                _lowestFired = t;
                return t;
            }
        }
        return null;
    }
}
