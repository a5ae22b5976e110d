namespace ScreenTime.Core;

// The seat rule, applied by the agent every tick: time is counted only for
// the active, unlocked sitting of a non-administrator account, and not
// while the kid is suspended on the server. ActiveKidSessionId is the
// session whose consumed seconds count; KidSessionIds is every non-admin
// session, used to take other logged-on kids to the login screen while a
// suspension is in force.
public sealed record SessionDecision(bool CountTime,
                                     int? ActiveKidSessionId,
                                     IReadOnlyList<int> KidSessionIds);

public static class SessionLogic
{
    public static SessionDecision Decide(IReadOnlyList<SessionInfo> sessions,
                                         bool suspended)
    {
        // Admin sessions are dropped first, so an admin's active sitting never counts and is never
        // sent to the login screen.
        var kids = sessions.Where(s => !s.IsAdmin).ToList();
        // If several kid sessions are active and unlocked, the first in the input order wins.
        var seat = kids.FirstOrDefault(s => s.IsActive && !s.IsLocked);
        // The active seat is still reported while suspended, so the agent knows the session even
        // when no time is counted.
        return new SessionDecision(
            CountTime: !suspended && seat is not null,
            ActiveKidSessionId: seat?.SessionId,
            KidSessionIds: kids.Select(s => s.SessionId).ToList());
    }
}
