using System;
using System.Collections.Generic;
using Xunit;

/// <summary>
/// xUnit builds a new instance for every test, so idle, settings, engine and fired start fresh each
/// time.
/// </summary>
public class SchedulerTests
{
    // 2030-03-04 is a Monday.
    private static readonly DateTime Monday = new DateTime(2030, 3, 4, 0, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// Read by the engine through IdleSecondsProvider on every tick; tests set it before each Run.
    /// </summary>
    private long idle;
    private readonly AppSettings settings = new AppSettings();
    private readonly SchedulerEngine engine;
    private readonly List<TaskExecutionEventArgs> fired = new List<TaskExecutionEventArgs>();

    public SchedulerTests()
    {
        engine = new SchedulerEngine(settings);
        // Both providers are replaced so the engine reads only values the tests control.
        engine.IdleSecondsProvider = () => idle;
        engine.SystemRequiredProvider = () => false;
        engine.ScheduleTriggered += (s, e) => fired.Add(e);
    }

    /// <summary>
    /// Ticks at from, from+1, …, from+seconds-1. Run(start, 20) from 10 s before 07:00 covers
    /// 07:00:00 through 07:00:09.
    /// </summary>
    private void Run(DateTime from, int seconds)
    {
        for (int i = 0; i < seconds; i++) engine.AdvanceOneSecond(from.AddSeconds(i));
    }

    private ScheduleEntry Add(Level condition, Phase repeat, int hours, int minutes, int seconds, DateTime now)
    {
        var entry = new ScheduleEntry { Condition = condition, Repeat = repeat, Hours = hours, Minutes = minutes, Seconds = seconds };
        return engine.AddOrUpdate(entry, now);
    }

    [Fact]
    public void CountdownFiresOnceAndOneShotIsDisabled()
    {
        DateTime start = Monday.AddHours(9);
        ScheduleEntry entry = Add(Level.Low, Phase.Initial, 0, 0, 5, start);
        // Ticks start+1 through start+10, so the 5-second entry comes due once inside the window.
        Run(start.AddSeconds(1), 10);
        Assert.Single(fired);
        Assert.Equal(start.AddSeconds(5), fired[0].TriggerTime);
        Assert.False(entry.Enabled);
    }

    [Fact]
    public void DailyClockTimeFiresAtItsTimeAndRearmsForTomorrow()
    {
        // Start 10 seconds early so the 20 ticks straddle 07:00.
        DateTime start = Monday.AddHours(7).AddSeconds(-10);
        ScheduleEntry entry = Add(Level.Medium, Phase.Middle, 7, 0, 0, start);
        Run(start, 20);
        Assert.Single(fired);
        Assert.Equal(Monday.AddHours(7), fired[0].ScheduledTime);
        Assert.True(entry.Enabled);
        Assert.Equal(Monday.AddDays(1).AddHours(7), engine.ComputeTiming(entry, start.AddSeconds(20), 0).NextRunTime);
    }

    [Fact]
    public void WeeklyFiresOnlyOnItsDays()
    {
        DateTime start = Monday.AddHours(7).AddSeconds(-10);
        ScheduleEntry entry = Add(Level.Medium, Phase.Final, 7, 0, 0, start);
        // The bit index is the DayOfWeek value, with Sunday as 0, so Tuesday is 1 << 2 = 4.
        entry.WeeklyDaysMask = 1 << (int)DayOfWeek.Tuesday;
        Run(start, 20);
        Assert.Empty(fired);
        Assert.Equal(Monday.AddDays(1).AddHours(7), engine.ComputeTiming(entry, start, 0).NextRunTime);
        Run(start.AddDays(1), 20);
        Assert.Single(fired);
    }

    [Fact]
    public void MonthlyDay31FallsBackToTheMonthsLastDay()
    {
        DateTime april = new DateTime(2030, 4, 29, 12, 0, 0, DateTimeKind.Local);
        ScheduleEntry entry = Add(Level.Medium, Phase.Complete, 7, 0, 0, april);
        entry.MonthlyDay = 31;
        // DateTime equality compares ticks only, so the Unspecified kind here still matches a
        // Local result.
        Assert.Equal(new DateTime(2030, 4, 30, 7, 0, 0), engine.ComputeTiming(entry, april, 0).NextRunTime);
    }

    [Fact]
    public void EditedEntryReplacesItsOldCopy()
    {
        DateTime start = Monday.AddHours(9);
        ScheduleEntry entry = Add(Level.Low, Phase.Initial, 0, 0, 5, start);
        // The clone keeps the Id, so AddOrUpdate replaces the stored entry rather than adding a
        // second one.
        ScheduleEntry edited = entry.Clone();
        edited.Seconds = 20;
        engine.AddOrUpdate(edited, start);
        Assert.Same(edited, Assert.Single(settings.Schedules));
        Assert.Same(edited, engine.GetSchedule(entry.Id));
        // The edited 20-second timing must win: ten ticks pass without the old 5-second firing.
        Run(start.AddSeconds(1), 10);
        Assert.Empty(fired);
    }

    [Fact]
    public void IdleEntryFiresAfterIdleTimeAndWaitsForInputBeforeFiringAgain()
    {
        DateTime start = Monday.AddHours(10);
        Add(Level.High, Phase.Middle, 0, 1, 0, start);
        idle = 59; Run(start, 1);
        Assert.Empty(fired);
        // Fires when idle reaches 60 s; staying idle at 61 must not fire again until input resets
        // idle to 0.
        idle = 60; Run(start.AddSeconds(1), 1);
        idle = 61; Run(start.AddSeconds(2), 1);
        Assert.Single(fired);
        idle = 0; Run(start.AddSeconds(3), 1);
        idle = 60; Run(start.AddSeconds(4), 1);
        Assert.Equal(2, fired.Count);
    }

    [Fact]
    public void UsageLimitFiresOnceADay()
    {
        DateTime start = Monday.AddHours(10);
        Add(Level.Critical, Phase.Middle, 0, 0, 10, start);
        Run(start, 30);
        Assert.Single(fired);
        // The tick at start counts as the first second, so the tenth second is start+9.
        Assert.Equal(start.AddSeconds(9), fired[0].TriggerTime);
        Run(start.AddDays(1), 12);
        Assert.Equal(2, fired.Count);
    }

    [Fact]
    public void DisabledRepeatingEntryReenablesAtItsSetTime()
    {
        DateTime now = Monday.AddHours(8);
        ScheduleEntry daily = Add(Level.Medium, Phase.Middle, 7, 0, 0, now);
        ScheduleEntry once = Add(Level.Low, Phase.Initial, 0, 5, 0, now);
        Assert.True(engine.RepeatAutoEnable(daily.Id, now.AddHours(1), now));
        Assert.True(engine.RepeatAutoEnable(once.Id, now.AddHours(1), now));
        Assert.False(daily.Enabled);
        // The call still returns true, but no auto-enable time is stored for this entry.
        Assert.Equal(0, once.AutoEnableAtUtcTicks);
        Assert.Same(daily, engine.GetNearestAutoEnableSchedule(now).Item);

        // One second before the enable time it stays off; the tick at exactly that time turns it
        // on.
        Run(now.AddHours(1).AddSeconds(-1), 1);
        Assert.False(daily.Enabled);
        Run(now.AddHours(1), 1);
        Assert.True(daily.Enabled);
        Assert.False(once.Enabled);
        // Re-enabled at 09:00, after 07:00 has passed, so the next run is tomorrow with no
        // catch-up today.
        Assert.Equal(Monday.AddDays(1).AddHours(7), engine.GetNextTriggerTime(daily, now.AddHours(1)));
    }

    [Fact]
    public void PostponedEntryRunsLaterAndKeepsTheFiredOccurrence()
    {
        DateTime seven = Monday.AddHours(7);
        ScheduleEntry entry = Add(Level.Medium, Phase.Middle, 7, 0, 0, seven.AddMinutes(-1));
        Run(seven, 1);
        Assert.Single(fired);
        // The postponed run is due 600 s after 07:00:01, at 07:10:01, so two ticks from 07:10:00
        // are needed.
        engine.BeginShortSchedule(fired[0].Item, 600, seven.AddSeconds(1));
        Assert.Equal("2030-03-04 07:00:00", entry.PendingBaseScheduleKey);
        Run(seven.AddSeconds(600), 2);
        Assert.Equal(2, fired.Count);
        // The delayed run marks the original 07:00 occurrence as done, so the next run is
        // tomorrow.
        Assert.Equal("2030-03-04 07:00:00", entry.LastTriggeredKey);
        Assert.Equal(Monday.AddDays(1).AddHours(7), engine.ComputeTiming(entry, seven.AddSeconds(700), 0).NextRunTime);

        // 목록에 없는 항목(즉시 실행)은 한 번짜리 카운트다운으로 추가된다.
        engine.BeginShortSchedule(new ScheduleEntry { Task = PowerAction.Sleep }, 60, seven);
        // Appended after the existing entry; 60 seconds is stored as one minute.
        ScheduleEntry added = settings.Schedules[1];
        Assert.Equal(Level.Low, added.Condition);
        Assert.Equal(Phase.Initial, added.Repeat);
        Assert.Equal(1, added.Minutes);
    }

    [Fact]
    public void ReminderDefersFromTheRunTimeOrDismissesTheOccurrence()
    {
        DateTime now = Monday.AddHours(7).AddSeconds(-30);
        ScheduleEntry daily = Add(Level.Medium, Phase.Middle, 7, 0, 0, now.AddMinutes(-5));
        ScheduleEntry once = Add(Level.Low, Phase.Initial, 0, 1, 0, now.AddMinutes(-1));

        // Deferral counts from the 07:00 run time, not from now at 06:59:30, which would give
        // 07:09:30.
        Assert.Equal(Monday.AddHours(7).AddMinutes(10), engine.DeferSchedule(daily.Id, 10, now));
        Assert.Null(engine.DeferSchedule("없음", 10, now));

        bool reactivated;
        Assert.True(engine.DismissSchedule(daily.Id, now, out reactivated));
        Assert.True(reactivated);
        Assert.Equal("2030-03-04 07:00:00", daily.LastTriggeredKey);
        Assert.True(engine.DismissSchedule(once.Id, now, out reactivated));
        Assert.False(reactivated);
        Assert.False(once.Enabled);

        // Ticks 06:59:30 through 07:00:29 cross both due times; neither fires once dismissed.
        Run(now, 60);
        Assert.Empty(fired);
    }

    [Fact]
    public void PreAlertAndRemainingTimeToastsAreRaisedOnce()
    {
        var toasts = new List<long>();
        var alerts = new List<long>();
        engine.ToastRequested += (s, e) => toasts.Add(e.RemainingSeconds);
        engine.PreAlertRaised += (s, e) => alerts.Add(e.RemainingSeconds);
        DateTime start = Monday.AddHours(12);
        // 11 min 40 s is 700 s. Ticks start+1 through start+720 reach the firing, so each
        // threshold toast is crossed once.
        Add(Level.Low, Phase.Initial, 0, 11, 40, start);
        Run(start.AddSeconds(1), 720);
        Assert.Equal(new long[] { 600, 300, 180, 60 }, toasts.ToArray());
        Assert.Equal(new long[] { 60 }, alerts.ToArray());
        Assert.True(Assert.Single(fired).PreAlertShown);
    }

    [Fact]
    public void LaunchesAndSleepsAreCountedPerDay()
    {
        // Seeded with the launch day so the first two launches count into the same day.
        settings.Stats.TodayDateIso = "2030-03-04";
        settings.Stats.TodayRunCount = 0;
        engine.MarkAppLaunch(Monday.AddHours(8));
        engine.MarkAppLaunch(Monday.AddHours(9));
        engine.MarkPowerResume(Monday.AddHours(10));
        Assert.Equal(2, settings.Stats.TodayRunCount);
        Assert.Equal(1, settings.Stats.TodaySleepCount);
        Assert.Equal("2030-03-04 09:00:00", settings.Stats.RecentRunTimeIso);

        // A launch on a new day resets the daily counts before counting itself.
        engine.MarkAppLaunch(Monday.AddDays(1).AddHours(8));
        Assert.Equal(1, settings.Stats.TodayRunCount);
        Assert.Equal(0, settings.Stats.TodaySleepCount);
    }
}
