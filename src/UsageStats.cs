/*
 * Carries per-day usage counters as a data contract. Five members are persisted, while
 * CurrentSessionSeconds is ignored by the serializer and exists only in memory.
 */
using System;
using System.Runtime.Serialization;

[DataContractAttribute]
public class UsageStats
{
    private string todayDateIso;
    [DataMemberAttribute(Order = 1)] public string TodayDateIso { get { return todayDateIso; } set { todayDateIso = value; } }

    private long todayUsageSeconds;
    [DataMemberAttribute(Order = 2)] public long TodayUsageSeconds { get { return todayUsageSeconds; } set { todayUsageSeconds = value; } }

    private int todayRunCount;
    [DataMemberAttribute(Order = 3)] public int TodayRunCount { get { return todayRunCount; } set { todayRunCount = value; } }

    private int todaySleepCount;
    [DataMemberAttribute(Order = 4)] public int TodaySleepCount { get { return todaySleepCount; } set { todaySleepCount = value; } }

    private string recentRunTimeIso;
    [DataMemberAttribute(Order = 5)] public string RecentRunTimeIso { get { return recentRunTimeIso; } set { recentRunTimeIso = value; } }

    private long currentSessionSeconds;
    /// <summary>
    /// Because it is never written out, a loaded instance starts with 0 here.
    /// </summary>
    [IgnoreDataMember] public long CurrentSessionSeconds { get { return currentSessionSeconds; } set { currentSessionSeconds = value; } }

    public UsageStats()
    {
        // Both strings use local time. The date uses the same yyyy-MM-dd format as
        // ScheduleEntry.SpecificDateIso, and the run time adds 24-hour hours, minutes and seconds.
        TodayDateIso = DateTime.Now.ToString("yyyy-MM-dd");
        TodayUsageSeconds = 0;
        TodayRunCount = 0;
        TodaySleepCount = 0;
        RecentRunTimeIso = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        CurrentSessionSeconds = 0;
    }
}
