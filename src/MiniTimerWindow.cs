/*
 * Runs a small borderless, transparent timer window that shows either the wall clock or the
 * countdown of the scheduler's next event, with an optional side panel of audio output and sound
 * presets. UpdateDisplay is the refresh entry point: it reads settings and schedule from the
 * shared SchedulerEngine, writes the texts, and rebuilds the side panel only when a signature of
 * theme, route and sound settings changes. Hovering starts a short delay timer that opens the
 * ShortcutHintWindow popup, and a slower poll timer hides it once the pointer has left both
 * windows. Position is stored in physical pixels in the engine's settings after moves and is
 * restored once the native handle exists, while settings changes are handed to the injected save
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

public class MiniTimerWindow : Window {
    /// <summary>
    /// Shared source of settings and schedule; the display, menu and position methods all read or
    /// write its Settings object.
    /// </summary>
    private readonly SchedulerEngine _schedulerEngine;
    private readonly Action _focusMainWindowAction;
    private readonly Action _requestSaveSettingsAction;
    private readonly Border _rootBorder;
    private readonly Ellipse _stateDot;
    private readonly TextBlock _metaText;
    private readonly FixedDigitTextBlock _mainText;
    private readonly Border _miniSeparator;
    private readonly Grid _miniSoundActionGrid;
    /// <summary>
    /// Captured on SourceInitialized and null until the native window exists; the position and
    /// popup methods return early while it is null or its handle is zero.
    /// </summary>
    private HwndSource _sourceWindow;
    /// <summary>
    /// True only while DragMove runs; the hover, size and location handlers check it so the popup
    /// and position saving stay quiet during a drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Signature of the last rendered side panel. Clearing it makes the next comparison miss,
    /// because a real signature always contains separators, so the panel is rebuilt on the next
    /// refresh.
    /// </summary>
    private string _renderedSoundKey = string.Empty;
    private readonly ShortcutHintWindow _previewWindow;
    /// <summary>
    /// Short 75 ms delay between the pointer entering the window and the popup opening; it acts
    /// one-shot because its tick stops it.
    /// </summary>
    private readonly DispatcherTimer _hoverTimer;
    /// <summary>
    /// Repeating 160 ms check that hides the popup once the pointer is outside both the popup and
    /// whatever it is attached to.
    /// </summary>
    private readonly DispatcherTimer _hoverPollTimer;
    /// <summary>
    /// True while the popup is attached to an outside element through AnchorPopupTo rather than to
    /// this window; IsPointerInHoverTargets then tests that element instead of this window.
    /// </summary>
    private bool _hoveringAnchor;
    private FrameworkElement _hoverAnchor;
    /// <summary>
    /// Screen-pixel rectangle of the anchor element, cached when the popup is anchored and used for
    /// the 16-pixel tolerance test.
    /// </summary>
    private int _hoverAnchorLeft;
    private int _hoverAnchorTop;
    private int _hoverAnchorWidth;
    private int _hoverAnchorHeight;

    /// <summary>
    /// When false, Closing cancels and hides instead, so the same instance can be shown again; the
    /// owner sets it before a real close.
    /// </summary>
    public bool AllowClose { get; set; }
    /// <summary>
    /// While true the window is fully transparent and hover does not open the popup; opacity only
    /// follows this flag after ApplyAppearance runs.
    /// </summary>
    public bool IsSuppressed { get; set; }
    public Action HideRequested { get; set; }
    public Action SettingsApplied { get; set; }
    public Action<SplitMode> OutputModeChanged { get; set; }
    public Action DeviceSelectRequested { get; set; }
    public Action SiteRequested { get; set; }
    public ShortcutHintWindow Popup { get { return _previewWindow; } }

    public ContextMenu BodyMenu {
        get {
            return _rootBorder == null ? null : _rootBorder.ContextMenu;
        }
    }

    /// <summary>
    /// Rebuilds the existing menu in place so its check marks match the current settings.
    /// </summary>
    public void RefreshContextMenu() {
        if (_rootBorder != null && _rootBorder.ContextMenu != null) {
            BuildContextMenu(_rootBorder.ContextMenu);
        }
    }

    /// <summary>
    /// Builds the whole visual tree in code, wires the popup callbacks and the hover, drag and
    /// position handlers, then applies the theme and renders once so the window has content before
    /// its first Show.
    /// </summary>
    public MiniTimerWindow(SchedulerEngine schedulerEngine, Action focusMainWindowAction, Action requestSaveSettingsAction) {
        _schedulerEngine = schedulerEngine;
        _focusMainWindowAction = focusMainWindowAction;
        _requestSaveSettingsAction = requestSaveSettingsAction;

        AllowClose = false;
        Title = "PureOff 미니 타이머";
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, false, 40, true);

        _rootBorder = new Border();
        _rootBorder.CornerRadius = new CornerRadius(12);
        _rootBorder.BorderThickness = new Thickness(1);
        _rootBorder.Padding = new Thickness(16, 12, 16, 12);
        // MinWidth keeps the box from shrinking when the main text is short, while SizeToContent
        // lets the window grow when the side panel appears.
        _rootBorder.MinWidth = 184;
        _rootBorder.Cursor = Cursors.SizeAll;

        Grid contentGrid = new Grid();
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Column 0: text block (state dot + meta + big clock/timer).
        StackPanel textPanel = new StackPanel { MinWidth = 156, VerticalAlignment = VerticalAlignment.Center };
        StackPanel metaPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        _stateDot = ControlFactory.CreateDot(ControlFactory.SuccessLightBrush, 6);
        _stateDot.Margin = new Thickness(0, 0, 6, 0);
        _metaText = new TextBlock();
        _metaText.FontFamily = ControlFactory.BodyFontFamily;
        _metaText.FontSize = 11.5;
        _metaText.VerticalAlignment = VerticalAlignment.Center;
        metaPanel.Children.Add(_stateDot);
        metaPanel.Children.Add(_metaText);
        _mainText = new FixedDigitTextBlock();
        _mainText.HorizontalAlignment = HorizontalAlignment.Center;
        _mainText.FontWeight = FontWeights.SemiBold;
        textPanel.Children.Add(metaPanel);
        textPanel.Children.Add(_mainText);
        Grid.SetColumn(textPanel, 0);
        contentGrid.Children.Add(textPanel);

        // Column 1: vertical separator (clock <-> action grid).
        _miniSeparator = new Border { Width = 1, Margin = new Thickness(16, 2, 16, 2), SnapsToDevicePixels = true, Visibility = Visibility.Collapsed };
        Grid.SetColumn(_miniSeparator, 1);
        contentGrid.Children.Add(_miniSeparator);

        // Column 2 (optional): output/sound panel. Empty by default.
        _miniSoundActionGrid = new Grid { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Makes this grid the shared-size scope for the key-chip column group that BuildSoundPanel
        // assigns.
        Grid.SetIsSharedSizeScope(_miniSoundActionGrid, true);
        Grid.SetColumn(_miniSoundActionGrid, 2);
        contentGrid.Children.Add(_miniSoundActionGrid);

        _rootBorder.Child = contentGrid;

        ContextMenu contextMenu = ControlFactory.CreateContextMenu();
        BuildContextMenu(contextMenu);
        _rootBorder.ContextMenu = contextMenu;
        // The menu is rebuilt on every opening so check marks reflect settings changed elsewhere,
        // and the popup is hidden first so it does not sit over the menu.
        _rootBorder.ContextMenuOpening += delegate {
            StopWatching();
            BuildContextMenu(contextMenu);
        };

        _previewWindow = new ShortcutHintWindow(_schedulerEngine);
        _previewWindow.OutputModeChosen = delegate(SplitMode mode) {
            if (OutputModeChanged != null) OutputModeChanged(mode);
        };
        // Preset picks from the popup go through the same background trigger as the context menu.
        _previewWindow.PresetChosen = delegate(string key) { TriggerSoundPreset(key); };
        _previewWindow.Dismissed = delegate { if (_focusMainWindowAction != null) _focusMainWindowAction(); };
        // When the pointer leaves the popup, the poll decides whether it went back to the window
        // or away, instead of hiding at once.
        _previewWindow.MouseLeftWindow = delegate { if (!_hoverPollTimer.IsEnabled) _hoverPollTimer.Start(); };

        _hoverTimer = new DispatcherTimer();
        _hoverTimer.Interval = TimeSpan.FromMilliseconds(75);
        // The tick stops its own timer before showing, so each entry yields at most one open.
        _hoverTimer.Tick += delegate(object sender, EventArgs args) {
            _hoverTimer.Stop();
            ShowPopup(false);
        };
        _hoverPollTimer = new DispatcherTimer();
        _hoverPollTimer.Interval = TimeSpan.FromMilliseconds(160);
        _hoverPollTimer.Tick += delegate(object sender, EventArgs args) {
            if (!IsPointerInHoverTargets()) StopWatching();
        };

        // Entering resets anchor mode. If the popup is already up it is refreshed at once and the
        // poll restarted; otherwise the delay is restarted, so a pass across the window shorter
        // than 75 ms never opens it.
        _rootBorder.MouseEnter += delegate(object sender, MouseEventArgs args) {
            if (_dragging || IsSuppressed) return;
            if (_rootBorder.ContextMenu != null && _rootBorder.ContextMenu.IsOpen) return;
            _hoveringAnchor = false;
            _hoverAnchor = null;
            _hoverPollTimer.Stop();
            if (_previewWindow.IsVisible) {
                ShowPopup(false);
                _hoverPollTimer.Start();
            } else {
                _hoverTimer.Stop();
                _hoverTimer.Start();
            }
        };
        // Leaving cancels a pending open; an open popup is left to the poll so the pointer can
        // cross the gap into it.
        _rootBorder.MouseLeave += delegate(object sender, MouseEventArgs args) {
            _hoverTimer.Stop();
            if (_previewWindow.IsVisible && !_hoverPollTimer.IsEnabled) _hoverPollTimer.Start();
        };
        // A double click toggles clock mode and skips dragging. A single press drags the window,
        // then snaps it to within 14 units of the work area and saves the position with a flush.
        _rootBorder.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args) {
            StopWatching();
            if (args.ClickCount == 2) {
                ToggleClockMode();
                args.Handled = true;
                return;
            }

            try {
                _dragging = true;
                try {
                    // DragMove returns only when the button is released; the finally clears the
                    // flag even if it throws, and the outer catch swallows the exception DragMove
                    // raises when the left button is not down.
                    DragMove();
                } finally {
                    _dragging = false;
                }
                ControlFactory.SnapToWorkArea(this, 14);
                PersistCurrentPositionAsPhysical(true);
            } catch {
                _dragging = false;
            }
        };

        Content = _rootBorder;
        // The handle first exists here, so a saved physical position can be applied; Loaded
        // repeats the attempt after layout has sized the window.
        SourceInitialized += delegate(object sender, EventArgs args) {
            _sourceWindow = PresentationSource.FromVisual(this) as HwndSource;
            ApplyPendingWindowPosition();
        };
        Loaded += delegate(object sender, RoutedEventArgs args) { ApplyPendingWindowPosition(); };
        // A size change such as the side panel appearing can push the window past the work-area
        // edge, so it is clamped back; skipped while dragging, suppressed, unloaded or hidden.
        SizeChanged += delegate(object sender, SizeChangedEventArgs args) {
            if (_dragging || IsSuppressed || !IsLoaded || !IsVisible) return;
            ClampCurrentPositionIfNeeded();
        };
        // Saves every move without asking the owner to save; the end of a drag is what requests
        // the save.
        LocationChanged += delegate(object sender, EventArgs args) {
            if (_dragging || !IsLoaded || !IsVisible) return;
            PersistCurrentPositionAsPhysical(false);
        };
        // Hiding this window hides the popup too, except while the popup is anchored to another
        // element and can outlive it.
        IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs args) {
            if (!IsVisible && !_hoveringAnchor) StopWatching();
        };
        // The position is recorded before either branch, so hiding instead of closing also keeps
        // it. The popup is closed only on a real close, with IsClosing set first and any error
        // swallowed.
        Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) {
            StopWatching();
            if (IsVisible) PersistCurrentPositionAsPhysical(false);
            if (!AllowClose) {
                args.Cancel = true;
                Hide();
                return;
            }
            _previewWindow.IsClosing = true;
            try { _previewWindow.Close(); } catch { }
        };

        ApplyAppearance();
        UpdateDisplay(DateTime.Now);
    }

    /// <summary>
    /// Clears and refills the menu from current state: main window and clock toggle, two checkable
    /// settings, routing items when devices are found, one item per hotkey preset when hotkeys are
    /// enabled, then the site and hide items.
    /// </summary>
    private void BuildContextMenu(ContextMenu contextMenuLocal) {
        contextMenuLocal.Items.Clear();

        MenuItem openMainItem = new MenuItem { Header = "메인 창 열기" };
        openMainItem.Click += delegate { if (_focusMainWindowAction != null) _focusMainWindowAction(); };
        contextMenuLocal.Items.Add(openMainItem);

        MenuItem toggleClockItem = new MenuItem { Header = "시계 / 남은 시간 전환" };
        toggleClockItem.Click += delegate { ToggleClockMode(); };
        contextMenuLocal.Items.Add(toggleClockItem);

        MenuItem alwaysOnTopItem = new MenuItem { Header = "항상 위에 고정", IsCheckable = true, IsChecked = _schedulerEngine.Settings.TimerAlwaysOnTop };
        alwaysOnTopItem.Click += delegate {
            _schedulerEngine.Settings.TimerAlwaysOnTop = alwaysOnTopItem.IsChecked;
            ApplyAppearance();
            if (_requestSaveSettingsAction != null) _requestSaveSettingsAction();
            if (SettingsApplied != null) SettingsApplied();
        };
        contextMenuLocal.Items.Add(alwaysOnTopItem);

        MenuItem showSoundPresetsItem = new MenuItem { Header = "우측에 활성 사운드 설정 표시", IsCheckable = true, IsChecked = _schedulerEngine.Settings.ShowSoundPresetsOnMiniTimer };
        showSoundPresetsItem.Click += delegate {
            _schedulerEngine.Settings.ShowSoundPresetsOnMiniTimer = showSoundPresetsItem.IsChecked;
            // Clearing the signature forces the side panel to appear or disappear on this refresh.
            _renderedSoundKey = string.Empty;
            UpdateDisplay(DateTime.Now);
            if (_requestSaveSettingsAction != null) _requestSaveSettingsAction();
            if (SettingsApplied != null) SettingsApplied();
        };
        contextMenuLocal.Items.Add(showSoundPresetsItem);

        // Routing entries appear only when the resolver reports devices, and a mode is checked
        // only when it is confirmed, so an unconfirmed route shows no check at all.
        CacheKey route = AudioRouteResolver.Resolve(_schedulerEngine.Settings, true);
        if (route != null && route.DevicesFound) {
            contextMenuLocal.Items.Add(ControlFactory.CreateSeparator());
            // The split item's wording depends on whether the speaker keyword contains a fixed
            // substring, compared without regard to case.
            bool splitToMr4 = _schedulerEngine.Settings.SpeakerDeviceKeyword != null && _schedulerEngine.Settings.SpeakerDeviceKeyword.IndexOf("MR4", System.StringComparison.OrdinalIgnoreCase) >= 0;
            MenuItem routingSplitItem = new MenuItem { Header = splitToMr4 ? "출력 분리 · MR4 + 게임 헤드셋  (Ctrl+Alt+6)" : "출력 분리 · 스피커 + 게임 헤드셋  (Ctrl+Alt+6)", IsChecked = !route.ModeUnconfirmed && route.Mode == SplitMode.Split };
            routingSplitItem.Click += delegate { if (OutputModeChanged != null) OutputModeChanged(SplitMode.Split); };
            contextMenuLocal.Items.Add(routingSplitItem);
            MenuItem routingBroadcastItem = new MenuItem { Header = "출력 통합 · 전체 헤드셋  (Ctrl+Alt+7)", IsChecked = !route.ModeUnconfirmed && route.Mode == SplitMode.Join };
            routingBroadcastItem.Click += delegate { if (OutputModeChanged != null) OutputModeChanged(SplitMode.Join); };
            contextMenuLocal.Items.Add(routingBroadcastItem);
            MenuItem routingBroadcastAllItem = new MenuItem { Header = "출력 통합 · 전체 스피커·게임 포함  (Ctrl+Alt+8)", IsChecked = !route.ModeUnconfirmed && route.Mode == SplitMode.Merge };
            routingBroadcastAllItem.Click += delegate { if (OutputModeChanged != null) OutputModeChanged(SplitMode.Merge); };
            contextMenuLocal.Items.Add(routingBroadcastAllItem);
            MenuItem routingPickerItem = new MenuItem { Header = "스피커 · 헤드셋 장치 선택" };
            routingPickerItem.Click += delegate { if (DeviceSelectRequested != null) DeviceSelectRequested(); };
            contextMenuLocal.Items.Add(routingPickerItem);
        }

        // Hotkey settings are loaded fresh on each build, so the preset items follow changes made
        // outside this window.
        HotkeySettings hotkeySettings = ConfigStore.LoadConfiguration();
        if (hotkeySettings.Enabled && hotkeySettings.HotkeyPresets.Count > 0) {
            contextMenuLocal.Items.Add(ControlFactory.CreateSeparator());
            for (int si = 0; si < hotkeySettings.HotkeyPresets.Count; si++) {
                HotkeyEntry preset = hotkeySettings.HotkeyPresets[si];
                // Copied into a local inside the loop body so each Click handler keeps its own
                // preset's key.
                string presetKeyCaptured = preset.HotKey;
                string presetLabel = !string.IsNullOrEmpty(preset.DisplayName) ? preset.DisplayName : preset.PresetName;
                // An always-active preset that is not the selected one is shown checked and
                // disabled, with no click handler.
                if (preset.AlwaysActive && !preset.IsSelected) {
                    MenuItem alwaysItem = new MenuItem { Header = string.Format("{0}  ({1} · 항상 활성)", presetLabel, preset.HotkeyText), IsChecked = true, IsEnabled = false };
                    contextMenuLocal.Items.Add(alwaysItem);
                    continue;
                }
                // Checked only when the preset is the selected one and the equalizer flag is on.
                MenuItem presetItem = new MenuItem { Header = string.Format("{0}  ({1})", presetLabel, preset.HotkeyText), IsChecked = preset.IsSelected && hotkeySettings.EqualizerOn };
                presetItem.Click += delegate { TriggerSoundPreset(presetKeyCaptured); };
                contextMenuLocal.Items.Add(presetItem);
            }
        }
        contextMenuLocal.Items.Add(ControlFactory.CreateSeparator());

        MenuItem officialFundingItem = new MenuItem { Header = "공식 사이트 · 후원 안내" };
        officialFundingItem.Click += delegate { if (SiteRequested != null) SiteRequested(); };
        contextMenuLocal.Items.Add(officialFundingItem);

        MenuItem hideTimerItem = new MenuItem { Header = "미니 타이머 숨기기" };
        hideTimerItem.Click += delegate {
            // Falls back to hiding directly when the owner set no handler.
            if (HideRequested != null) HideRequested(); else Hide();
        };
        contextMenuLocal.Items.Add(hideTimerItem);
    }

    /// <summary>
    /// Runs the hotkey trigger on a pool thread so the UI stays responsive, then returns to the
    /// dispatcher to clear the signature and redraw, because WPF elements may only be touched on
    /// their own thread. Blank or whitespace keys are ignored.
    /// </summary>
    private void TriggerSoundPreset(string keyName) {
        if (string.IsNullOrWhiteSpace(keyName)) return;
        ThreadPool.QueueUserWorkItem(delegate {
            ConfigStore.TriggerSoundHotkey(keyName, true, true);
            Dispatcher.BeginInvoke(new Action(delegate {
                _renderedSoundKey = string.Empty;
                UpdateDisplay(DateTime.Now);
                if (SettingsApplied != null) SettingsApplied();
            }));
        });
    }

    /// <summary>
    /// Five-brush form for callers that don't need the item brushes; it discards them.
    /// </summary>
    public static void GetThemeBrushes(int themeIndex,
        out SolidColorBrush windowBgBrush, out SolidColorBrush borderBrush,
        out SolidColorBrush primaryTextBrush, out SolidColorBrush secondaryTextBrush, out SolidColorBrush accentBrush) {
        SolidColorBrush itemBackground;
        SolidColorBrush itemBorder;
        GetThemeBrushes(themeIndex, out windowBgBrush, out borderBrush, out primaryTextBrush, out secondaryTextBrush, out accentBrush, out itemBackground, out itemBorder);
    }

    /// <summary>
    /// Maps a theme index to its brushes: indices 1 to 4 have their own palettes, and any other
    /// value, including 0 or a negative, falls to the default dark palette. Each branch assigns
    /// every out parameter.
    /// </summary>
    public static void GetThemeBrushes(int themeIndex,
        out SolidColorBrush windowBgBrush, out SolidColorBrush borderBrush,
        out SolidColorBrush primaryTextBrush, out SolidColorBrush secondaryTextBrush, out SolidColorBrush accentBrush,
        out SolidColorBrush itemBackgroundBrush, out SolidColorBrush itemBorderBrush) {
        switch (themeIndex) {
            case 1:
                windowBgBrush = ControlFactory.CreateBrush(255, 255, 255);
                borderBrush = ControlFactory.CreateBrush(207, 214, 224); // #CFD6E0
                primaryTextBrush = ControlFactory.CreateBrush(17, 24, 39); // #111827
                secondaryTextBrush = ControlFactory.CreateBrush(107, 116, 135); // #6B7487
                accentBrush = ControlFactory.AccentBrush;
                itemBackgroundBrush = ControlFactory.CreateBrush(242, 244, 247); // #F2F4F7
                itemBorderBrush = ControlFactory.CreateBrush(207, 214, 224); // #CFD6E0
                break;
            case 2:
                windowBgBrush = ControlFactory.CreateBrush(20, 30, 66); // #141E42
                borderBrush = ControlFactory.CreateBrush(45, 71, 138); // #2D478A
                primaryTextBrush = ControlFactory.CreateBrush(241, 245, 255); // #F1F5FF
                secondaryTextBrush = ControlFactory.CreateBrush(165, 188, 232); // #A5BCE8
                accentBrush = ControlFactory.CreateBrush(96, 165, 250); // #60A5FA
                itemBackgroundBrush = ControlFactory.CreateBrush(30, 45, 94); // #1E2D5E
                itemBorderBrush = ControlFactory.CreateBrush(54, 82, 164); // #3652A4
                break;
            case 3:
                windowBgBrush = ControlFactory.CreateBrush(17, 56, 38); // #113826
                borderBrush = ControlFactory.CreateBrush(32, 96, 65); // #206041
                primaryTextBrush = ControlFactory.CreateBrush(240, 253, 244); // #F0FDF4
                secondaryTextBrush = ControlFactory.CreateBrush(167, 224, 188); // #A7E0BC
                accentBrush = ControlFactory.SuccessLightBrush;
                itemBackgroundBrush = ControlFactory.CreateBrush(25, 75, 52); // #194B34
                itemBorderBrush = ControlFactory.CreateBrush(42, 112, 78); // #2A704E
                break;
            case 4:
                windowBgBrush = ControlFactory.CreateBrush(15, 15, 17); // #0F0F11
                borderBrush = ControlFactory.CreateBrush(46, 46, 52); // #2E2E34
                primaryTextBrush = ControlFactory.CreateBrush(237, 237, 240); // #EDEDF0
                secondaryTextBrush = ControlFactory.CreateBrush(142, 142, 152); // #8E8E98
                accentBrush = ControlFactory.SuccessLightBrush;
                itemBackgroundBrush = ControlFactory.CreateBrush(28, 28, 33); // #1C1C21
                itemBorderBrush = ControlFactory.CreateBrush(52, 52, 61); // #34343D
                break;
            default:
                windowBgBrush = ControlFactory.InkDarkBrush;
                borderBrush = ControlFactory.SurfaceDarkBrush;
                primaryTextBrush = ControlFactory.LightTextBrush;
                secondaryTextBrush = ControlFactory.DisabledTextBrush;
                accentBrush = ControlFactory.SuccessLightBrush;
                itemBackgroundBrush = ControlFactory.CreateBrush(27, 32, 46); // #1B202E
                itemBorderBrush = ControlFactory.CreateBrush(46, 54, 74); // #2E364A
                break;
        }
    }

    /// <summary>
    /// Overload without an output-route row.
    /// </summary>
    public static bool BuildSoundPanel(Grid targetGrid, HotkeySettings dispatchSettings, int themeIndex, bool previewMode = false) {
        return BuildSoundPanel(targetGrid, dispatchSettings, null, themeIndex, previewMode);
    }

    /// <summary>
    /// Refills targetGrid as rows of dot, name and key chip: an optional output-mode row from
    /// headset, then either one placeholder row or one row per active configuration. Returns false
    /// with the grid empty when there is neither a usable route nor enabled sound settings, which
    /// the caller uses to collapse the panel.
    /// </summary>
    public static bool BuildSoundPanel(Grid targetGrid, HotkeySettings dispatchSettings, CacheKey headset, int themeIndex, bool previewMode = false) {
        if (targetGrid == null) return false;
        targetGrid.Children.Clear();
        targetGrid.RowDefinitions.Clear();
        targetGrid.ColumnDefinitions.Clear();

        // A route counts only when devices were found and it has a title to show.
        bool hasHeadset = headset != null && headset.DevicesFound && !string.IsNullOrEmpty(headset.ModeTitle);
        bool hasSounds = dispatchSettings != null && dispatchSettings.Enabled;
        if (!hasHeadset && !hasSounds) return false;

        SolidColorBrush windowBg;
        SolidColorBrush border;
        SolidColorBrush namePrimary;
        SolidColorBrush nameMuted;
        SolidColorBrush accent;
        SolidColorBrush itemBg;
        SolidColorBrush itemBorder;
        GetThemeBrushes(themeIndex, out windowBg, out border, out namePrimary, out nameMuted, out accent, out itemBg, out itemBorder);

        // 3-column grid: [state dot] [name] [key chip]
        targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The chip column joins a shared-size group whose name differs between preview and normal
        // mode, so chips only match widths with columns of the same mode inside a shared-size
        // scope.
        targetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = previewMode ? "PreviewSoundKeyCol" : "MiniSoundKeyCol" });

        double nameFontSize = previewMode ? 11.0 : 12.0;
        double keyFontSize = 11.0;
        int currentRow = 0;

        // Headset row: name + current output mode chip.
        if (hasHeadset) {
            targetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Ellipse dot = ControlFactory.CreateDot(accent, 6);
            // An unconfirmed mode draws its dot at 0.72 opacity instead of full strength.
            dot.Opacity = headset.ModeUnconfirmed ? 0.72 : 1.0;
            dot.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetRow(dot, currentRow);
            Grid.SetColumn(dot, 0);

            TextBlock nameText = new TextBlock { Text = headset.ModeTitle, FontFamily = ControlFactory.BodyFontFamily, FontSize = nameFontSize, FontWeight = FontWeights.SemiBold, Foreground = namePrimary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            if (!previewMode && !string.IsNullOrEmpty(headset.ToolTip)) nameText.ToolTip = headset.ToolTip;
            Grid.SetRow(nameText, currentRow);
            Grid.SetColumn(nameText, 1);

            targetGrid.Children.Add(dot);
            targetGrid.Children.Add(nameText);

            if (!string.IsNullOrEmpty(headset.HotkeyChip)) {
                Border keyChip = new Border { Background = (Brush)itemBg, BorderBrush = (Brush)itemBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = previewMode ? new Thickness(5, 1, 5, 1) : new Thickness(6, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };
                TextBlock keyText = new TextBlock { Text = headset.HotkeyChip, FontFamily = ControlFactory.BodyFontFamily, FontSize = keyFontSize, FontWeight = FontWeights.Normal, Foreground = (Brush)nameMuted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                keyChip.Child = keyText;
                Grid.SetRow(keyChip, currentRow);
                Grid.SetColumn(keyChip, 2);
                targetGrid.Children.Add(keyChip);
            }
            currentRow++;
        }

        // With a route row but sound settings disabled, the panel still counts as having content.
        if (!hasSounds) return true;

        // Sound preset rows.
        if (!dispatchSettings.EqualizerOn || dispatchSettings.ActiveConfigurations.Count == 0) {
            targetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The first row has no top gap and later rows get 4, so below a route row this
            // placeholder gets 4.
            double topMargin = (currentRow == 0) ? 0 : 4;
            Ellipse dotEmpty = ControlFactory.CreateDot(nameMuted, 6);
            dotEmpty.Opacity = 0.45;
            dotEmpty.Margin = new Thickness(0, topMargin, 8, 0);
            Grid.SetRow(dotEmpty, currentRow);
            Grid.SetColumn(dotEmpty, 0);
            TextBlock nameEmpty = new TextBlock { Text = !dispatchSettings.EqualizerOn ? "사운드 설정 꺼짐" : "활성 사운드 없음", FontFamily = ControlFactory.BodyFontFamily, FontSize = nameFontSize, Foreground = (Brush)nameMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, topMargin, 0, 0) };
            Grid.SetRow(nameEmpty, currentRow);
            Grid.SetColumn(nameEmpty, 1);
            targetGrid.Children.Add(dotEmpty);
            targetGrid.Children.Add(nameEmpty);
            return true;
        }

        for (int i = 0; i < dispatchSettings.ActiveConfigurations.Count; i++) {
            HotkeyEntry preset = dispatchSettings.ActiveConfigurations[i];
            targetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            double topMargin = (currentRow == 0) ? 0 : 4;

            // Muted settings dim every row alike (muted brush at 0.45) and append a muted marker
            // to the name; otherwise the selected preset is at full strength and the others at
            // 0.82.
            Ellipse dot = ControlFactory.CreateDot(dispatchSettings.Muted ? (Brush)nameMuted : (Brush)accent, 6);
            dot.Opacity = dispatchSettings.Muted ? 0.45 : (preset.IsSelected ? 1.0 : 0.82);
            dot.Margin = new Thickness(0, topMargin, 8, 0);
            Grid.SetRow(dot, currentRow);
            Grid.SetColumn(dot, 0);

            string nameText = !string.IsNullOrEmpty(preset.DisplayName) ? preset.DisplayName : preset.PresetName;
            string displayName = dispatchSettings.Muted ? nameText + " (음소거)" : nameText;
            TextBlock nameBlock = new TextBlock { Text = displayName, FontFamily = ControlFactory.BodyFontFamily, FontSize = nameFontSize, FontWeight = preset.IsSelected ? FontWeights.SemiBold : FontWeights.Normal, Foreground = (Brush)namePrimary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, topMargin, 8, 0) };
            if (!previewMode) {
                // The tooltip picks one of four states from IsSelected and AlwaysActive, followed
                // by the device name when one is set.
                string tipState = preset.IsSelected ? (preset.AlwaysActive ? "기본 및 항상 활성" : "현재 선택 활성") : (preset.AlwaysActive ? "항상 활성 유지" : "추가 활성");
                nameBlock.ToolTip = !string.IsNullOrEmpty(preset.Device) ? string.Format("{0} · {1}", tipState, preset.Device) : tipState;
            }
            Grid.SetRow(nameBlock, currentRow);
            Grid.SetColumn(nameBlock, 1);

            targetGrid.Children.Add(dot);
            targetGrid.Children.Add(nameBlock);

            // Without hotkey text, an always-active preset still gets a chip with a fixed label,
            // and any other preset gets no chip.
            string keyCaps = !string.IsNullOrEmpty(preset.HotkeyText) ? preset.HotkeyText : (preset.AlwaysActive ? "상시" : string.Empty);
            if (!string.IsNullOrEmpty(keyCaps)) {
                Border keyChip = new Border { Background = (Brush)itemBg, BorderBrush = (Brush)itemBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = previewMode ? new Thickness(5, 1, 5, 1) : new Thickness(6, 2, 6, 2), Margin = new Thickness(0, topMargin, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };
                TextBlock keyText = new TextBlock { Text = keyCaps, FontFamily = ControlFactory.BodyFontFamily, FontSize = keyFontSize, FontWeight = FontWeights.Normal, Foreground = (Brush)nameMuted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                keyChip.Child = keyText;
                Grid.SetRow(keyChip, currentRow);
                Grid.SetColumn(keyChip, 2);
                targetGrid.Children.Add(keyChip);
            }
            currentRow++;
        }
        return true;
    }

    /// <summary>
    /// Flips between wall clock and countdown, redraws at once and asks the owner to save.
    /// </summary>
    public void ToggleClockMode() {
        _schedulerEngine.Settings.UseClockMode = !_schedulerEngine.Settings.UseClockMode;
        UpdateDisplay(DateTime.Now);
        if (_requestSaveSettingsAction != null) _requestSaveSettingsAction();
    }

    /// <summary>
    /// Pushes settings into the window: topmost, opacity, theme colours, text rendering and clock
    /// font. Opacity is percent divided by 100 and clamped to 0.25..1.0, so 10 gives 0.25 and 80
    /// gives 0.8, while a suppressed window is 0 regardless. Both signatures are cleared so the
    /// side panel and popup redraw in the new colours.
    /// </summary>
    public void ApplyAppearance() {
        AppSettings settings = _schedulerEngine.Settings;
        Topmost = settings.TimerAlwaysOnTop;
        Opacity = IsSuppressed ? 0 : Math.Max(0.25, Math.Min(1.0, settings.WindowOpacityPercent / 100.0));
        SolidColorBrush windowBg;
        SolidColorBrush border;
        SolidColorBrush primaryText;
        SolidColorBrush secondaryText;
        SolidColorBrush accent;
        GetThemeBrushes(settings.TimerThemeIndex, out windowBg, out border, out primaryText, out secondaryText, out accent);
        // ClearType is used only for theme 1 at 98 percent opacity or more; any other theme or
        // lower opacity renders grayscale text.
        bool lightOpaque = settings.TimerThemeIndex == 1 && !(settings.WindowOpacityPercent < 98);
        _rootBorder.Background = windowBg;
        _rootBorder.BorderBrush = border;
        _miniSeparator.Background = border;
        TextOptions.SetTextRenderingMode(_rootBorder, lightOpaque ? TextRenderingMode.ClearType : TextRenderingMode.Grayscale);
        RenderOptions.SetClearTypeHint(_rootBorder, lightOpaque ? ClearTypeHint.Enabled : ClearTypeHint.Auto);
        _mainText.Foreground = primaryText;
        _mainText.GrayscaleText = !lightOpaque;
        _metaText.Foreground = secondaryText;
        _mainText.FontFamily = ControlFactory.GetUiFontFamily(settings.ClockFontFamily);
        // Clock font size is clamped to 12..64, so 80 becomes 64 and 8 becomes 12.
        _mainText.FontSize = Math.Max(12, Math.Min(64, settings.ClockFontSize));
        _renderedSoundKey = string.Empty;
        if (_previewWindow != null) {
            _previewWindow.SuppressFadeIn = IsSuppressed;
            _previewWindow.ClearSignature();
            if (_previewWindow.IsVisible) _previewWindow.TryRenderHints();
        }
    }

    /// <summary>
    /// Forces the side panel and an open popup to redraw, for callers that changed sound or route
    /// state elsewhere.
    /// </summary>
    public void InvalidateSoundPopup() {
        _renderedSoundKey = string.Empty;
        if (_previewWindow != null) {
            _previewWindow.ClearSignature();
            if (_previewWindow.IsVisible) _previewWindow.TryRenderHints();
        }
    }

    // Mini timer panel content refresh.
    public void UpdateDisplay(DateTime now) {
        // Picks one of three layouts: clock mode always shows the time, with the countdown in the
        // meta text when an event is running; otherwise a running event shows its remaining time;
        // otherwise the main text is zeros and the meta text shows the next re-enable time or that
        // nothing is pending.
        AppSettings settings = _schedulerEngine.Settings;
        ScheduleCandidate currentEvent = _schedulerEngine.GetNextSchedule(now);
        SolidColorBrush windowBg;
        SolidColorBrush border;
        SolidColorBrush primaryText;
        SolidColorBrush secondaryText;
        SolidColorBrush accent;
        GetThemeBrushes(settings.TimerThemeIndex, out windowBg, out border, out primaryText, out secondaryText, out accent);
        // Running means the next schedule exists and is counting; the state dot then uses the
        // accent at full strength, and otherwise the secondary colour at 0.45.
        bool running = currentEvent != null && currentEvent.IsCounting;
        _stateDot.Fill = running ? accent : secondaryText;
        _stateDot.Opacity = running ? 1.0 : 0.45;

        if (settings.UseClockMode) {
            string dateStamp = settings.ShowDayOfWeek
                ? string.Format("{0:MM월 dd일} ({1})", now, ScheduleFormatter.GetDayName(now.DayOfWeek))
                : string.Format("{0:yyyy-MM-dd}", now);
            if (running) _metaText.Text = string.Format("{0} · {1} {2} 남음", dateStamp, ScheduleFormatter.GetTaskLabel(currentEvent.Item.Task), ScheduleFormatter.FormatClock(currentEvent.RemainingSeconds, false));
            else _metaText.Text = dateStamp + " · 현재 시각";

            string ampm = (now.Hour < 12) ? "오전" : "오후";
            // 12-hour conversion: hour 0 shows 12 with the morning label, 12 shows 12 with the
            // afternoon label, and 13 shows 1 with the afternoon label.
            int hour12 = now.Hour % 12; if (hour12 == 0) hour12 = 12;
            _mainText.Text = settings.ShowSeconds ? string.Format("{0} {1:D2}:{2:D2}:{3:D2}", ampm, hour12, now.Minute, now.Second) : string.Format("{0} {1:D2}:{2:D2}", ampm, hour12, now.Minute);
        } else if (running) {
            _metaText.Text = string.Format("{0} 남은 시간", ScheduleFormatter.GetTaskLabel(currentEvent.Item.Task));
            _mainText.Text = ScheduleFormatter.FormatClock(currentEvent.RemainingSeconds, settings.ShowSeconds);
        } else {
            ScheduleCandidate nextEvent = _schedulerEngine.GetNearestAutoEnableSchedule(now);
            if (nextEvent != null && nextEvent.AutoEnableTime != null) {
                DateTime activation;
                activation = nextEvent.AutoEnableTime.Value;
                // Same-day times show only hour and minute, next-day times get the word for
                // tomorrow, and anything later also shows month and day; at 22:00 an activation at
                // 07:30 the next day falls in the tomorrow case.
                _metaText.Text = activation.Date == now.Date ? string.Format("{0:HH:mm} 재활성 대기", activation) : (activation.Date == now.Date.AddDays(1) ? string.Format("내일 {0:HH:mm} 재활성", activation) : string.Format("{0:MM-dd HH:mm} 재활성", activation));
            } else {
                string weekdaySuffix = settings.ShowDayOfWeek ? string.Format(" ({0})", ScheduleFormatter.GetDayName(now.DayOfWeek)) : string.Empty;
                _metaText.Text = string.Format("예약 대기 없음 · {0:HH:mm}{1}", now, weekdaySuffix);
            }
            _mainText.Text = settings.ShowSeconds ? "00:00:00" : "00:00";
        }
        // The side panel and an open popup refresh on every display update; the signature check
        // skips the rebuild when nothing changed.
        RefreshSoundMiniPanel(settings);
        if (_previewWindow != null && _previewWindow.IsVisible) _previewWindow.TryRenderHints();
    }

    /// <summary>
    /// Shows, hides or rebuilds the side panel. When the setting is off, the panel and separator
    /// are collapsed and emptied and the signature is set to a marker without separators that no
    /// real signature equals, so turning it back on rebuilds.
    /// </summary>
    private void RefreshSoundMiniPanel(AppSettings settings) {
        if (!settings.ShowSoundPresetsOnMiniTimer) {
            if (_miniSoundActionGrid.Visibility != Visibility.Collapsed) {
                _miniSeparator.Visibility = Visibility.Collapsed;
                _miniSoundActionGrid.Visibility = Visibility.Collapsed;
                _miniSoundActionGrid.Children.Clear();
            }
            _renderedSoundKey = "hidden";
            return;
        }
        HotkeySettings soundSettings = ConfigStore.LoadConfiguration();
        CacheKey route = AudioRouteResolver.Resolve(settings, true);
        // The signature joins theme, route key and serialized sound settings, so a change in any
        // of them triggers a rebuild and identical input leaves the grid untouched.
        string signature = settings.TimerThemeIndex.ToString() + "|" + route.ToKey() + "|" + soundSettings.Serialize();
        if (string.Equals(_renderedSoundKey, signature, StringComparison.Ordinal)) return;
        _renderedSoundKey = signature;
        bool hasContent = BuildSoundPanel(_miniSoundActionGrid, soundSettings, route, settings.TimerThemeIndex, false);
        _miniSeparator.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
        _miniSoundActionGrid.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Position, appearance and text are prepared only while hidden; the later steps run on every
    /// call, so a visible window is also re-laid-out and clamped. When activateWindow is false,
    /// ShowActivated is switched off for the call and restored in finally, so the window appears
    /// without taking focus.
    /// </summary>
    public void ShowMiniTimer(bool activateWindow = true) {
        bool oldActivated = ShowActivated;
        if (!activateWindow) ShowActivated = false;
        try {
            if (!IsVisible) {
                PrepareInitialPosition();
                ApplyAppearance();
                UpdateDisplay(DateTime.Now);
                Show();
            }
            UpdateLayout();
            ApplyPendingWindowPosition();
            ClampCurrentPositionIfNeeded();
            if (activateWindow && ShowActivated) Activate();
        } finally {
            if (!activateWindow) ShowActivated = oldActivated;
        }
    }

    /// <summary>
    /// Keeps the window inside the work area of its monitor, in physical pixels. The monitor is the
    /// one containing the window's centre, or failing that its top-left with 16 pixels of slack; if
    /// neither matches the window is left where it is. A moved window is saved without a flush.
    /// </summary>
    private void ClampCurrentPositionIfNeeded() {
        if (_sourceWindow == null || _sourceWindow.Handle == IntPtr.Zero) return;
        if (NativeMethods.IsIconic(_sourceWindow.Handle)) return;
        int left;
        int top;
        int width;
        int height;
        if (!NativeMethods.TryGetPhysicalWindowRect(_sourceWindow.Handle, out left, out top, out width, out height)) return;
        List<LayoutInfo> monitors = NativeMethods.GetMonitorWorkAreas();
        if (monitors == null || monitors.Count == 0) return;

        int centerX = left + width / 2;
        int centerY = top + height / 2;
        // The first monitor is only a default; it is used only after foundMonitor becomes true.
        LayoutInfo samePrimary = monitors[0];
        bool foundMonitor = false;
        for (int index = 0; index < monitors.Count; index++) {
            LayoutInfo monitor = monitors[index];
            if (centerX >= monitor.Left && centerX < monitor.Right && centerY >= monitor.Top && centerY < monitor.Bottom) {
                samePrimary = monitor;
                foundMonitor = true;
                break;
            }
        }
        if (!foundMonitor) {
            for (int index = 0; index < monitors.Count; index++) {
                LayoutInfo monitor = monitors[index];
                if (left >= monitor.Left - 16 && left < monitor.Right && top >= monitor.Top - 16 && top < monitor.Bottom) {
                    samePrimary = monitor;
                    foundMonitor = true;
                    break;
                }
            }
        }
        if (!foundMonitor) return;

        int x = left;
        int y = top;
        // Right and bottom edges are pulled in first, then left and top, so a window larger than
        // the work area ends at its left or top. With a work area of 0..1920, left 1800 and width
        // 200, x becomes 1720.
        if (left + width > samePrimary.WorkRight) x = Math.Max(samePrimary.WorkLeft, samePrimary.WorkRight - width);
        if (top + height > samePrimary.WorkBottom) y = Math.Max(samePrimary.WorkTop, samePrimary.WorkBottom - height);
        if (x < samePrimary.WorkLeft) x = samePrimary.WorkLeft;
        if (y < samePrimary.WorkTop) y = samePrimary.WorkTop;
        if (x == left && y == top) return;

        NativeMethods.MoveWindowTo(_sourceWindow.Handle, x, y);
        PersistCurrentPositionAsPhysical(false);
    }

    /// <summary>
    /// Sets Left and Top before the first Show, in device-independent units; it does nothing once a
    /// handle exists, since ApplyPendingWindowPosition covers that case.
    /// </summary>
    private void PrepareInitialPosition() {
        if (_sourceWindow != null && _sourceWindow.Handle != IntPtr.Zero) return;
        Rect workArea = SystemParameters.WorkArea;
        if (_schedulerEngine.Settings.HasSavedMiniPos && AppSettings.IsValidPosition(_schedulerEngine.Settings.MiniLeft, _schedulerEngine.Settings.MiniTop)) {
            // A physical position can't be expressed through Left and Top, so the window starts at
            // the work-area corner and ApplyPendingWindowPosition moves it to the saved pixels
            // once the handle exists.
            if (_schedulerEngine.Settings.MiniPosIsPhysical) {
                Left = workArea.Left;
                Top = workArea.Top;
            } else {
                Left = _schedulerEngine.Settings.MiniLeft;
                Top = _schedulerEngine.Settings.MiniTop;
            }
        } else {
            // With no saved position the window goes to the top-right with a 24-unit margin;
            // before the first layout ActualWidth is 0, so a width of 200 is assumed.
            double estimatedWidth = ActualWidth > 0 ? ActualWidth : 200;
            Left = Math.Max(workArea.Left, workArea.Right - estimatedWidth - 24);
            Top = workArea.Top + 24;
        }
    }

    /// <summary>
    /// Records the window's physical top-left as the saved position and marks it physical; a
    /// minimized window or a rect that fails the size check leaves the settings untouched. flush
    /// asks the owner to save now.
    /// </summary>
    private void PersistCurrentPositionAsPhysical(bool flush) {
        if (_sourceWindow == null || _sourceWindow.Handle == IntPtr.Zero) return;
        if (NativeMethods.IsIconic(_sourceWindow.Handle)) return;
        int left;
        int top;
        int width;
        int height;
        if (!NativeMethods.TryGetPhysicalWindowRect(_sourceWindow.Handle, out left, out top, out width, out height)) return;
        if (!NativeMethods.HasMeaningfulPhysicalSize(left, top, width, height)) return;
        _schedulerEngine.Settings.HasSavedMiniPos = true;
        _schedulerEngine.Settings.MiniPosIsPhysical = true;
        _schedulerEngine.Settings.MiniLeft = left;
        _schedulerEngine.Settings.MiniTop = top;
        if (flush && _requestSaveSettingsAction != null) _requestSaveSettingsAction();
    }

    /// <summary>
    /// Once the handle exists, moves the window to a valid saved physical position; with none, it
    /// clears the saved flags and places the window at the top-right of the cached monitor with a
    /// DPI-scaled margin. Before the handle exists it falls back to PrepareInitialPosition.
    /// </summary>
    private void ApplyPendingWindowPosition() {
        if (_sourceWindow != null && _sourceWindow.Handle != IntPtr.Zero) {
            if (_schedulerEngine.Settings.HasSavedMiniPos && AppSettings.IsValidPosition(_schedulerEngine.Settings.MiniLeft, _schedulerEngine.Settings.MiniTop)) {
                if (_schedulerEngine.Settings.MiniPosIsPhysical) NativeMethods.MoveWindowTo(_sourceWindow.Handle, (int)Math.Round(_schedulerEngine.Settings.MiniLeft), (int)Math.Round(_schedulerEngine.Settings.MiniTop));
                ControlFactory.CenterWindow(this, false);
                PersistCurrentPositionAsPhysical(false);
            } else {
                _schedulerEngine.Settings.HasSavedMiniPos = false;
                _schedulerEngine.Settings.MiniPosIsPhysical = false;
                LayoutInfo preferredMonitor;
                int miniLeft;
                int miniTop;
                int width;
                int height;
                if (NativeMethods.TryGetCachedMonitor(out preferredMonitor) && NativeMethods.TryGetPhysicalWindowRect(_sourceWindow.Handle, out miniLeft, out miniTop, out width, out height)) {
                    uint currentDpi = NativeMethods.GetWindowDpi(_sourceWindow.Handle);
                    // The margin is 24 at 96 DPI scaled by the window DPI, with 16 as a floor: 144
                    // DPI gives 36, while 48 DPI gives 12, which is raised to 16.
                    int margin = Math.Max(16, (int)Math.Round(24.0 * (currentDpi / 96.0)));
                    int x = Math.Max(preferredMonitor.WorkLeft, preferredMonitor.WorkRight - width - margin);
                    int y = preferredMonitor.WorkTop + margin;
                    NativeMethods.MoveWindowTo(_sourceWindow.Handle, x, y);
                } else ControlFactory.CenterWindow(this, false);
            }
            return;
        }
        PrepareInitialPosition();
    }

    // Hover popup lifecycle.
    public void ShowPopup(bool force = false) {
        // Opens the popup beside this window's physical rect and leaves anchor mode. It refuses
        // while dragging, hidden, with the menu open or before the handle exists, and while
        // suppressed unless forced. A forced popup does not start the poll here, so it stays until
        // StopWatching runs or a mouse leave starts the poll.
        if (_dragging || !IsVisible) return;
        if (!force && IsSuppressed) return;
        if (_rootBorder.ContextMenu != null && _rootBorder.ContextMenu.IsOpen) return;
        if (_sourceWindow == null || _sourceWindow.Handle == IntPtr.Zero) return;
        int left;
        int top;
        int width;
        int height;
        if (!NativeMethods.TryGetPhysicalWindowRect(_sourceWindow.Handle, out left, out top, out width, out height)) return;
        _hoveringAnchor = false;
        _hoverAnchor = null;
        _previewWindow.SuppressFadeIn = IsSuppressed;
        _previewWindow.ShowAt(left, top, width, height);
        if (_previewWindow.IsVisible && !force && !_hoverPollTimer.IsEnabled) _hoverPollTimer.Start();
    }

    /// <summary>
    /// Shows the popup next to an element in another window instead of this one. The element's
    /// screen rect comes from PointToScreen with a floor of 40 by 24 pixels and is cached for the
    /// pointer test; any failure while measuring or showing is swallowed.
    /// </summary>
    public void AnchorPopupTo(FrameworkElement anchor) {
        if (anchor == null || !anchor.IsVisible) return;
        PresentationSource source = PresentationSource.FromVisual(anchor);
        if (source == null || source.CompositionTarget == null) return;
        try {
            Point topLeft = anchor.PointToScreen(new Point(0, 0));
            Point size = anchor.PointToScreen(new Point(anchor.ActualWidth, anchor.ActualHeight));
            int left = (int)Math.Round(topLeft.X);
            int top = (int)Math.Round(topLeft.Y);
            int width = Math.Max(40, (int)Math.Round(size.X - topLeft.X));
            int height = Math.Max(24, (int)Math.Round(size.Y - topLeft.Y));
            _hoverTimer.Stop();
            _hoveringAnchor = true;
            _hoverAnchor = anchor;
            _hoverAnchorLeft = left;
            _hoverAnchorTop = top;
            _hoverAnchorWidth = width;
            _hoverAnchorHeight = height;
            _previewWindow.SuppressFadeIn = IsSuppressed;
            _previewWindow.ShowAt(left, top, width, height);
            if (_previewWindow.IsVisible && !_hoverPollTimer.IsEnabled) _hoverPollTimer.Start();
        } catch { }
    }

    /// <summary>
    /// Restarts the hide poll for an open popup when it is not already running.
    /// </summary>
    public void ResumeHideWatch() {
        if (_previewWindow != null && _previewWindow.IsVisible && !_hoverPollTimer.IsEnabled) _hoverPollTimer.Start();
    }

    /// <summary>
    /// Resets all hover state and hides the popup; menu opening, dragging, closing, hiding and the
    /// poll all exit through here.
    /// </summary>
    public void StopWatching() {
        _hoverTimer.Stop();
        _hoverPollTimer.Stop();
        _hoveringAnchor = false;
        _hoverAnchor = null;
        if (_previewWindow != null && _previewWindow.IsVisible) _previewWindow.HideSafely();
    }

    /// <summary>
    /// Decides whether the popup stays: true when the pointer is over the popup or within 16 pixels
    /// of its rect. In anchor mode only the anchor is then tested the same way; otherwise this
    /// window counts only while visible, not dragging and with the menu closed. A failed cursor
    /// read disables the rect tests but not the IsMouseOver checks.
    /// </summary>
    private bool IsPointerInHoverTargets() {
        if (_previewWindow == null || !_previewWindow.IsVisible) return false;
        if (_previewWindow.IsMouseOver) return true;
        int cursorX;
        int cursorY;
        bool cursorOk = NativeMethods.TryGetCursorPosition(out cursorX, out cursorY);
        int pvLeft;
        int pvTop;
        int pvWidth;
        int pvHeight;
        if (cursorOk && _previewWindow.WindowHandle != IntPtr.Zero && NativeMethods.TryGetPhysicalWindowRect(_previewWindow.WindowHandle, out pvLeft, out pvTop, out pvWidth, out pvHeight)) {
            // Bounds are inclusive with 16 pixels of slack: a popup at left 500 and width 300
            // accepts x from 484 to 816.
            if (cursorX >= pvLeft - 16 && cursorX <= pvLeft + pvWidth + 16 && cursorY >= pvTop - 16 && cursorY <= pvTop + pvHeight + 16) return true;
        }
        if (_hoveringAnchor) {
            if (_hoverAnchor == null || !_hoverAnchor.IsVisible) return false;
            if (_hoverAnchor.IsMouseOver) return true;
            if (cursorOk && cursorX >= _hoverAnchorLeft - 16 && cursorX <= _hoverAnchorLeft + _hoverAnchorWidth + 16 && cursorY >= _hoverAnchorTop - 16 && cursorY <= _hoverAnchorTop + _hoverAnchorHeight + 16) return true;
            return false;
        }
        if (_dragging || !IsVisible) return false;
        if (_rootBorder.ContextMenu != null && _rootBorder.ContextMenu.IsOpen) return false;
        if (_rootBorder.IsMouseOver) return true;
        int wndLeft;
        int wndTop;
        int wndWidth;
        int wndHeight;
        if (cursorOk && _sourceWindow != null && _sourceWindow.Handle != IntPtr.Zero && NativeMethods.TryGetPhysicalWindowRect(_sourceWindow.Handle, out wndLeft, out wndTop, out wndWidth, out wndHeight)) {
            if (cursorX >= wndLeft - 16 && cursorX <= wndLeft + wndWidth + 16 && cursorY >= wndTop - 16 && cursorY <= wndTop + wndHeight + 16) return true;
        }
        return false;
    }
}
