/*
 * Keeps one Win32 waitable timer set at the earliest upcoming run of a task that should wake the
 * machine, and turns suspend prevention on or off from the engine's timing snapshot. Callers
 * report input through NoteActivity and call Reevaluate periodically; RequestWakeAt forces the
 * native state to be rewritten. When the timer signals, a thread-pool callback marks activity and
 * raises TimerFired on that pool thread. The tick fields are shared with that callback through
 * Interlocked, and arming and prevention changes are made under syncRoot. Dispose cancels the
 * timer, lifts prevention and releases the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public sealed class WakeTimerGuard : IDisposable
{
    private sealed class WaitableTimerHandle : WaitHandle
    {
        public WaitableTimerHandle(IntPtr handle)
        {
            // ownsHandle is true, so closing this wrapper in Dispose also closes the native timer
            // handle.
            SafeWaitHandle = new SafeWaitHandle(handle, true);
        }
    }

    /// <summary>
    /// Measured in 100-ns ticks, this is 2 seconds. A new target within 2 s of the one already set
    /// does not cause the timer to be set again.
    /// </summary>
    private const long RearmToleranceTicks = 20000000L;
    /// <summary>
    /// 24 hours of lead before a one-time countdown (Low, Initial) during which automatic sleep is
    /// blocked; other entries use the 12-hour value below.
    /// </summary>
    private const long OneShotLeadSeconds = 86400L;
    private const long RecurringLeadSeconds = 43200L;
    /// <summary>
    /// User activity within the last 90 s, together with at least one relevant task, forces suspend
    /// prevention on.
    /// </summary>
    private const int ActivityWindowSeconds = 90;
    private readonly SchedulerEngine engine;
    private readonly bool manageExecutionState;
    private IntPtr timerHandle = IntPtr.Zero;
    private WaitableTimerHandle waitHandle;
    private RegisteredWaitHandle registeredWait;
    private bool isArmed = false;
    private bool wakeTimerSupported = true;
    private long scheduledWakeUtcTicks = 0;
    private bool executionStateSupported = false;
    private bool executionStateEnabled = false;
    private bool suspendPrevented = false;
    private bool shouldPreventSuspend = false;
    private long requestedWakeTicks = 0;
    private long userActivityTicks = 0;
    private long lastInputCheckTicks = 0;
    private bool disposed = false;

    public event EventHandler TimerFired;

    private readonly object syncRoot = new object();

    public WakeTimerGuard(SchedulerEngine engine, bool manageExecutionState = true)
    {
        if (engine == null) throw new ArgumentNullException("engine");
        this.engine = engine;
        this.manageExecutionState = manageExecutionState;
        this.wakeTimerSupported = true;
        Initialize();
    }

    public bool IsArmed { get { return isArmed; } }

    public bool IsHardwareWakeSupported { get { return wakeTimerSupported; } }

    public DateTime? WakeTime
    {
        get
        {
            long ticks = Interlocked.Read(ref scheduledWakeUtcTicks);
            if (!isArmed || ticks <= 0) return null;
            return new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
        }
    }

    public bool IsPreventingSleep { get { return suspendPrevented; } }

    /// <summary>
    /// True only for the eight actions listed. Sleep, Logoff, Standby, LockWorkStation and any
    /// unlisted value return false, and Reevaluate then ignores those entries.
    /// </summary>
    public static bool CanKeepSystemAwake(PowerAction task)
    {
        switch (task)
        {
            case PowerAction.Shutdown:
            case PowerAction.Restart:
            case PowerAction.Hibernate:
            case PowerAction.SwitchUser:
            case PowerAction.Suspend:
            case PowerAction.Cancel:
            case PowerAction.Abort:
            case PowerAction.Custom:
                return true;
            default:
                return false;
        }
    }

    private void Initialize()
    {
        // The second argument false requests an auto-reset timer. If creation fails, timerHandle
        // stays zero, and later arming is skipped while Reevaluate always takes the disarm path.
        IntPtr timer = NativeMethods.CreateWaitableTimerW(IntPtr.Zero, false, null);
        if (timer == IntPtr.Zero)
        {
            return;
        }

        timerHandle = timer;
        waitHandle = new WaitableTimerHandle(timer);
        // A timeout of -1 waits indefinitely, and executeOnlyOnce false keeps the registration
        // alive, so OnTimerElapsed runs each time the timer is set and then fires.
        registeredWait = ThreadPool.RegisterWaitForSingleObject(
            waitHandle,
            OnTimerElapsed,
            null,
            -1,
            false);
    }

    private void OnTimerElapsed(object state, bool timedOut)
    {
        if (timedOut || disposed) return;

        long now = DateTime.UtcNow.Ticks;
        // Recording the wake as activity makes both window checks pass for the next Reevaluate,
        // which keeps suspend prevention on right after waking.
        Interlocked.Exchange(ref userActivityTicks, now);
        Interlocked.Exchange(ref lastInputCheckTicks, now);

        if (manageExecutionState)
        {
            NativeMethods.ResetDisplayAndSystemRequired();
        }

        // Copying to a local avoids a race with unsubscription. Handlers run on a thread-pool
        // thread, not the caller's thread.
        EventHandler handler = TimerFired;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    public void RequestWakeAt(DateTime nowLocal)
    {
        Interlocked.Exchange(ref requestedWakeTicks, nowLocal.ToUniversalTime().Ticks);
        // Passing true rewrites the timer and the suspend-prevention state even when nothing
        // appears to have changed.
        Reevaluate(nowLocal, true);
    }

    public void NoteActivity(DateTime nowLocal, bool confirmedProductInput)
    {
        long utcNow = nowLocal.ToUniversalTime().Ticks;
        // Every call refreshes the activity time read by IsWithinScheduleWindow. Only confirmed
        // input updates the time read by IsWithinActivityWindow.
        Interlocked.Exchange(ref userActivityTicks, utcNow);
        if (confirmedProductInput)
        {
            Interlocked.Exchange(ref lastInputCheckTicks, utcNow);
        }
        if (manageExecutionState)
        {
            NativeMethods.SetPreventSuspend(true, true);
            // The cached flags are updated together with the native call so the next Reevaluate
            // compares against the state now in effect.
            suspendPrevented = true;
            shouldPreventSuspend = true;
        }
    }

    public bool IsWithinScheduleWindow(DateTime nowLocal, int maxInputStaleSeconds = 120)
    {
        long ticks = Interlocked.Read(ref userActivityTicks);
        if (ticks <= 0) return false;

        var age = nowLocal.ToUniversalTime() - new DateTime(ticks, DateTimeKind.Utc);
        // Allows 5 s of clock skew in the future. With the 90 s window used by Reevaluate,
        // activity 100 s ago returns false and activity 30 s ago returns true.
        return age.TotalSeconds >= -5 && age.TotalSeconds <= maxInputStaleSeconds;
    }

    public bool IsWithinActivityWindow(DateTime nowLocal, int maxInputStaleSeconds = 120)
    {
        long ticks = Interlocked.Read(ref lastInputCheckTicks);
        if (ticks <= 0) return false;

        var age = nowLocal.ToUniversalTime() - new DateTime(ticks, DateTimeKind.Utc);
        return age.TotalSeconds >= -5 && age.TotalSeconds <= maxInputStaleSeconds;
    }

    public void Reevaluate(DateTime nowLocal, bool forceHardwareRefresh = false)
    {
        if (disposed) return;

        DateTime nowUtc = nowLocal.ToUniversalTime();
        var cfg = engine.Settings;
        var items = engine.GetTimingSnapshot(nowLocal);

        bool hasSleepMaskRisk = false;
        int i;
        ScheduleCandidate planned;
        // An enabled, counting idle-condition (High) Sleep or Hibernate task makes blocking
        // automatic sleep unsafe. The flag found here disables only the setting-driven prevention
        // below, not the prevention forced by recent activity.
        for (i = 0; i < items.Count; i++)
        {
            planned = items[i];
            if (planned.Item == null || !planned.Item.Enabled || !planned.IsCounting) continue;
            if (planned.Item.Condition != Level.High) continue;
            if (planned.Item.Task != PowerAction.Sleep && planned.Item.Task != PowerAction.Hibernate) continue;
            hasSleepMaskRisk = true;
            break;
        }

        DateTime? bestWakeUtc = null;
        bool hasSuspendRelevantTask = false;
        bool preventSuspend = false;

        ScheduleCandidate candidate;
        bool wakeTimerEligible;
        for (i = 0; i < items.Count; i++)
        {
            candidate = items[i];
            if (candidate.Item == null) continue;

            if (!candidate.Item.Enabled)
            {
                // A disabled Low or Medium entry that will turn itself on still needs a wake. Its
                // next trigger is computed from the enable time and counts if it is no more than
                // 300 s in the past.
                if (candidate.Item.AutoEnableAtUtcTicks > 0 &&
                    CanKeepSystemAwake(candidate.Item.Task) &&
                    (candidate.Item.Condition == Level.Medium || candidate.Item.Condition == Level.Low))
                {
                    DateTime enableTime = new DateTime(candidate.Item.AutoEnableAtUtcTicks, DateTimeKind.Utc);
                    DateTime enableLocal = enableTime.ToLocalTime();
                    var retryTarget = engine.GetNextTriggerTime(candidate.Item, enableLocal);
                    if (retryTarget.HasValue && retryTarget.Value > nowLocal.AddSeconds(-300))
                    {
                        hasSuspendRelevantTask = true;
                        var retryTargetUtc = retryTarget.Value.ToUniversalTime();
                        if (!bestWakeUtc.HasValue || retryTargetUtc < bestWakeUtc.Value)
                            bestWakeUtc = retryTargetUtc;
                    }
                }
                continue;
            }

            if (!candidate.IsCounting || !CanKeepSystemAwake(candidate.Item.Task)) continue;

            hasSuspendRelevantTask = true;
            // Idle and usage-limit entries are timer candidates only when they carry a fixed
            // target in TargetUtcTicks.
            wakeTimerEligible = candidate.NextRunTime.HasValue &&
                (candidate.Item.Condition == Level.Low || candidate.Item.Condition == Level.Medium || candidate.Item.TargetUtcTicks > 0);

            if (wakeTimerEligible)
            {
                var targetUtcCandidate = candidate.NextRunTime.Value.ToUniversalTime();
                if (!bestWakeUtc.HasValue || targetUtcCandidate < bestWakeUtc.Value)
                    bestWakeUtc = targetUtcCandidate;
            }

            if (cfg.PreventSleepWhileScheduled && !hasSleepMaskRisk && candidate.Item.Condition != Level.High)
            {
                // Example: a one-time Low entry with 20 h left (72000 ≤ 86400) blocks sleep, but a
                // recurring Medium entry with 20 h left (72000 > 43200) does not.
                long maxLeadSeconds = candidate.Item.Condition == Level.Low && candidate.Item.Repeat == Phase.Initial
                    ? OneShotLeadSeconds
                    : RecurringLeadSeconds;
                if (candidate.RemainingSeconds <= maxLeadSeconds)
                {
                    preventSuspend = true;
                }
            }
        }

        bool arm = hasSuspendRelevantTask && IsWithinScheduleWindow(nowLocal, ActivityWindowSeconds);
        if (arm)
        {
            preventSuspend = true;
        }

        lock (syncRoot)
        {
            if (cfg.WakeFromSleepToExecute && bestWakeUtc.HasValue && timerHandle != IntPtr.Zero)
            {
                if (manageExecutionState)
                {
                    // AllowWakeTimers is called only on the first arming or when forced. Its
                    // result is stored and is not called again on each pass.
                    if (!executionStateSupported || forceHardwareRefresh)
                    {
                        executionStateEnabled = NativeMethods.AllowWakeTimers();
                        executionStateSupported = true;
                    }
                }

                long targetTicks = bestWakeUtc.Value.Ticks;
                long currentTicks = Interlocked.Read(ref scheduledWakeUtcTicks);
                // The timer is set again when forced, when it is not set, or when the target moved
                // by 2 s or more. A 1.5 s shift is ignored, and a 3 s shift is applied.
                bool rearm = forceHardwareRefresh || !isArmed || !(Math.Abs(targetTicks - currentTicks) < RearmToleranceTicks);
                if (rearm)
                {
                    ArmTimer(bestWakeUtc.Value, nowUtc);
                }
            }
            else
            {
                // This also covers turning off the wake setting and having no eligible target, so
                // a stale timer does not wake the machine.
                DisarmTimerWhileLocked();
            }

            if (manageExecutionState)
            {
                // The native call is made only on a change or when forced. Without
                // manageExecutionState, the flags are still tracked so the status text reflects
                // the intended state.
                if (forceHardwareRefresh || suspendPrevented != preventSuspend || shouldPreventSuspend != arm)
                {
                    NativeMethods.SetPreventSuspend(preventSuspend, arm);
                    suspendPrevented = preventSuspend;
                    shouldPreventSuspend = arm;
                }
            }
            else
            {
                suspendPrevented = preventSuspend;
                shouldPreventSuspend = arm;
            }
        }
    }

    private void ArmTimer(DateTime targetUtc, DateTime nowUtc)
    {
        if (timerHandle == IntPtr.Zero) return;

        DateTime dueUtc = targetUtc;
        // A target that is already past or under 500 ms away is moved to now plus 500 ms. For
        // example, a target 2 s ago fires half a second from now. The stored wake time remains the
        // unadjusted target.
        if (dueUtc <= nowUtc.AddMilliseconds(500))
        {
            dueUtc = nowUtc.AddMilliseconds(500);
        }

        // An absolute UTC FILETIME, a positive due time, and period 0 make a single non-periodic
        // firing.
        long dueTicks = dueUtc.ToFileTimeUtc();
        bool result = NativeMethods.SetWaitableTimer(
            timerHandle,
            ref dueTicks,
            0,
            IntPtr.Zero,
            IntPtr.Zero,
            true);

        if (!result)
        {
            int error = Marshal.GetLastWin32Error();
            if (NativeMethods.IsRtcUnsupportedWin32Error(error))
            {
                wakeTimerSupported = false;
                // The retry passes false as the last argument, which is Win32's
                // resume-from-suspend flag. If it succeeds, the timer is set but
                // wakeTimerSupported stays false, which GetWakeStatusText reports as partial.
                result = NativeMethods.SetWaitableTimer(
                    timerHandle,
                    ref dueTicks,
                    0,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false);
            }
        }
        else
        {
            wakeTimerSupported = true;
        }

        // A failed set leaves the guard disarmed and clears the wake time, so WakeTime returns
        // null.
        isArmed = result;
        Interlocked.Exchange(ref scheduledWakeUtcTicks, result ? targetUtc.Ticks : 0);
    }

    private void DisarmTimerWhileLocked()
    {
        if (isArmed && timerHandle != IntPtr.Zero)
        {
            NativeMethods.CancelWaitableTimer(timerHandle);
        }
        isArmed = false;
        Interlocked.Exchange(ref scheduledWakeUtcTicks, 0);
    }

    public string GetPowerStatusSummary()
    {
        // Checked from the most to the least protective combination. A timer set without hardware
        // wake support is not reported here.
        if (isArmed && wakeTimerSupported && suspendPrevented) return "절전 방지 · 절전 해제 기상 보호 중";
        if (isArmed && wakeTimerSupported) return "절전 해제 기상 타이머 작동 중";
        if (suspendPrevented) return "자동 절전 진입 방지 중";
        return string.Empty;
    }

    public string GetWakeStatusText()
    {
        var target = WakeTime;

        if (isArmed && target.HasValue)
        {
            // A target today shows only the time; one on another day also shows month and day.
            string dateText = target.Value.Date == DateTime.Now.Date ? target.Value.ToString("HH:mm:ss") : target.Value.ToString("MM-dd HH:mm:ss");
            if (wakeTimerSupported && suspendPrevented) return string.Format("활성 (자동 절전 차단 + {0} 기상 타이머 무장)", dateText);
            if (wakeTimerSupported) return string.Format("활성 ({0} 절전 해제 기상 타이머 무장)", dateText);
            return string.Format("부분 활성 ({0} 일반 타이머, 하드웨어 기상 미지원)", dateText);
        }
        else if (suspendPrevented)
        {
            return "활성 (예약 대기 중 자동 절전 차단)";
        }

        return "대기 중 (보호 대상 예약 없음)";
    }

    public void Dispose()
    {
        if (disposed) return;
        // Setting the flag before taking the lock makes the pool callback and Reevaluate return
        // early from then on.
        disposed = true;

        lock (syncRoot)
        {
            DisarmTimerWhileLocked();
            if (manageExecutionState && suspendPrevented)
            {
                NativeMethods.SetPreventSuspend(false, false);
                suspendPrevented = false;
                shouldPreventSuspend = false;
            }

            if (registeredWait != null)
            {
                // The wait is unregistered before the handle is closed, so the thread pool is not
                // waiting on a handle that has been released.
                registeredWait.Unregister(null);
                registeredWait = null;
            }

            if (waitHandle != null)
            {
                waitHandle.Close();
                waitHandle = null;
                timerHandle = IntPtr.Zero;
            }
        }
    }
}
