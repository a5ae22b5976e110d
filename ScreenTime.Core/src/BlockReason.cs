/*
 * Names the block reasons; None comes first, so it is the default value.
 */
namespace ScreenTime.Core;

public enum BlockReason { None, OutOfTime, OutsideHours, Locked }
