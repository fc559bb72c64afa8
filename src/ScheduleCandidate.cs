using System;

public class ScheduleCandidate
{
    private ScheduleEntry _Item;
    private bool _IsDue;
    private long _SecondsSinceActivity;
    private DateTime? _NextRunTime;
    private DateTime? _LastRunTime;
    private long _StartedTicks;
    private string _Note;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public bool IsDue { get { return _IsDue; } set { _IsDue = value; } }
    public long SecondsSinceActivity { get { return _SecondsSinceActivity; } set { _SecondsSinceActivity = value; } }
    public DateTime? NextRunTime { get { return _NextRunTime; } set { _NextRunTime = value; } }
    public DateTime? LastRunTime { get { return _LastRunTime; } set { _LastRunTime = value; } }
    public long StartedTicks { get { return _StartedTicks; } set { _StartedTicks = value; } }
    public string Note { get { return _Note; } set { _Note = value; } }
}

public class TaskErrorEventArgs : EventArgs
{
    private ScheduleEntry _Item;
    private long _ElapsedSeconds;
    private string _Message;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public long ElapsedSeconds { get { return _ElapsedSeconds; } set { _ElapsedSeconds = value; } }
    public string Message { get { return _Message; } set { _Message = value; } }
}

public class TaskDueEventArgs : EventArgs
{
    private ScheduleEntry _Item;
    private long _ElapsedSeconds;
    private DateTime? _NextRunTime;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public long ElapsedSeconds { get { return _ElapsedSeconds; } set { _ElapsedSeconds = value; } }
    public DateTime? NextRunTime { get { return _NextRunTime; } set { _NextRunTime = value; } }
}

public class TaskExecutionEventArgs : EventArgs
{
    private ScheduleEntry _Item;
    private DateTime _TriggerTime;
    private DateTime? _ScheduledTime;
    private long _ElapsedSeconds;
    private bool _WasExecuted;

    public ScheduleEntry Item { get { return _Item; } set { _Item = value; } }
    public DateTime TriggerTime { get { return _TriggerTime; } set { _TriggerTime = value; } }
    public DateTime? ScheduledTime { get { return _ScheduledTime; } set { _ScheduledTime = value; } }
    public long ElapsedSeconds { get { return _ElapsedSeconds; } set { _ElapsedSeconds = value; } }
    public bool WasExecuted { get { return _WasExecuted; } set { _WasExecuted = value; } }
}
