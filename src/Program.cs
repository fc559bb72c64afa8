/*
 * Starts the application as a single running instance per profile scope and relays requests from
 * later launches to it. Run parses the arguments and handles the one-shot modes first: device hook
 * registration, startup cleanup, the smoke check and --audio-once. Otherwise it takes a named
 * mutex. A launch that does not get ownership writes its setup, audio-mode and quick-task requests
 * to files beside the settings file, then sets a named auto-reset event. The owning instance waits
 * on that event on the thread pool and posts showMainWindow to the dispatcher, which reads and
 * deletes those files. The owner builds the settings, scheduler, action executor and main window,
 * and runs WPF until an explicit shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// 단일 실행본 애플리케이션 라이프사이클 진입점이자 멀티 인스턴스 요청 중계기입니다.
/// </summary>
public static class Launcher
{
    /// <summary>
    /// Base name of the mutex. The first process to own it becomes the running instance.
    /// ScopeToProfile may add a profile suffix, so each profile has its own instance.
    /// </summary>
    private const string MutexName = @"Local\PureOff-SingleInstance-Mutex-v1";
    /// <summary>
    /// Base name of the auto-reset event that a later launch sets to wake the running instance. It
    /// is scoped the same way as the mutex, so the two names always pair up within one profile.
    /// </summary>
    private const string ActivateEventName = @"Local\PureOff-Activate-Event-v1";

    /// <summary>
    /// 현재 세션이 공유 중인 전용 프로필 키를 반영하여 워킹 디렉터리 독립형 뮤텍스 및 시그널 명칭을 생성합니다.
    /// </summary>
    private static string ScopeToProfile(string name)
    {
        // A null, empty or Default key (any casing) keeps the bare name. Any other key is appended
        // after a hyphen. For example, key Work turns the event name into the base name plus
        // -Work, so instances of different profiles never share a mutex or an event.
        string profileKey = NativeMethods.GetSessionProfileKey();
        // 기본 프로필에서는 Mutex/Event 이름을 분리하지 않는다.
        if (string.IsNullOrEmpty(profileKey) || profileKey.Equals("Default", StringComparison.OrdinalIgnoreCase))
            return name;
        return name + "-" + profileKey;
    }

    /// <summary>
    /// WPF needs its UI thread to be single-threaded apartment. Main only sets compatibility
    /// switches and then hands off to Run.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // A failure while setting a switch is swallowed, so startup still reaches Run with the
        // runtime defaults.
        try
        {
            // 모니터 배율이 바뀌어도
            // WPF가 실제 창 픽셀과 논리 좌표를 다시 계산할 수 있게 한다.
            AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
            // Setting each DoNot or Disable switch to false opts in to the behavior that switch
            // names, in the same way as the DPI switch above.
            AppContext.SetSwitch("Switch.System.Windows.DoNotUsePresentationDpiCapabilityTier2OrGreater", false);
            AppContext.SetSwitch("Switch.System.Windows.DoNotUsePresentationDpiCapabilityTier3OrGreater", false);
            AppContext.SetSwitch("Switch.System.Windows.Diagnostics.DisableDynamicLayout", false);
        }
        catch {}

        return Run(args);
    }

    /// <summary>
    /// NoInlining keeps Run as its own method instead of folding it into Main. As a result,
    /// compiling Main does not take in the WPF types that Run references.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int Run(string[] args)
    {
        ScheduleEntry pendingQuickTask = null; bool isStartupLaunch = false, smokeCheck = false, cleanTraces = false, setupDevices = false; List<string> apoDevices = null;
        SplitMode? audioModeOverride = null;
        bool audioOnce = false;
        // ParseArguments always assigns every flag. It returns a schedule entry only when
        // --quick-task was followed by an integer, and null otherwise.
        pendingQuickTask = ParseArguments(args, out isStartupLaunch, out smokeCheck, out cleanTraces, out setupDevices, out apoDevices, out audioModeOverride, out audioOnce);

        // Hook registration comes before every other mode and before the single-instance check. It
        // creates no window or mutex, and the exit code is 0 only when registration reports
        // success.
        if (apoDevices != null && apoDevices.Count > 0)
        {
            bool registered = EqualizerApoSetup.RegisterApoForDevicesElevated(apoDevices.ToArray());
            return registered ? 0 : 1;
        }

        // Cleanup and the smoke check also run before the mutex is taken, so they work even while
        // another instance is open.
        if (cleanTraces) { AutoStartManager.CleanupStartupArtifacts(); return 0; }
        if (smokeCheck) return RunSmokeCheck();

        // --audio-once takes effect only together with a parsed --audio-mode. Alone, it falls
        // through to a normal launch. The process applies the route without any window and returns
        // 0 only if the report says the route switched.
        if (audioOnce && audioModeOverride.HasValue)
        {
            // Settings are saved after ApplyRoute, so the file reflects the settings object as
            // ApplyRoute leaves it.
            AppSettings onceSettings = SettingsStore.Load(null); ReportEntry report = AudioRouteResolver.ApplyRoute(audioModeOverride.Value, onceSettings); SettingsStore.Save(onceSettings, null);
            return report.Switched ? 0 : 1;
        }

        string mutexName = ScopeToProfile(MutexName), eventName = ScopeToProfile(ActivateEventName);
        // The mutex is requested with initial ownership. createdNew is true only for the first
        // process in this scope, which keeps the mutex until the outer finally disposes it.
        bool createdNew = false; Mutex mutex = new Mutex(true, mutexName, out createdNew);
        try
        {
            // A later launch never starts WPF. It stores its requests for the owner and exits with
            // 0. Each pending file is overwritten, so if several launches arrive before the owner
            // reads them, only the last request of each kind survives.
            if (!createdNew)
            {
                // 기존 인스턴스가 처리할 요청을 파일로 남긴 뒤 활성화 신호를 보낸다.
                if (setupDevices) WritePendingSetup();
                if (audioModeOverride.HasValue) WritePendingAudioMode(audioModeOverride.Value);
                if (pendingQuickTask != null) WritePendingQuickTask(pendingQuickTask);
                // This is called before the event is set, so it happens before any activation the
                // owner performs in response to the signal.
                NativeMethods.AllowForegroundActivation();
                SignalExistingInstance(eventName); return 0;
            }
            // An auto-reset event clears itself after releasing one wait. The registration below
            // therefore fires once for each signal that gets delivered.
            EventWaitHandle activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
            // Stays null until the wait is registered, so the finally block knows whether there is
            // anything to unregister.
            RegisteredWaitHandle waitRegistration = null;
            try
            {
                // The device setup dialog is shown when --setup-devices or --setup-wizard asked
                // for it, or when NeedsDeviceRebind reports that the saved devices need binding
                // again.
                AppSettings settings = SettingsStore.Load(null); bool needsRebind = EqualizerApoSetup.NeedsDeviceRebind(settings), showDeviceSetup = setupDevices ? true : needsRebind;
                // The override is written into the settings before the save below, so it persists
                // and later drives the startup route switch.
                if (audioModeOverride.HasValue) settings.DesiredAudioRouteMode = audioModeOverride.Value;
                // The startup registration is brought in line with the saved preference on every
                // normal launch.
                AutoStartManager.SetStartupEnabled(settings.RunAtWindowsStartup);

                SchedulerEngine scheduler = new SchedulerEngine(settings);
                SystemActionExecutor actionRunner = new SystemActionExecutor(false);
                DateTime now = DateTime.Now;
                scheduler.MarkAppLaunch(now);
                bool runImmediately = false;
                // A quick task with the default condition and a total of zero or fewer seconds
                // runs right away instead of being scheduled. Any other quick task is added to the
                // scheduler now. The else belongs to the inner if, not to the null check.
                if (pendingQuickTask != null)
                    if (pendingQuickTask.Condition == default(Level) && pendingQuickTask.GetTotalSeconds() <= 0) runImmediately = true;
                    else scheduler.AddOrUpdate(pendingQuickTask, now);

                // One save covers the audio override and any quick task just added to the
                // scheduler.
                SettingsStore.Save(settings, null);

                // Only the first instance reaches this point, so at most one WPF Application
                // exists per profile scope.
                Application app = new Application();
                // 보조 창의 숨김/종료가 WPF 기본 OnMainWindowClose 정책을 트리거해
                // Application.Run이 종료되지 않도록, 실행 수명은 Main 스레드의 명시적 종료 절차에 맡긴다.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Global styles are applied before any window is constructed, so the windows are
                // built with them.
                ControlFactory.ApplyGlobalStyles(app);
                MainWindow mainWindow = new MainWindow(scheduler, actionRunner);
                app.MainWindow = mainWindow;

                // Runs on the dispatcher each time another launch signals the event. It is also
                // handed to the main window as ShowRequested. Reading a pending file deletes it,
                // so each request is handled once. The result is one of these: the setup dialog
                // alone, an audio switch alone, an audio switch followed by the quick task, the
                // quick task alone, or showing the timer view.
                Action showMainWindow = () =>
                {
                    bool pendingSetup = ConsumePendingSetup();
                    SplitMode? pendingAudioMode = ConsumePendingAudioMode();
                    ScheduleEntry queuedTask = ConsumePendingQuickTask();

                    // After the setup dialog, the method returns only when no audio mode or task
                    // is pending. In that case the timer view is not activated.
                    if (pendingSetup)
                    {
                        mainWindow.ShowDeviceSetupDialog(true);
                        if (!pendingAudioMode.HasValue && queuedTask == null) return;
                    }

                    // An audio request with no task switches the route and stops there. The third
                    // argument is true, as it is for any explicit mode request.
                    if (pendingAudioMode.HasValue && queuedTask == null)
                    {
                        mainWindow.SwitchAudioRoute(pendingAudioMode.Value, false, true);
                        return;
                    }

                    // When both an audio mode and a task are pending, the route is switched first
                    // and the task is handled next.
                    if (pendingAudioMode.HasValue)
                    {
                        mainWindow.SwitchAudioRoute(pendingAudioMode.Value, false, true);
                    }

                    if (queuedTask != null)
                    {
                        // The same immediate-run rule as at startup applies. The task executes
                        // without touching the scheduler or the saved settings.
                        if (queuedTask.Condition == default(Level) && queuedTask.GetTotalSeconds() <= 0)
                        {
                            actionRunner.Execute(queuedTask.Task, queuedTask.TaskParam, queuedTask.TaskArgs, scheduler.Settings, false);
                            return;
                        }

                        // A deferred task is scheduled, saved at once, and then OnMidnightTick is
                        // called so the window reflects the new entry.
                        scheduler.AddOrUpdate(queuedTask, DateTime.Now);
                        SettingsStore.Save(scheduler.Settings, null);
                        mainWindow.OnMidnightTick();

                        // Confirms the added task with its task and trigger labels. Clicking the
                        // toast calls ActivateMainWindow.
                        ToastWindow toast = new ToastWindow(
                            "PureOff 바로가기 예약 등록",
                            string.Format("{0} ({1}) 예약이 추가되었습니다.", ScheduleFormatter.GetTaskLabel(queuedTask.Task), ScheduleFormatter.GetTriggerLabel(queuedTask)),
                            scheduler.Settings.TranslucentToast,
                            mainWindow.ActivateMainWindow, // 알림 클릭 시 메인 창을 활성화한다.
                            6);
                        toast.Show();
                        return;
                    }

                    // Reached only when no pending file had content, for example when a plain
                    // second launch just wants the app brought forward.
                    mainWindow.ActivateTimerView();
                };

                mainWindow.ShowRequested = showMainWindow;
                // The timeout of -1 waits indefinitely, and executeOnlyOnce is false, so the
                // callback rearms after every signal. It runs on a pool thread, which is why it
                // only posts showMainWindow to the dispatcher that owns the windows.
                waitRegistration = ThreadPool.RegisterWaitForSingleObject(
                    activateEvent,
                    (state, isTimedOut) =>
                    {
                        // With an infinite timeout this should not trigger, but a timeout never
                        // calls showMainWindow.
                        if (isTimedOut) return;
                        app.Dispatcher.BeginInvoke(showMainWindow);
                    },
                    null, -1, false);

                // Immediate quick task at startup: the main window is never shown. The task runs
                // once the dispatcher is idle, and then the app exits.
                if (runImmediately && pendingQuickTask != null)
                {
                    // 즉시 실행 작업은 메인 창을 표시하지 않고 핸들만 만든 뒤 실행하고 종료한다.
                    WindowInteropHelper hiddenHelper = new WindowInteropHelper(mainWindow);
                    // EnsureHandle creates the native window without showing it.
                    hiddenHelper.EnsureHandle();
                    // ApplicationIdle work runs only after app.Run starts pumping and the queue
                    // has drained. ExitApplication follows Execute in the same callback.
                    app.Dispatcher.BeginInvoke(
                        DispatcherPriority.ApplicationIdle,
                        (Action)(() =>
                        {
                            actionRunner.Execute(pendingQuickTask.Task, pendingQuickTask.TaskParam, pendingQuickTask.TaskArgs, settings, false);
                            mainWindow.ExitApplication();
                        })
                    );
                }
                else
                {
                    // For example, a plain launch shows a window. A launch with --startup shows
                    // one only if ShowMainWindowAtStartup is set. An --audio-mode, --setup-devices
                    // or --setup-wizard request always keeps it hidden.
                    bool showAtStartup = !audioModeOverride.HasValue && !setupDevices && (!isStartupLaunch || settings.ShowMainWindowAtStartup);
                    if (showAtStartup)
                    {
                        // With this preference, the mini timer takes the place of the main window
                        // as the visible startup surface.
                        if (settings.UseTimerWindowAsDefault)
                        {
                            // 메인 창은 숨긴 채 핸들만 만들고 미니 타이머만 표시한다.
                            WindowInteropHelper timerHelper = new WindowInteropHelper(mainWindow);
                            timerHelper.EnsureHandle();
                            // Appearance is applied and the display is filled with the current
                            // time before the mini timer is shown, so it never appears unstyled or
                            // empty.
                            mainWindow.MiniTimer.ApplyAppearance();
                            mainWindow.MiniTimer.UpdateDisplay(DateTime.Now);
                            mainWindow.MiniTimer.ShowMiniTimer(true);
                        }
                        else
                        {
                            mainWindow.ActivateMainWindow();
                        }
                    }
                    else
                    {
                        // Even when nothing is shown, the main window still gets a native handle,
                        // as it does in every other branch.
                        WindowInteropHelper handleHelper = new WindowInteropHelper(mainWindow);
                        handleHelper.EnsureHandle();
                    }

                    // The setup dialog is deferred until the dispatcher is idle inside app.Run.
                    // Only when ShowDeviceSetupDialog returns false are the startup route and
                    // startup sound applied afterwards.
                    if (showDeviceSetup)
                    {
                        // 오디오 장치 설정 창을 먼저 띄우고, 설정 창이 false를 반환하면
                        // 시작 시 오디오 경로와 시작음을 적용한다.
                        app.Dispatcher.BeginInvoke(
                            DispatcherPriority.ApplicationIdle,
                            (Action)(() =>
                            {
                                // When ShowDeviceSetupDialog returns true, both the route switch
                                // and the startup sound are skipped for this launch.
                                if (!mainWindow.ShowDeviceSetupDialog(true))
                                {
                                    if (audioModeOverride.HasValue || settings.ApplyAudioRouteOnStartup)
                                        mainWindow.SwitchAudioRoute(settings.DesiredAudioRouteMode, false, audioModeOverride.HasValue);

                                    Action refreshAfterSound = () =>
                                    {
                                        // The callback posts the refresh through the dispatcher,
                                        // so RefreshAudioState runs on the UI thread whichever
                                        // thread RunStartupSound calls it from.
                                        app.Dispatcher.BeginInvoke(new Action(() => { mainWindow.RefreshAudioState(); }));
                                    };
                                    ConfigStore.RunStartupSound(settings, isStartupLaunch, refreshAfterSound);
                                }
                            })
                        );
                    }
                    else
                    {
                        // Without the setup dialog, the route switch and startup sound run now,
                        // before app.Run, with the same rules as the deferred path.
                        if (audioModeOverride.HasValue || settings.ApplyAudioRouteOnStartup)
                        {
                            bool explicitMode = audioModeOverride.HasValue;
                            mainWindow.SwitchAudioRoute(settings.DesiredAudioRouteMode, false, explicitMode);
                        }

                        Action refreshAudio = () =>
                        {
                            app.Dispatcher.BeginInvoke(new Action(() => { mainWindow.RefreshAudioState(); }));
                        };
                        ConfigStore.RunStartupSound(settings, isStartupLaunch, refreshAudio);
                    }
                }

                // Blocks until the main window calls for an explicit shutdown. The process then
                // returns 0.
                app.Run();
                return 0;
            }
            finally
            {
                // The wait is unregistered before the event is closed, so the callback cannot fire
                // against a closed handle. The ?. covers an exception thrown before registration.
                waitRegistration?.Unregister(null); activateEvent.Close();
            }
        }
        finally
        {
            // Disposes the mutex on every exit path of the instance check, including the early
            // return of a second launch.
            mutex?.Dispose();
        }
    }

    /// <summary>
    /// Flags are matched case-insensitively. A flag that takes a value consumes the next argument
    /// only if one exists. A value flag at the very end, or any unknown argument, is ignored.
    /// Numeric values that fail to parse are left to int.TryParse.
    /// </summary>
    private static ScheduleEntry ParseArguments(string[] args, out bool isStartupLaunch, out bool smokeCheck, out bool cleanTraces, out bool setupDevices, out List<string> apoDevices, out SplitMode? audioModeOverride, out bool audioOnce)
    {
        isStartupLaunch = false; smokeCheck = false; cleanTraces = false; setupDevices = false; apoDevices = null;
        audioModeOverride = null; audioOnce = false;
        // With no arguments every flag stays false and no quick task is returned.
        if (args == null || args.Length == 0) return null;

        // Every number defaults to 0. A quick task with no --cond, --h, --m or --s therefore has
        // the default condition and zero seconds, which makes it run immediately.
        bool hasQuickTask = false; int taskValue = 0, conditionValue = 0, hours = 0, minutes = 0, seconds = 0;
        string paramBase64 = string.Empty, argsBase64 = string.Empty;

        for (int i = 0; i < args.Length; i++)
        {
            // A null argument is compared as an empty string and matches no flag.
            string arg = args[i] ?? string.Empty;
            if (arg.Equals("--startup", StringComparison.OrdinalIgnoreCase)) isStartupLaunch = true;
            else if (arg.Equals("--smoke-check", StringComparison.OrdinalIgnoreCase)) smokeCheck = true;
            else if (arg.Equals("--clean-traces", StringComparison.OrdinalIgnoreCase)) cleanTraces = true;
            else if (arg.Equals("--setup-devices", StringComparison.OrdinalIgnoreCase) || arg.Equals("--setup-wizard", StringComparison.OrdinalIgnoreCase)) setupDevices = true;
            else if (arg.Equals("--apply-apo-hooks", StringComparison.OrdinalIgnoreCase))
            {
                // Collects every following argument up to the next one starting with --. For
                // example, --apply-apo-hooks A B --startup collects the normalized forms of A and
                // B, and --startup is still handled on the next iteration. Ids that normalize to
                // empty are dropped, and a repeated flag appends to the same list.
                if (apoDevices == null) apoDevices = new List<string>();
                while (i + 1 < args.Length && !(args[i + 1] ?? string.Empty).StartsWith("--", StringComparison.Ordinal))
                {
                    string deviceId = AudioRouteResolver.NormalizeDeviceId(args[++i]); if (!string.IsNullOrEmpty(deviceId)) apoDevices.Add(deviceId);
                }
            }
            else if (arg.Equals("--audio-once", StringComparison.OrdinalIgnoreCase)) audioOnce = true;
            else if (arg.Equals("--audio-mode", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // The value is consumed even when it does not parse. In that case the override
                // keeps its previous value.
                SplitMode mode; if (TryParseAudioMode(args[++i], out mode)) audioModeOverride = mode;
            }
            else if (arg.Equals("--quick-task", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // Only an integer value marks a quick task as present. Range checks against the
                // task enum happen after the loop.
                if (int.TryParse(args[++i], out taskValue)) hasQuickTask = true;
            }
            else if (arg.Equals("--cond", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) int.TryParse(args[++i], out conditionValue);
            else if (arg.Equals("--h", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) int.TryParse(args[++i], out hours);
            else if (arg.Equals("--m", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) int.TryParse(args[++i], out minutes);
            else if (arg.Equals("--s", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) int.TryParse(args[++i], out seconds);
            else if (arg.Equals("--param64", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) paramBase64 = args[++i] ?? string.Empty;
            else if (arg.Equals("--args64", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) argsBase64 = args[++i] ?? string.Empty;
        }

        // Condition, time and payload flags are ignored unless a quick task was given.
        if (!hasQuickTask) return null;
        ScheduleEntry entry = new ScheduleEntry();
        // Values outside the enums are not cast. The entry keeps its default task or condition
        // instead.
        if (Enum.IsDefined(typeof(PowerAction), taskValue)) entry.Task = (PowerAction)taskValue;
        if (Enum.IsDefined(typeof(Level), conditionValue)) entry.Condition = (Level)conditionValue;
        // A one-time repeat is forced regardless of the other flags.
        entry.Repeat = Phase.Initial; // 단축 바로가기는 항상 한 번만 실행한다.
        // Negative values are clamped to 0, and nothing else is normalized here. For example, --h
        // -3 --m 90 gives Hours 0 and Minutes 90.
        entry.Hours = Math.Max(0, hours); entry.Minutes = Math.Max(0, minutes); entry.Seconds = Math.Max(0, seconds);
        // The payloads arrive as Base64 of UTF-8 text. A missing or malformed payload becomes an
        // empty string.
        entry.TaskParam = DecodeBase64(paramBase64); entry.TaskArgs = DecodeBase64(argsBase64);
        return entry;
    }

    private static string DecodeBase64(string value)
    {
        // Null or empty input, and input that is not valid Base64, both yield an empty string
        // instead of an exception.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        try
        {
            byte[] bytes = Convert.FromBase64String(value);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return string.Empty; }
    }

    private static bool TryParseAudioMode(string value, out SplitMode mode)
    {
        // The out value is Split even on failure, so callers must check the return value. Input is
        // trimmed and compared case-insensitively. For example, " Headset " maps to Join, and "8"
        // maps to Merge.
        mode = SplitMode.Split;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string text = value.Trim();
        if (text.Equals("split", StringComparison.OrdinalIgnoreCase) || text.Equals("6", StringComparison.OrdinalIgnoreCase) || text.Equals("default", StringComparison.OrdinalIgnoreCase)) { mode = SplitMode.Split; return true; }
        if (text.Equals("headset", StringComparison.OrdinalIgnoreCase) || text.Equals("7", StringComparison.OrdinalIgnoreCase)) { mode = SplitMode.Join; return true; }
        if (text.Equals("speaker", StringComparison.OrdinalIgnoreCase) || text.Equals("speakers", StringComparison.OrdinalIgnoreCase) || text.Equals("mr4", StringComparison.OrdinalIgnoreCase) || text.Equals("8", StringComparison.OrdinalIgnoreCase)) { mode = SplitMode.Merge; return true; }
        return false;
    }

    private static string GetPendingSetupPath()
    {
        // Pending request files live in the settings directory, which is created on demand. Temp
        // is used only when there is no directory at all.
        string dir = Path.GetDirectoryName(SettingsStore.GetSettingsPath());
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return Path.Combine(dir ?? Path.GetTempPath(), "pending_setup_devices.txt");
    }

    private static void WritePendingSetup()
    {
        // Only the presence of the file matters; its content is not read. Write errors are
        // swallowed, so the caller still signals the running instance.
        try { File.WriteAllText(GetPendingSetupPath(), "1", System.Text.Encoding.UTF8); }
        catch { }
    }

    private static bool ConsumePendingSetup()
    {
        try
        {
            // Deleting the file means each setup request opens the dialog only once. Any I/O error
            // counts as no request.
            string path = GetPendingSetupPath();
            if (!File.Exists(path)) return false;
            File.Delete(path); return true;
        }
        catch { return false; }
    }

    private static string GetPendingAudioModePath()
    {
        string dir = Path.GetDirectoryName(SettingsStore.GetSettingsPath());
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return Path.Combine(dir ?? Path.GetTempPath(), "pending_audio_mode.txt");
    }

    private static void WritePendingAudioMode(SplitMode mode)
    {
        // The mode is stored as its integer value, which is what ConsumePendingAudioMode parses
        // back.
        try { File.WriteAllText(GetPendingAudioModePath(), ((int)mode).ToString(), System.Text.Encoding.UTF8); }
        catch { }
    }

    private static SplitMode? ConsumePendingAudioMode()
    {
        try
        {
            string path = GetPendingAudioModePath();
            if (!File.Exists(path)) return null;
            // The file is deleted before its content is checked, so unreadable or out-of-range
            // content is discarded rather than retried. That case returns null.
            string text = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim();
            File.Delete(path);
            if (int.TryParse(text, out int value) && Enum.IsDefined(typeof(SplitMode), value)) return (SplitMode)value;
        }
        catch { }
        return null;
    }

    private static string GetPendingQuickTaskPath()
    {
        string dir = Path.GetDirectoryName(SettingsStore.GetSettingsPath());
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return Path.Combine(dir ?? Path.GetTempPath(), "pending_quick_task.json");
    }

    private static void WritePendingQuickTask(ScheduleEntry entry)
    {
        try
        {
            string path = GetPendingQuickTaskPath();
            // The entry is serialized as JSON with the same contract type that
            // ConsumePendingQuickTask uses to read it. The file is overwritten on each write.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ScheduleEntry));
            using (MemoryStream stream = new MemoryStream()) { serializer.WriteObject(stream, entry); File.WriteAllBytes(path, stream.ToArray()); }
        }
        catch { }
    }

    private static ScheduleEntry ConsumePendingQuickTask()
    {
        try
        {
            string path = GetPendingQuickTaskPath();
            if (!File.Exists(path)) return null;
            // The file is removed before deserializing, so a payload that fails to deserialize is
            // lost and the method returns null.
            byte[] bytes = File.ReadAllBytes(path); File.Delete(path);
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ScheduleEntry));
            using (MemoryStream stream = new MemoryStream(bytes)) return serializer.ReadObject(stream) as ScheduleEntry;
        }
        catch { return null; }
    }

    private static void SignalExistingInstance(string eventName)
    {
        // OpenExisting throws if the owner has not created its event yet, for example just after
        // it took the mutex. A failed open or Set falls back to ActivateExistingWindow.
        bool signaled = false;
        try { using (EventWaitHandle handle = EventWaitHandle.OpenExisting(eventName)) { signaled = handle.Set(); } }
        catch { }
        if (!signaled) NativeMethods.ActivateExistingWindow();
    }

    private static int RunSmokeCheck()
    {
        // A uniquely named temp file serves as the settings path, so the check never reads or
        // writes the real settings. The finally clears the override and deletes the file. The exit
        // code is 0 when everything passes, 3 when a timer check fails, and 2 when setup throws.
        string settingsPath = Path.Combine(Path.GetTempPath(), "PureOff_smoke_" + Guid.NewGuid().ToString("N") + ".json");
        SettingsStore.SettingsPathOverride = settingsPath;
        try
        {
            // The seed places the saved main window position far outside the screen. The first
            // stage checks that the window was recovered to a valid on-screen position.
            File.WriteAllText(settingsPath, "{\"HasSavedMainPos\":true,\"MainLeft\":-25600,\"MainTop\":-25600,\"UseGlobalHotKey\":false}", System.Text.Encoding.UTF8);
            AppSettings settings = SettingsStore.Load(settingsPath);
            // Hotkeys and the startup route switch are turned off so the check does not register
            // global hotkeys or change audio output.
            settings.UseGlobalHotKey = false; settings.UseAudioRouteHotKeys = false;
            settings.ApplyAudioRouteOnStartup = false;
            SchedulerEngine scheduler = new SchedulerEngine(settings); SystemActionExecutor actionRunner = new SystemActionExecutor(true);
            Application app = new Application();
            // 스모크 검사는 타이머에서 명시적으로 종료하므로
            // 그때까지 WPF 런타임을 유지한다.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ControlFactory.ApplyGlobalStyles(app);
            MainWindow mainWindow = new MainWindow(scheduler, actionRunner);
            // The main and mini timer windows are kept transparent and unactivated, so the checks
            // run without visible windows taking focus.
            mainWindow.ShowActivated = false; mainWindow.Opacity = 0;
            mainWindow.MiniTimer.IsSuppressed = true; mainWindow.MiniTimer.ShowActivated = false; mainWindow.MiniTimer.Opacity = 0;
            mainWindow.WindowStartupLocation = WindowStartupLocation.Manual; mainWindow.Left = -25600; mainWindow.Top = -25600;
            Exception failure = null;
            int tickCount = 0;
            // The timer drives exactly two ticks, 140 ms apart. The first runs stages one and two.
            // The second stops the timer and runs every remaining check, then always exits.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(140);
            timer.Tick += (sender, args) => {
                tickCount++;
                if (tickCount == 1) {
                    try
                    {
                        mainWindow.UpdateLayout();
                        if (!AppSettings.IsValidPosition(mainWindow.Left, mainWindow.Top) || !ControlFactory.IsWindowOnScreen(mainWindow))
                            throw new InvalidOperationException(string.Format(
                                "1단계 오프스크린 복구 실패: Left={0}, Top={1}", mainWindow.Left, mainWindow.Top));
                        // The window is parked off-screen again on purpose. The saved settings
                        // must not take on those coordinates, and ActivateMainWindow must bring
                        // the window back, which the third stage checks on the next tick.
                        mainWindow.Left = -25600; mainWindow.Top = -25600;
                        if (!AppSettings.IsValidPosition(settings.MainLeft, settings.MainTop))
                            throw new InvalidOperationException(string.Format(
                                "2단계 최소화 주차 좌표 오염 차단 실패: Saved=({0},{1})",
                                settings.MainLeft, settings.MainTop));
                        mainWindow.ActivateMainWindow();
                    }
                    catch (Exception ex) { failure = ex; timer.Stop(); mainWindow.ExitApplication(); }
                    return;
                }
                timer.Stop();
                try
                {
                    mainWindow.UpdateLayout();
                    if (!AppSettings.IsValidPosition(mainWindow.Left, mainWindow.Top) || !ControlFactory.IsWindowOnScreen(mainWindow))
                        throw new InvalidOperationException(string.Format(
                            "3단계 재활성화 복구 실패: Left={0}, Top={1}", mainWindow.Left, mainWindow.Top));
                    // 물리 서체 회귀 검증: WPF Font 적용 이름이 아니라
                    // 실제 GlyphTypeface 파일/버전을 확인해 구버전 서체가 잡히지 않았는지 검사한다.
                    var spRegular = new System.Windows.Media.Typeface(
                        ControlFactory.BodyFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    GlyphTypeface spGlyphTypeface;
                    // The regular body font must resolve to a real glyph typeface with no style
                    // simulation.
                    if (!spRegular.TryGetGlyphTypeface(out spGlyphTypeface) || spGlyphTypeface == null)
                        throw new InvalidOperationException("내장 나눔스퀘어 네오 CT Regular WPF 글리프 서체를 초기화하지 못했습니다.");
                    if (spGlyphTypeface.StyleSimulations != StyleSimulations.None)
                        throw new InvalidOperationException("나눔스퀘어 네오 CT Regular에 불필요한 스타일 합성이 감지되었습니다.");
                    var spBold = new System.Windows.Media.Typeface(
                        ControlFactory.BodyFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
                    GlyphTypeface spGlyphTypefaceBold;
                    if (!spBold.TryGetGlyphTypeface(out spGlyphTypefaceBold) || spGlyphTypefaceBold == null)
                        throw new InvalidOperationException("내장 나눔스퀘어 네오 CT Bold WPF 글리프 서체를 초기화하지 못했습니다.");
                    // SemiBold weight는 강조에 사용하고, 합성(StyleSimulations)은 금지한다.
                    // Bold 파일이 빌드/패치에서 누락된 상태로 SemiBold가 estimated bold로
                    // 동작했는지 직접 물리 서체 여부를 검증한다.
                    if (spGlyphTypefaceBold.StyleSimulations != StyleSimulations.None)
                        throw new InvalidOperationException("나눔스퀘어 네오 CT SemiBold/Bold가 정품 Bold 파일 대신 가짜 합성 볼드로 매칭되었습니다.");
                    string spVersion = string.Empty;
                    // Only the first version string is inspected. It must mention ClearType, and
                    // the face must have at least 12000 glyphs, for the font to count as the
                    // expected build.
                    foreach (string spValue in spGlyphTypeface.VersionStrings.Values)
                    {
                        spVersion = spValue ?? string.Empty;
                        break;
                    }
                    if (spVersion.IndexOf("ClearType", StringComparison.OrdinalIgnoreCase) < 0 || spGlyphTypeface.GlyphCount < 12000)
                        throw new InvalidOperationException("구형 나눔스퀘어 네오 또는 잘못된 대체 서체가 로드되었습니다: " + spVersion);
                    // 메인 창은 ClearType 힌트가 켜져 있어야 한다.
                    if (RenderOptions.GetClearTypeHint(mainWindow) != ClearTypeHint.Enabled)
                        throw new InvalidOperationException("메인 창에 ClearTypeHint.Enabled가 활성화되지 않았습니다.");
                    // The tray menu uses GDI fonts at 9.25 points. The bold one must actually
                    // report Bold. Both fonts are disposed after the check.
                    using (var spGdiRegular = ControlFactory.CreateFont(9.25f, System.Drawing.FontStyle.Regular))
                    using (var spGdiBold = ControlFactory.CreateFont(9.25f, System.Drawing.FontStyle.Bold))
                    {
                        if (spGdiRegular == null || string.IsNullOrEmpty(spGdiRegular.Name)
                            || spGdiBold == null || !spGdiBold.Bold)
                            throw new InvalidOperationException(
                                "트레이 메뉴용 나눔스퀘어 네오 CT GDI Regular/Bold 서체를 초기화하지 못했습니다.");
                    }
                    DateTime now = DateTime.Now;
                    // Two identical entries are added separately. The second one is disabled until
                    // its next trigger time and the weekly one indefinitely, which leaves only the
                    // first one active.
                    ScheduleEntry firstEntry = new ScheduleEntry { Task = PowerAction.Shutdown, Condition = Level.Medium, Repeat = Phase.Middle, Hours = 2, Minutes = 0, Seconds = 0 };
                    ScheduleEntry secondEntry = new ScheduleEntry { Task = PowerAction.Shutdown, Condition = Level.Medium, Repeat = Phase.Middle, Hours = 2, Minutes = 0, Seconds = 0 };
                    ScheduleEntry weeklyEntry = new ScheduleEntry { Task = PowerAction.Sleep, Condition = Level.Medium, Repeat = Phase.Final, WeeklyDaysMask = 62, Hours = 23, Minutes = 30, Seconds = 0 };
                    scheduler.AddOrUpdate(firstEntry, now); scheduler.AddOrUpdate(secondEntry, now); scheduler.AddOrUpdate(weeklyEntry, now);
                    // 두 번째 예약은 다음 실행 시각까지, 세 번째 예약은 무기한 비활성화한다.
                    scheduler.RepeatAutoEnable(secondEntry.Id, scheduler.GetNextTriggerTime(secondEntry, now), now);
                    scheduler.RepeatAutoEnable(weeklyEntry.Id, null, now);
                    // With one active entry left, the refresh must show the mini timer
                    // automatically.
                    mainWindow.OnMidnightTick();
                    if (!mainWindow.MiniTimer.IsVisible)
                        throw new InvalidOperationException(
                            "활성화된 예약이 있을 때 미니 타이머가 자동으로 표시되지 않았습니다.");
                    // 환경 변수로 지정한 폴더가 있으면 각 페이지를 PNG로 남겨
                    // 회귀를 시각적으로 판정할 수 있도록 한다.
                    string screenshotDir = Environment.GetEnvironmentVariable("PUREOFF_SMOKE_SCREENSHOT_DIR");
                    // Each of the five pages is selected and laid out. Pages 1, 3 and 4 are saved
                    // as images only when the environment folder exists.
                    for (int page = 0; page < 5; page++)
                    {
                        mainWindow.SelectPage(page, false);
                        mainWindow.UpdateLayout();
                        if (!string.IsNullOrWhiteSpace(screenshotDir) && Directory.Exists(screenshotDir))
                        {
                            if (page == 1)
                                Launcher.SaveSnapshot(mainWindow.Content as FrameworkElement,
                                    Path.Combine(screenshotDir, "schedule_list_smoke.png"));
                            else if (page == 3)
                                Launcher.SaveSnapshot(mainWindow.Content as FrameworkElement,
                                    Path.Combine(screenshotDir, "options_smoke.png"));
                            else if (page == 4)
                                Launcher.SaveSnapshot(mainWindow.Content as FrameworkElement,
                                    Path.Combine(screenshotDir, "window_options_smoke.png"));
                        }
                    }
                    mainWindow.SelectPage(0, false);
                    mainWindow.UpdateLayout();
                    // Disabling the last active entry must hide the automatically shown mini
                    // timer. Re-enabling it directly must show the timer again after the next
                    // refresh.
                    scheduler.RepeatAutoEnable(firstEntry.Id, null, now);
                    mainWindow.OnMidnightTick();
                    if (mainWindow.MiniTimer.IsVisible)
                        throw new InvalidOperationException(
                            "활성 예약이 0건이 되었을 때 자동 표시 미니 타이머가 닫히지 않았습니다.");
                    firstEntry.Enabled = true;
                    mainWindow.OnMidnightTick();
                    if (!mainWindow.MiniTimer.IsVisible)
                        throw new InvalidOperationException(
                            "예약 재활성화 후 미니 타이머가 다시 자동으로 표시되지 않았습니다.");

                    // 보조 창과 컨텍스트 메뉴는 투명하게 띄워 렌더 트리만 검증한다.
                    ScheduleReenableDialog reenableDialog = new ScheduleReenableDialog(null, scheduler, firstEntry, false);
                    reenableDialog.ShowActivated = false; reenableDialog.Opacity = 0;
                    reenableDialog.Show(); reenableDialog.UpdateLayout();
                    if (!string.IsNullOrWhiteSpace(screenshotDir) && Directory.Exists(screenshotDir))
                        Launcher.SaveSnapshot(reenableDialog.Content as FrameworkElement, Path.Combine(screenshotDir, "disable_dialog_smoke.png"));
                    reenableDialog.Close();
                    SpeakerSelectionDialog speakerDialog = new SpeakerSelectionDialog(null, settings, true);
                    speakerDialog.ShowActivated = false; speakerDialog.Opacity = 0;
                    speakerDialog.Show(); speakerDialog.UpdateLayout();
                    if (!string.IsNullOrWhiteSpace(screenshotDir) && Directory.Exists(screenshotDir))
                        Launcher.SaveSnapshot(speakerDialog.Content as FrameworkElement, Path.Combine(screenshotDir, "audio_device_setup_smoke.png"));
                    speakerDialog.Close();

                    mainWindow.MiniTimer.ApplyAppearance();
                    mainWindow.MiniTimer.UpdateDisplay(DateTime.Now);
                    mainWindow.MiniTimer.UpdateLayout();
                    mainWindow.MiniTimer.RefreshContextMenu();
                    System.Windows.Controls.ContextMenu contextMenu = mainWindow.MiniTimer.BodyMenu;
                    // The rebuilt mini timer menu must have at least four items. It is opened and
                    // closed once while transparent so its visual tree is built, and then its
                    // opacity is restored.
                    if (contextMenu == null || contextMenu.Items.Count < 4)
                        throw new InvalidOperationException("미니 타이머 컨텍스트 메뉴 항목이 정상 구성되지 않았습니다.");
                    contextMenu.Opacity = 0; contextMenu.PlacementTarget = mainWindow.MiniTimer.Content as System.Windows.UIElement;
                    contextMenu.IsOpen = true; contextMenu.UpdateLayout(); contextMenu.IsOpen = false; contextMenu.Opacity = 1;
                    // The shortcut popup is exercised with audio route hotkeys turned on, and the
                    // previous value is restored afterwards. StopWatching must leave the popup
                    // hidden.
                    bool previousHotKeys = settings.UseAudioRouteHotKeys;
                    settings.UseAudioRouteHotKeys = true;
                    mainWindow.MiniTimer.Popup.TryRenderHints();
                    mainWindow.MiniTimer.Popup.SuppressFadeIn = true;
                    mainWindow.MiniTimer.ShowPopup(true);
                    mainWindow.MiniTimer.Popup.UpdateLayout();
                    if (!mainWindow.MiniTimer.Popup.IsVisible)
                        throw new InvalidOperationException("미니 타이머 마우스 오버 단축키 목록 팝업이 표시되지 않았습니다.");
                    if (!string.IsNullOrWhiteSpace(screenshotDir) && Directory.Exists(screenshotDir))
                        Launcher.SaveSnapshot(mainWindow.MiniTimer.Popup.Content as FrameworkElement, Path.Combine(screenshotDir, "mini_hover_shortcuts_smoke.png"));
                    mainWindow.MiniTimer.StopWatching();
                    settings.UseAudioRouteHotKeys = previousHotKeys;
                    if (mainWindow.MiniTimer.Popup.IsVisible)
                        throw new InvalidOperationException(
                            "미니 타이머 마우스 오버 팝업 닫기 후에도 창이 남아 있습니다.");
                    if (!string.IsNullOrWhiteSpace(screenshotDir) && Directory.Exists(screenshotDir))
                        Launcher.SaveSnapshot(mainWindow.MiniTimer.Content as FrameworkElement,
                            Path.Combine(screenshotDir, "mini_timer_smoke.png"));
                    System.Collections.Generic.List<LayoutInfo> workAreas = NativeMethods.GetMonitorWorkAreas();
                    IntPtr mainHandle = new WindowInteropHelper(mainWindow).Handle;
                    if (mainHandle != System.IntPtr.Zero && workAreas != null && workAreas.Count > 0)
                    {
                        // The main window visits every work area of at least 320 by 240, in two
                        // passes. For example, a 1920 by 1040 area at the origin targets X 120 and
                        // Y 260. After snapping, X must stay within 20 pixels, the logical size
                        // must stay 920 by 724 within 2, and the window must remain on screen.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            for (int index = 0; index < workAreas.Count; index++)
                            {
                                LayoutInfo area = workAreas[index];
                                int areaWidth = area.WorkRight - area.WorkLeft;
                                int areaHeight = area.WorkBottom - area.WorkTop;
                                if (areaWidth < 320 || areaHeight < 240) continue;
                                int targetX = area.WorkLeft + System.Math.Min(120, System.Math.Max(32, areaWidth / 10));
                                int targetY = area.WorkTop + System.Math.Min(380, System.Math.Max(32, areaHeight / 4));
                                NativeMethods.MoveWindowTo(mainHandle, targetX, targetY);
                                ControlFactory.SnapToWorkArea(mainWindow, 14.0);
                                mainWindow.UpdateLayout();
                                int actualX;
                                int actualY;
                                int actualWidth;
                                int actualHeight;
                                if (!NativeMethods.TryGetPhysicalWindowRect(mainHandle, out actualX, out actualY, out actualWidth, out actualHeight))
                                    throw new InvalidOperationException("다중 모니터 이동 후 메인 창 물리 좌표를 조회하지 못했습니다.");
                                if (System.Math.Abs(actualX - targetX) > 20)
                                    throw new InvalidOperationException(string.Format(
                                        "다중 모니터 이동 중 X 좌표 강제 납치 발생: 요청={0}, 실제={1}", targetX, actualX));
                                if (System.Math.Abs(mainWindow.ActualWidth - 920.0) > 2.0 || System.Math.Abs(mainWindow.ActualHeight - 724.0) > 2.0)
                                    throw new InvalidOperationException(string.Format(
                                        "다중 모니터 배율 전환 후 논리 창 크기 왜곡 발생: {0:F1}x{1:F1}",
                                        mainWindow.ActualWidth, mainWindow.ActualHeight));
                                if (!ControlFactory.IsWindowOnScreen(mainWindow))
                                    throw new InvalidOperationException(string.Format(
                                        "다중 모니터 이동 후 가시성 판정 실패: ({0},{1} {2}x{3})", actualX, actualY, actualWidth, actualHeight));
                            }
                        }
                        mainWindow.MiniTimer.ShowActivated = false;
                        mainWindow.MiniTimer.Opacity = 0;
                        mainWindow.MiniTimer.ShowMiniTimer(true);
                        IntPtr panelHandle = new WindowInteropHelper(mainWindow.MiniTimer).Handle;
                        if (panelHandle != System.IntPtr.Zero)
                        {
                            // The mini timer is moved near the top left of each work area at least
                            // 320 wide and snapped. A snapped X more than 4 pixels from the
                            // request fails the check, but a failed rect query does not.
                            for (int panelIndex = 0; panelIndex < workAreas.Count; panelIndex++)
                            {
                                LayoutInfo panelArea = workAreas[panelIndex];
                                if (panelArea.WorkRight - panelArea.WorkLeft < 320) continue;
                                int panelX = panelArea.WorkLeft + 64;
                                int panelY = panelArea.WorkTop + 6;
                                NativeMethods.MoveWindowTo(panelHandle, panelX, panelY);
                                ControlFactory.SnapToWorkArea(mainWindow.MiniTimer, 14.0);
                                int siX;
                                int siY;
                                int siW;
                                int siH;
                                // 스냅이 요청 X에서 4px 넘게 이탈했을 때만 실패로 본다.
                                if (NativeMethods.TryGetPhysicalWindowRect(panelHandle, out siX, out siY, out siW, out siH)
                                    && System.Math.Abs(siX - panelX) > 4)
                                {
                                    mainWindow.MiniTimer.Hide();
                                    throw new InvalidOperationException(string.Format(
                                        "미니 타이머 보조 모니터 스냅 중 X 좌표 이탈 발생: 요청={0}, 실제={1}", panelX, siX));
                                }
                            }
                        }
                        mainWindow.MiniTimer.Hide();
                    }
                    // The reminder is created for 60 seconds ahead, shown transparently and pinned
                    // topmost. Its position must be valid, and it is dismissed on both the pass
                    // and the fail path.
                    ScheduleEntry reminderEntry = new ScheduleEntry { Task = PowerAction.Shutdown, Condition = Level.Medium, Repeat = Phase.Middle };
                    ReminderWindow reminder = new ReminderWindow(scheduler, reminderEntry, 60L, DateTime.Now.AddSeconds(60), true, null)
                    { ShowActivated = false, Opacity = 0 };
                    reminder.Show(); reminder.UpdateLayout(); reminder.ReassertTopmost(true);
                    if (!AppSettings.IsValidPosition(reminder.Left, reminder.Top))
                    { reminder.Dismiss(); throw new InvalidOperationException(string.Format(
                        "1분 전 최상위 오버레이 알림 창 배치 좌표 비정상: Left={0}, Top={1}",
                        reminder.Left, reminder.Top)); }
                    reminder.Dismiss();
                    // The about window must lay out to at least 400 by 240. It is closed before
                    // any exception is thrown.
                    AboutWindow about = new AboutWindow(null, settings, null);
                    about.ShowActivated = false; about.Opacity = 0; about.Show(); about.UpdateLayout();
                    if (about.ActualWidth < 400 || about.ActualHeight < 240)
                    { about.Close(); throw new InvalidOperationException(string.Format(
                        "공식 배포·후원 안내 대화상자 크기 비정상: {0:F1}x{1:F1}",
                        about.ActualWidth, about.ActualHeight)); }
                    about.Close();
                }
                catch (Exception ex) { failure = ex; }
                finally { mainWindow.ExitApplication(); }
            };
            // The timer starts before app.Run but ticks only once the dispatcher is pumping, after
            // ActivateMainWindow has been requested.
            timer.Start();
            mainWindow.ActivateMainWindow();
            app.Run();
            // A failure captured inside a tick is reported on standard error and returns 3,
            // separate from the 2 used for setup exceptions.
            if (failure != null) { Console.Error.WriteLine("SMOKE_CHECK_FAILED: " + failure); return 3; }
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("SMOKE_CHECK_FAILED: " + ex); return 2; }
        finally { SettingsStore.SettingsPathOverride = null; try { if (File.Exists(settingsPath)) File.Delete(settingsPath); } catch { } }
    }

    /// <summary>
    /// 요소의 실제 시각 산출물을 96 DPI PNG로 저장한다.
    /// </summary>
    private static void SaveSnapshot(System.Windows.FrameworkElement element, string path)
    {
        // An element with no size yet, for example one never laid out, is skipped rather than
        // rendered.
        if (element == null) return;
        // The size is rounded up so no partial pixel is cut off. For example, 919.2 becomes 920.
        // At 96 DPI, pixels match logical units one to one.
        int width = (int)Math.Ceiling(element.ActualWidth);
        int height = (int)Math.Ceiling(element.ActualHeight);
        if (width <= 0 || height <= 0) return;
        System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);
        System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // FileMode.Create overwrites any earlier image at the same path.
        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write)) encoder.Save(stream);
    }
}
