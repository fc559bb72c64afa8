/*
 * Builds and shows a borderless, topmost popup listing shortcut hints: audio output modes, sound
 * presets and window or alert hotkeys. TryRenderHints reads the current settings, route state and
 * hotkey config, turns them into rows with BuildHintRows, and rebuilds the visuals only when a
 * signature of those inputs changes. ShowAt renders the hints, shows the window without activating
 * it, places it beside an anchor rectangle on the anchor's monitor, and plays a short slide-in the
 * first time it appears. Clicking a row reports the choice through the OutputModeChosen,
 * PresetChosen or Dismissed callbacks, which the owner assigns. Closing is turned into hiding
 * unless IsClosing was set first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

public class ShortcutHintWindow : Window
{
    /// <summary>
    /// Supplies the settings that TryRenderHints reads on every render.
    /// </summary>
    private readonly SchedulerEngine engine;
    private readonly Border rootBorder;
    private readonly StackPanel rowsPanel;
    /// <summary>
    /// Stays null until SourceInitialized runs, so WindowHandle returns IntPtr.Zero and ShowAt
    /// skips placement and animation before then.
    /// </summary>
    private HwndSource hwndSource;
    /// <summary>
    /// Holds the signature of the inputs behind the rows currently in rowsPanel. A matching
    /// signature lets TryRenderHints keep those rows.
    /// </summary>
    private string lastSignature = string.Empty;
    private Action<SplitMode> outputModeChosen;
    private Action<string> presetChosen;
    private Action dismissed;
    private Action mouseLeftWindow;
    /// <summary>
    /// When true, ApplyTheme sets Opacity to 0 and ShowAt skips the slide animation.
    /// </summary>
    private bool suppressFadeIn;
    private bool isClosing;

    public Action<SplitMode> OutputModeChosen { get { return outputModeChosen; } set { outputModeChosen = value; } }
    public Action<string> PresetChosen { get { return presetChosen; } set { presetChosen = value; } }
    public Action Dismissed { get { return dismissed; } set { dismissed = value; } }
    public Action MouseLeftWindow { get { return mouseLeftWindow; } set { mouseLeftWindow = value; } }
    public bool SuppressFadeIn { get { return suppressFadeIn; } set { suppressFadeIn = value; } }

    /// <summary>
    /// Application.Exit 등 진짜 종료 경로에서 UI 스레드가 먼저 이 플래그를 True로 두고 Close()를
    /// 호출해, Closing 핸들러가 Cancel/Hide 로직을 덮어쓰지 못하게 합니다. 평소 사용자가 X버튼 같은
    /// 경로로 닫으려 할 때는 False가 유지돼 숨김으로만 처리됩니다.
    /// </summary>
    public bool IsClosing { get { return isClosing; } set { isClosing = value; } }

    public IntPtr WindowHandle
    {
        get
        {
            return hwndSource == null ? IntPtr.Zero : hwndSource.Handle;
        }
    }

    public ShortcutHintWindow(SchedulerEngine engine)
    {
        this.engine = engine;
        IsClosing = false;
        Title = "PureOff 단축키 안내";
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        // The window must not take focus, so ShowActivated is off here and the no-activate style
        // is applied again once the native handle exists.
        ShowActivated = false;
        Topmost = true;
        ControlFactory.ConfigureWindow(this, false, 0, true);

        rootBorder = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 12),
            MinWidth = 276,
            SnapsToDevicePixels = true
        };

        rowsPanel = new StackPanel();
        // A shared-size scope lets every row's key column, which uses SharedSizeGroup
        // "HoverShortcutKeyCol", take the same width, so the hotkey chips line up.
        Grid.SetIsSharedSizeScope(rowsPanel, true);
        rootBorder.Child = rowsPanel;
        Content = rootBorder;
        SourceInitialized += delegate
        {
            hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
            {
                NativeMethods.ApplyNoActivateStyle(hwndSource.Handle);
            }
        };
        MouseLeave += delegate
        {
            if (MouseLeftWindow != null)
            {
                MouseLeftWindow();
            }
        };

        // Cancelling the close and hiding keeps this instance reusable. When IsClosing is true the
        // close goes ahead and the window is destroyed.
        Closing += (sender, e) =>
        {
            if (IsClosing)
            {
                return;
            }

            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Produces rows in a fixed group order: output modes, presets, then window and alert hotkeys.
    /// Rows of one group are always contiguous, so TryRenderHints can start a new header whenever
    /// Group changes. A null settings returns an empty list, and a null routeKey or hotkeys only
    /// drops that group.
    /// </summary>
    public static List<ScheduleSettings> BuildHintRows(AppSettings settings, CacheKey routeKey, HotkeySettings hotkeys)
    {
        List<ScheduleSettings> rows = new List<ScheduleSettings>();
        if (settings == null)
        {
            return rows;
        }

        if (routeKey != null && routeKey.DevicesFound)
        {
            bool useHotKeys = settings.UseAudioRouteHotKeys;
            // While the mode is unconfirmed, no output row is marked current, even if Mode
            // matches.
            bool showActive = !routeKey.ModeUnconfirmed;
            // The Split title changes when the speaker keyword contains "MR4", ignoring case.
            bool hasMr4 = settings.SpeakerDeviceKeyword != null &&
                settings.SpeakerDeviceKeyword.IndexOf("MR4", StringComparison.OrdinalIgnoreCase) >= 0;

            rows.Add(new ScheduleSettings
            {
                Group = "사운드 출력 전환",
                Title = hasMr4 ? "분리 · MR4 + 게임 헤드셋" : "분리 · 스피커 + 게임 헤드셋",
                HotkeyChip = useHotKeys ? "Ctrl+Alt+6" : "클릭 전환",
                ShowDot = true,
                IsCurrent = showActive && routeKey.Mode == SplitMode.Split,
                Clickable = true,
                AudioRoute = SplitMode.Split
            });
            rows.Add(new ScheduleSettings
            {
                Group = "사운드 출력 전환",
                Title = "전체 헤드셋 · 모든 소리",
                HotkeyChip = useHotKeys ? "Ctrl+Alt+7" : "클릭 전환",
                ShowDot = true,
                IsCurrent = showActive && routeKey.Mode == SplitMode.Join,
                Clickable = true,
                AudioRoute = SplitMode.Join
            });
            rows.Add(new ScheduleSettings
            {
                Group = "사운드 출력 전환",
                Title = "전체 스피커 · 게임 포함",
                HotkeyChip = useHotKeys ? "Ctrl+Alt+8" : "클릭 전환",
                ShowDot = true,
                IsCurrent = showActive && routeKey.Mode == SplitMode.Merge,
                Clickable = true,
                AudioRoute = SplitMode.Merge
            });
        }

        // Entries with no HotkeyText are skipped, so a preset without a hotkey gets no row.
        if (hotkeys != null && hotkeys.Enabled && hotkeys.HotkeyPresets != null && hotkeys.HotkeyPresets.Count > 0)
        {
            for (int index = 0; index < hotkeys.HotkeyPresets.Count; index++)
            {
                HotkeyEntry entry = hotkeys.HotkeyPresets[index];
                if (entry == null || string.IsNullOrEmpty(entry.HotkeyText))
                {
                    continue;
                }

                string name = !string.IsNullOrEmpty(entry.DisplayName) ? entry.DisplayName : entry.PresetName;
                // A preset counts as current only if it is selected, the equalizer is on and
                // output is not muted. An always-active preset that is not selected gets the
                // weaker IsAlwaysActive mark under the same two conditions. It also gets the " ·
                // 상시" suffix and is not clickable.
                bool isCurrent = entry.IsSelected && hotkeys.EqualizerOn && !hotkeys.Muted;
                bool isPeak = !entry.IsSelected && entry.AlwaysActive && hotkeys.EqualizerOn && !hotkeys.Muted;
                string display = entry.AlwaysActive && !entry.IsSelected ? name + " · 상시" : name;
                rows.Add(new ScheduleSettings
                {
                    Group = "사운드 프리셋 전환",
                    Title = display,
                    HotkeyChip = entry.HotkeyText,
                    ShowDot = true,
                    IsCurrent = isCurrent,
                    IsAlwaysActive = isPeak,
                    Clickable = !entry.AlwaysActive || entry.IsSelected,
                    PresetHotkey = entry.HotKey
                });
            }
        }

        if (settings.UseGlobalHotKey)
        {
            rows.Add(new ScheduleSettings
            {
                Group = "창 · 알림 단축키",
                Title = settings.UseTimerWindowAsDefault ? "미니 타이머 열기" : "메인 창 열기",
                HotkeyChip = "Ctrl+Alt+End",
                ShowDot = false,
                Clickable = true,
                OpensMainWindow = true
            });
        }

        // This row is information only: Clickable is false, so CreateHintRow attaches no hover or
        // click handlers.
        if (settings.UsePreExecutionAlert)
        {
            rows.Add(new ScheduleSettings
            {
                Group = "창 · 알림 단축키",
                Title = "종료 1분 전 연장 · 취소",
                HotkeyChip = "Ctrl+Alt+1·2·3",
                ShowDot = false,
                Clickable = false
            });
        }

        return rows;
    }

    /// <summary>
    /// Any later signature contains "|" separators, so it can't equal the cleared value. The next
    /// TryRenderHints call therefore rebuilds every row.
    /// </summary>
    public void ClearSignature()
    {
        lastSignature = string.Empty;
    }

    /// <summary>
    /// Returns false when there are no rows, which makes ShowAt hide the window. Otherwise it fills
    /// rowsPanel and returns true.
    /// </summary>
    public bool TryRenderHints()
    {
        AppSettings settings = engine.Settings;
        CacheKey routeKey = AudioRouteResolver.Resolve(settings, true);
        HotkeySettings hotkeys = ConfigStore.LoadConfiguration();
        List<ScheduleSettings> rows = BuildHintRows(settings, routeKey, hotkeys);
        if (rows.Count == 0)
        {
            return false;
        }

        // The signature joins every input that affects row content or brushes: theme, opacity,
        // hotkey flags, route key, serialized presets, default-window choice, alert flag and
        // speaker keyword. A change in any of them forces a rebuild.
        string signature = string.Format(
            "{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
            settings.TimerThemeIndex,
            settings.WindowOpacityPercent,
            settings.UseAudioRouteHotKeys ? "1" : "0",
            settings.UseGlobalHotKey ? "1" : "0",
            routeKey.ToKey(),
            hotkeys.Serialize(),
            settings.UseTimerWindowAsDefault ? "1" : "0",
            settings.UsePreExecutionAlert ? "1" : "0",
            settings.SpeakerDeviceKeyword);

        // The Children.Count check makes the first render build rows even when the signature
        // happens to match. ApplyTheme still runs on a cache hit, so changes to opacity or
        // SuppressFadeIn take effect without a rebuild.
        if (string.Equals(lastSignature, signature, StringComparison.Ordinal) && rowsPanel.Children.Count > 0)
        {
            ApplyTheme(settings);
            return true;
        }

        lastSignature = signature;
        ApplyTheme(settings);

        rowsPanel.Children.Clear();
        SolidColorBrush background, border, text, mutedText, accent, keyBackground, line;
        MiniTimerWindow.GetThemeBrushes(settings.TimerThemeIndex, out background, out border, out text, out mutedText, out accent, out keyBackground, out line);
        // Theme index 1 is treated as the light theme and gets a darker, translucent hover brush.
        // Every other index gets a light translucent one.
        bool isLightTheme = settings.TimerThemeIndex == 1;
        SolidColorBrush hoverBrush = isLightTheme ? CreateFrozenBrush(14, 17, 24, 39) : CreateFrozenBrush(22, 255, 255, 255);

        string currentGroup = null;
        for (int index = 0; index < rows.Count; index++)
        {
            ScheduleSettings row = rows[index];
            // A header, with a separator before it for every group except the first, appears each
            // time Group differs from the previous row's. With rows grouped A, A, B, the panel
            // becomes header A, row, row, separator, header B, row.
            if (!string.Equals(currentGroup, row.Group, StringComparison.Ordinal))
            {
                if (currentGroup != null)
                {
                    Border separator = new Border
                    {
                        Height = 1,
                        Background = line,
                        Margin = new Thickness(0, 8, 0, 8),
                        SnapsToDevicePixels = true,
                        UseLayoutRounding = true
                    };
                    rowsPanel.Children.Add(separator);
                }

                currentGroup = row.Group;
                TextBlock header = new TextBlock
                {
                    Text = currentGroup,
                    FontFamily = ControlFactory.BodyFontFamily,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = mutedText,
                    Margin = new Thickness(4, 0, 4, 4)
                };
                rowsPanel.Children.Add(header);
            }

            UIElement rowElement = CreateHintRow(row, text, mutedText, accent, keyBackground, line, hoverBrush);
            rowsPanel.Children.Add(rowElement);
        }

        return true;
    }

    /// <summary>
    /// Anchor coordinates are physical pixels, in the same space PositionNear compares with monitor
    /// work areas and the measured window rectangle.
    /// </summary>
    public void ShowAt(int anchorLeft, int anchorTop, int anchorWidth, int anchorHeight)
    {
        if (!TryRenderHints())
        {
            HideSafely();
            return;
        }

        // The slide-in plays only when the window was hidden before this call. Repeated calls on a
        // visible window just re-render and reposition it.
        bool wasVisible = IsVisible;
        if (!wasVisible)
        {
            ShowActivated = false;
            Show();
        }

        // UpdateLayout runs after Show so the native handle exists and SizeToContent has sized the
        // window before PositionNear measures it.
        UpdateLayout();
        if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
        {
            NativeMethods.ApplyNoActivateStyle(hwndSource.Handle);
            PositionNear(hwndSource.Handle, anchorLeft, anchorTop, anchorWidth, anchorHeight);
            if (!wasVisible && !SuppressFadeIn)
            {
                bool isAbove = false;
                int windowLeft, windowTop, windowWidth, windowHeight;
                if (NativeMethods.TryGetPhysicalWindowRect(hwndSource.Handle, out windowLeft, out windowTop, out windowWidth, out windowHeight))
                {
                    // The window's centre is compared with the anchor's to tell which side it
                    // landed on. For example, a window at top 792, height 200 (centre 892) against
                    // an anchor at 1000, height 40 (centre 1020) is above. It then starts 4 units
                    // low and rises to 0, moving away from the anchor. Below the anchor it starts
                    // at -4 and drops into place.
                    isAbove = windowTop + windowHeight / 2 < anchorTop + anchorHeight / 2;
                }

                double startOffset = isAbove ? 4 : -4;
                TranslateTransform slide = new TranslateTransform(0, startOffset);
                rootBorder.RenderTransform = slide;
                CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                slide.BeginAnimation(
                    TranslateTransform.YProperty,
                    new DoubleAnimation(startOffset, 0, new Duration(TimeSpan.FromMilliseconds(120))) { EasingFunction = ease });
            }
        }
    }

    /// <summary>
    /// Hide runs only while visible, and any exception from it is discarded, so callers can use
    /// this during teardown without guarding.
    /// </summary>
    public void HideSafely()
    {
        if (IsVisible)
        {
            try { Hide(); } catch { }
        }
    }

    /// <summary>
    /// Frozen brushes can't be changed and can be shared freely across the rows that capture them.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte alpha, byte red, byte green, byte blue)
    {
        SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        brush.Freeze();
        return brush;
    }

    private void ApplyTheme(AppSettings settings)
    {
        Topmost = true;
        // The percentage is raised to at least 92 and capped at 1 after dividing by 100. A setting
        // of 80 gives 0.92, and 150 gives 1. SuppressFadeIn forces 0 instead.
        Opacity = SuppressFadeIn ? 0 : Math.Max(0.35, Math.Min(1, Math.Max(settings.WindowOpacityPercent, 92) / 100.0));
        SolidColorBrush background, border, text, mutedText, accent;
        MiniTimerWindow.GetThemeBrushes(settings.TimerThemeIndex, out background, out border, out text, out mutedText, out accent);

        // ClearType text is used only on the light theme at 98% opacity or more. Otherwise
        // grayscale rendering is set on the root border.
        bool useClearType = settings.TimerThemeIndex == 1 && settings.WindowOpacityPercent >= 98;
        rootBorder.Background = background;
        rootBorder.BorderBrush = border;
        TextOptions.SetTextRenderingMode(rootBorder, useClearType
            ? System.Windows.Media.TextRenderingMode.ClearType
            : System.Windows.Media.TextRenderingMode.Grayscale);
        RenderOptions.SetClearTypeHint(rootBorder, useClearType ? System.Windows.Media.ClearTypeHint.Enabled : System.Windows.Media.ClearTypeHint.Auto);
    }

    /// <summary>
    /// Lays out three columns: a 14-unit dot slot, a star-sized label and an auto-width hotkey
    /// chip. The chip column is shared across rows through the panel's size scope.
    /// </summary>
    private UIElement CreateHintRow(
        ScheduleSettings row,
        SolidColorBrush textBrush,
        SolidColorBrush mutedBrush,
        SolidColorBrush accentBrush,
        SolidColorBrush keyBackgroundBrush,
        SolidColorBrush lineBrush,
        SolidColorBrush hoverBrush)
    {
        Border rowBorder = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4, 8, 4),
            Cursor = row.Clickable ? Cursors.Hand : Cursors.Arrow,
            SnapsToDevicePixels = true
        };

        Grid rowGrid = new Grid();
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "HoverShortcutKeyCol" });

        if (row.ShowDot)
        {
            bool emphasized = row.IsCurrent || row.IsAlwaysActive;
            Ellipse dot = ControlFactory.CreateDot(emphasized ? accentBrush : mutedBrush, 6);
            // Dot emphasis has three levels: 1 for the current row, 0.82 for an always-active
            // preset and 0.32 for everything else.
            dot.Opacity = row.IsCurrent ? 1 : row.IsAlwaysActive ? 0.82 : 0.32;
            dot.HorizontalAlignment = HorizontalAlignment.Left;
            dot.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(dot, 0);
            rowGrid.Children.Add(dot);
        }

        TextBlock label = new TextBlock
        {
            Text = row.Title,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            FontWeight = row.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = row.IsCurrent || row.IsAlwaysActive || row.Clickable ? textBrush : mutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(label, 1);
        rowGrid.Children.Add(label);

        Border key = new Border
        {
            Background = keyBackgroundBrush,
            BorderBrush = row.IsCurrent ? accentBrush : lineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };

        TextBlock keyText = new TextBlock
        {
            Text = row.HotkeyChip,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 11,
            FontWeight = row.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = row.IsCurrent ? textBrush : mutedBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        key.Child = keyText;
        Grid.SetColumn(key, 2);
        rowGrid.Children.Add(key);

        rowBorder.Child = rowGrid;

        if (row.Clickable)
        {
            rowBorder.MouseEnter += (sender, e2) => rowBorder.Background = hoverBrush;
            rowBorder.MouseLeave += (sender, e2) => rowBorder.Background = Brushes.Transparent;
            // Handling the mouse-up stops it from bubbling further. The checks run in a fixed
            // order: an output route wins, then a preset hotkey, then opening the main window. A
            // row sets at most one of these in BuildHintRows. Only the main-window row hides the
            // popup itself; the other choices leave visibility to the callback owner.
            rowBorder.MouseLeftButtonUp += (sender, e2) =>
            {
                e2.Handled = true;
                if (row.AudioRoute.HasValue)
                {
                    if (OutputModeChosen != null)
                    {
                        OutputModeChosen.Invoke(row.AudioRoute.Value);
                    }

                    return;
                }

                if (!string.IsNullOrEmpty(row.PresetHotkey))
                {
                    if (PresetChosen != null)
                    {
                        PresetChosen.Invoke(row.PresetHotkey);
                    }

                    return;
                }

                if (row.OpensMainWindow)
                {
                    HideSafely();
                    if (Dismissed != null)
                    {
                        Dismissed.Invoke();
                    }
                }
            };
        }

        return rowBorder;
    }

    /// <summary>
    /// Returns without moving the window if no monitor list is available or the window rectangle
    /// can't be read after the first move.
    /// </summary>
    private void PositionNear(IntPtr handle, int anchorLeft, int anchorTop, int anchorWidth, int anchorHeight)
    {
        List<LayoutInfo> monitors = NativeMethods.GetMonitorWorkAreas();
        if (monitors == null || monitors.Count == 0)
        {
            return;
        }

        int centerX = anchorLeft + anchorWidth / 2;
        int centerY = anchorTop + anchorHeight / 2;
        // The monitor is the first whose full bounds, not work area, contain the anchor's centre.
        // If none does, the first monitor in the list is used.
        LayoutInfo monitor = monitors[0];
        foreach (LayoutInfo candidate in monitors)
        {
            if (centerX >= candidate.Left && centerX < candidate.Right && centerY >= candidate.Top && centerY < candidate.Bottom)
            {
                monitor = candidate;
                break;
            }
        }

        // The first move puts the window on the chosen monitor at roughly the anchor, clamped to
        // leave at least 120 pixels before the work area's right and bottom edges. The size and
        // DPI read next then come from the window at that spot.
        int initialX = Math.Max(monitor.WorkLeft, Math.Min(anchorLeft, monitor.WorkRight - 120));
        int initialY = Math.Max(monitor.WorkTop, Math.Min(anchorTop, monitor.WorkBottom - 120));
        NativeMethods.MoveWindowTo(handle, initialX, initialY);
        UpdateLayout();

        int windowLeft, windowTop, windowWidth, windowHeight;
        if (!NativeMethods.TryGetPhysicalWindowRect(handle, out windowLeft, out windowTop, out windowWidth, out windowHeight))
        {
            return;
        }

        uint dpi = NativeMethods.GetWindowDpi(handle);
        // The 8-unit gap is scaled by DPI with a floor of 6 pixels: 96 dpi gives 8, and 144 dpi
        // gives 12.
        int gap = Math.Max(6, (int)Math.Round(8.0 * (dpi / 96.0)));
        int spaceBelow = monitor.WorkBottom - (anchorTop + anchorHeight);
        int spaceAbove = anchorTop - monitor.WorkTop;
        int targetY;
        // Below the anchor is preferred, then above, whichever fits window height plus gap. If
        // neither fits, the larger side is used and clamped to the work area. Example: anchor top
        // 1000, height 40, work bottom 1040 and window height 200 leave no space below. With 1000
        // pixels above, targetY = 1000 - 200 - 8 = 792.
        if (spaceBelow >= windowHeight + gap)
        {
            targetY = anchorTop + anchorHeight + gap;
        }
        else if (spaceAbove >= windowHeight + gap)
        {
            targetY = anchorTop - windowHeight - gap;
        }
        else if (spaceAbove >= spaceBelow)
        {
            targetY = Math.Max(monitor.WorkTop, anchorTop - windowHeight - gap);
        }
        else
        {
            targetY = Math.Min(monitor.WorkBottom - windowHeight, anchorTop + anchorHeight + gap);
        }

        // The window's left edge lines up with the anchor's. If that overflows the right edge, the
        // window's right edge lines up with the anchor's instead, then it is pinned to the work
        // area. Example: work right 1920, anchor left 1800, width 40, window width 300 gives 2100
        // > 1920, so targetX = 1840 - 300 = 1540.
        int targetX = anchorLeft;
        if (targetX + windowWidth > monitor.WorkRight)
        {
            targetX = anchorLeft + anchorWidth - windowWidth;
        }

        if (targetX + windowWidth > monitor.WorkRight)
        {
            targetX = monitor.WorkRight - windowWidth;
        }

        // Clamping the left and top edges last means a window wider or taller than the work area
        // keeps its left or top edge visible.
        if (targetX < monitor.WorkLeft)
        {
            targetX = monitor.WorkLeft;
        }

        if (targetY < monitor.WorkTop)
        {
            targetY = monitor.WorkTop;
        }

        NativeMethods.MoveWindowTo(handle, targetX, targetY);
    }

}
