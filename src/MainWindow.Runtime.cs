/*
 * Drives the main window's live state: a clock tick, a wake timer, power events and window
 * messages all feed into RefreshMainView. RefreshMainView re-reads the scheduler and redraws the
 * status area, statistics, the clock card, mini-timer visibility and the tray text. Scheduled and
 * manual runs go through RunScheduledTask, which decides whether to ask for confirmation, postpone
 * the run or execute it. Window position, global hotkeys, audio-route switching and shutdown are
 * also handled here. Most state is shared through instance fields such as exiting,
 * miniTimerDismissed, lastMiniKey and hwndSource. Work raised outside the UI flow is queued with
 * Dispatcher.BeginInvoke.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

public partial class MainWindow : Window
{
    /// <summary>
    /// Repaints the clock card from the current theme and the next schedule. In clock mode it shows
    /// the wall time; when a schedule is counting down it shows the remaining time; otherwise it
    /// shows zeros and a re-enable or idle subtitle. It then rebuilds the sound-preset panel only
    /// when its inputs have changed.
    /// </summary>
    private void RefreshClockDisplay(DateTime now)
    {
        // clockBorder may still be null before the visual tree exists; every later step touches
        // card elements, so nothing is drawn then.
        if (clockBorder == null)
        {
            return;
        }

        AppSettings settings = scheduler.Settings;
        ScheduleCandidate next = scheduler.GetNextSchedule(now);
        // Counting is true only when a next schedule exists and reports IsCounting. This flag
        // picks the dot colour and both subtitle branches below.
        bool counting = next != null && next.IsCounting;
        SolidColorBrush background;
        SolidColorBrush border;
        SolidColorBrush accent;
        SolidColorBrush text;
        SolidColorBrush countdownAccent;
        MiniTimerWindow.GetThemeBrushes(settings.TimerThemeIndex,
                                        out background,
                                        out border,
                                        out accent,
                                        out text,
                                        out countdownAccent);

        // Theme index 1 switches the card to ClearType rendering with non-grayscale text. Every
        // other index uses grayscale rendering.
        bool clarity = settings.TimerThemeIndex == 1;
        clockBorder.Background = background;
        clockBorder.BorderBrush = border;
        if (previewSeparator != null)
        {
            previewSeparator.Background = border;
        }
        // A near-zero window opacity leaves the card fully opaque. Otherwise the percentage
        // setting is clamped to 0.35–1.0, so 20 gives 0.35, 80 gives 0.8 and 150 gives 1.0.
        clockBorder.Opacity = Opacity < 0.01 ? 1.0 : Math.Max(0.35, Math.Min(1.0, settings.WindowOpacityPercent / 100.0));
        TextOptions.SetTextRenderingMode(clockBorder, clarity ? TextRenderingMode.ClearType : TextRenderingMode.Grayscale);
        RenderOptions.SetClearTypeHint(clockBorder, clarity ? ClearTypeHint.Enabled : ClearTypeHint.Auto);

        // The dot takes the countdown accent at full opacity while counting. Otherwise it uses the
        // text brush dimmed to 0.45.
        clockDot.Fill = counting ? countdownAccent : text;
        clockDot.Opacity = counting ? 1.0 : 0.45;
        clockSubtitle.Foreground = text;
        clockDisplay.Foreground = accent;
        clockDisplay.GrayscaleText = !clarity;
        clockDisplay.FontFamily = ControlFactory.GetUiFontFamily(settings.ClockFontFamily);
        // The configured font size is clamped to 14–26, so 30 renders at 26 and 10 renders at 14.
        clockDisplay.FontSize = Math.Max(14, Math.Min(26, settings.ClockFontSize));

        if (settings.UseClockMode)
        {
            // With ShowDayOfWeek the date reads as month, day and a day name. Without it the date
            // is shown as yyyy-MM-dd.
            string dateText = settings.ShowDayOfWeek
                              ? string.Format("{0:MM월 dd일} ({1})", now, ScheduleFormatter.GetDayName(now.DayOfWeek))
                              : string.Format("{0:yyyy-MM-dd}", now);
            clockSubtitle.Text = counting
                                 ? string.Format("{0} · {1}", dateText, ScheduleFormatter.GetTaskLabel(next.Item.Task))
                                 : dateText + " · 현재 시각";
            // Converts to a 12-hour clock: hour 0 becomes 12 in the morning, 12 stays 12 in the
            // afternoon, and 13 becomes 1.
            string meridiem = now.Hour < 12 ? "오전" : "오후";
            int hour12 = now.Hour % 12;
            if (hour12 == 0)
            {
                hour12 = 12;
            }

            clockDisplay.Text = settings.ShowSeconds
                                ? string.Format("{0} {1:D2}:{2:D2}:{3:D2}", meridiem, hour12, now.Minute, now.Second)
                                : string.Format("{0} {1:D2}:{2:D2}", meridiem, hour12, now.Minute);
        }
        else if (counting)
        {
            // Countdown mode without clock mode: the subtitle names the task, and the display
            // shows RemainingSeconds through FormatClock.
            clockSubtitle.Text = ScheduleFormatter.GetTaskLabel(next.Item.Task) + " 남은 시간";
            clockDisplay.Text = ScheduleFormatter.FormatClock(next.RemainingSeconds, settings.ShowSeconds);
        }
        else
        {
            // With nothing counting, the subtitle points at the nearest schedule waiting to be
            // re-enabled, if it has an AutoEnableTime.
            ScheduleCandidate nextRepeat = scheduler.GetNearestAutoEnableSchedule(now);
            if (nextRepeat != null && nextRepeat.AutoEnableTime.HasValue)
            {
                DateTime reactivateAt = nextRepeat.AutoEnableTime.Value;
                // Picks the label by calendar day. The same date shows only HH:mm, the next date
                // adds the 내일 prefix, and anything later adds MM-dd.
                clockSubtitle.Text = reactivateAt.Date == now.Date
                                     ? string.Format("{0:HH:mm} 재활성 대기", reactivateAt)
                                     : (reactivateAt.Date == now.Date.AddDays(1.0)
                                        ? string.Format("내일 {0:HH:mm} 재활성", reactivateAt)
                                        : string.Format("{0:MM-dd HH:mm} 재활성", reactivateAt));
            }
            else
            {
                string waitingWeek = settings.ShowDayOfWeek
                                     ? string.Format(" ({0})", ScheduleFormatter.GetDayName(now.DayOfWeek))
                                     : string.Empty;
                clockSubtitle.Text = string.Format("예약 대기 없음 · {0:HH:mm}{1}", now, waitingWeek);
            }

            // The display holds a zero time whose length matches the seconds setting.
            clockDisplay.Text = settings.ShowSeconds ? "00:00:00" : "00:00";
        }

        // The preset panel is only managed when both the grid and its separator exist.
        if (contentGrid != null && previewSeparator != null)
        {
            if (!settings.ShowSoundPresetsOnMiniTimer)
            {
                // The grid is cleared only on the transition to hidden, so repeated ticks with
                // presets off do no work.
                if (contentGrid.Visibility != Visibility.Collapsed)
                {
                    previewSeparator.Visibility = Visibility.Collapsed;
                    contentGrid.Visibility = Visibility.Collapsed;
                    contentGrid.Children.Clear();
                }

                // "hidden" can never equal a real signature, because those always contain "|".
                // Turning presets back on therefore always forces a rebuild.
                lastMiniKey = "hidden";
                return;
            }

            // The hotkey configuration is loaded on every refresh where presets are shown, before
            // the signature comparison.
            HotkeySettings hotkeys = ConfigStore.LoadConfiguration();
            CacheKey routeKey = AudioRouteResolver.Resolve(settings, true);
            // The signature joins theme index, route key and serialized hotkeys. The panel is
            // rebuilt only when one of these differs from the last build.
            string signature = settings.TimerThemeIndex.ToString() + "|" + routeKey.ToKey() + "|" + hotkeys.Serialize();
            if (!string.Equals(lastMiniKey, signature, StringComparison.Ordinal))
            {
                lastMiniKey = signature;
                // BuildSoundPanel reports whether it produced anything to show. Both the separator
                // and the grid follow that result.
                bool panelShown = MiniTimerWindow.BuildSoundPanel(contentGrid, hotkeys, routeKey, settings.TimerThemeIndex, true);
                previewSeparator.Visibility = panelShown ? Visibility.Visible : Visibility.Collapsed;
                contentGrid.Visibility = panelShown ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Clears the user's dismissal of the mini timer at the day boundary, so
    /// UpdateMiniTimerVisibility may show it again during the refresh.
    /// </summary>
    public void OnMidnightTick()
    {
        miniTimerDismissed = false;
        RefreshMainView(DateTime.Now);
    }

    /// <summary>
    /// Re-reads audio devices and forces every audio-dependent view to redraw. It does nothing once
    /// exiting is set.
    /// </summary>
    public void RefreshAudioState()
    {
        if (exiting)
        {
            return;
        }

        DateTime now = DateTime.Now;
        UpdateAudioRouteText();
        miniTimer.InvalidateSoundPopup();
        // Emptying lastMiniKey makes the next RefreshClockDisplay rebuild the sound panel even if
        // the signature is unchanged.
        lastMiniKey = string.Empty;
        miniTimer.UpdateDisplay(now);
        RefreshClockDisplay(now);
    }

    /// <summary>
    /// Writes speaker and headset names into the route label. Any exception from resolving devices
    /// is caught and replaced with an "unable to check audio device" message.
    /// </summary>
    private void UpdateAudioRouteText()
    {
        if (audioRouteText == null)
        {
            return;
        }

        try
        {
            CacheKey diagnostics = AudioRouteResolver.Resolve(scheduler.Settings, false);
            // A null result or one with DevicesFound false shows the prompt asking the user to
            // pick devices.
            if (diagnostics != null && diagnostics.DevicesFound)
            {
                audioRouteText.Text = string.Format("스피커: {0}  ·  헤드셋: {1}",
                                                    diagnostics.SpeakerName,
                                                    diagnostics.HeadsetName);
            }
            else
            {
                audioRouteText.Text = "연결된 스피커 또는 헤드셋을 선택해 주세요";
            }
        }
        catch
        {
            audioRouteText.Text = "연결된 오디오 장치를 확인할 수 없습니다";
        }
    }

    /// <summary>
    /// Runs the speaker/headset setup dialog and returns true only when the dialog returns true.
    /// When later is false, a password-locked app must be unlocked first; when later is true, the
    /// unlock prompt is skipped.
    /// </summary>
    public bool ShowDeviceSetupDialog(bool later)
    {
        if (exiting)
        {
            return false;
        }

        if (!later && !EnsureUnlocked())
        {
            return false;
        }

        // The dialog is owned by this window only while it is visible; a hidden owner would not
        // help position it.
        var wizard = new SpeakerSelectionDialog(IsVisible ? this : null, scheduler.Settings, later);
        bool? dialogResult = wizard.ShowDialog();
        bool result = dialogResult == true;
        if (result)
        {
            // After a successful setup the settings are reloaded into the UI, hotkeys are
            // re-registered and audio-dependent views are rebuilt, in that order, before the main
            // view refresh.
            LoadSettingsToUi();
            RegisterHotKeys();
            RefreshAudioState();
            RefreshMainView(DateTime.Now);
            // A completion toast is shown only when the dialog result carries a non-empty
            // RestartNotice.
            if (wizard.LastResult != null && !string.IsNullOrEmpty(wizard.LastResult.RestartNotice))
            {
                var closedHandler = new ToastClosedHandler();
                closedHandler.host = this;
                // At most one toast is kept in currentToast. An existing one is dismissed first,
                // and errors from Dismiss are swallowed so the new toast still appears.
                if (currentToast != null)
                {
                    try
                    {
                        currentToast.Dismiss();
                    }
                    catch
                    {
                    }

                    currentToast = null;
                }

                closedHandler.toast = new ToastWindow("스피커 · 헤드셋 환경 설정 완료",
                                                      wizard.LastResult.RestartNotice,
                                                      scheduler.Settings.TranslucentToast,
                                                      new Action(ActivateMainWindow),
                                                      4);
                // closedHandler keeps the toast and this window together for the Closed callback,
                // which is hooked before Show.
                closedHandler.toast.Closed += closedHandler.OnToastClosed;
                currentToast = closedHandler.toast;
                closedHandler.toast.Show();
            }
        }

        return result;
    }

    /// <summary>
    /// Counts the enabled entries stored in Settings.Schedules, skipping null entries.
    /// </summary>
    private int CountEnabledSchedules()
    {
        int count = 0;
        List<ScheduleEntry> schedules = scheduler.Settings.Schedules;
        for (int i = 0; i < schedules.Count; i++)
        {
            if (schedules[i] != null && schedules[i].Enabled)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Decides whether the mini timer should be shown or hidden for the given number of active
    /// schedules. It does nothing before the window handle exists or while exiting.
    /// </summary>
    private void UpdateMiniTimerVisibility(int activeSchedules)
    {
        if (exiting || !sourceInitialized)
        {
            return;
        }

        // A rise in the count, for example from 2 to 3, clears a previous dismissal. While
        // lastScheduleCount is negative this comparison is skipped.
        if (lastScheduleCount >= 0 && activeSchedules > lastScheduleCount)
        {
            miniTimerDismissed = false;
        }

        lastScheduleCount = activeSchedules;
        // With no active schedules the mini timer is hidden only when it was auto-shown, was not
        // opened by the user without schedules, and is not the default timer view.
        if (activeSchedules <= 0)
        {
            miniTimerDismissed = false;
            if (miniTimerAutoShown && !miniTimerOpenedWithoutSchedules && !scheduler.Settings.UseTimerWindowAsDefault)
            {
                miniTimerAutoShown = false;
                if (miniTimer.IsVisible)
                {
                    miniTimer.Hide();
                }
            }
            return;
        }

        // With active schedules, the mini timer is auto-shown only when the setting asks for it,
        // the user hasn't dismissed it, and it isn't already visible.
        if (scheduler.Settings.AlwaysShowMiniTimerWhenActive && !miniTimerDismissed && !miniTimer.IsVisible)
        {
            miniTimerAutoShown = true;
            miniTimer.ShowMiniTimer(false);
        }
    }

    /// <summary>
    /// Central refresh, called from ticks, resume, dialogs and task runs. It re-evaluates wake
    /// state, redraws status, statistics and the schedule list, and then updates the clock card,
    /// the mini timer and the tray.
    /// </summary>
    private void RefreshMainView(DateTime now)
    {
        wakeGuard.Reevaluate(now, false);
        AppSettings settings = scheduler.Settings;
        lockStatusPanel.Visibility = settings.IsPasswordLocked ? Visibility.Visible : Visibility.Collapsed;
        lockButton.Content = settings.IsPasswordLocked ? "잠금 해제" : "잠금 설정";

        // The enabled count comes from the timing snapshot rather than Settings.Schedules. It
        // feeds both the navigation badge and UpdateMiniTimerVisibility.
        List<ScheduleCandidate> candidates = scheduler.GetTimingSnapshot(now);
        int enabledCount = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (candidates[i].Item.Enabled)
            {
                enabledCount++;
            }
        }

        // navItems[1] and its subtitle are checked, since the badge may not be built yet.
        if (navItems[1] != null && navItems[1].SubtitleText != null)
        {
            navItems[1].SubtitleText.Text = enabledCount.ToString();
        }

        ScheduleCandidate next = scheduler.GetNextSchedule(now);
        string powerSummary = wakeGuard.GetPowerStatusSummary();
        dateText.Text = powerSummary ?? string.Empty;
        // When a schedule is counting, the status shows its remaining time with seconds and its
        // task description.
        if (next != null && next.IsCounting)
        {
            statusDot.Fill = ControlFactory.SuccessLightBrush;
            statusText.Text = "다음 예약 대기 중";
            clockText.Text = ScheduleFormatter.FormatClock(next.RemainingSeconds, true);
            hintText.Text = ScheduleFormatter.GetTaskDescription(next.Item);
        }
        else
        {
            ScheduleCandidate nextRepeat = scheduler.GetNearestAutoEnableSchedule(now);
            // Without a countdown, the big clock shows the wall time in 12-hour form, always with
            // seconds.
            string meridiem = now.Hour < 12 ? "오전" : "오후";
            int hour12 = now.Hour % 12;
            if (hour12 == 0)
            {
                hour12 = 12;
            }

            clockText.Text = string.Format("{0} {1:D2}:{2:D2}:{3:D2}", meridiem, hour12, now.Minute, now.Second);
            if (nextRepeat != null && nextRepeat.Item != null)
            {
                statusDot.Fill = ControlFactory.AccentLightBrush;
                statusText.Text = "반복 예약 자동 재활성 대기";
                hintText.Text = string.Format("{0} · {1}", ScheduleFormatter.GetTaskLabel(nextRepeat.Item.Task), nextRepeat.StatusText);
            }
            else
            {
                statusDot.Fill = ControlFactory.MutedTextBrush;
                statusText.Text = "대기 중인 예약 없음";
                hintText.Text = "빠른 예약에서 작업을 추가하세요";
            }
        }

        // The schedule status area is updated only while selectedCondition is Level.Low.
        if (selectedCondition == Level.Low)
        {
            UpdateScheduleStatus();
        }

        RefreshScheduleList(candidates);
        // Idle seconds and the system-required state are read fresh on each refresh for the
        // statistics panel.
        long idleSeconds = NativeMethods.GetIdleSeconds();
        bool mediaActive = NativeMethods.IsSystemRequired();
        todayUsageText.Text = ScheduleFormatter.FormatClock(settings.Stats.TodayUsageSeconds, true);
        sessionText.Text = ScheduleFormatter.FormatClock(settings.Stats.CurrentSessionSeconds, true);
        idleText.Text = ScheduleFormatter.FormatClock(idleSeconds, true);
        wakeStatusText.Text = wakeGuard.GetWakeStatusText();
        mediaGuardStatus.Text = mediaActive ? "활성 · 미디어 재생 또는 화면 유지 중" : "없음 · 일반 대기 상태";
        launchCountValue.Text = string.Format("{0}회", settings.Stats.TodayRunCount);
        sleepCountDisplay.Text = string.Format("{0}회", settings.Stats.TodaySleepCount);
        lastLaunchValue.Text = settings.Stats.RecentRunTimeIso;
        // isInitializing is held true only while the clock-mode chip is set from settings.
        isInitializing = true;
        clockModeChip.IsChecked = settings.UseClockMode;
        isInitializing = false;
        // The clock card is refreshed before the mini-timer visibility check and the mini timer's
        // own display update.
        RefreshClockDisplay(now);
        UpdateMiniTimerVisibility(enabledCount);
        miniTimer.UpdateDisplay(now);
        trayMenu.UpdateTrayText(now);
    }

    /// <summary>
    /// Captures the event arguments and this window in a small object, then queues its
    /// NotifyUpcomingRun on the dispatcher instead of running it inside the raising call.
    /// </summary>
    private void OnToastRequested(object sender, TaskErrorEventArgs e)
    {
        var dispatcher = new RouteChangeDispatcher();
        dispatcher.run = e;
        dispatcher.host = this;
        Dispatcher.BeginInvoke(new Action(dispatcher.NotifyUpcomingRun), new object[0]);
    }

    /// <summary>
    /// Same pattern as OnToastRequested, but it queues NotifyRunStarting for the pre-alert event.
    /// </summary>
    private void OnPreAlertRaised(object sender, TaskDueEventArgs e)
    {
        var dispatcher = new DeviceChangeDispatcher();
        dispatcher.run = e;
        dispatcher.host = this;
        Dispatcher.BeginInvoke(new Action(dispatcher.NotifyRunStarting), new object[0]);
    }

    /// <summary>
    /// Opens a 60-second preview of the next schedule, due 60 seconds from now. Without a next
    /// schedule it previews a default Shutdown entry.
    /// </summary>
    private void StartQuickTimer()
    {
        DateTime now = DateTime.Now;
        ScheduleCandidate next = scheduler.GetNextSchedule(now);
        // The schedule is cloned, so anything the preview window changes does not touch the
        // scheduler's stored entry.
        ScheduleEntry entry = next != null && next.Item != null
                              ? next.Item.Clone()
                              : new ScheduleEntry { Task = PowerAction.Shutdown, Condition = Level.Medium, Repeat = Phase.Middle };
        ShowQuickTaskWindow(entry, 60L, now.AddSeconds(60.0), true);
    }

    /// <summary>
    /// The field is cleared before Dismiss, so code reached during dismissal already sees no open
    /// quick-task window.
    /// </summary>
    private void CloseQuickTask()
    {
        ReminderWindow current = quickTaskWindow;
        quickTaskWindow = null;
        if (current != null)
        {
            current.Dismiss();
        }
    }

    /// <summary>
    /// Replaces any open quick-task window with a new ReminderWindow. CloseQuickTask runs first, so
    /// at most one exists at a time.
    /// </summary>
    private void ShowQuickTaskWindow(ScheduleEntry schedule, long seconds, DateTime? dueAt, bool isPreview)
    {
        var opener = new QuickTaskOpener();
        opener.schedule = schedule;
        opener.isPreview = isPreview;
        opener.host = this;
        CloseQuickTask();
        // The opener object carries the schedule, preview flag and host into the window's action
        // callback and its Closed handler.
        opener.handle = new ReminderWindow(scheduler, opener.schedule, seconds, dueAt, opener.isPreview, opener.HandlePreviewAction);
        opener.handle.Closed += opener.OnPreviewClosed;
        quickTaskWindow = opener.handle;
        opener.handle.Show();
    }

    /// <summary>
    /// Settings are saved synchronously when a schedule fires. The actual run is queued on the
    /// dispatcher through ImmediateRunHandler.
    /// </summary>
    private void OnScheduleTriggered(object sender, TaskExecutionEventArgs e)
    {
        var handler = new ImmediateRunHandler();
        handler.run = e;
        handler.host = this;
        SaveSettings();
        Dispatcher.BeginInvoke(new Action(handler.RunImmediately), new object[0]);
    }

    /// <summary>
    /// Runs a power or other action, deciding between silent execution, a confirmation dialog, or
    /// postponement. overdueSeconds is how late a scheduled run is; manual marks user-initiated
    /// runs.
    /// </summary>
    private void RunScheduledTask(PowerAction action, string taskParam, string taskArgs, ScheduleEntry entry, bool manual, long overdueSeconds = 0L, bool skipConfirm = false)
    {
        DateTime now = DateTime.Now;
        long idleSeconds = NativeMethods.GetIdleSeconds();
        // Only Shutdown, Restart and Hibernate count as power actions for confirmation.
        bool powerAction = action == PowerAction.Shutdown || action == PowerAction.Restart || action == PowerAction.Hibernate;
        // A scheduled run more than 300 seconds late counts as missed while the machine was off.
        // For example, 400 seconds late is missed, while 200 seconds late is not.
        bool missedWhileOff = !manual && overdueSeconds > 300L;
        // A scheduled, on-time run is unattended when the schedule window check passes with 120
        // seconds, and either the user has been idle 15 seconds or the activity window check
        // passes.
        bool unattended = !manual && !missedWhileOff && wakeGuard.IsWithinScheduleWindow(now, 120) &&
                          (idleSeconds >= 15L || wakeGuard.IsWithinActivityWindow(now, 120));
        bool longIdle = !manual && !missedWhileOff && idleSeconds >= 120L;
        bool confirm;
        // Confirmation priority: unattended runs never confirm, and missed power actions always
        // confirm. Otherwise skipConfirm on a scheduled run suppresses it, and the settings flag
        // decides for the rest.
        if (unattended)
        {
            confirm = false;
        }
        else if (missedWhileOff && powerAction)
        {
            confirm = true;
        }
        else if (!manual && skipConfirm)
        {
            confirm = false;
        }
        else
        {
            confirm = scheduler.Settings.ConfirmBeforeShutdownOrRestart && powerAction;
        }

        if (confirm && confirmOpen)
        {
            // 이미 떠 있는 확인 창이 전원 작업을 결정한다: 확인 없이 실행하지 않는다.
            return;
        }

        if (confirm && !confirmOpen)
        {
            confirmOpen = true;
            try
            {
                // Timeout: a missed run waits at least 30 seconds, and a manual run at most 15.
                // With a setting of 20, a missed run waits 30, a manual run 15 and a scheduled run
                // 20.
                int timeoutSeconds = missedWhileOff
                                     ? Math.Max(30, scheduler.Settings.ConfirmTimeoutSeconds)
                                     : (manual ? Math.Min(15, scheduler.Settings.ConfirmTimeoutSeconds) : scheduler.Settings.ConfirmTimeoutSeconds);
                string reason = missedWhileOff ? "절전 또는 전원 차단 중에 예정 시각이 경과한 예약 작업입니다." : null;
                var confirmWindow = new TaskRunConfirmWindow(action, timeoutSeconds, scheduler.Settings, reason, !manual);
                // The dialog is owned by this window only when it is visible, not minimized, and
                // GetForegroundBlockState returns 0.
                if (IsVisible && WindowState != WindowState.Minimized && NativeMethods.GetForegroundBlockState() == 0)
                {
                    confirmWindow.Owner = this;
                }

                confirmWindow.ShowDialog();
                // StepKind.Running cancels the run: the view is refreshed and nothing executes.
                if (confirmWindow.Result == StepKind.Running)
                {
                    RefreshMainView(DateTime.Now);
                    return;
                }

                // The three postpone results re-schedule after 60, 600 or 1800 seconds. Any other
                // result falls through to execution.
                if (confirmWindow.Result == StepKind.Starting || confirmWindow.Result == StepKind.Stopping || confirmWindow.Result == StepKind.Stopped)
                {
                    int delaySeconds = 60;
                    if (confirmWindow.Result == StepKind.Stopping)
                    {
                        delaySeconds = 600;
                    }
                    else if (confirmWindow.Result == StepKind.Stopped)
                    {
                        delaySeconds = 1800;
                    }

                    DateTime postponedAt = DateTime.Now;
                    // Without an entry, a temporary one is built from the action and its
                    // parameters so the postponed run repeats the same task.
                    ScheduleEntry postponed = entry ?? new ScheduleEntry { Task = action, TaskParam = taskParam, TaskArgs = taskArgs };
                    scheduler.BeginShortSchedule(postponed, delaySeconds, postponedAt);
                    wakeGuard.Reevaluate(postponedAt, true);
                    SaveSettings();
                    RefreshMainView(postponedAt);
                    return;
                }
            }
            finally
            {
                // confirmOpen is cleared in finally, so an exception or early return cannot leave
                // later confirmations blocked.
                confirmOpen = false;
            }
        }

        // Scheduled runs execute silently when unattended or when the user has been idle 120
        // seconds or more. Manual runs are never silent.
        bool silent = !manual && (unattended || longIdle);
        SaveSettings();
        TaskRegistration outcome = actionExecutor.Execute(action, taskParam, taskArgs, scheduler.Settings, silent);
        RefreshMainView(DateTime.Now);
        // A failure message is shown only for manual runs. Scheduled failures just refresh the
        // view.
        if (!outcome.Succeeded && manual)
        {
            DialogHelper.ShowInputConfirm(this, outcome.Message, "실행 결과 안내");
        }
    }

    /// <summary>
    /// Turns password protection off after a correct password, or on after setting a new one.
    /// Either way, settings are saved and the view is refreshed only when the dialog returns true.
    /// </summary>
    private void ToggleLock()
    {
        if (scheduler.Settings.IsPasswordLocked)
        {
            var dialog = new PasswordPromptWindow(scheduler.Settings,
                                                  "잠금 보호를 해제하려면 비밀번호를 입력하세요");
            if (IsVisible) dialog.Owner = this;
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                SettingsStore.RemovePassword(scheduler.Settings);
                SaveSettings();
                RefreshMainView(DateTime.Now);
                DialogHelper.ShowNotice(this, "비밀번호 잠금 보호가 해제되었습니다", "잠금 해제");
            }
            return;
        }

        // The main window is brought forward first because the setup window is owned by it.
        ActivateMainWindow();
        var setup = new PasswordSetupWindow(this);
        bool? setupResult = setup.ShowDialog();
        if (setupResult == true)
        {
            SettingsStore.SetPassword(scheduler.Settings, setup.NewPassword);
            SaveSettings();
            RefreshMainView(DateTime.Now);
        }
    }

    // ===== Settings Protection =====

    private bool EnsureUnlocked()
    {
        if (!scheduler.Settings.IsPasswordLocked)
        {
            return true;
        }

        var dialog = new PasswordPromptWindow(scheduler.Settings,
                                              "잠금 보호 중입니다. 설정을 변경하려면 비밀번호를 입력하세요");
        if (IsVisible) dialog.Owner = this;
        bool? dialogResult = dialog.ShowDialog();
        return dialogResult == true;
    }

    // ===== Window Actions =====

    public void ActivateTimerView()
    {
        if (scheduler.Settings.UseTimerWindowAsDefault)
        {
            miniTimerDismissed = false;
            miniTimer.ApplyAppearance();
            miniTimer.UpdateDisplay(DateTime.Now);
            miniTimer.ShowMiniTimer(true);
            return;
        }

        ActivateMainWindow();
        UpdateMiniTimerVisibility(CountEnabledSchedules());
    }

    /// <summary>
    /// Skips minimized or iconic windows. When ControlFactory.CenterWindow returns true, the
    /// position is recorded: in physical pixels if a handle exists, otherwise as WPF Left/Top with
    /// MainPosIsPhysical false.
    /// </summary>
    public void CaptureMainPosition()
    {
        if (WindowState == WindowState.Minimized)
        {
            return;
        }

        if (hwndSource != null && NativeMethods.IsIconic(hwndSource.Handle))
        {
            return;
        }

        if (ControlFactory.CenterWindow(this, true))
        {
            if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
            {
                // With a handle, SaveMainPosition reads the physical rectangle; persist is false,
                // so nothing is written to disk here.
                SaveMainPosition(false);
                return;
            }

            scheduler.Settings.HasSavedMainPos = true;
            scheduler.Settings.MainPosIsPhysical = false;
            scheduler.Settings.MainLeft = Left;
            scheduler.Settings.MainTop = Top;
        }
    }

    /// <summary>
    /// Shows, restores and foregrounds the main window. A pending start position is left for
    /// OnSourceInitialized to apply.
    /// </summary>
    public void ActivateMainWindow()
    {
        if (!IsVisible)
        {
            if (!pendingPosition)
            {
                CaptureMainPosition();
            }
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        CaptureMainPosition();

        if (hwndSource != null)
        {
            NativeMethods.RestoreWindow(hwndSource.Handle);
        }

        Activate();
        // If Activate alone did not make the window active, briefly toggling Topmost raises it,
        // and the previous Topmost value is restored.
        if (!IsActive && ShowActivated)
        {
            bool wasTopmost = Topmost;
            Topmost = true;
            Topmost = wasTopmost;
            Activate();
        }
        Focus();
    }

    /// <summary>
    /// Hides the mini timer at the user's request. It is marked dismissed only when schedules
    /// exist, so it stays hidden until the enabled count rises or the day rolls over.
    /// </summary>
    private void HideMiniTimerOnActivity()
    {
        int activeSchedules = CountEnabledSchedules();
        if (activeSchedules > 0)
        {
            miniTimerDismissed = true;
        }

        miniTimerOpenedWithoutSchedules = false;
        miniTimerAutoShown = false;
        if (miniTimer.IsVisible)
        {
            miniTimer.Hide();
        }
    }

    /// <summary>
    /// Toggles the mini timer. Opening it with no enabled schedules sets
    /// miniTimerOpenedWithoutSchedules, which keeps UpdateMiniTimerVisibility from auto-hiding it.
    /// </summary>
    public void ToggleMiniTimerWindow()
    {
        if (miniTimer.IsVisible)
        {
            HideMiniTimerOnActivity();
            return;
        }

        int activeSchedules = CountEnabledSchedules();
        miniTimerDismissed = false;
        if (activeSchedules <= 0)
        {
            miniTimerOpenedWithoutSchedules = true;
        }

        miniTimer.ApplyAppearance();
        miniTimer.UpdateDisplay(DateTime.Now);
        miniTimer.ShowMiniTimer(true);
    }

    /// <summary>
    /// Runs once the native handle exists. Hooking WndProc, registering hotkeys and applying a
    /// pending move all need hwndSource.
    /// </summary>
    private void OnSourceInitialized(object sender, EventArgs e)
    {
        hwndSource = PresentationSource.FromVisual(this) as HwndSource;
        if (hwndSource != null)
        {
            hwndSource.AddHook(WndProc);
            RegisterHotKeys();
            if (pendingPosition && hwndSource.Handle != IntPtr.Zero)
            {
                pendingPosition = false;
                NativeMethods.MoveWindowTo(hwndSource.Handle, pendingLeft, pendingTop);
            }
        }

        if (IsVisible)
        {
            CaptureMainPosition();
            SaveMainPosition(false);
        }

        // sourceInitialized is set before the visibility check, since UpdateMiniTimerVisibility
        // returns early until it is true.
        sourceInitialized = true;
        UpdateMiniTimerVisibility(CountEnabledSchedules());
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        CaptureMainPosition();
        SaveMainPosition(false);
    }

    /// <summary>
    /// A maximized window gets a 7-unit margin and square corners. A normal window gets no margin
    /// and 12-unit rounded corners.
    /// </summary>
    private void UpdateWindowChrome(object sender, EventArgs e)
    {
        if (rootBorder == null)
        {
            return;
        }

        if (WindowState == WindowState.Maximized)
        {
            rootBorder.Margin = new Thickness(7);
            rootBorder.CornerRadius = new CornerRadius(0.0);
        }
        else
        {
            rootBorder.Margin = new Thickness(0);
            rootBorder.CornerRadius = new CornerRadius(12.0);
        }
    }

    /// <summary>
    /// Checks only the toggle whose index equals modeCode. A code outside the array unchecks all of
    /// them.
    /// </summary>
    private void SelectRouteToggle(int modeCode)
    {
        for (int i = 0; i < routeToggles.Length; i++)
        {
            if (routeToggles[i] != null)
            {
                routeToggles[i].IsChecked = (i == modeCode);
            }
        }
    }

    /// <summary>
    /// Queues PinSplitProcessesWorker on the thread pool only in Split mode and while not exiting.
    /// </summary>
    private void QueueAudioRouteRefresh()
    {
        if (exiting || scheduler.Settings.DesiredAudioRouteMode != SplitMode.Split)
        {
            return;
        }

        // Only the call that moves splitPinQueued from 0 to 1 queues work. Every call while it is
        // 1 returns here, so ticks do not pile up work items.
        if (Interlocked.CompareExchange(ref splitPinQueued, 1, 0) != 0)
        {
            return;
        }

        ThreadPool.QueueUserWorkItem(PinSplitProcessesWorker);
    }

    /// <summary>
    /// Applies an audio route on a thread-pool thread through AudioRouteApplyHandler. isRepeatClick
    /// lets a repeated hotkey press toggle back to Split.
    /// </summary>
    public void SwitchAudioRoute(SplitMode mode, bool isRepeatClick, bool showToast)
    {
        var handler = new AudioRouteApplyHandler();
        handler.showToast = showToast;
        handler.host = this;
        if (exiting)
        {
            return;
        }

        handler.route = mode;

        // Example: if the confirmed current mode is Join and the Join hotkey is pressed again with
        // the setting on, Split is applied instead. An unconfirmed mode never toggles.
        if (isRepeatClick && scheduler.Settings.ToggleSplitOnRepeatRouteHotKey && mode != SplitMode.Split)
        {
            CacheKey diag = AudioRouteResolver.Resolve(scheduler.Settings, false);
            if (!diag.ModeUnconfirmed && diag.Mode == mode)
            {
                handler.route = SplitMode.Split;
            }
        }

        ThreadPool.QueueUserWorkItem(handler.ApplyAudioRouteAsync);
    }

    /// <summary>
    /// Unregisters any hotkeys this window holds, then registers them again from current settings.
    /// It can be called again after settings change, and does nothing until hwndSource exists.
    /// </summary>
    private void RegisterHotKeys()
    {
        if (hwndSource == null)
        {
            return;
        }

        IntPtr hwnd = hwndSource.Handle;

        // Unregistering first keeps a second call from failing on ids this window already holds.
        if (globalHotKeyRegistered)
        {
            NativeMethods.UnregisterHotKey(hwnd, 20559);
            globalHotKeyRegistered = false;
        }

        if (audioRouteHotKeysRegistered)
        {
            NativeMethods.UnregisterHotKey(hwnd, 20576);
            NativeMethods.UnregisterHotKey(hwnd, 20577);
            NativeMethods.UnregisterHotKey(hwnd, 20578);
            NativeMethods.UnregisterHotKey(hwnd, 20579);
            NativeMethods.UnregisterHotKey(hwnd, 20580);
            NativeMethods.UnregisterHotKey(hwnd, 20581);
            audioRouteHotKeysRegistered = false;
        }

        if (scheduler.Settings.UseGlobalHotKey)
        {
            globalHotKeyRegistered = NativeMethods.RegisterHotKey(hwnd, 20559, 3u, 0x23u);
        }

        // Each route has two ids with the same modifiers, and WndProc maps each pair to one route.
        if (scheduler.Settings.UseAudioRouteHotKeys)
        {
            uint modifiers = 3u;
            bool splitKeyRegistered = NativeMethods.RegisterHotKey(hwnd, 20576, modifiers, 0x36u);
            NativeMethods.RegisterHotKey(hwnd, 20577, modifiers, 0x66u);

            bool headsetKeyRegistered = NativeMethods.RegisterHotKey(hwnd, 20578, modifiers, 0x37u);
            NativeMethods.RegisterHotKey(hwnd, 20579, modifiers, 0x67u);

            bool speakerKeyRegistered = NativeMethods.RegisterHotKey(hwnd, 20580, modifiers, 0x38u);
            NativeMethods.RegisterHotKey(hwnd, 20581, modifiers, 0x68u);

            // The flag is true when the first id of any pair registered. Unregistration always
            // covers all six ids.
            audioRouteHotKeysRegistered = splitKeyRegistered || headsetKeyRegistered || speakerKeyRegistered;
        }
    }

    /// <summary>
    /// Window hook for move/resize tracking, hotkeys, the single-instance show message and power
    /// broadcasts. It always returns IntPtr.Zero and sets handled only for hotkeys and the show
    /// message.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // WM_ENTERSIZEMOVE: the size at drag start is remembered so the end of the drag can tell a
        // move from a resize.
        if (msg == 0x0231)
        {
            isWindowDragging = true;
            dragOffsetX = ActualWidth;
            dragOffsetY = ActualHeight;
        }
        else if (msg == 0x0232)
        {
            isWindowDragging = false;
            if (IsLoaded &&
                IsVisible &&
                WindowState == WindowState.Normal &&
                !NativeMethods.IsIconic(hwnd))
            {
                if (Math.Abs(ActualWidth - dragOffsetX) <= 2 &&
                    Math.Abs(ActualHeight - dragOffsetY) <= 2)
                {
                    ControlFactory.SnapToWorkArea(this, 14.0);
                }
                SaveMainPosition(true);
            }
        }
        else if (msg == 0x0312)
        {
            int id = wParam.ToInt32();
            if (id == 20559)
            {
                ActivateTimerView();
                handled = true;
            }
            else if (id == 20576 || id == 20577)
            {
                SwitchAudioRoute(SplitMode.Split, true, true);
                handled = true;
            }
            else if (id == 20578 || id == 20579)
            {
                SwitchAudioRoute(SplitMode.Join, true, true);
                handled = true;
            }
            else if (id == 20580 || id == 20581)
            {
                SwitchAudioRoute(SplitMode.Merge, true, true);
                handled = true;
            }
        }
        else if (NativeMethods.ShowInstanceMessageId != 0u && msg == (int)NativeMethods.ShowInstanceMessageId)
        {
            Action toggleFromSecond = ShowRequested;
            if (toggleFromSecond != null)
            {
                toggleFromSecond();
            }
            else
            {
                ActivateTimerView();
            }

            handled = true;
        }
        else if (msg == 0x0218)
        {
            int reason = wParam.ToInt32();
            if (reason == 4)
            {
                wakeGuard.RequestWakeAt(DateTime.Now);
            }
            else if (reason == 18 || reason == 7)
            {
                bool automaticResume = reason == 18;
                wakeGuard.NoteActivity(DateTime.Now, automaticResume);

                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(RefreshOnTick));
            }
        }
        return IntPtr.Zero;
    }

    // ===== Timer Tick =====

    private void OnRefreshRequested(object sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(RefreshOnTick));
    }

    /// <summary>
    /// Immediate refresh outside the clock timer. Restarting clockTimer makes its next tick a full
    /// interval after this one, so a double advance doesn't follow right away.
    /// </summary>
    private void RefreshOnTick()
    {
        if (exiting)
        {
            return;
        }

        DateTime now = DateTime.Now;
        clockTimer.Stop();
        clockTimer.Start();
        scheduler.AdvanceOneSecond(now, SaveSettings);
        RefreshMainView(now);
    }

    /// <summary>
    /// Stores the window's physical position in settings only when it has a handle, is normal and
    /// not iconic, its rectangle can be read, and that rectangle is on some screen. With persist
    /// true it is also saved to disk.
    /// </summary>
    private void SaveMainPosition(bool persist)
    {
        if (hwndSource == null || hwndSource.Handle == IntPtr.Zero)
        {
            return;
        }

        if (WindowState != WindowState.Normal)
        {
            return;
        }

        if (NativeMethods.IsIconic(hwndSource.Handle))
        {
            return;
        }

        int left;
        int top;
        int width;
        int height;
        if (!NativeMethods.TryGetPhysicalWindowRect(hwndSource.Handle, out left, out top, out width, out height))
        {
            return;
        }

        if (!NativeMethods.IsOnAnyScreen(left, top, width, height))
        {
            return;
        }

        scheduler.Settings.HasSavedMainPos = true;
        scheduler.Settings.MainPosIsPhysical = true;
        scheduler.Settings.MainLeft = left;
        scheduler.Settings.MainTop = top;
        if (persist)
        {
            SaveSettings();
        }
    }

    /// <summary>
    /// Records the position on moves outside a drag. Moves during a drag are handled once, at the
    /// end, by WndProc.
    /// </summary>
    private void OnMainWindowMoved(object sender, EventArgs e)
    {
        if (isWindowDragging)
        {
            return;
        }

        if (!IsLoaded || !IsVisible || WindowState != WindowState.Normal)
        {
            return;
        }

        if (hwndSource != null && NativeMethods.IsIconic(hwndSource.Handle))
        {
            return;
        }

        SaveMainPosition(false);
    }

    /// <summary>
    /// Before suspend, the scheduler is marked, a wake is requested and settings are saved. On
    /// resume, a refresh is queued at Send priority.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            DateTime now = DateTime.Now;
            scheduler.MarkPowerResume(now);
            wakeGuard.RequestWakeAt(now);
            SaveSettings();
            return;
        }

        if (e.Mode == PowerModes.Resume)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(RefreshOnTick));
        }
    }

    /// <summary>
    /// Unless exiting, closing only hides the window after saving, and the cancel keeps the app
    /// running in the tray. When exiting, resources are released.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (IsVisible && WindowState == WindowState.Normal)
        {
            SaveMainPosition(false);
        }

        if (!exiting)
        {
            e.Cancel = true;
            SaveSettings();
            Hide();
            return;
        }

        ReleaseResources();
    }

    /// <summary>
    /// Exits the app, first asking for the password when locked; a cancelled prompt leaves the app
    /// running.
    /// </summary>
    public void ExitApplication()
    {
        if (scheduler.Settings.IsPasswordLocked)
        {
            var dialog = new PasswordPromptWindow(scheduler.Settings,
                                                  "잠금 보호 상태에서 프로그램을 종료하려면 비밀번호가 필요합니다");
            if (IsVisible) dialog.Owner = this;
            bool? dialogResult = dialog.ShowDialog();
            if (dialogResult != true)
            {
                return;
            }
        }

        if (IsVisible && WindowState == WindowState.Normal)
        {
            SaveMainPosition(false);
        }

        // exiting is set before release and shutdown, so OnClosing no longer cancels the close and
        // the early-return guards skip further work.
        exiting = true;
        SaveSettings();
        ReleaseResources();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Stops timers, detaches power and wake events, resets the execution state, unregisters
    /// hotkeys, and closes the toast, quick task and mini timer before disposing the tray.
    /// </summary>
    private void ReleaseResources()
    {
        clockTimer.Stop();
        audioPresetTimer.Stop();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        wakeGuard.TimerFired -= OnRefreshRequested;
        wakeGuard.Dispose();
        NativeMethods.ResetExecutionState();

        if (hwndSource != null && globalHotKeyRegistered)
        {
            NativeMethods.UnregisterHotKey(hwndSource.Handle, 20559);
            globalHotKeyRegistered = false;
        }

        if (hwndSource != null && audioRouteHotKeysRegistered)
        {
            NativeMethods.UnregisterHotKey(hwndSource.Handle, 20576);
            NativeMethods.UnregisterHotKey(hwndSource.Handle, 20577);
            NativeMethods.UnregisterHotKey(hwndSource.Handle, 20578);
            NativeMethods.UnregisterHotKey(hwndSource.Handle, 20579);
            NativeMethods.UnregisterHotKey(hwndSource.Handle, 20580);
            NativeMethods.UnregisterHotKey(hwndSource.Handle, 20581);
            audioRouteHotKeysRegistered = false;
        }

        // Errors from dismissing the toast are swallowed so the remaining cleanup still runs.
        if (currentToast != null)
        {
            try
            {
                currentToast.Dismiss();
            }
            catch
            {
            }

            currentToast = null;
        }

        CloseQuickTask();
        // AllowClose is set before Close, and a failing Close is swallowed so the tray is still
        // disposed.
        miniTimer.AllowClose = true;
        try
        {
            miniTimer.Close();
        }
        catch
        {
        }

        trayMenu.Dispose();
        trayIcon.Dispose();
    }

    public void ShowAboutWindow()
    {
        var dialog = new AboutWindow(IsVisible ? this : null, scheduler.Settings, new Action(SaveSettings));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Opens a URL and shows the error text in a dialog if SiteLinks.OpenWebUrl reports failure.
    /// </summary>
    private void OpenBrowser(string url)
    {
        string error;
        if (!SiteLinks.OpenWebUrl(url, out error))
        {
            DialogHelper.ShowInputConfirm(IsVisible ? this : null, "브라우저 열기 실패: " + error, "연결 안내");
        }
    }

    /// <summary>
    /// Save errors are swallowed, so callers across this window can save at any point without
    /// handling exceptions.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            SettingsStore.Save(scheduler.Settings, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Queues NoteLauncher.ShowNote with the given path on the dispatcher.
    /// </summary>
    private void PostShowNote(string notePath)
    {
        var launcher = new NoteLauncher();
        launcher.notePath = notePath;
        Dispatcher.BeginInvoke(new Action(launcher.ShowNote), new object[0]);
    }

    /// <summary>
    /// Reloads the UI after settings change elsewhere and forces a sound-panel rebuild by emptying
    /// lastMiniKey.
    /// </summary>
    private void OnSettingsReloaded()
    {
        LoadSettingsToUi();
        lastMiniKey = string.Empty;
        RefreshClockDisplay(DateTime.Now);
    }

    private void RequestRouteSwitch(SplitMode route)
    {
        SwitchAudioRoute(route, false, true);
    }

    /// <summary>
    /// The Post methods below queue their action on the dispatcher instead of running it inside the
    /// caller.
    /// </summary>
    private void PostDeviceSetupDialog()
    {
        Dispatcher.BeginInvoke(new Action(RunDeviceSetupDialog), new object[0]);
    }

    private void PostShowAboutWindow()
    {
        Dispatcher.BeginInvoke(new Action(ShowAboutWindow), new object[0]);
    }

    /// <summary>
    /// Regular tick: advance the scheduler, refresh the view, then request a split-route refresh,
    /// which is skipped unless the mode is Split.
    /// </summary>
    private void OnClockTick(object sender, EventArgs e)
    {
        DateTime now = DateTime.Now;
        scheduler.AdvanceOneSecond(now, SaveSettings);
        RefreshMainView(now);
        QueueAudioRouteRefresh();
    }

    /// <summary>
    /// Polls for hotkey-config or device changes only when presets are shown and either window is
    /// visible. A change triggers RefreshAudioState.
    /// </summary>
    private void OnAudioPresetTimer(object sender, EventArgs e)
    {
        if (exiting || !scheduler.Settings.ShowSoundPresetsOnMiniTimer)
        {
            return;
        }

        if (!miniTimer.IsVisible && !IsVisible)
        {
            return;
        }

        bool configChanged = ConfigStore.HasConfigChanged();
        bool devicesChanged = AudioRouteResolver.HasDevicesChanged();
        if (configChanged || devicesChanged)
        {
            RefreshAudioState();
        }
    }

    /// <summary>
    /// Opens device setup with the password check, since later is false.
    /// </summary>
    private void RunDeviceSetupDialog()
    {
        ShowDeviceSetupDialog(false);
    }

    private void PostActivateTimerView()
    {
        Dispatcher.BeginInvoke(new Action(ActivateTimerView), new object[0]);
    }

    /// <summary>
    /// DelayedSelection carries the page index and host into the queued ApplyDelayAndRefresh.
    /// </summary>
    private void PostSelectPage(int pendingIndex)
    {
        var selection = new DelayedSelection();
        selection.pendingIndex = pendingIndex;
        selection.host = this;
        Dispatcher.BeginInvoke(new Action(selection.ApplyDelayAndRefresh), new object[0]);
    }

    private void PostToggleMiniWindow()
    {
        Dispatcher.BeginInvoke(new Action(ToggleMiniTimerWindow), new object[0]);
    }

    /// <summary>
    /// AudioRouteAction carries the route and host into the queued ApplyAudioRoute.
    /// </summary>
    private void PostSwitchRoute(SplitMode route)
    {
        var action = new AudioRouteAction();
        action.route = route;
        action.host = this;
        Dispatcher.BeginInvoke(new Action(action.ApplyAudioRoute), new object[0]);
    }

    private void PostToggleTrayOnAllTaskbars()
    {
        Dispatcher.BeginInvoke(new Action(ToggleTrayOnAllTaskbars), new object[0]);
    }

    private void PostActivateWindow()
    {
        Dispatcher.BeginInvoke(new Action(ActivateMainWindow), new object[0]);
    }
}
