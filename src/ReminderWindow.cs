/*
 * Shows a borderless, always-on-top countdown window that warns before a scheduled task runs and
 * lets the user extend it by 10 or 30 minutes, cancel it, or just close the notice. The
 * constructor builds the whole visual tree in code and wires a 250 ms DispatcherTimer. Once the
 * native window exists, HandleSourceInitialized hooks WndProc and registers the global hotkeys.
 * HandleLoaded then positions the window, animates it in and starts the timer. Buttons, hotkeys
 * and number keys all go through RequestAction and then CompleteAction, which closes the window
 * before passing a Direction to the caller's callback. The closing and promptOpen flags are shared
 * by the timer, the hotkey hook and the topmost logic, and they gate all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>
/// Owns its own hotkey registrations and window hook, and releases them both on Dismiss and on
/// Closed, so whichever path ends the window leaves nothing registered.
/// </summary>
public class ReminderWindow : Window
{
    private readonly SchedulerEngine engine;
    /// <summary>
    /// Holds the result of scheduleEntry.Clone(), or a new empty ScheduleEntry when none was given,
    /// so it is non-null for the window's lifetime.
    /// </summary>
    private readonly ScheduleEntry entry;
    private readonly Boolean isPreview;
    private readonly Action<Direction> onAction;
    /// <summary>
    /// Captured once in the constructor from the foreground state at creation time. It later
    /// decides focus activation and which monitor area PositionWindow uses.
    /// </summary>
    private readonly ResultKind detectionResult;
    private readonly FixedDigitTextBlock secondsText;
    private readonly TextBlock taskText;
    private readonly TextBlock dueTimeText;
    private readonly TextBlock hintText;
    /// <summary>
    /// Scales the progress bar horizontally from its left edge. ScaleX is the remaining fraction of
    /// a 60-second span.
    /// </summary>
    private readonly ScaleTransform progressScale;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    /// <summary>
    /// Stays null until SourceInitialized. Every native call checks both this field and its Handle
    /// first.
    /// </summary>
    private System.Windows.Interop.HwndSource hwndSource;
    /// <summary>
    /// Makes RegisterHotKeys and UnregisterHotKeys idempotent, so the several teardown paths can
    /// each call UnregisterHotKeys safely.
    /// </summary>
    private Boolean hotKeysRegistered;
    /// <summary>
    /// True while the modal password prompt is showing. It suspends topmost reassertion and hotkey
    /// handling so the dialog is not covered or re-entered.
    /// </summary>
    private Boolean promptOpen;
    /// <summary>
    /// Set by HandleClosed, CompleteAction and Dismiss. Once true, timer ticks, hotkeys and further
    /// actions are ignored.
    /// </summary>
    private Boolean closing;
    /// <summary>
    /// Counts down only in preview mode, where no real schedule is consulted.
    /// </summary>
    private Int32 previewSecondsLeft;
    private static readonly SolidColorBrush WindowBackgroundBrush = ControlFactory.CreateBrush(17, 20, 28);
    private static readonly SolidColorBrush PanelBackgroundBrush = ControlFactory.CreateBrush(25, 30, 42);
    private static readonly SolidColorBrush FrameBorderBrush = ControlFactory.CreateBrush(44, 53, 72);
    private static readonly SolidColorBrush TrackBrush = ControlFactory.CreateBrush(36, 43, 58);
    private static readonly SolidColorBrush AccentBrush = ControlFactory.CreateBrush(37, 99, 235);
    private static readonly SolidColorBrush AccentHoverBrush = ControlFactory.CreateBrush(29, 78, 216);
    private static readonly SolidColorBrush AccentPressedBrush = ControlFactory.CreateBrush(30, 64, 175);
    private static readonly SolidColorBrush SecondaryBrush = ControlFactory.CreateBrush(30, 37, 52);
    private static readonly SolidColorBrush SecondaryHoverBrush = ControlFactory.CreateBrush(40, 49, 68);
    private static readonly SolidColorBrush SecondaryPressedBrush = ControlFactory.CreateBrush(50, 61, 84);
    private static readonly SolidColorBrush SecondaryBorderBrush = ControlFactory.CreateBrush(54, 65, 88);
    private static readonly SolidColorBrush CancelBrush = ControlFactory.CreateBrush(42, 24, 30);
    private static readonly SolidColorBrush CancelHoverBrush = ControlFactory.CreateBrush(58, 30, 38);
    private static readonly SolidColorBrush CancelPressedBrush = ControlFactory.CreateBrush(72, 36, 46);
    private static readonly SolidColorBrush CancelBorderBrush = ControlFactory.CreateBrush(96, 44, 56);
    private static readonly SolidColorBrush CancelTextBrush = ControlFactory.CreateBrush(252, 165, 165);

    /// <summary>
    /// Becomes true as soon as dismissal starts, not only after the Closed event has fired.
    /// </summary>
    public Boolean IsClosed
    {
        get { return closing; }
    }

    public String TaskId
    {
        get { return entry != null ? entry.Id : String.Empty; }
    }

    public Boolean IsPreview
    {
        get { return isPreview; }
    }

    /// <summary>
    /// secondsLeft seeds the first display, and dueTime is shown as a clock time when present.
    /// callback receives the chosen Direction after the window has already closed.
    /// </summary>
    public ReminderWindow(SchedulerEngine schedulerEngine, ScheduleEntry scheduleEntry, Int64 secondsLeft, DateTime? dueTime, Boolean previewMode, Action<Direction> callback)
    {
        if (schedulerEngine == null) { throw new ArgumentNullException("engine"); }
        engine = schedulerEngine;
        entry = scheduleEntry != null ? scheduleEntry.Clone() : new ScheduleEntry();
        isPreview = previewMode;
        onAction = callback;
        // Non-positive input falls back to 60, and anything above 60 is capped at 60. For example,
        // 90 becomes 60, 30 stays 30, and 0 becomes 60.
        previewSecondsLeft = (Int32)Math.Max(1, Math.Min(60, secondsLeft > 0 ? secondsLeft : 60));
        detectionResult = NativeMethods.DetectForegroundKind();
        // The window takes focus when shown only when detection reports ResultKind.Second;
        // otherwise it appears without stealing activation.
        Boolean activate = detectionResult == ResultKind.Second;

        Title = "PureOff 예약 실행 1분 전 알림";
        Width = 472;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Background = WindowBackgroundBrush;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = activate;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 0, true);

        Border outerBorder = new Border
        {
            Background = WindowBackgroundBrush,
            BorderBrush = FrameBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 16, 20, 16)
        };

        StackPanel rootPanel = new StackPanel();

        Grid headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 12), Background = Brushes.Transparent };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Dragging by the header moves the borderless window, since there is no system title bar.
        headerGrid.MouseLeftButtonDown += delegate (Object sender, System.Windows.Input.MouseButtonEventArgs args) { OnHeaderMouseDown(sender, args); };

        StackPanel titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Ellipse statusDot = ControlFactory.CreateDot(ControlFactory.SuccessLightBrush, 6);
        statusDot.Margin = new Thickness(0, 0, 8, 0);

        TextBlock titleText = new TextBlock
        {
            Text = isPreview ? "예약 작업 1분 전 알림 · 미리보기" : "예약 작업 1분 전 알림",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.DisabledTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        titlePanel.Children.Add(statusDot);
        titlePanel.Children.Add(titleText);
        Grid.SetColumn(titlePanel, 0);

        dueTimeText = new TextBlock
        {
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            Foreground = ControlFactory.MutedTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(dueTimeText, 1);

        Button closeButton = CreateCloseButton();
        closeButton.ToolTip = "알림만 닫기 (예정대로 실행 유지)";
        // The close button reports Direction.North directly through CompleteAction, so it never
        // triggers the password prompt.
        closeButton.Click += delegate (Object sender, RoutedEventArgs args) { OnCloseClick(sender, args); };
        Grid.SetColumn(closeButton, 2);

        headerGrid.Children.Add(titlePanel);
        headerGrid.Children.Add(dueTimeText);
        headerGrid.Children.Add(closeButton);
        rootPanel.Children.Add(headerGrid);

        Border countdownBorder = new Border
        {
            Background = PanelBackgroundBrush,
            BorderBrush = FrameBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 16)
        };
        // The countdown panel is a second drag handle besides the header.
        countdownBorder.MouseLeftButtonDown += delegate (Object sender, System.Windows.Input.MouseButtonEventArgs args) { OnBodyMouseDown(sender, args); };

        StackPanel countdownPanel = new StackPanel();

        StackPanel countdownRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        secondsText = new FixedDigitTextBlock
        {
            Text = "60",
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.LightTextBrush,
            GrayscaleText = true,
            VerticalAlignment = VerticalAlignment.Center
        };

        taskText = new TextBlock
        {
            Text = "초 후 " + ScheduleFormatter.GetTaskLabel(entry.Task),
            FontFamily = ControlFactory.NumericFontFamily,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.LightTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 1, 0, 0)
        };
        // Sets Ideal formatting on the task label only; the seconds digits use their own
        // FixedDigitTextBlock rendering.
        TextOptions.SetTextFormattingMode(taskText, TextFormattingMode.Ideal);

        countdownRow.Children.Add(secondsText);
        countdownRow.Children.Add(taskText);
        countdownPanel.Children.Add(countdownRow);

        hintText = new TextBlock
        {
            Text = "진행 중인 게임이나 작업을 계속하려면 시간을 연장하거나 이번 예약을 취소하세요",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12.5,
            Foreground = ControlFactory.DisabledTextBrush,
            Margin = new Thickness(0, 6, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        countdownPanel.Children.Add(hintText);

        Border progressTrack = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = TrackBrush,
            ClipToBounds = true
        };
        // Starts at full width. UpdateCountdown shrinks it toward zero as the seconds fall.
        progressScale = new ScaleTransform(1, 1);
        Border progressBar = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = AccentBrush,
            RenderTransformOrigin = new Point(0, 0.5),
            RenderTransform = progressScale
        };
        progressTrack.Child = progressBar;
        countdownPanel.Children.Add(progressTrack);

        countdownBorder.Child = countdownPanel;
        rootPanel.Children.Add(countdownBorder);

        Grid buttonGrid = new Grid();
        // Two 1.15-star columns for the extend buttons and one 0.9-star column for cancel,
        // separated by fixed 8-pixel gaps.
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });

        Button extend10Button = CreateActionButton("10분 연장", AccentBrush, AccentHoverBrush, AccentPressedBrush, AccentBrush, Brushes.White);
        extend10Button.Click += delegate (Object sender, RoutedEventArgs args) { OnExtend10Click(sender, args); };
        Grid.SetColumn(extend10Button, 0);

        Button extend30Button = CreateActionButton("30분 연장", SecondaryBrush, SecondaryHoverBrush, SecondaryPressedBrush, SecondaryBorderBrush, ControlFactory.LightTextBrush);
        extend30Button.Click += delegate (Object sender, RoutedEventArgs args) { OnExtend30Click(sender, args); };
        Grid.SetColumn(extend30Button, 2);

        Button cancelButton = CreateActionButton("취소", CancelBrush, CancelHoverBrush, CancelPressedBrush, CancelBorderBrush, CancelTextBrush);
        cancelButton.Click += delegate (Object sender, RoutedEventArgs args) { OnCancelClick(sender, args); };
        Grid.SetColumn(cancelButton, 4);

        buttonGrid.Children.Add(extend10Button);
        buttonGrid.Children.Add(extend30Button);
        buttonGrid.Children.Add(cancelButton);
        rootPanel.Children.Add(buttonGrid);

        StackPanel shortcutPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        shortcutPanel.Children.Add(CreateShortcutHint("Ctrl+Alt+1", "10분"));
        shortcutPanel.Children.Add(CreateSeparator());
        shortcutPanel.Children.Add(CreateShortcutHint("Ctrl+Alt+2", "30분"));
        shortcutPanel.Children.Add(CreateSeparator());
        shortcutPanel.Children.Add(CreateShortcutHint("Ctrl+Alt+3", "취소"));
        rootPanel.Children.Add(shortcutPanel);

        outerBorder.Child = rootPanel;
        Content = outerBorder;

        // Uses the same 60-second fallback as previewSecondsLeft, so the first frame agrees with
        // the preview countdown.
        UpdateCountdown(secondsLeft > 0 ? secondsLeft : 60, dueTime);

        // Captured by the tick handler. It cycles 1, 2, 3, 0 so that every fourth 250 ms tick, one
        // second, marks a whole-second step.
        Int32 tickPhase = 0;
        timer = new System.Windows.Threading.DispatcherTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += delegate (Object sender, EventArgs args)
        {
            if (closing) { return; }
            // Checked every tick, so another window that takes the topmost position is pushed back
            // within about a quarter second.
            ReassertTopmost(false);
            tickPhase = (tickPhase + 1) % 4;

            if (isPreview)
            {
                if (tickPhase == 0)
                {
                    // With a start of 60, the preview reaches 0 after 60 whole-second steps and
                    // then dismisses itself.
                    previewSecondsLeft--;
                    if (previewSecondsLeft <= 0) { Dismiss(); return; }
                    // The due time is recomputed from the current clock, so the shown time stays
                    // fixed while the seconds count down.
                    UpdateCountdown(previewSecondsLeft, DateTime.Now.AddSeconds(previewSecondsLeft));
                }
            }
            else
            {
                // Live mode re-reads the schedule on every tick rather than counting locally, so
                // extensions or cancellations made elsewhere show up within 250 ms.
                RefreshFromSchedule();
            }
        };

        // Hotkey registration needs the native handle, so it happens in SourceInitialized.
        // Positioning and the timer wait for Loaded, when layout sizes are known.
        SourceInitialized += HandleSourceInitialized;
        Loaded += HandleLoaded;
        PreviewKeyDown += HandlePreviewKeyDown;
        Closed += HandleClosed;
    }

    /// <summary>
    /// Attaches WndProc before registering hotkeys so that no hotkey message can arrive before the
    /// hook is in place.
    /// </summary>
    private void HandleSourceInitialized(Object sender, EventArgs args)
    {
        hwndSource = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
        if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
        {
            hwndSource.AddHook(WndProc);
            RegisterHotKeys(hwndSource.Handle);
            Boolean activate = detectionResult == ResultKind.Second;
            NativeMethods.BringToFront(hwndSource.Handle, activate, true);
        }
    }

    /// <summary>
    /// Brings the window forward a second time after PositionWindow has moved it. The timer starts
    /// only here, so no tick runs before the window is laid out and placed.
    /// </summary>
    private void HandleLoaded(Object sender, RoutedEventArgs args)
    {
        PositionWindow();
        if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
        {
            Boolean activate = detectionResult == ResultKind.Second;
            NativeMethods.BringToFront(hwndSource.Handle, activate, true);
        }

        // Any SoundMode other than Status.Default plays the system asterisk sound, and any
        // playback failure is swallowed.
        if (engine.Settings.SoundMode != Status.Default)
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }

        if (Content is UIElement)
        {
            UIElement content = (UIElement)Content;
            // Fades from 0 to 1 opacity while sliding down 8 pixels into place over 160 ms, easing
            // out.
            System.Windows.Media.TranslateTransform slide = new System.Windows.Media.TranslateTransform(0, -8);
            content.RenderTransform = slide;
            System.Windows.Media.Animation.CubicEase ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            Duration duration = new Duration(TimeSpan.FromMilliseconds(160));
            content.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, duration) { EasingFunction = ease });
            slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-8, 0, duration) { EasingFunction = ease });
        }

        timer.Start();
    }

    /// <summary>
    /// Runs on every close, including closes not started by Dismiss. Setting closing first makes
    /// any tick already queued return immediately.
    /// </summary>
    private void HandleClosed(Object sender, EventArgs args)
    {
        closing = true;
        timer.Stop();
        UnregisterHotKeys();
        if (hwndSource != null) { hwndSource.RemoveHook(WndProc); }
    }

    /// <summary>
    /// Horizontally centers the window near the top of a monitor area 32 pixels down, in three
    /// tiers: native physical-pixel placement, DIP conversion of the monitor area, then the primary
    /// work area.
    /// </summary>
    private void PositionWindow()
    {
        // Forces a layout pass so ActualWidth reflects the content-sized window. Width is the
        // fallback when it is still 0.
        UpdateLayout();
        Double windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        Int32 firstLeft, firstTop, firstWidth, firstHeight, secondLeft, secondTop, secondWidth, secondHeight;

        if (NativeMethods.TryGetMonitorAreas(out firstLeft, out firstTop, out firstWidth, out firstHeight, out secondLeft, out secondTop, out secondWidth, out secondHeight))
        {
            // Any detection result other than Unknown selects the first monitor area. If the
            // second area reports no width, the first area's width is used for centering.
            Boolean useFirst = detectionResult != ResultKind.Unknown;
            Int32 left = useFirst ? firstLeft : secondLeft, top = useFirst ? firstTop : secondTop;
            Int32 areaWidth = useFirst || secondWidth <= 0 ? firstWidth : secondWidth;

            if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
            {
                // A provisional move onto the target monitor comes first, so the physical size and
                // DPI read next belong to that monitor.
                NativeMethods.MoveWindowTo(hwndSource.Handle, left + 32, top + 32);
                UpdateLayout();
                Int32 rectLeft, rectTop, rectWidth, rectHeight;

                if (NativeMethods.TryGetPhysicalWindowRect(hwndSource.Handle, out rectLeft, out rectTop, out rectWidth, out rectHeight))
                {
                    UInt32 dpi = NativeMethods.GetWindowDpi(hwndSource.Handle);
                    // The 32-pixel top gap scales with DPI but never drops below 24. At 96 DPI it
                    // is 32, at 144 DPI it is 48, and at 72 DPI it is 24.
                    Int32 offset = Math.Max(24, (Int32)Math.Round(32 * (dpi / 96.0)));
                    // For example, a 1920-pixel-wide area and a 708-pixel-wide window give left +
                    // 606. A window wider than the area is pinned to the area's left edge.
                    Int32 centeredLeft = left + Math.Max(0, (areaWidth - rectWidth) / 2);
                    NativeMethods.MoveWindowTo(hwndSource.Handle, centeredLeft, top + offset);
                    return;
                }
            }

            Matrix fromDevice = Matrix.Identity;
            PresentationSource source = System.Windows.PresentationSource.FromVisual(this);
            // The monitor values are device pixels, while Left and Top are in DIPs.
            // TransformFromDevice converts between them, and identity is used when no composition
            // target exists yet.
            if (source != null && source.CompositionTarget != null) { fromDevice = source.CompositionTarget.TransformFromDevice; }
            Point origin = fromDevice.Transform(new Point(left, top));
            Vector span = fromDevice.Transform(new Vector(areaWidth, 0));
            Left = Math.Round(origin.X + Math.Max(0, (span.X - windowWidth) * 0.5));
            Top = Math.Round(origin.Y + 32);
            return;
        }

        // Used only when monitor areas cannot be read at all.
        System.Windows.Rect workArea = SystemParameters.WorkArea;
        Left = Math.Round(workArea.Left + Math.Max(0, (workArea.Width - windowWidth) * 0.5));
        Top = Math.Round(workArea.Top + 32);
    }

    /// <summary>
    /// When force is false, the window is raised only if NativeMethods reports the topmost position
    /// lost. Either way it is raised without activation, so keyboard focus elsewhere is not taken.
    /// </summary>
    public void ReassertTopmost(Boolean force)
    {
        if (promptOpen || closing) { return; }
        if (hwndSource == null || hwndSource.Handle == IntPtr.Zero) { return; }
        IntPtr handle = hwndSource.Handle;
        if (force || NativeMethods.IsTopmostLost(handle)) { NativeMethods.BringToFront(handle, false, true); }
    }

    /// <summary>
    /// Keeps the window alive only while the real schedule still says the task is counting down and
    /// is due within the next minute or so.
    /// </summary>
    private void RefreshFromSchedule()
    {
        ScheduleEntry current = engine.GetSchedule(TaskId);
        // A deleted or disabled schedule closes the notice without calling the callback.
        if (current == null || !current.Enabled) { Dismiss(); return; }

        Int64 idleSeconds = engine.IdleSecondsProvider != null ? engine.IdleSecondsProvider() : 0;
        Boolean systemRequired = engine.SystemRequiredProvider != null && engine.SystemRequiredProvider();
        // With NotIdleDuringSystemRequired set and the system-required provider returning true,
        // idle time is treated as 0 for the timing calculation.
        Int64 effectiveIdle = engine.Settings.NotIdleDuringSystemRequired && systemRequired ? 0 : idleSeconds;
        ScheduleCandidate candidate = engine.ComputeTiming(current, DateTime.Now, effectiveIdle);

        // The valid window is 1 to 65 seconds. For example, if an extension elsewhere pushes the
        // remaining time to 600, the next tick dismisses the notice.
        if (!candidate.IsCounting || candidate.RemainingSeconds <= 0 || candidate.RemainingSeconds > 65)
        {
            Dismiss();
            return;
        }

        UpdateCountdown(candidate.RemainingSeconds, candidate.NextRunTime);
    }

    /// <summary>
    /// Shared by preview and live modes. Negative seconds display as 00 with an empty bar.
    /// </summary>
    private void UpdateCountdown(Int64 seconds, DateTime? dueTime)
    {
        Int64 remaining = Math.Max(0, seconds);
        // D2 pads to at least two digits, so 5 shows as 05 and 120 stays 120.
        secondsText.Text = remaining.ToString("D2");
        taskText.Text = "초 후 " + ScheduleFormatter.GetTaskLabel(entry.Task);
        if (dueTime.HasValue) { dueTimeText.Text = dueTime.Value.ToString("HH:mm:ss") + " 예정"; }
        else { dueTimeText.Text = String.Empty; }
        // Maps remaining time onto the 60-second bar. For example, 45 gives 0.75, and 65 is
        // clamped to 1.
        Double fraction = Math.Max(0, Math.Min(1, remaining / 60.0));
        progressScale.ScaleX = fraction;
    }

    /// <summary>
    /// Registers two hotkey ids per action, three pairs in all, all with the same modifier value.
    /// WndProc maps each pair back to one action.
    /// </summary>
    private void RegisterHotKeys(IntPtr handle)
    {
        if (hotKeysRegistered || handle == IntPtr.Zero) { return; }
        UInt32 modifiers = 3;
        NativeMethods.RegisterHotKey(handle, 20561, modifiers, 49);
        NativeMethods.RegisterHotKey(handle, 20562, modifiers, 97);
        NativeMethods.RegisterHotKey(handle, 20563, modifiers, 50);
        NativeMethods.RegisterHotKey(handle, 20564, modifiers, 98);
        NativeMethods.RegisterHotKey(handle, 20565, modifiers, 51);
        NativeMethods.RegisterHotKey(handle, 20566, modifiers, 99);
        hotKeysRegistered = true;
    }

    /// <summary>
    /// Needs the same handle the keys were registered with, so it returns early once the source or
    /// handle is gone.
    /// </summary>
    private void UnregisterHotKeys()
    {
        if (!hotKeysRegistered || hwndSource == null || hwndSource.Handle == IntPtr.Zero) { return; }
        IntPtr handle = hwndSource.Handle;
        NativeMethods.UnregisterHotKey(handle, 20561);
        NativeMethods.UnregisterHotKey(handle, 20562);
        NativeMethods.UnregisterHotKey(handle, 20563);
        NativeMethods.UnregisterHotKey(handle, 20564);
        NativeMethods.UnregisterHotKey(handle, 20565);
        NativeMethods.UnregisterHotKey(handle, 20566);
        hotKeysRegistered = false;
    }

    /// <summary>
    /// Handles only hotkey ids registered by this window, and only while no prompt is open and the
    /// window is not closing. Every message returns zero, and handled tells WPF not to process it
    /// further.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, Int32 message, IntPtr wParam, IntPtr lParam, ref Boolean handled)
    {
        if (message == 786 && !promptOpen && !closing)
        {
            Int32 hotKeyId = wParam.ToInt32();
            if (hotKeyId == 20561 || hotKeyId == 20562)
            {
                handled = true;
                // BeginInvoke runs the action after the hook returns, so a modal password prompt
                // is never shown from inside the window procedure.
                Dispatcher.BeginInvoke(new Action(OnExtend10HotKey));
            }
            else if (hotKeyId == 20563 || hotKeyId == 20564)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(OnExtend30HotKey));
            }
            else if (hotKeyId == 20565 || hotKeyId == 20566)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(OnCancelHotKey));
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Unmodified 1, 2 and 3 (top row or numpad) work while the window has focus, mirroring the
    /// three buttons. Escape completes as Direction.North directly and skips the password check.
    /// </summary>
    private void HandlePreviewKeyDown(Object sender, System.Windows.Input.KeyEventArgs args)
    {
        if (args.Key == System.Windows.Input.Key.D1 || args.Key == System.Windows.Input.Key.NumPad1) { args.Handled = true; RequestAction(Direction.East); }
        else if (args.Key == System.Windows.Input.Key.D2 || args.Key == System.Windows.Input.Key.NumPad2) { args.Handled = true; RequestAction(Direction.South); }
        else if (args.Key == System.Windows.Input.Key.D3 || args.Key == System.Windows.Input.Key.NumPad3) { args.Handled = true; RequestAction(Direction.West); }
        else if (args.Key == System.Windows.Input.Key.Escape) { args.Handled = true; CompleteAction(Direction.North); }
    }

    /// <summary>
    /// Carries out an extend or cancel request. When the settings report a password lock outside
    /// preview mode, the request only proceeds if the prompt returns true.
    /// </summary>
    private void RequestAction(Direction direction)
    {
        if (closing) { return; }
        if (!isPreview && engine.Settings.IsPasswordLocked)
        {
            promptOpen = true;
            try
            {
                Nullable<Boolean> result = new PasswordPromptWindow(engine.Settings, "잠금 보호 중입니다. 예약 연장 또는 취소를 위해 비밀번호를 입력하세요") { Owner = this }.ShowDialog();
                // A false or null dialog result abandons the request. The return still passes
                // through the finally block, so the flag is cleared and the window is raised
                // again.
                if (!result.GetValueOrDefault() || !result.HasValue) { return; }
            }
            finally
            {
                promptOpen = false;
                // Forced, because the modal dialog will have taken the topmost position while it
                // was open.
                ReassertTopmost(true);
            }
        }
        CompleteAction(direction);
    }

    /// <summary>
    /// Setting closing first means a second click or hotkey arriving during teardown returns
    /// immediately, so the callback fires at most once per window.
    /// </summary>
    private void CompleteAction(Direction direction)
    {
        if (closing) { return; }
        closing = true;
        timer.Stop();
        UnregisterHotKeys();
        // Copied to a local before Dismiss, so the callback runs after the window has closed and
        // can safely open another reminder.
        Action<Direction> callback = onAction;
        Dismiss();
        if (callback != null) { callback(direction); }
    }

    /// <summary>
    /// Public so the owner can close the notice without a callback. Repeated calls are harmless:
    /// the timer stop is repeated and the hotkey unregister is guarded. Any exception from Close is
    /// swallowed.
    /// </summary>
    public void Dismiss()
    {
        closing = true;
        timer.Stop();
        UnregisterHotKeys();
        try { Close(); } catch { }
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded Border named BtnBd, whose background the
    /// triggers swap. The pressed trigger is added after the hover trigger, so while both apply the
    /// pressed brush wins.
    /// </summary>
    private static Button CreateActionButton(String text, Brush normal, Brush hover, Brush pressed, Brush border, Brush foreground)
    {
        Button button = new Button
        {
            Content = text,
            Height = 40,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = foreground,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        System.Windows.Controls.ControlTemplate template = new System.Windows.Controls.ControlTemplate(typeof(Button));
        System.Windows.FrameworkElementFactory borderFactory = new System.Windows.FrameworkElementFactory(typeof(Border));
        borderFactory.Name = "BtnBd";
        borderFactory.SetValue(Border.BackgroundProperty, normal);
        borderFactory.SetValue(Border.BorderBrushProperty, border);
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(12, 0, 12, 0));

        System.Windows.FrameworkElementFactory presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        borderFactory.AppendChild(presenter);
        template.VisualTree = borderFactory;

        Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hover, "BtnBd"));
        template.Triggers.Add(hoverTrigger);

        Trigger pressedTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
        pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, pressed, "BtnBd"));
        template.Triggers.Add(pressedTrigger);

        button.Template = template;
        return button;
    }

    /// <summary>
    /// Draws the close icon as a 14x14 stroked path. A Transparent rather than null background
    /// keeps the whole 28x28 square clickable, not only the strokes.
    /// </summary>
    private static Button CreateCloseButton()
    {
        Button button = new Button
        {
            Width = 28,
            Height = 28,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };

        System.Windows.Controls.ControlTemplate template = new System.Windows.Controls.ControlTemplate(typeof(Button));
        System.Windows.FrameworkElementFactory borderFactory = new System.Windows.FrameworkElementFactory(typeof(Border));
        borderFactory.Name = "CloseBd";
        borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));

        System.Windows.FrameworkElementFactory pathFactory = new System.Windows.FrameworkElementFactory(typeof(Path));
        pathFactory.SetValue(Path.DataProperty, Geometry.Parse(ControlFactory.IconPaths.CloseIcon));
        pathFactory.SetValue(Shape.StrokeProperty, ControlFactory.MutedTextBrush);
        pathFactory.SetValue(Shape.StrokeThicknessProperty, 1.5);
        pathFactory.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        pathFactory.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        pathFactory.SetValue(FrameworkElement.WidthProperty, 14.0);
        pathFactory.SetValue(FrameworkElement.HeightProperty, 14.0);
        pathFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        pathFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        borderFactory.AppendChild(pathFactory);
        template.VisualTree = borderFactory;

        Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, SecondaryHoverBrush, "CloseBd"));
        template.Triggers.Add(hoverTrigger);

        button.Template = template;
        return button;
    }

    /// <summary>
    /// The 2-pixel bottom border gives the key label a raised keycap look next to its action text.
    /// </summary>
    private static UIElement CreateShortcutHint(String keys, String label)
    {
        StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Border keyBorder = new Border
        {
            Background = SecondaryBrush,
            BorderBrush = SecondaryBorderBrush,
            BorderThickness = new Thickness(1, 1, 1, 2),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        TextBlock keyText = new TextBlock { Text = keys, FontFamily = ControlFactory.BodyFontFamily, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ControlFactory.DisabledTextBrush };
        keyBorder.Child = keyText;

        TextBlock labelText = new TextBlock { Text = label, FontFamily = ControlFactory.BodyFontFamily, FontSize = 11.5, Foreground = ControlFactory.MutedTextBrush, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(keyBorder);
        panel.Children.Add(labelText);
        return panel;
    }

    private static UIElement CreateSeparator()
    {
        TextBlock separator = new TextBlock { Text = "·", FontFamily = ControlFactory.BodyFontFamily, FontSize = 12, Foreground = ControlFactory.MutedTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        return separator;
    }

    /// <summary>
    /// Dragging starts only while the left button is still pressed, and any exception from DragMove
    /// is swallowed.
    /// </summary>
    private void OnHeaderMouseDown(Object sender, System.Windows.Input.MouseButtonEventArgs args) { if (args.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } }
    /// <summary>
    /// Reports Direction.North directly, the same as Escape, so it bypasses the password lock.
    /// </summary>
    private void OnCloseClick(Object sender, RoutedEventArgs args) { CompleteAction(Direction.North); }
    private void OnBodyMouseDown(Object sender, System.Windows.Input.MouseButtonEventArgs args) { if (args.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } }
    /// <summary>
    /// Buttons and the hotkey handlers below share RequestAction: East for the 10-minute extension,
    /// South for 30 minutes, West for cancel.
    /// </summary>
    private void OnExtend10Click(Object sender, RoutedEventArgs args) { RequestAction(Direction.East); }
    private void OnExtend30Click(Object sender, RoutedEventArgs args) { RequestAction(Direction.South); }
    private void OnCancelClick(Object sender, RoutedEventArgs args) { RequestAction(Direction.West); }
    private void OnExtend10HotKey() { RequestAction(Direction.East); }
    private void OnExtend30HotKey() { RequestAction(Direction.South); }
    private void OnCancelHotKey() { RequestAction(Direction.West); }
}
