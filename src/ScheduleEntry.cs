/*
 * Holds one schedule entry as a data-contract object whose nineteen public properties are
 * serialized in their Order sequence, each backed by a plain private field. The constructor fills
 * in defaults for a new entry. Clone copies every field and turns null strings into empty ones.
 * GetTotalSeconds folds the hour, minute and second fields into one clamped duration.
 */
using System;
using System.Runtime.Serialization;

/// <summary>
/// Only properties marked as data members are written, and their Order values fix the member order
/// in the output, so renumbering them changes the written layout.
/// </summary>
[DataContractAttribute]
public class ScheduleEntry
{
    private string id;
    [DataMemberAttribute(Order = 1)] public string Id { get { return id; } set { id = value; } }
    private bool enabled;
    [DataMemberAttribute(Order = 2)] public bool Enabled { get { return enabled; } set { enabled = value; } }
    private PowerAction task;
    [DataMemberAttribute(Order = 3)] public PowerAction Task { get { return task; } set { task = value; } }
    private string taskParam;
    [DataMemberAttribute(Order = 4)] public string TaskParam { get { return taskParam; } set { taskParam = value; } }
    private string taskArgs;
    [DataMemberAttribute(Order = 5)] public string TaskArgs { get { return taskArgs; } set { taskArgs = value; } }
    private Level condition;
    [DataMemberAttribute(Order = 6)] public Level Condition { get { return condition; } set { condition = value; } }
    private Phase repeat;
    [DataMemberAttribute(Order = 7)] public Phase Repeat { get { return repeat; } set { repeat = value; } }
    private int weeklyDaysMask;
    [DataMemberAttribute(Order = 8)] public int WeeklyDaysMask { get { return weeklyDaysMask; } set { weeklyDaysMask = value; } }
    private int monthlyDay;
    [DataMemberAttribute(Order = 9)] public int MonthlyDay { get { return monthlyDay; } set { monthlyDay = value; } }
    private bool limitToSpecificDate;
    [DataMemberAttribute(Order = 10)] public bool LimitToSpecificDate { get { return limitToSpecificDate; } set { limitToSpecificDate = value; } }
    private string specificDateIso;
    [DataMemberAttribute(Order = 11)] public string SpecificDateIso { get { return specificDateIso; } set { specificDateIso = value; } }
    private int hours;
    [DataMemberAttribute(Order = 12)] public int Hours { get { return hours; } set { hours = value; } }
    private int minutes;
    [DataMemberAttribute(Order = 13)] public int Minutes { get { return minutes; } set { minutes = value; } }
    private int seconds;
    [DataMemberAttribute(Order = 14)] public int Seconds { get { return seconds; } set { seconds = value; } }
    private long createdAtUtcTicks;
    [DataMemberAttribute(Order = 15)] public long CreatedAtUtcTicks { get { return createdAtUtcTicks; } set { createdAtUtcTicks = value; } }
    private long targetUtcTicks;
    [DataMemberAttribute(Order = 16)] public long TargetUtcTicks { get { return targetUtcTicks; } set { targetUtcTicks = value; } }
    private string lastTriggeredKey;
    [DataMemberAttribute(Order = 17)] public string LastTriggeredKey { get { return lastTriggeredKey; } set { lastTriggeredKey = value; } }
    private string pendingBaseScheduleKey;
    [DataMemberAttribute(Order = 18)] public string PendingBaseScheduleKey { get { return pendingBaseScheduleKey; } set { pendingBaseScheduleKey = value; } }
    private long autoEnableAtUtcTicks;
    [DataMemberAttribute(Order = 19)] public long AutoEnableAtUtcTicks { get { return autoEnableAtUtcTicks; } set { autoEnableAtUtcTicks = value; } }

    /// <summary>
    /// These are defaults for a freshly created entry only. Data contract deserialization does not
    /// run this constructor, so members missing from stored data stay null or zero instead of
    /// taking these values.
    /// </summary>
    public ScheduleEntry()
    {
        // The "N" format gives 32 hex digits with no hyphens or braces.
        Id = Guid.NewGuid().ToString("N");
        Enabled = true;
        Task = PowerAction.Shutdown;
        TaskParam = string.Empty;
        TaskArgs = string.Empty;
        Condition = Level.Low;
        Repeat = Phase.Initial;
        WeeklyDaysMask = 0;
        MonthlyDay = 1;
        LimitToSpecificDate = false;
        // The date is taken from local time while CreatedAtUtcTicks uses UTC, so near midnight the
        // two can name different days.
        SpecificDateIso = DateTime.Now.ToString("yyyy-MM-dd");
        Hours = 0;
        // With these defaults GetTotalSeconds returns 0*3600 + 30*60 + 0 = 1800.
        Minutes = 30;
        Seconds = 0;
        CreatedAtUtcTicks = DateTime.UtcNow.Ticks;
        TargetUtcTicks = 0;
        LastTriggeredKey = string.Empty;
        PendingBaseScheduleKey = string.Empty;
        AutoEnableAtUtcTicks = 0;
    }

    /// <summary>
    /// The copy keeps the same Id. The constructor still runs first and makes a throwaway GUID and
    /// timestamps, which the initializer then overwrites. Null string members in the source become
    /// empty strings in the copy.
    /// </summary>
    public ScheduleEntry Clone()
    {
        return new ScheduleEntry
        {
            Id = Id,
            Enabled = Enabled,
            Task = Task,
            TaskParam = TaskParam ?? string.Empty,
            TaskArgs = TaskArgs ?? string.Empty,
            Condition = Condition,
            Repeat = Repeat,
            WeeklyDaysMask = WeeklyDaysMask,
            MonthlyDay = MonthlyDay,
            LimitToSpecificDate = LimitToSpecificDate,
            SpecificDateIso = SpecificDateIso ?? string.Empty,
            Hours = Hours,
            Minutes = Minutes,
            Seconds = Seconds,
            CreatedAtUtcTicks = CreatedAtUtcTicks,
            TargetUtcTicks = TargetUtcTicks,
            LastTriggeredKey = LastTriggeredKey ?? string.Empty,
            PendingBaseScheduleKey = PendingBaseScheduleKey ?? string.Empty,
            AutoEnableAtUtcTicks = AutoEnableAtUtcTicks,
        };
    }

    public int GetTotalSeconds()
    {
        // Each part is widened to long before multiplying, so large Hours or Minutes cannot
        // overflow int. For example, Hours 1, Minutes 30 and Seconds 5 give 3600 + 1800 + 5 =
        // 5405.
        long total = ((long)Hours * 60L * 60L) + ((long)Minutes * 60L) + Seconds;
        // Negative fields can push the sum below zero, e.g. Minutes -2 with Seconds 10 gives -110,
        // reported as 0; a sum past int.MaxValue, e.g. Hours 600000 giving 2160000000, is capped.
        if (total < 0L) return 0;
        if (total > int.MaxValue) return int.MaxValue;
        return (int)total;
    }
}
