/*
 * Keeps the schedule entries stored in the shared AppSettings and, when driven once per second,
 * works out which entries are counting down and which are due, then raises pre-alert,
 * remaining-time toast, tick and trigger events. ComputeTiming is the central evaluator. It
 * derives an entry's remaining seconds from one of four sources: a stored UTC target, a local
 * clock time with repeat rules, idle seconds, or today's usage seconds. LastTriggeredKey strings
 * record which occurrence already fired. PendingBaseScheduleKey records the occurrence that a
 * short or deferred countdown replaces, so that occurrence is marked done once the countdown
 * fires. Entries are changed in place, while the sets of announced milestones and pre-alerts live
 * only in memory and are cleared whenever an entry is re-timed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public class SchedulerEngine
{
    /// <summary>
    /// Also the late window in IsTargetFuzzy: an occurrence up to 300 seconds in the past can still
    /// fire.
    /// </summary>
    public const int LongIntervalSeconds = 300;
    /// <summary>
    /// Used as the fallback countdown, the pre-alert window, the minimum repeat interval for
    /// repeating Level.Low entries, and as the seconds-per-minute divisor in BeginShortSchedule and
    /// in milestone labels.
    /// </summary>
    public const int DefaultIntervalSeconds = 60;
    private readonly AppSettings _settings;
    /// <summary>
    /// Keyed by schedule Id, this holds the REMAINING_MILESTONES values already toasted in the
    /// current countdown, so each one is toasted at most once. Every re-timing path removes the Id.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _announcedRemainingMilestones;
    /// <summary>
    /// Ids that already received a pre-alert in the current countdown. AdvanceOneSecond also
    /// reports membership as PreAlertShown when the entry fires.
    /// </summary>
    private readonly HashSet<string> _announcedPreActions;
    /// <summary>
    /// Goes up by one each time effective idle drops below 3 seconds after having reached 3 or
    /// more. Idle keys embed it, so a Level.High entry that fired can count again after the user
    /// returns.
    /// </summary>
    private long _activityEpoch;
    /// <summary>
    /// Set once effective idle reaches 3 seconds; cleared when the epoch advances.
    /// </summary>
    private bool _idleArmed;
    /// <summary>
    /// Ticks since persistAction last ran. It is reset when it reaches 30 or when an auto-enable
    /// changed something.
    /// </summary>
    private int _secondsSincePersist;

    /// <summary>
    /// Raised at the end of AdvanceOneSecond with a clone of the entry, after the entry has already
    /// been rescheduled.
    /// </summary>
    public event EventHandler<TaskExecutionEventArgs> ScheduleTriggered;
    public event EventHandler<TaskErrorEventArgs> ToastRequested;
    public event EventHandler<TaskDueEventArgs> PreAlertRaised;
    public event EventHandler Ticked;

    /// <summary>
    /// Read on every evaluation. A null provider counts as zero idle seconds.
    /// </summary>
    public Func<long> IdleSecondsProvider { get; set; }

    /// <summary>
    /// When this returns true and NotIdleDuringSystemRequired is set, idle time is treated as zero.
    /// </summary>
    public Func<bool> SystemRequiredProvider { get; set; }

    public SchedulerEngine(AppSettings settings)
    {
        if (settings == null)
        {
            throw new ArgumentNullException("settings");
        }

        _settings = settings;
        _announcedRemainingMilestones = new Dictionary<string, HashSet<int>>();
        _announcedPreActions = new HashSet<string>();
        // The epoch starts at 1 and is only ever incremented, so it is always at least 1.
        _activityEpoch = 1;
        _idleArmed = false;
        _secondsSincePersist = 0;
        // Both providers may be replaced after construction. Every reader checks for null first.
        IdleSecondsProvider = NativeMethods.GetIdleSeconds;
        SystemRequiredProvider = NativeMethods.IsSystemRequired;
    }

    /// <summary>
    /// AdvanceOneSecond uses this only to decide whether an entry may receive a pre-alert; any
    /// other action never gets one.
    /// </summary>
    public static bool IsTransientTask(PowerAction action)
    {
        switch (action)
        {
            case PowerAction.Shutdown:
            case PowerAction.Restart:
            case PowerAction.Sleep:
            case PowerAction.Hibernate:
            case PowerAction.Logoff:
            case PowerAction.LockWorkStation:
            case PowerAction.Abort:
            case PowerAction.Custom:
                return true;
            default:
                return false;
        }
    }

    public AppSettings Settings
    {
        get { return _settings; }
    }

    public void MarkAppLaunch(DateTime now)
    {
        // 날짜가 바뀐 첫 실행은 EnsureToday가 이미 1회로 센다.
        bool sameDay = _settings.Stats.TodayDateIso == now.ToString("yyyy-MM-dd");
        EnsureToday(now);
        if (sameDay) _settings.Stats.TodayRunCount += 1;
        _settings.Stats.RecentRunTimeIso = now.ToString("yyyy-MM-dd HH:mm:ss");
        _settings.Stats.CurrentSessionSeconds = 0;
        // With catch-up set, an entry whose enable time passed more than 5 seconds ago gets now as
        // its CreatedAt rather than its enable time. Occurrences between the two then fail
        // IsTargetFuzzy's creation check.
        RefreshAutoEnableSchedules(now, true);
    }

    public void MarkPowerResume(DateTime now)
    {
        // Rolling the day first means a resume after midnight is counted against the new day.
        EnsureToday(now);
        _settings.Stats.TodaySleepCount += 1;
    }

    /// <summary>
    /// Resets an entry's runtime state so it starts fresh from now. It clears the trigger and
    /// pending keys, any auto-enable time and both announcement sets, then picks a stored target
    /// that depends on the condition. Every other kind gets 0, so ComputeTiming derives its timing
    /// live.
    /// </summary>
    public void PrepareSchedule(ScheduleEntry item, DateTime now)
    {
        if (item == null)
        {
            return;
        }

        DateTime nowUtc = now.ToUniversalTime();
        item.CreatedAtUtcTicks = nowUtc.Ticks;
        item.LastTriggeredKey = string.Empty;
        item.PendingBaseScheduleKey = string.Empty;
        item.AutoEnableAtUtcTicks = 0;
        _announcedRemainingMilestones.Remove(item.Id);
        _announcedPreActions.Remove(item.Id);

        if (item.Condition == Level.Low)
        {
            int countdown = item.GetTotalSeconds();
            // A zero or negative duration becomes 1 second, so the stored target always lies in
            // the future.
            if (countdown < 1)
            {
                countdown = 1;
            }
            item.TargetUtcTicks = nowUtc.AddSeconds(countdown).Ticks;
            return;
        }

        if (item.Condition == Level.Medium && item.Repeat == Phase.Initial && !item.LimitToSpecificDate)
        {
            DateTime todayTarget = new DateTime(now.Year, now.Month, now.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
            // An exact match also moves to tomorrow. For example, an entry set to 14:00:00
            // prepared at exactly 14:00:00 targets 14:00:00 the next day.
            if (todayTarget <= now)
            {
                todayTarget = todayTarget.AddDays(1);
            }
            item.TargetUtcTicks = todayTarget.ToUniversalTime().Ticks;
            return;
        }

        item.TargetUtcTicks = 0;
    }

    public ScheduleEntry AddOrUpdate(ScheduleEntry item, DateTime now)
    {
        if (item == null)
        {
            throw new ArgumentNullException("item");
        }

        PrepareSchedule(item, now);
        // A found entry is overwritten at its own index, so the list order is kept; an index of -1
        // appends the item.
        int index = _settings.Schedules.IndexOf(GetSchedule(item.Id));
        if (index >= 0)
        {
            _settings.Schedules[index] = item;
        }
        else
        {
            _settings.Schedules.Add(item);
        }
        return item;
    }

    /// <summary>
    /// Temporarily turns an entry into a countdown of the given seconds. An Id not yet in settings
    /// is added as an enabled, non-repeating Level.Low clone. A known entry is only retargeted, and
    /// its pending key is first set to the occurrence this countdown replaces, so firing or
    /// dismissing it marks that occurrence done.
    /// </summary>
    public void BeginShortSchedule(ScheduleEntry item, int seconds, DateTime now)
    {
        if (item == null)
        {
            return;
        }

        if (seconds < 1)
        {
            // Zero or negative input falls back to 60 seconds.
            seconds = DefaultIntervalSeconds;
        }

        ScheduleEntry managed = GetSchedule(item.Id);
        if (managed == null)
        {
            managed = item.Clone();
            managed.Condition = Level.Low;
            managed.Repeat = Phase.Initial;
            managed.LimitToSpecificDate = false;
            // This splits the seconds into clock fields. For example, 3725 gives Hours 1, Minutes
            // (3725 % 3600) / 60 = 2 and Seconds 3725 % 60 = 5.
            managed.Hours = seconds / 3600;
            managed.Minutes = (seconds % 3600) / DefaultIntervalSeconds;
            managed.Seconds = seconds % DefaultIntervalSeconds;
            managed.Enabled = true;
            managed.AutoEnableAtUtcTicks = 0;
            managed.PendingBaseScheduleKey = string.Empty;
            managed.TargetUtcTicks = now.ToUniversalTime().AddSeconds(seconds).Ticks;
            _settings.Schedules.Add(managed);
        }
        else
        {
            // The pending key is set only once, so calling this again keeps the first base
            // occurrence.
            if (string.IsNullOrEmpty(managed.PendingBaseScheduleKey))
            {
                string dateKey = now.ToString("yyyy-MM-dd");
                // A last key dated today means the base occurrence already ran today. The key
                // counts as dated today if it starts with today's date, "usage:" plus today's
                // date, or "idle:" plus today's date. That key is then reused as pending;
                // otherwise the key of the next computed occurrence is used.
                bool restoreExecuted = !string.IsNullOrEmpty(managed.LastTriggeredKey) &&
                    (managed.LastTriggeredKey.StartsWith(dateKey, StringComparison.Ordinal) ||
                     managed.LastTriggeredKey.StartsWith("usage:" + dateKey, StringComparison.Ordinal) ||
                     managed.LastTriggeredKey.StartsWith("idle:" + dateKey, StringComparison.Ordinal));

                if (restoreExecuted)
                {
                    managed.PendingBaseScheduleKey = managed.LastTriggeredKey;
                }
                else
                {
                    long idleSeconds = GetEffectiveIdleSeconds();
                    ScheduleCandidate timing = ComputeTiming(managed, now, idleSeconds);
                    managed.PendingBaseScheduleKey = BuildNextScheduleKey(managed, now, timing.NextRunTime);
                }
            }

            managed.Enabled = true;
            managed.AutoEnableAtUtcTicks = 0;
            // With a pending key and a positive target, ComputeTiming counts down to this stored
            // target whatever the entry's condition is.
            managed.TargetUtcTicks = now.ToUniversalTime().AddSeconds(seconds).Ticks;
        }

        _announcedRemainingMilestones.Remove(managed.Id);
        _announcedPreActions.Remove(managed.Id);
    }

    /// <summary>
    /// Postpones an entry by the given minutes, defaulting to 10 when below 1. The delay is added
    /// to the upcoming run time while that time is still in the future, otherwise to now. For
    /// example, with the next run at 15:00, now at 14:50 and 10 minutes, the result is 15:10; if
    /// the entry is already due it is now plus 10 minutes.
    /// </summary>
    public DateTime? DeferSchedule(string id, int minutes, DateTime now)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        if (minutes < 1)
        {
            minutes = 10;
        }

        ScheduleEntry item = GetSchedule(id);
        if (item == null)
        {
            return null;
        }

        long idleSeconds = GetEffectiveIdleSeconds();
        ScheduleCandidate computedTiming = ComputeTiming(item, now, idleSeconds);
        DateTime baseTime = now;
        if (computedTiming.IsCounting && computedTiming.NextRunTime.HasValue && computedTiming.NextRunTime.Value > now)
        {
            baseTime = computedTiming.NextRunTime.Value;
        }

        // The pending key captures the occurrence being pushed back. When the deferred target
        // fires, RescheduleAfterExecution marks that occurrence as triggered so it does not fire a
        // second time.
        if (string.IsNullOrEmpty(item.PendingBaseScheduleKey))
        {
            item.PendingBaseScheduleKey = BuildNextScheduleKey(item, now, computedTiming.NextRunTime);
        }

        DateTime next = baseTime.AddMinutes(minutes);
        item.Enabled = true;
        item.AutoEnableAtUtcTicks = 0;
        // The stored target together with the pending key puts ComputeTiming on its stored-target
        // path.
        item.TargetUtcTicks = next.ToUniversalTime().Ticks;
        _announcedRemainingMilestones.Remove(item.Id);
        _announcedPreActions.Remove(item.Id);
        return next;
    }

    /// <summary>
    /// Disables an entry and optionally schedules its re-enable. Only repeating entries keep an
    /// auto-enable time. A time at or before now becomes now plus 1 second, so
    /// RefreshAutoEnableSchedules enables the entry on the next tick. Returns false for an empty or
    /// unknown Id.
    /// </summary>
    public bool RepeatAutoEnable(string id, DateTime? autoEnableAtUtc, DateTime now)
    {
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        ScheduleEntry item = GetSchedule(id);
        if (item == null)
        {
            return false;
        }

        item.Enabled = false;
        item.TargetUtcTicks = 0;
        item.PendingBaseScheduleKey = string.Empty;
        _announcedRemainingMilestones.Remove(item.Id);
        _announcedPreActions.Remove(item.Id);

        if (autoEnableAtUtc.HasValue && item.Repeat != Phase.Initial)
        {
            DateTime nowUtc = now.ToUniversalTime();
            DateTime enableUtc = autoEnableAtUtc.Value.ToUniversalTime();
            if (enableUtc <= nowUtc)
            {
                enableUtc = nowUtc.AddSeconds(1);
            }
            item.AutoEnableAtUtcTicks = enableUtc.Ticks;
        }
        else
        {
            item.AutoEnableAtUtcTicks = 0;
        }

        return true;
    }

    /// <summary>
    /// The end of today's statistics period is normally the next local midnight. For a repeating
    /// Level.Medium entry whose next trigger falls within the first 6 hours of tomorrow, the end
    /// becomes one minute after that trigger; a trigger at 01:30 tomorrow gives 01:31.
    /// </summary>
    public DateTime GetTodayStatisticsEndUtc(ScheduleEntry item, DateTime now)
    {
        DateTime localToday = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Local);
        DateTime tomorrowStart = localToday.AddDays(1);
        if (item != null && item.Repeat != Phase.Initial && item.Condition == Level.Medium)
        {
            // The clone has its runtime fields reset, so the trigger is evaluated as if the entry
            // were freshly enabled.
            ScheduleEntry computed = item.Clone();
            computed.Enabled = true;
            computed.AutoEnableAtUtcTicks = 0;
            computed.TargetUtcTicks = 0;
            computed.PendingBaseScheduleKey = string.Empty;
            DateTime? next = ComputeNextTriggerLocal(computed, now);
            if (next.HasValue && next.Value >= tomorrowStart && next.Value < tomorrowStart.AddHours(6))
            {
                return next.Value.AddMinutes(1);
            }
        }
        return tomorrowStart;
    }

    /// <summary>
    /// Previews when an entry would next fire if it were enabled now. Returns null when the entry
    /// would not be counting.
    /// </summary>
    public DateTime? GetNextTriggerTime(ScheduleEntry item, DateTime now)
    {
        if (item == null)
        {
            return null;
        }

        ScheduleEntry computed = item.Clone();
        computed.Enabled = true;
        computed.AutoEnableAtUtcTicks = 0;
        computed.PendingBaseScheduleKey = string.Empty;
        DateTime nowUtc = now.ToUniversalTime();
        computed.CreatedAtUtcTicks = nowUtc.Ticks;
        if (computed.Condition == Level.Low)
        {
            int countdown = Math.Max(1, computed.GetTotalSeconds());
            computed.TargetUtcTicks = nowUtc.AddSeconds(countdown).Ticks;
        }
        else
        {
            computed.TargetUtcTicks = 0;
        }

        // Idle is passed as zero, so a Level.High entry previews as now plus its full required
        // idle time.
        ScheduleCandidate timing = ComputeTiming(computed, now, 0);
        if (timing.IsCounting && timing.NextRunTime.HasValue)
        {
            return timing.NextRunTime.Value;
        }

        return null;
    }

    /// <summary>
    /// Runs on every tick and at launch. It enables each disabled entry whose auto-enable time has
    /// arrived and gives it a fresh target the same way PrepareSchedule does. An enabled entry with
    /// a leftover auto-enable time just has it cleared. Returns true only if some entry was
    /// enabled.
    /// </summary>
    public bool RefreshAutoEnableSchedules(DateTime now, bool fireUsageCatchUp = false)
    {
        DateTime nowUtc = now.ToUniversalTime();
        long nowTicks = nowUtc.Ticks;
        bool changed = false;
        for (int i = 0; i < _settings.Schedules.Count; i++)
        {
            ScheduleEntry item = _settings.Schedules[i];
            if (item == null)
            {
                continue;
            }

            if (item.Enabled)
            {
                if (item.AutoEnableAtUtcTicks != 0)
                {
                    item.AutoEnableAtUtcTicks = 0;
                }
                continue;
            }

            if (item.AutoEnableAtUtcTicks <= 0 || nowTicks < item.AutoEnableAtUtcTicks)
            {
                continue;
            }

            long enableAtTicks = item.AutoEnableAtUtcTicks;
            item.Enabled = true;
            item.AutoEnableAtUtcTicks = 0;
            item.PendingBaseScheduleKey = string.Empty;
            _announcedRemainingMilestones.Remove(item.Id);
            _announcedPreActions.Remove(item.Id);
            // CreatedAt feeds IsTargetFuzzy: an occurrence up to 300 seconds old still fires only
            // if CreatedAt is at or before it. For example, with catch-up set and an enable time
            // 60 seconds ago, CreatedAt becomes now and those older occurrences are skipped.
            if (fireUsageCatchUp && nowTicks - enableAtTicks > TimeSpan.FromSeconds(5).Ticks)
            {
                item.CreatedAtUtcTicks = nowTicks;
            }
            else
            {
                item.CreatedAtUtcTicks = enableAtTicks;
            }

            if (item.Condition == Level.Low)
            {
                int countdown = Math.Max(1, item.GetTotalSeconds());
                item.TargetUtcTicks = nowUtc.AddSeconds(countdown).Ticks;
            }
            else if (item.Condition == Level.Medium && item.Repeat == Phase.Initial && !item.LimitToSpecificDate)
            {
                DateTime target = new DateTime(now.Year, now.Month, now.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
                if (target <= now)
                {
                    target = target.AddDays(1);
                }
                item.TargetUtcTicks = target.ToUniversalTime().Ticks;
            }
            else
            {
                item.TargetUtcTicks = 0;
            }

            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Handles dismissal of an entry. A non-repeating entry is disabled and stamped with the
    /// current time. A repeating Level.Low entry restarts a countdown of at least 60 seconds. Any
    /// other repeating entry records the pending or upcoming occurrence as triggered, so
    /// ComputeNextTriggerLocal skips it. reactivated is true exactly for repeating entries.
    /// </summary>
    public bool DismissSchedule(string id, DateTime now, out bool reactivated)
    {
        reactivated = false;
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        ScheduleEntry item = GetSchedule(id);
        if (item == null)
        {
            return false;
        }

        long idleSeconds = GetEffectiveIdleSeconds();
        ScheduleCandidate timing = ComputeTiming(item, now, idleSeconds);
        // The key is taken before the pending key is cleared below. BuildNextScheduleKey would
        // also return the pending key, but only while it is still set.
        string timingKey = !string.IsNullOrEmpty(item.PendingBaseScheduleKey) ? item.PendingBaseScheduleKey : BuildNextScheduleKey(item, now, timing.NextRunTime);
        _announcedRemainingMilestones.Remove(item.Id);
        _announcedPreActions.Remove(item.Id);
        item.PendingBaseScheduleKey = string.Empty;

        if (item.Repeat == Phase.Initial)
        {
            item.Enabled = false;
            item.TargetUtcTicks = 0;
            item.LastTriggeredKey = now.ToString("yyyy-MM-dd HH:mm:ss");
            reactivated = false;
            return true;
        }

        reactivated = true;
        if (item.Condition == Level.Low)
        {
            int countdown = Math.Max(DefaultIntervalSeconds, item.GetTotalSeconds());
            item.TargetUtcTicks = now.ToUniversalTime().AddSeconds(countdown).Ticks;
            item.LastTriggeredKey = now.ToString("yyyy-MM-dd HH:mm:ss");
            return true;
        }

        // Clearing the target sends non-Low entries back to live computation, where the new
        // LastTriggeredKey excludes the dismissed occurrence.
        item.TargetUtcTicks = 0;
        item.LastTriggeredKey = timingKey;
        return true;
    }

    /// <summary>
    /// Returns raw idle seconds, or 0 when NotIdleDuringSystemRequired is set and the
    /// system-required provider returns true. AdvanceOneSecond, GetNextSchedule and
    /// GetTimingSnapshot inline the same rule.
    /// </summary>
    private long GetEffectiveIdleSeconds()
    {
        long idleSeconds = IdleSecondsProvider != null ? IdleSecondsProvider() : 0;
        bool systemRequired = SystemRequiredProvider != null && SystemRequiredProvider();
        if (!_settings.NotIdleDuringSystemRequired || !systemRequired)
        {
            return idleSeconds;
        }

        return 0;
    }

    /// <summary>
    /// Builds the key of the occurrence that would fire next, in the same formats that
    /// ComputeTiming and RescheduleAfterExecution compare against. Level.Medium uses the trigger
    /// time, or today's clock time, as "yyyy-MM-dd HH:mm:ss". Level.High uses the idle key with the
    /// current epoch, Level.Critical uses the usage key for today, and any other condition uses
    /// "cd:" plus the current timestamp. An existing pending key always wins.
    /// </summary>
    private string BuildNextScheduleKey(ScheduleEntry item, DateTime now, DateTime? nextTrigger)
    {
        if (item == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrEmpty(item.PendingBaseScheduleKey))
        {
            return item.PendingBaseScheduleKey;
        }

        switch (item.Condition)
        {
            case Level.Medium:
                DateTime fixedTime = nextTrigger.HasValue ? nextTrigger.Value : new DateTime(now.Year, now.Month, now.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
                return fixedTime.ToString("yyyy-MM-dd HH:mm:ss");
            case Level.High:
                return string.Format("idle:{0}:{1}", now.ToString("yyyy-MM-dd"), _activityEpoch);
            case Level.Critical:
                return "usage:" + now.ToString("yyyy-MM-dd");
            default:
                return "cd:" + now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    /// <summary>
    /// A linear search with ordinal string equality. Returns the first match, or null for an empty
    /// Id or no match.
    /// </summary>
    public ScheduleEntry GetSchedule(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        for (int i = 0; i < _settings.Schedules.Count; i++)
        {
            if (_settings.Schedules[i].Id == id)
            {
                return _settings.Schedules[i];
            }
        }
        return null;
    }

    public bool HasEnabledSchedule()
    {
        for (int i = 0; i < _settings.Schedules.Count; i++)
        {
            ScheduleEntry item = _settings.Schedules[i];
            if (item != null && item.Enabled)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The per-second driver. It rolls the daily stats, counts one usage and session second,
    /// applies auto-enables and updates the activity epoch. It then evaluates every enabled entry,
    /// collecting pre-alerts and reschedules due ones, persists, and finally raises events. Events
    /// are raised only after the loop, so handlers see entries that are already rescheduled.
    /// </summary>
    public void AdvanceOneSecond(DateTime now, Action persistAction = null)
    {
        EnsureToday(now);
        _settings.Stats.TodayUsageSeconds += 1;
        _settings.Stats.CurrentSessionSeconds += 1;
        bool schedulesChanged = RefreshAutoEnableSchedules(now);

        long idleSeconds = IdleSecondsProvider != null ? IdleSecondsProvider() : 0;
        bool systemRequired = SystemRequiredProvider != null && SystemRequiredProvider();
        long effectiveIdleSeconds = _settings.NotIdleDuringSystemRequired && systemRequired ? 0L : idleSeconds;

        // For example, idle of 5 seconds arms the flag; a later tick with idle 0 raises the epoch
        // from 1 to 2. Idle keys holding epoch 1 then no longer match, so a Level.High entry that
        // fired can count again.
        if (effectiveIdleSeconds < 3 && _idleArmed)
        {
            _activityEpoch++;
            _idleArmed = false;
        }
        else if (effectiveIdleSeconds >= 3)
        {
            _idleArmed = true;
        }

        List<TaskDueEventArgs> preActions = new List<TaskDueEventArgs>();
        List<TaskExecutionEventArgs> triggeredEvents = new List<TaskExecutionEventArgs>();
        for (int i = 0; i < _settings.Schedules.Count; i++)
        {
            ScheduleEntry item = _settings.Schedules[i];
            if (item != null && item.Enabled)
            {
                ScheduleCandidate timing = ComputeTiming(item, now, effectiveIdleSeconds);
                if (timing.IsCounting && timing.RemainingSeconds > 0)
                {
                    // A pre-alert is sent at most once per countdown, only for transient tasks
                    // with the setting on, and only while 1 to 60 seconds remain.
                    if (_settings.UsePreExecutionAlert && IsTransientTask(item.Task) && timing.RemainingSeconds <= DefaultIntervalSeconds && !_announcedPreActions.Contains(item.Id))
                    {
                        _announcedPreActions.Add(item.Id);
                        preActions.Add(new TaskDueEventArgs
                        {
                            Item = item.Clone(),
                            RemainingSeconds = timing.RemainingSeconds,
                            NextRunTime = timing.NextRunTime
                        });
                    }

                    if (_settings.UseRemainingTimeToast)
                    {
                        AnnounceRemainingMilestones(item, timing.RemainingSeconds);
                    }
                }

                // A due entry's overdue time is the whole number of seconds past its run time.
                // With a run time of 10:00:00 and now at 10:00:02.7, OverdueSeconds is 2.
                if (timing.IsCounting && timing.RemainingSeconds <= 0)
                {
                    long delayElapsed = 0;
                    if (timing.NextRunTime.HasValue)
                    {
                        DateTime currentNow = now;
                        if (currentNow > timing.NextRunTime.Value)
                        {
                            delayElapsed = (long)Math.Floor((currentNow - timing.NextRunTime.Value).TotalSeconds);
                        }
                    }

                    // This is read before RescheduleAfterExecution clears the pre-alert set for
                    // the entry.
                    bool preAlertShown = _announcedPreActions.Contains(item.Id);
                    
                    // Perform reschedule first before executing potentially destructive task!
                    DateTime? prevTargetForAction = timing.NextRunTime;
                    RescheduleAfterExecution(item, now, prevTargetForAction);
                    
                    triggeredEvents.Add(new TaskExecutionEventArgs
                    {
                        Item = item.Clone(),
                        TriggerTime = now,
                        ScheduledTime = prevTargetForAction,
                        OverdueSeconds = delayElapsed,
                        PreAlertShown = preAlertShown
                    });
                }
            }
        }

        _secondsSincePersist++;
        // Saves at most every 30 ticks, but at once on a tick where an entry was auto-enabled.
        if (schedulesChanged || _secondsSincePersist >= 30)
        {
            _secondsSincePersist = 0;
            if (persistAction != null)
            {
                persistAction();
            }
        }

        if (Ticked != null)
        {
            Ticked(this, EventArgs.Empty);
        }

        for (int i = 0; i < preActions.Count; i++)
        {
            if (PreAlertRaised != null)
            {
                PreAlertRaised(this, preActions[i]);
            }
        }

        for (int i = 0; i < triggeredEvents.Count; i++)
        {
            if (ScheduleTriggered != null)
            {
                ScheduleTriggered(this, triggeredEvents[i]);
            }
        }
    }

    /// <summary>
    /// Picks the enabled, counting entry with the fewest remaining seconds. Because the comparison
    /// is strict, ties keep the earlier list entry. Returns null when nothing is counting.
    /// </summary>
    public ScheduleCandidate GetNextSchedule(DateTime now)
    {
        long idleSeconds = IdleSecondsProvider != null ? IdleSecondsProvider() : 0;
        bool systemRequired = SystemRequiredProvider != null && SystemRequiredProvider();
        long effectiveIdleSeconds = _settings.NotIdleDuringSystemRequired && systemRequired ? 0 : idleSeconds;
        ScheduleCandidate best = null;
        for (int i = 0; i < _settings.Schedules.Count; i++)
        {
            ScheduleEntry item = _settings.Schedules[i];
            if (item != null && item.Enabled)
            {
                ScheduleCandidate timing = ComputeTiming(item, now, effectiveIdleSeconds);
                if (timing.IsCounting && (best == null || timing.RemainingSeconds < best.RemainingSeconds))
                {
                    best = timing;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Among disabled entries that have an auto-enable time, picks the one that re-enables soonest.
    /// ComputeTiming's disabled branch supplies AutoEnableTime and the remaining seconds.
    /// </summary>
    public ScheduleCandidate GetNearestAutoEnableSchedule(DateTime now)
    {
        ScheduleCandidate best = null;
        for (int i = 0; i < _settings.Schedules.Count; i++)
        {
            ScheduleEntry item = _settings.Schedules[i];
            if (item == null || item.Enabled || item.AutoEnableAtUtcTicks <= 0)
            {
                continue;
            }

            ScheduleCandidate evaluation = ComputeTiming(item, now, 0);
            if (evaluation.AutoEnableTime.HasValue && (best == null || evaluation.AutoEnableRemainingSeconds < best.AutoEnableRemainingSeconds))
            {
                best = evaluation;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns one candidate per non-null entry in list order, disabled entries included.
    /// </summary>
    public List<ScheduleCandidate> GetTimingSnapshot(DateTime now)
    {
        long idleSeconds = IdleSecondsProvider != null ? IdleSecondsProvider() : 0;
        bool systemRequired = SystemRequiredProvider != null && SystemRequiredProvider();
        long effectiveIdleSeconds = _settings.NotIdleDuringSystemRequired && systemRequired ? 0 : idleSeconds;
        List<ScheduleCandidate> values = new List<ScheduleCandidate>(_settings.Schedules.Count);
        for (int i = 0; i < _settings.Schedules.Count; i++)
        {
            ScheduleEntry item = _settings.Schedules[i];
            if (item != null)
            {
                values.Add(ComputeTiming(item, now, effectiveIdleSeconds));
            }
        }
        return values;
    }

    /// <summary>
    /// Evaluates one entry against now. A disabled entry is not counting and has long.MaxValue
    /// remaining. Otherwise a stored target is used when present and applicable; failing that,
    /// timing comes from the entry's condition. The call can write TargetUtcTicks, for a Level.Low
    /// entry with no target or through ComputeNextTriggerLocal, so even a read can set up state.
    /// </summary>
    public ScheduleCandidate ComputeTiming(ScheduleEntry item, DateTime now, long effectiveIdleSeconds)
    {
        ScheduleCandidate evaluation = new ScheduleCandidate();
        evaluation.Item = item;
        if (!item.Enabled)
        {
            evaluation.IsCounting = false;
            evaluation.RemainingSeconds = long.MaxValue;
            if (item.AutoEnableAtUtcTicks > 0)
            {
                DateTime autoUtc = new DateTime(item.AutoEnableAtUtcTicks, DateTimeKind.Utc);
                DateTime autoLocal = autoUtc.ToLocalTime();
                // Rounding up makes 0.2 seconds left show as 1. The result is clamped at 0 once
                // the time has passed.
                long autoRemaining = (long)Math.Ceiling((autoUtc - now.ToUniversalTime()).TotalSeconds);
                if (autoRemaining < 0)
                {
                    autoRemaining = 0;
                }
                evaluation.AutoEnableTime = autoLocal;
                evaluation.AutoEnableRemainingSeconds = autoRemaining;
                evaluation.StatusText = FormatReactivateText(autoLocal, autoRemaining, now);
            }
            else
            {
                evaluation.StatusText = "비활성";
            }
            return evaluation;
        }

        DateTime nowUtc = now.ToUniversalTime();
        // Since && binds tighter than ||, this reads as (pending key and target) or (a positive
        // target on any entry other than Level.Low or a non-repeating Level.Medium entry without a
        // specific date).
        if (!string.IsNullOrEmpty(item.PendingBaseScheduleKey) && item.TargetUtcTicks > 0 ||
            (item.Condition != Level.Low && (item.Condition != Level.Medium || item.Repeat != Phase.Initial || item.LimitToSpecificDate) && item.TargetUtcTicks > 0))
        {
            DateTime targetUtc = new DateTime(item.TargetUtcTicks, DateTimeKind.Utc);
            long remaining = (long)Math.Ceiling((targetUtc - nowUtc).TotalSeconds);
            if (remaining < 0) remaining = 0;
            evaluation.IsCounting = true;
            evaluation.RemainingSeconds = remaining;
            evaluation.NextRunTime = targetUtc.ToLocalTime();
            evaluation.StatusText = FormatScheduleRunText(evaluation.NextRunTime.Value, remaining, now);
            return evaluation;
        }

        switch (item.Condition)
        {
            case Level.Low:
                // A Level.Low entry limited to a future date counts down to that date's midnight
                // plus its total seconds; a total of 3600 targets 01:00 on that date. A date in
                // the past, or one that cannot be parsed, stops counting.
                if (item.LimitToSpecificDate && !IsSpecificDateMatch(item, now.Date))
                {
                    DateTime specificDate;
                    if (TryParseSpecificDate(item.SpecificDateIso, out specificDate) && specificDate.Date > now.Date)
                    {
                        DateTime spd = specificDate.Date;
                        DateTime futureTarget = spd.AddSeconds(item.GetTotalSeconds());
                        long futureRemaining = (long)Math.Ceiling((futureTarget - now).TotalSeconds);
                        evaluation.IsCounting = true;
                        evaluation.RemainingSeconds = futureRemaining;
                        evaluation.NextRunTime = futureTarget;
                        evaluation.StatusText = FormatScheduleRunText(futureTarget, futureRemaining, now);
                        return evaluation;
                    }

                    evaluation.IsCounting = false;
                    evaluation.RemainingSeconds = long.MaxValue;
                    evaluation.StatusText = "지정 날짜 경과";
                    return evaluation;
                }

                // The first evaluation fixes the target lazily; later calls reuse it.
                if (item.TargetUtcTicks <= 0)
                {
                    int countdown = Math.Max(1, item.GetTotalSeconds());
                    item.TargetUtcTicks = nowUtc.AddSeconds(countdown).Ticks;
                }

                DateTime targetUtc = new DateTime(item.TargetUtcTicks, DateTimeKind.Utc);
                long remaining = (long)Math.Ceiling((targetUtc - nowUtc).TotalSeconds);
                if (remaining < 0) remaining = 0;
                evaluation.IsCounting = true;
                evaluation.RemainingSeconds = remaining;
                evaluation.NextRunTime = targetUtc.ToLocalTime();
                evaluation.StatusText = FormatScheduleRunText(evaluation.NextRunTime.Value, remaining, now);
                return evaluation;

            case Level.Medium:
                DateTime? next = ComputeNextTriggerLocal(item, now);
                if (!next.HasValue)
                {
                    evaluation.IsCounting = false;
                    evaluation.RemainingSeconds = long.MaxValue;
                    evaluation.StatusText = "실행 예정 없음";
                    return evaluation;
                }

                long fixedRemaining = (long)Math.Ceiling((next.Value - now).TotalSeconds);
                if (fixedRemaining < 0) fixedRemaining = 0;
                evaluation.IsCounting = true;
                evaluation.RemainingSeconds = fixedRemaining;
                evaluation.NextRunTime = next.Value;
                evaluation.StatusText = FormatScheduleRunText(next.Value, fixedRemaining, now);
                return evaluation;

            case Level.High:
                if (!IsConditionAvailableToday(item, now.Date))
                {
                    evaluation.IsCounting = false;
                    evaluation.RemainingSeconds = long.MaxValue;
                    evaluation.StatusText = "오늘 조건 대상 아님";
                    return evaluation;
                }

                // A Level.High entry fires once per activity epoch per day. The key stops matching
                // when the epoch or the date changes.
                string idleKey = string.Format("idle:{0}:{1}", now.ToString("yyyy-MM-dd"), _activityEpoch);
                if (item.LastTriggeredKey == idleKey)
                {
                    evaluation.IsCounting = false;
                    evaluation.RemainingSeconds = long.MaxValue;
                    evaluation.StatusText = "유휴 실행 완료 (입력 시 재대기)";
                    return evaluation;
                }

                // For example, a required idle of 600 seconds with 450 seconds idle leaves 150.
                // NextRunTime assumes idleness continues.
                int requiredIdle = Math.Max(1, item.GetTotalSeconds());
                long idleRemaining = requiredIdle - effectiveIdleSeconds;
                if (idleRemaining < 0) idleRemaining = 0;
                evaluation.IsCounting = true;
                evaluation.RemainingSeconds = idleRemaining;
                evaluation.NextRunTime = now.AddSeconds(idleRemaining);
                evaluation.StatusText = string.Format("유휴 {0} / 목표 {1}", ScheduleFormatter.FormatClock(effectiveIdleSeconds, true), ScheduleFormatter.FormatClock(requiredIdle, true));
                return evaluation;

            case Level.Critical:
                if (!IsConditionAvailableToday(item, now.Date))
                {
                    evaluation.IsCounting = false;
                    evaluation.RemainingSeconds = long.MaxValue;
                    evaluation.StatusText = "오늘 조건 대상 아님";
                    return evaluation;
                }

                // A Level.Critical entry fires once per day when today's usage reaches its limit.
                // A limit of 7200 with 7000 used leaves 200.
                string usageKey = "usage:" + now.ToString("yyyy-MM-dd");
                if (item.LastTriggeredKey == usageKey)
                {
                    evaluation.IsCounting = false;
                    evaluation.RemainingSeconds = long.MaxValue;
                    evaluation.StatusText = "오늘 한도 실행 완료";
                    return evaluation;
                }

                int dailyLimit = Math.Max(1, item.GetTotalSeconds());
                // TodayUsageSeconds grows by one on each AdvanceOneSecond tick, whether or not the
                // user is idle.
                long usedToday = _settings.Stats.TodayUsageSeconds;
                long usageRemaining = dailyLimit - usedToday;
                if (usageRemaining < 0) usageRemaining = 0;
                evaluation.IsCounting = true;
                evaluation.RemainingSeconds = usageRemaining;
                evaluation.NextRunTime = now.AddSeconds(usageRemaining);
                evaluation.StatusText = string.Format("남은 사용 {0}", ScheduleFormatter.FormatClock(usageRemaining, true));
                return evaluation;

            default:
                evaluation.IsCounting = false;
                evaluation.RemainingSeconds = long.MaxValue;
                evaluation.StatusText = "-";
                return evaluation;
        }
    }

    /// <summary>
    /// Decides whether an occurrence still counts as current. Any future occurrence, or one up to 2
    /// seconds late, counts. One up to 300 seconds late counts only if the entry has no creation
    /// time or was created at or before it. Anything older does not. With a target of 08:00:00 and
    /// now at 08:03, CreatedAt 07:00 gives true and 08:01 gives false.
    /// </summary>
    private static bool IsTargetFuzzy(ScheduleEntry item, DateTime target, DateTime now)
    {
        if (now <= target.AddSeconds(2))
        {
            return true;
        }

        if (now <= target.AddSeconds(LongIntervalSeconds))
        {
            if (item.CreatedAtUtcTicks <= 0)
            {
                return true;
            }

            long targetUtcTicks = target.ToUniversalTime().Ticks;
            return item.CreatedAtUtcTicks <= targetUtcTicks;
        }

        return false;
    }

    /// <summary>
    /// Finds the next local trigger for clock-based entries. A specific date yields that date at
    /// the clock time unless it already fired or is past the late window. A non-repeating entry
    /// uses its stored target, or today or tomorrow, and saves it. Returns null when nothing is
    /// left to fire.
    /// </summary>
    private DateTime? ComputeNextTriggerLocal(ScheduleEntry item, DateTime now)
    {
        if (item.LimitToSpecificDate)
        {
            DateTime specificDate;
            if (!TryParseSpecificDate(item.SpecificDateIso, out specificDate))
            {
                return null;
            }

            DateTime target = new DateTime(specificDate.Year, specificDate.Month, specificDate.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
            string targetKey = target.ToString("yyyy-MM-dd HH:mm:ss");
            if (item.LastTriggeredKey == targetKey)
            {
                return null;
            }

            if (now > target && !IsTargetFuzzy(item, target, now))
            {
                return null;
            }
            return target;
        }

        if (item.Repeat == Phase.Initial)
        {
            if (item.TargetUtcTicks > 0)
            {
                return new DateTime(item.TargetUtcTicks, DateTimeKind.Utc).ToLocalTime();
            }

            DateTime daily = new DateTime(now.Year, now.Month, now.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
            // A strict comparison, so a time exactly equal to now stays today.
            if (daily < now)
            {
                daily = daily.AddDays(1);
            }
            item.TargetUtcTicks = daily.ToUniversalTime().Ticks;
            return daily;
        }

        if (item.Repeat == Phase.Middle)
        {
            DateTime today = new DateTime(now.Year, now.Month, now.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
            DateTime yesterday = today.AddDays(-1);
            string yesterdayKey = yesterday.ToString("yyyy-MM-dd HH:mm:ss");
            // This covers midnight crossings. For an entry at 23:59 evaluated at 00:02,
            // yesterday's 23:59 is 3 minutes late and still fires if not yet triggered.
            if (now >= yesterday && IsTargetFuzzy(item, yesterday, now) && item.LastTriggeredKey != yesterdayKey)
            {
                return yesterday;
            }
            string todayKey = today.ToString("yyyy-MM-dd HH:mm:ss");
            // IsTargetFuzzy also returns true for any future time, so a time later today is chosen
            // here unless it was already triggered.
            if (IsTargetFuzzy(item, today, now) && item.LastTriggeredKey != todayKey)
            {
                return today;
            }
            return today.AddDays(1);
        }

        if (item.Repeat == Phase.Final)
        {
            if (item.WeeklyDaysMask == 0)
            {
                return null;
            }

            // The offsets span yesterday's late occurrence and a full week ahead. The first
            // matching day after today is returned without any checks.
            for (int offset = -1; offset <= 7; offset++)
            {
                DateTime day = now.Date.AddDays(offset);
                // The bit index is DayOfWeek with Sunday as 0, so a mask of 2 selects Mondays
                // only.
                if ((item.WeeklyDaysMask & (1 << (int)day.DayOfWeek)) != 0)
                {
                    DateTime candidate = new DateTime(day.Year, day.Month, day.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
                    string candidateKey = candidate.ToString("yyyy-MM-dd HH:mm:ss");
                    if (offset <= 0)
                    {
                        if (now >= candidate && offset == -1)
                        {
                            if (IsTargetFuzzy(item, candidate, now) && item.LastTriggeredKey != candidateKey)
                            {
                                return candidate;
                            }
                        }
                        else if (offset == 0 && IsTargetFuzzy(item, candidate, now) && item.LastTriggeredKey != candidateKey)
                        {
                            return candidate;
                        }
                    }
                    else
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        if (item.Repeat == Phase.Complete)
        {
            // The day is clamped to 1..31 and then to the month's length, so 31 becomes 30 in
            // April.
            int monthlyDay = Math.Max(1, Math.Min(31, item.MonthlyDay));
            for (int offset = -1; offset <= 12; offset++)
            {
                DateTime month = new DateTime(now.Year, now.Month, 1).AddMonths(offset);
                int dayOfMonth = Math.Min(monthlyDay, DateTime.DaysInMonth(month.Year, month.Month));
                DateTime candidate = new DateTime(month.Year, month.Month, dayOfMonth, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
                string candidateKey = candidate.ToString("yyyy-MM-dd HH:mm:ss");
                if (offset <= 0)
                {
                    if (offset == -1)
                    {
                        if (now >= candidate && IsTargetFuzzy(item, candidate, now) && item.LastTriggeredKey != candidateKey)
                        {
                            return candidate;
                        }
                    }
                    else if (IsTargetFuzzy(item, candidate, now) && item.LastTriggeredKey != candidateKey)
                    {
                        return candidate;
                    }
                }
                else
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Updates an entry after it fires. It clears announcements and the pending key, and a
    /// non-repeating entry is disabled. Otherwise the entry is marked with the right key, or a
    /// repeating Level.Low entry gets a new countdown.
    /// </summary>
    private void RescheduleAfterExecution(ScheduleEntry item, DateTime now, DateTime? previousTarget)
    {
        _announcedRemainingMilestones.Remove(item.Id);
        _announcedPreActions.Remove(item.Id);
        string pendingKey = item.PendingBaseScheduleKey;
        item.PendingBaseScheduleKey = string.Empty;
        // Dropping the stored target keeps a non-Low entry from pointing at the target that just
        // fired.
        if (item.Condition != Level.Low && item.TargetUtcTicks > 0)
        {
            item.TargetUtcTicks = 0;
        }

        if (item.Repeat == Phase.Initial)
        {
            item.Enabled = false;
            item.TargetUtcTicks = 0;
            item.LastTriggeredKey = now.ToString("yyyy-MM-dd HH:mm:ss");
            return;
        }

        switch (item.Condition)
        {
            default:
                return;
            case Level.Low:
                // Repeats are never shorter than 60 seconds; a total of 30 seconds still repeats
                // every 60.
                int countdown = Math.Max(DefaultIntervalSeconds, item.GetTotalSeconds());
                item.TargetUtcTicks = now.ToUniversalTime().AddSeconds(countdown).Ticks;
                item.LastTriggeredKey = now.ToString("yyyy-MM-dd HH:mm:ss");
                return;
            case Level.Medium:
                // A pending key means this firing stood in for a base occurrence, so that
                // occurrence is recorded as done.
                if (!string.IsNullOrEmpty(pendingKey))
                {
                    item.LastTriggeredKey = pendingKey;
                    return;
                }

                DateTime target = previousTarget.HasValue ? previousTarget.Value : new DateTime(now.Year, now.Month, now.Day, item.Hours, item.Minutes, item.Seconds, DateTimeKind.Local);
                item.LastTriggeredKey = target.ToString("yyyy-MM-dd HH:mm:ss");
                return;
            case Level.High:
                item.LastTriggeredKey = string.Format("idle:{0}:{1}", now.ToString("yyyy-MM-dd"), _activityEpoch);
                return;
            case Level.Critical:
                item.LastTriggeredKey = string.IsNullOrEmpty(pendingKey) ? "usage:" + now.ToString("yyyy-MM-dd") : pendingKey;
                return;
        }
    }

    /// <summary>
    /// Toasts when the remaining seconds exactly equal one of the milestone values on some tick,
    /// once per milestone per countdown. Values of 60 or more are labelled in minutes, for example
    /// 300 as 5 minutes.
    /// </summary>
    private void AnnounceRemainingMilestones(ScheduleEntry item, long remainingSeconds)
    {
        for (int i = 0; i < REMAINING_MILESTONES.Length; i++)
        {
            int milestone = REMAINING_MILESTONES[i];
            if (remainingSeconds == milestone)
            {
                HashSet<int> announced;
                if (!_announcedRemainingMilestones.TryGetValue(item.Id, out announced))
                {
                    announced = new HashSet<int>();
                    _announcedRemainingMilestones[item.Id] = announced;
                }
                if (!announced.Contains(milestone))
                {
                    announced.Add(milestone);
                    if (ToastRequested != null)
                    {
                        string milestoneLabel = milestone >= DefaultIntervalSeconds ? string.Format("{0}분", milestone / DefaultIntervalSeconds) : string.Format("{0}초", milestone);
                        ToastRequested(this, new TaskErrorEventArgs
                        {
                            Item = item.Clone(),
                            RemainingSeconds = remainingSeconds,
                            Message = string.Format("{0} 후 '{1}' 작업이 실행됩니다.", milestoneLabel, ScheduleFormatter.GetTaskLabel(item.Task))
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Seconds in descending order; every value is at least 60, so every label uses minutes.
    /// </summary>
    private static readonly int[] REMAINING_MILESTONES = new int[] { 600, 300, 180, 60 };

    /// <summary>
    /// Gates Level.High and Level.Critical entries by date. A specific-date limit must match
    /// exactly, weekly entries need their day bit set, and monthly entries must fall on the clamped
    /// day.
    /// </summary>
    private static bool IsConditionAvailableToday(ScheduleEntry item, DateTime date)
    {
        if (item.LimitToSpecificDate && !IsSpecificDateMatch(item, date))
        {
            return false;
        }

        switch (item.Repeat)
        {
            case Phase.Initial:
            case Phase.Middle:
                return true;
            case Phase.Final:
                return (item.WeeklyDaysMask & (1 << (int)date.DayOfWeek)) != 0;
            case Phase.Complete:
                // A MonthlyDay of 31 in a 28-day February matches day 28.
                int monthlyDay = Math.Min(Math.Max(1, item.MonthlyDay), DateTime.DaysInMonth(date.Year, date.Month));
                return date.Day == monthlyDay;
            default:
                return true;
        }
    }

    private static bool IsSpecificDateMatch(ScheduleEntry item, DateTime date)
    {
        DateTime specificDate;
        if (!TryParseSpecificDate(item.SpecificDateIso, out specificDate))
        {
            return false;
        }
        return specificDate.Date == date.Date;
    }

    private static bool TryParseSpecificDate(string text, out DateTime date)
    {
        // Only the exact invariant "yyyy-MM-dd" form parses. Null is turned into an empty string,
        // which fails.
        return DateTime.TryParseExact(text ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    private void EnsureToday(DateTime now)
    {
        // On a new local date, usage and sleep counts reset to 0 and the run count restarts at 1.
        string todayKey = now.ToString("yyyy-MM-dd");
        if (_settings.Stats.TodayDateIso != todayKey)
        {
            _settings.Stats.TodayDateIso = todayKey;
            _settings.Stats.TodayUsageSeconds = 0;
            _settings.Stats.TodayRunCount = 1;
            _settings.Stats.TodaySleepCount = 0;
        }
    }

    private static string FormatScheduleRunText(DateTime target, long remainingSeconds, DateTime now)
    {
        string duration = ScheduleFormatter.FormatClock(remainingSeconds, true);
        // Only the time is shown for today's targets; other days also show month and day.
        if (target.Date == now.Date)
        {
            return string.Format("{0:HH:mm:ss} ({1} 남음)", target, duration);
        }
        return string.Format("{0:MM-dd HH:mm:ss} ({1} 남음)", target, duration);
    }

    private static string FormatReactivateText(DateTime target, long remainingSeconds, DateTime now)
    {
        // Seconds appear only when they are nonzero. The remaining duration is shown for today,
        // tomorrow, or under 360000 seconds (100 hours) and left out beyond that.
        string timeText = target.Second == 0 ? target.ToString("HH:mm") : target.ToString("HH:mm:ss");
        string duration = ScheduleFormatter.FormatClock(remainingSeconds, true);
        if (target.Date == now.Date)
        {
            return string.Format("{0} 재활성 ({1})", timeText, duration);
        }
        if (target.Date == now.Date.AddDays(1))
        {
            return string.Format("내일 {0} 재활성 ({1})", timeText, duration);
        }
        if (remainingSeconds < 360000)
        {
            return string.Format("{0:MM-dd} {1} 재활성 ({2})", target, timeText, duration);
        }
        return string.Format("{0:MM-dd} {1} 재활성", target, timeText);
    }
}
