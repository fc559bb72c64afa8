/*
 * Holds plain data records for the scheduler: ScheduleCandidate is a per-entry timing snapshot,
 * and the three EventArgs classes carry an entry with its timing to event handlers. None of these
 * classes checks or computes anything; each property only stores what the producer sets.
 * WakeTimerGuard.Reevaluate reads candidates from engine.GetTimingSnapshot and relies on the Item,
 * IsCounting, NextRunTime and RemainingSeconds values they hold.
 */
using System;

/// <summary>
/// WakeTimerGuard skips a candidate whose Item is null. For a disabled Item it uses the Item's
/// auto-enable ticks, not these fields. A null NextRunTime keeps an enabled entry from being picked
/// as the wake target.
/// </summary>
public class ScheduleCandidate
{
    private ScheduleEntry _Item;
    /// <summary>
    /// When false, WakeTimerGuard ignores an enabled entry for both wake arming and suspend
    /// prevention.
    /// </summary>
    private bool _IsCounting;
    /// <summary>
    /// Compared in WakeTimerGuard against a 12- or 24-hour lead window to decide whether to block
    /// automatic sleep.
    /// </summary>
    private long _RemainingSeconds;
    private DateTime? _NextRunTime;
    private DateTime? _AutoEnableTime;
    private long _AutoEnableRemainingSeconds;
    private string _StatusText;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public bool IsCounting { get { return _IsCounting; } set { _IsCounting = value; } }
    public long RemainingSeconds { get { return _RemainingSeconds; } set { _RemainingSeconds = value; } }
    /// <summary>
    /// A local time; WakeTimerGuard converts it to UTC before choosing the earliest wake target.
    /// </summary>
    public DateTime? NextRunTime { get { return _NextRunTime; } set { _NextRunTime = value; } }
    public DateTime? AutoEnableTime { get { return _AutoEnableTime; } set { _AutoEnableTime = value; } }
    public long AutoEnableRemainingSeconds { get { return _AutoEnableRemainingSeconds; } set { _AutoEnableRemainingSeconds = value; } }
    public string StatusText { get { return _StatusText; } set { _StatusText = value; } }
}

public class TaskErrorEventArgs : EventArgs
{
    private ScheduleEntry _Item;
    private long _RemainingSeconds;
    private string _Message;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public long RemainingSeconds { get { return _RemainingSeconds; } set { _RemainingSeconds = value; } }
    public string Message { get { return _Message; } set { _Message = value; } }
}

public class TaskDueEventArgs : EventArgs
{
    private ScheduleEntry _Item;
    private long _RemainingSeconds;
    private DateTime? _NextRunTime;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public long RemainingSeconds { get { return _RemainingSeconds; } set { _RemainingSeconds = value; } }
    public DateTime? NextRunTime { get { return _NextRunTime; } set { _NextRunTime = value; } }
}

public class TaskExecutionEventArgs : EventArgs
{
    private ScheduleEntry _Item;
    private DateTime _TriggerTime;
    private DateTime? _ScheduledTime;
    private long _OverdueSeconds;
    private bool _PreAlertShown;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public DateTime TriggerTime { get { return _TriggerTime; } set { _TriggerTime = value; } }
    public DateTime? ScheduledTime { get { return _ScheduledTime; } set { _ScheduledTime = value; } }
    public long OverdueSeconds { get { return _OverdueSeconds; } set { _OverdueSeconds = value; } }
    public bool PreAlertShown { get { return _PreAlertShown; } set { _PreAlertShown = value; } }
}
