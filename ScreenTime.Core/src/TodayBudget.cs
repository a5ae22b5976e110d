namespace ScreenTime.Core;

// What the agent is being asked to believe: how much time is allowed today.
public sealed record TodayBudget(DateOnly Date, int BudgetSeconds);
