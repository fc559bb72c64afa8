/*
 * Builds the main window of a scheduling app. The constructor takes a SchedulerEngine and a
 * SystemActionExecutor, restores the saved window position, creates the wake guard, the mini timer
 * window and the tray controllers, and then builds the whole visual tree in code. Only after that
 * does it load settings into the controls, subscribe to engine and power events, and start two
 * dispatcher timers. BuildLayout splits the window into a fixed sidebar and a content area, and
 * creates all five pages up front in pageViews. BuildSidebar and CreateNavItem fill the navigation
 * list, the status card and the button rows, and store the controls they create in fields. Tray
 * menu, tray icon and mini timer callbacks are assigned with =, so each slot holds exactly one
 * handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

public partial class MainWindow : Window
{
    /// <summary>
    /// Engine whose Settings hold the saved window position and display options. The constructor
    /// subscribes to its ScheduleTriggered, PreAlertRaised and ToastRequested events.
    /// </summary>
    readonly SchedulerEngine scheduler;

    readonly SystemActionExecutor actionExecutor;

    /// <summary>
    /// Created with the inverse of the executor's DryRun flag. Its TimerFired event is routed into
    /// OnRefreshRequested.
    /// </summary>
    readonly WakeTimerGuard wakeGuard;

    /// <summary>
    /// Ticks once a second into OnClockTick. It is started inside the constructor.
    /// </summary>
    readonly DispatcherTimer clockTimer;

    /// <summary>
    /// Ticks every 220 ms into OnAudioPresetTimer. It is started right after clockTimer.
    /// </summary>
    readonly DispatcherTimer audioPresetTimer;

    readonly MiniTimerWindow miniTimer;

    readonly TrayMenu trayMenu;

    readonly TrayIconManager trayIcon;

    /// <summary>
    /// Indexed by page number 0 to 4. CreateNavItem writes each entry at the index it is given, so
    /// the order matches pageViews.
    /// </summary>
    readonly NavItem[] navItems = new NavItem[5];

    /// <summary>
    /// Slot i holds the page for nav item i: 0 quick schedule, 1 schedule list, 2 usage, 3 options,
    /// 4 display and timer.
    /// </summary>
    readonly UIElement[] pageViews = new UIElement[5];

    readonly ToggleButton[] actionToggles = new ToggleButton[6];

    readonly ToggleButton[] conditionButtons = new ToggleButton[4];

    readonly UIElement[] conditionPanels = new UIElement[4];

    readonly List<PanelItem> scheduleRows = new List<PanelItem>();

    readonly ToggleButton[] routeToggles = new ToggleButton[3];

    readonly Border[] themeSwatches = new Border[5];

    HwndSource hwndSource;

    bool globalHotKeyRegistered;

    bool audioRouteHotKeysRegistered;

    int splitPinQueued;

    ToastWindow currentToast;

    bool exiting;

    bool confirmOpen;

    bool isInitializing;

    ReminderWindow quickTaskWindow;

    bool isWindowDragging;

    double dragOffsetX;

    double dragOffsetY;

    /// <summary>
    /// Set when the saved position has to be applied as physical pixels. pendingLeft and pendingTop
    /// then hold the rounded saved coordinates, while the window starts at the top-left corner of
    /// the work area.
    /// </summary>
    bool pendingPosition;

    int pendingLeft;

    int pendingTop;

    Border rootBorder;

    Button maximizeButton;

    ContentControl contentHost;

    int currentPage;

    StackPanel lockStatusPanel;

    TextBlock dateText;

    Ellipse statusDot;

    TextBlock statusText;

    /// <summary>
    /// Clock on the sidebar status card. BuildSidebar creates it with the placeholder text
    /// 00:00:00.
    /// </summary>
    FixedDigitTextBlock clockText;

    TextBlock hintText;

    Button lockButton;

    ComboBox actionComboBox;

    Border argumentBorder;

    TextBlock argumentLabel;

    TextBox targetTextBox;

    Button browseButton;

    StackPanel processRow;

    ComboBox processComboBox;

    StackPanel argumentsRow;

    TextBox argumentsBox;

    Level selectedCondition;

    TextBox delayHoursBox;

    TextBox delayMinutesBox;

    TextBox delaySecondsBox;

    TextBlock delayPreviewText;

    ToggleButton amButton;

    ToggleButton pmButton;

    TextBox clockHourBox;

    TextBox clockMinuteBox;

    TextBox timeSecondBox;

    TextBox idleHourBox;

    TextBox idleMinuteBox;

    TextBox usageHourBox;

    TextBox usageMinuteBox;

    CheckBox specificDateCheck;

    DatePicker datePicker;

    Border messageBorder;

    Ellipse messageDot;

    TextBlock messageText;

    Border emptyStateBox;

    ScrollViewer listScrollViewer;

    StackPanel listItemsPanel;

    FixedDigitTextBlock todayUsageText;

    FixedDigitTextBlock sessionText;

    FixedDigitTextBlock idleText;

    TextBlock wakeStatusText;

    TextBlock mediaGuardStatus;

    FixedDigitTextBlock launchCountValue;

    FixedDigitTextBlock sleepCountDisplay;

    FixedDigitTextBlock lastLaunchValue;

    CheckBox runAtStartupCheck;

    CheckBox showMainAtStartupCheck;

    CheckBox applyDefaultSoundCheck;

    ComboBox hotkeyCombo;

    CheckBox audioRouteHotKeysCheck;

    CheckBox autoApplyOutputCheck;

    CheckBox toggleSplitOnRepeatCheck;

    TextBlock audioRouteText;

    TextBox gameListTextBox;

    CheckBox preExecutionAlertCheck;

    CheckBox confirmDialogCheck;

    TextBox confirmTimeoutBox;

    CheckBox preventIdleSleepCheck;

    CheckBox wakeFromSleepCheck;

    CheckBox mediaExcludeCheck;

    ComboBox forceKillModeCombo;

    ComboBox alarmSoundCombo;

    Border customSoundBorder;

    TextBox customSoundPathBox;

    CheckBox toastCheck;

    CheckBox toastTransparentCheck;

    CheckBox autoShowMiniTimerBox;

    CheckBox showSoundInMiniTimerBox;

    CheckBox allTaskbarsCheck;

    CheckBox timerWindowDefaultCheck;

    CheckBox globalHotkeyBox;

    ToggleButton clockModeChip;

    ToggleButton alwaysOnTopChip;

    ToggleButton dayOfWeekChip;

    ToggleButton secondsChip;

    ComboBox fontComboBox;

    ComboBox fontSizeComboBox;

    TextBlock opacityLabel;

    Slider opacitySlider;

    FixedDigitTextBlock opacityValueText;

    Border clockBorder;

    Ellipse clockDot;

    TextBlock clockSubtitle;

    FixedDigitTextBlock clockDisplay;

    Border previewSeparator;

    Grid contentGrid;

    string lastMiniKey = string.Empty;

    bool sourceInitialized;

    bool miniTimerOpenedWithoutSchedules;

    bool miniTimerDismissed;

    bool miniTimerAutoShown;

    /// <summary>
    /// Starts at -1, a value no schedule count can take, so any real count differs from it.
    /// </summary>
    int lastScheduleCount = -1;

    Action showRequested;

    static RoutedEventHandler cachedClickHandler;

    static RoutedEventHandler cachedLoadedHandler;

    static Predicate<ScheduleEntry> filterPredicate;

    /// <summary>
    /// Plain pass-through to showRequested. Setting it replaces any earlier callback.
    /// </summary>
    public Action ShowRequested
    {
        get
        {
            return showRequested;
        }
        set
        {
            showRequested = value;
        }
    }

    /// <summary>
    /// Read-only access to the mini timer window, which the constructor creates once.
    /// </summary>
    public MiniTimerWindow MiniTimer
    {
        get
        {
            return miniTimer;
        }
    }

    /// <summary>
    /// The order of steps matters here. The position is restored before anything is built.
    /// Controller callbacks are bound before the tray visibility mode is applied. BuildLayout
    /// creates the controls before LoadSettingsToUi, SelectPage and RefreshMainView run. Scheduler
    /// and power events are subscribed, and the timers started, only after the layout and settings
    /// are in place.
    /// </summary>
    public MainWindow(SchedulerEngine engine, SystemActionExecutor executor)
    {
        Rect workArea;
        int physicalLeft;
        int physicalTop;
        bool offScreen;
        scheduler = engine;
        actionExecutor = executor;
        // Messages from the executor are routed through PostShowNote.
        actionExecutor.Notifier = PostShowNote;
        Title = "PureOff Portable";
        Width = 920d;
        Height = 724d;
        MinWidth = 840d;
        MinHeight = 620d;
        Background = ControlFactory.PanelAltBrush;
        ResizeMode = ResizeMode.CanResize;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48d, false);

        // A saved position is used only if one was recorded and AppSettings.IsValidPosition
        // accepts it. Otherwise the else branch clears both position flags and centers the window
        // on screen.
        if (scheduler.Settings.HasSavedMainPos && AppSettings.IsValidPosition(scheduler.Settings.MainLeft, scheduler.Settings.MainTop))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            workArea = SystemParameters.WorkArea;
            // Rounded copies of the saved coordinates. They serve as physical pixel values for the
            // screen check and for the pending position.
            physicalLeft = (int)Math.Round(scheduler.Settings.MainLeft);
            physicalTop = (int)Math.Round(scheduler.Settings.MainTop);
            // The saved values count as off-screen only if all of these hold: they were stored as
            // logical units, the work area has a size, the point lies outside the work area on
            // either axis, and a 920 by 724 rectangle at the same values in physical pixels is on
            // some screen. Example: MainLeft 2500 is outside a work area whose right edge is 1920.
            // If pixel 2500 lies on a second monitor, the value is reinterpreted as physical.
            offScreen = !scheduler.Settings.MainPosIsPhysical && workArea.Width > 0d && workArea.Height > 0d && (scheduler.Settings.MainLeft >= workArea.Right || scheduler.Settings.MainLeft < workArea.Left || scheduler.Settings.MainTop >= workArea.Bottom || scheduler.Settings.MainTop < workArea.Top) && NativeMethods.IsOnAnyScreen(physicalLeft, physicalTop, 920, 724);

            // Both physical and reinterpreted positions go through the pending path. Plain logical
            // positions are applied directly in the else branch.
            if (scheduler.Settings.MainPosIsPhysical || offScreen)
            {
                pendingPosition = true;
                pendingLeft = physicalLeft;
                pendingTop = physicalTop;
                // A temporary placement at the work area corner. The intended position stays in
                // pendingLeft and pendingTop.
                Left = workArea.Left;
                Top = workArea.Top;
            }
            else
            {
                Left = scheduler.Settings.MainLeft;
                Top = scheduler.Settings.MainTop;

                // When CenterWindow returns true, the Left and Top it leaves are copied back into
                // the settings, so the stored position matches the window.
                if (ControlFactory.CenterWindow(this, true))
                {
                    scheduler.Settings.MainLeft = Left;
                    scheduler.Settings.MainTop = Top;
                }
            }
        }
        else
        {
            // Both flags are reset, so the settings no longer report a saved or physical position.
            scheduler.Settings.HasSavedMainPos = false;
            scheduler.Settings.MainPosIsPhysical = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // The second argument is true exactly when the executor is not in dry-run mode.
        wakeGuard = new WakeTimerGuard(scheduler, !actionExecutor.DryRun);
        wakeGuard.TimerFired += new EventHandler(OnRefreshRequested);
        // The mini timer receives callbacks that activate this window and save settings. The
        // properties set next route its hide, settings-applied, output-mode, device-select and
        // site requests back into this window.
        miniTimer = new MiniTimerWindow(scheduler, ActivateMainWindow, SaveSettings);
        miniTimer.HideRequested = HideMiniTimerOnActivity;
        miniTimer.SettingsApplied = OnSettingsReloaded;
        miniTimer.OutputModeChanged = RequestRouteSwitch;
        miniTimer.DeviceSelectRequested = PostDeviceSetupDialog;
        miniTimer.SiteRequested = PostShowAboutWindow;
        trayMenu = new TrayMenu(scheduler);
        trayIcon = new TrayIconManager(scheduler);
        // Tray menu and tray icon callbacks are assigned before the icon's visibility mode is
        // applied from ShowSystemTrayOnAllTaskbars.
        BindControllerEvents();
        trayIcon.SetVisibilityMode(scheduler.Settings.ShowSystemTrayOnAllTaskbars);
        // BuildLayout creates every control field and fills pageViews. That is why it comes before
        // the calls that load settings, select page 0 and refresh the view.
        BuildLayout();
        LoadSettingsToUi();
        // Opens on the quick schedule page with false as the second argument. A click on the
        // sidebar status card, by contrast, calls SelectPage(1, true).
        SelectPage(0, false);
        RefreshMainView(DateTime.Now);
        // Scheduler events are hooked only once the controls exist and hold the loaded settings.
        scheduler.ScheduleTriggered += new EventHandler<TaskExecutionEventArgs>(OnScheduleTriggered);
        scheduler.PreAlertRaised += new EventHandler<TaskDueEventArgs>(OnPreAlertRaised);
        scheduler.ToastRequested += new EventHandler<TaskErrorEventArgs>(OnToastRequested);
        // PowerModeChanged is a static SystemEvents event, so it keeps a reference to this window
        // until the handler is removed.
        SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(OnPowerModeChanged);
        clockTimer = new DispatcherTimer();
        clockTimer.Interval = TimeSpan.FromSeconds(1d);
        clockTimer.Tick += OnClockTick;
        clockTimer.Start();
        audioPresetTimer = new DispatcherTimer();
        audioPresetTimer.Interval = TimeSpan.FromMilliseconds(220d);
        audioPresetTimer.Tick += OnAudioPresetTimer;
        audioPresetTimer.Start();
        // Window lifecycle events are attached last. SourceInitialized and Loaded fire later, when
        // the window is shown.
        SourceInitialized += new EventHandler(OnSourceInitialized);
        Loaded += new RoutedEventHandler(OnLoaded);
        StateChanged += new EventHandler(UpdateWindowChrome);
        LocationChanged += new EventHandler(OnMainWindowMoved);
        Closing += new System.ComponentModel.CancelEventHandler(OnClosing);
    }

    void BindControllerEvents()
    {
        // Every tray menu request maps to a Post-prefixed handler of this window, except the
        // icon's right click, which goes to ShowTrayMenu.
        trayMenu.OpenRequested = PostActivateTimerView;
        trayMenu.ViewRequested = PostSelectPage;
        trayMenu.MiniTimerRequested = PostToggleMiniWindow;
        trayMenu.AudioModeRequested = PostSwitchRoute;
        trayMenu.DevicePickRequested = PostDeviceSetupDialog;
        trayMenu.WebsiteRequested = PostShowAboutWindow;
        trayMenu.TrayOnAllToggled = PostToggleTrayOnAllTaskbars;
        trayIcon.LeftClickAction = PostActivateTimerView;
        trayIcon.DoubleClickAction = PostActivateWindow;
        trayIcon.RightClickAction = ShowTrayMenu;
        trayMenu.PasswordToggled = PostToggleLock;
        trayMenu.PowerActionRequested = PostPowerAction;
        trayMenu.ExitRequested = PostExitApplication;
    }

    /// <summary>
    /// Builds a two-column frame: a 236-unit sidebar and a star-sized main area. The main area is
    /// split into a 48-unit title bar row and a content row. All five pages are built eagerly into
    /// pageViews in nav order. contentHost is the only element placed in the content row.
    /// </summary>
    void BuildLayout()
    {
        rootBorder = new Border();
        rootBorder.Background = ControlFactory.PanelAltBrush;
        rootBorder.BorderBrush = ControlFactory.BorderBrush;
        rootBorder.BorderThickness = new Thickness(1d);
        rootBorder.CornerRadius = new CornerRadius(12d);
        RenderOptions.SetClearTypeHint(rootBorder, ClearTypeHint.Enabled);
        Grid body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(236d)
        });
        body.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1d, GridUnitType.Star)
        });
        UIElement sidebar = BuildSidebar();
        Grid.SetColumn(sidebar, 0);
        body.Children.Add(sidebar);
        Grid main = new Grid();
        main.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(48d)
        });
        main.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1d, GridUnitType.Star)
        });
        UIElement titleBar = BuildTitleBar();
        Grid.SetRow(titleBar, 0);
        main.Children.Add(titleBar);
        pageViews[0] = BuildQuickSchedulePage();
        pageViews[1] = BuildScheduleListPage();
        pageViews[2] = BuildUsagePage();
        pageViews[3] = BuildOptionsPage();
        pageViews[4] = BuildDisplayPage();
        // Not focusable, so the host itself never takes keyboard focus. Its margins give every
        // page the same inset.
        contentHost = new ContentControl
        {
            Margin = new Thickness(28d, 4d, 28d, 20d),
            Focusable = false
        };
        Grid.SetRow(contentHost, 1);
        main.Children.Add(contentHost);
        Grid.SetColumn(main, 1);
        body.Children.Add(main);
        rootBorder.Child = body;
        // The rounded, bordered tree becomes the window's entire content.
        Content = rootBorder;
    }

    /// <summary>
    /// Lays out six rows: a 64-unit header, the auto-sized nav list, an empty star row that pushes
    /// the rest to the bottom, the status card, the mini timer and lock buttons, and the guide and
    /// about links. It stores statusDot, statusText, clockText, hintText and lockButton in fields
    /// and returns the outer border for column 0 of the layout.
    /// </summary>
    UIElement BuildSidebar()
    {
        Border sidebar = new Border();

        sidebar.Background = ControlFactory.PanelBrush;

        sidebar.BorderBrush = ControlFactory.DividerBrush;

        sidebar.BorderThickness = new Thickness(0d, 0d, 1d, 0d);

        // Only the left corners are rounded. They use 11 rather than rootBorder's 12, which fits
        // inside that border's 1-unit edge.
        sidebar.CornerRadius = new CornerRadius(11d, 0d, 0d, 11d);

        RenderOptions.SetClearTypeHint(sidebar, ClearTypeHint.Enabled);
        Grid layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(64d)
        });
        layout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        layout.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1d, GridUnitType.Star)
        });
        layout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        layout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        layout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        Grid header = new Grid
        {
            Margin = new Thickness(20d, 16d, 16d, 8d)
        };
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1d, GridUnitType.Star)
        });
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        Border logo = new Border();

        logo.Width = 24d;

        logo.Height = 24d;

        logo.CornerRadius = new CornerRadius(12d);

        logo.Background = ControlFactory.AccentBrush;

        logo.VerticalAlignment = VerticalAlignment.Center;
        System.Windows.Shapes.Path logoIcon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 8,3.6 L 8,8 M 5.2,5 A 4.2,4.2 0 1 0 10.8,5"),
            Stroke = Brushes.White,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 16d,
            Height = 16d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        logo.Child = logoIcon;
        Grid.SetColumn(logo, 0);

        TextBlock appName = new TextBlock();

        appName.Text = "PureOff";

        appName.FontFamily = ControlFactory.NumericFontFamily;

        appName.FontSize = 17d;

        appName.FontWeight = FontWeights.SemiBold;

        appName.Foreground = ControlFactory.TextBrush;

        appName.VerticalAlignment = VerticalAlignment.Center;

        appName.Margin = new Thickness(10d, 0d, 0d, 0d);
        TextOptions.SetTextFormattingMode(appName, TextFormattingMode.Ideal);
        Grid.SetColumn(appName, 1);

        TextBlock modeText = new TextBlock();

        // The caption depends on SettingsStore.IsPortableMode and shows either the portable label
        // or the local label.
        modeText.Text = (SettingsStore.IsPortableMode ? "포터블" : "로컬");

        modeText.FontSize = 11.5;

        modeText.Foreground = ControlFactory.HintTextBrush;

        modeText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(modeText, 2);
        header.Children.Add(logo);
        header.Children.Add(appName);
        header.Children.Add(modeText);
        Grid.SetRow(header, 0);
        layout.Children.Add(header);

        StackPanel navList = new StackPanel
        {
            Margin = new Thickness(12d, 4d, 12d, 0d)
        };
        // Each index passed here becomes a navItems slot and must match the pageViews order in
        // BuildLayout. Only the schedule list entry, index 1, gets a count text.
        navList.Children.Add(CreateNavItem(0, "빠른 예약", ControlFactory.IconPaths.ClockIcon, showCount: false));
        navList.Children.Add(CreateNavItem(1, "예약 목록", ControlFactory.IconPaths.ListIcon, showCount: true));
        navList.Children.Add(CreateNavItem(2, "사용 현황", ControlFactory.IconPaths.BarChartIcon, showCount: false));
        navList.Children.Add(CreateNavItem(3, "실행 옵션", ControlFactory.IconPaths.SlidersIcon, showCount: false));
        navList.Children.Add(CreateNavItem(4, "화면 · 타이머", ControlFactory.IconPaths.MonitorIcon, showCount: false));
        Grid.SetRow(navList, 1);
        layout.Children.Add(navList);

        // Status card in row 3. A click anywhere on it opens the schedule list page.
        Border statusCard = new Border
        {
            Background = ControlFactory.InkDarkBrush,
            BorderBrush = ControlFactory.SurfaceDarkBrush,
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(12d),
            Padding = new Thickness(16d, 14d, 16d, 14d),
            Margin = new Thickness(12d, 12d, 12d, 8d),
            Cursor = Cursors.Hand
        };
        TextOptions.SetTextRenderingMode(statusCard, TextRenderingMode.Grayscale);
        // Marked hit-testable in the window chrome so that mouse input reaches the card, not the
        // chrome. The sidebar buttons below are marked the same way.
        WindowChrome.SetIsHitTestVisibleInChrome(statusCard, true);
        StackPanel statusContent = new StackPanel();
        StackPanel statusRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        statusDot = ControlFactory.CreateDot(ControlFactory.MutedTextBrush, 6d);
        statusDot.Margin = new Thickness(0d, 0d, 8d, 0d);
        statusText = new TextBlock
        {
            Text = "대기 중인 예약 없음",
            FontSize = 11.5,
            Foreground = ControlFactory.DisabledTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusRow.Children.Add(statusDot);
        statusRow.Children.Add(statusText);
        // Placeholder values until other code writes to these fields.
        clockText = new FixedDigitTextBlock
        {
            Text = "00:00:00",
            FontSize = 22d,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.LightTextBrush,
            GrayscaleText = true,
            Margin = new Thickness(0d, 8d, 0d, 4d)
        };
        hintText = new TextBlock
        {
            Text = "빠른 예약에서 작업을 추가하세요",
            FontSize = 11.5,
            Foreground = ControlFactory.MutedTextBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        statusContent.Children.Add(statusRow);
        statusContent.Children.Add(clockText);
        statusContent.Children.Add(hintText);
        statusCard.Child = statusContent;
        statusCard.MouseLeftButtonUp += delegate { SelectPage(1, true); };
        Grid.SetRow(statusCard, 3);
        layout.Children.Add(statusCard);

        // Two equal star columns with an 8-unit gap between them. The link row below repeats the
        // same pattern with shorter buttons.
        Grid actionRow = new Grid
        {
            Margin = new Thickness(12d, 0d, 12d, 8d)
        };
        actionRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1d, GridUnitType.Star)
        });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(8d)
        });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1d, GridUnitType.Star)
        });
        Button miniButton = ControlFactory.CreateSecondaryButton("미니 타이머", 0.0, 32.0);

        miniButton.FontSize = 12d;

        miniButton.Padding = new Thickness(8d, 0d, 8d, 0d);
        WindowChrome.SetIsHitTestVisibleInChrome(miniButton, true);
        miniButton.Click += delegate { ToggleMiniTimerWindow(); };
        Grid.SetColumn(miniButton, 0);
        lockButton = ControlFactory.CreateSecondaryButton("잠금 설정", 0.0, 32.0);

        lockButton.FontSize = 12d;

        lockButton.Padding = new Thickness(8d, 0d, 8d, 0d);
        WindowChrome.SetIsHitTestVisibleInChrome(lockButton, true);
        lockButton.Click += delegate { ToggleLock(); };
        Grid.SetColumn(lockButton, 2);
        actionRow.Children.Add(miniButton);
        actionRow.Children.Add(lockButton);
        Grid.SetRow(actionRow, 4);
        layout.Children.Add(actionRow);

        Grid linkRow = new Grid
        {
            Margin = new Thickness(12d, 0d, 12d, 16d)
        };
        linkRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1d, GridUnitType.Star)
        });
        linkRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(8d)
        });
        linkRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1d, GridUnitType.Star)
        });
        Button guideButton = ControlFactory.CreateGhostButton("공식 가이드", 0.0, 28.0);

        guideButton.FontSize = 11.5;

        guideButton.Padding = new Thickness(8d, 0d, 8d, 0d);

        guideButton.ToolTip = "공식 배포 사이트의 활용 가이드 문서를 기본 브라우저에서 엽니다";
        WindowChrome.SetIsHitTestVisibleInChrome(guideButton, true);
        // The guide URL is computed from the current settings when the button is clicked, not when
        // it is built.
        guideButton.Click += delegate { OpenBrowser(SiteLinks.GetGuidesUrl(scheduler.Settings)); };
        Grid.SetColumn(guideButton, 0);
        Button aboutButton = ControlFactory.CreateGhostButton("후원 · 정보", 0.0, 28.0);

        aboutButton.FontSize = 11.5;

        aboutButton.Padding = new Thickness(8d, 0d, 8d, 0d);

        aboutButton.ToolTip = "최신 버전 다운로드 안내 및 개발 후원 창을 엽니다";
        WindowChrome.SetIsHitTestVisibleInChrome(aboutButton, true);
        aboutButton.Click += delegate { ShowAboutWindow(); };
        Grid.SetColumn(aboutButton, 2);
        linkRow.Children.Add(guideButton);
        linkRow.Children.Add(aboutButton);
        Grid.SetRow(linkRow, 5);
        layout.Children.Add(linkRow);

        sidebar.Child = layout;
        return sidebar;
    }

    /// <summary>
    /// Builds one navigation button and stores its parts in a NavItem at navItems[index], so index
    /// must be between 0 and 4. The button template is only a ContentPresenter, which removes the
    /// default button chrome. The look comes from the Border held by a BorderHighlighter, which
    /// also keeps the index and this window for its handlers.
    /// </summary>
    UIElement CreateNavItem(int index, string title, string iconData, bool showCount)
    {
        BorderHighlighter highlighter;
        Button button;
        ControlTemplate template;
        FrameworkElementFactory presenter;
        Grid row;
        System.Windows.Shapes.Path icon;
        TextBlock titleText;
        TextBlock countText;
        highlighter = new BorderHighlighter();
        highlighter.index = index;
        highlighter.host = this;
        NavItem item = new NavItem();
        button = new Button
        {
            Height = 36d,
            Margin = new Thickness(0d, 0d, 0d, 4d),
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        template = new ControlTemplate(typeof(Button));
        presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        template.VisualTree = presenter;
        button.Template = template;
        // Starts with a transparent background and border, so an item shows no visible box until
        // the highlighter changes it.
        highlighter.highlightBorder = new Border
        {
            CornerRadius = new CornerRadius(8d),
            BorderThickness = new Thickness(1d),
            Padding = new Thickness(12d, 0d, 12d, 0d),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent
        };
        row = new Grid();
        // Columns: 18 units for the icon, a 10-unit gap, the title filling the remaining width,
        // and an auto column for the optional count.
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(18d)
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(10d)
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1d, GridUnitType.Star)
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(iconData),
            Stroke = ControlFactory.SecondaryTextBrush,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 16d,
            Height = 16d,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        titleText = new TextBlock
        {
            Text = title,
            FontSize = 13.5,
            Foreground = ControlFactory.SecondaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 2);
        row.Children.Add(icon);
        row.Children.Add(titleText);
        // Only items built with showCount get a count text. For the others, SubtitleText stays
        // unset, and code that reads it must allow for that.
        if (showCount)
        {
            countText = new TextBlock
            {
                Text = "0",
                FontSize = 12d,
                Foreground = ControlFactory.HintTextBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(countText, 3);
            row.Children.Add(countText);
            item.SubtitleText = countText;
        }
        highlighter.highlightBorder.Child = row;
        button.Content = highlighter.highlightBorder;
        // Mouse enter, mouse leave and click all go to the same highlighter, which knows this
        // item's index and host window.
        button.MouseEnter += new MouseEventHandler(highlighter.OnHoverEnter);
        button.MouseLeave += new MouseEventHandler(highlighter.OnHoverLeave);
        button.Click += new RoutedEventHandler(highlighter.OnSelected);
        item.Button = button;
        item.RowBorder = highlighter.highlightBorder;
        item.IconPath = icon;
        item.TitleText = titleText;
        // Stored at the highlighter's index, which is the same value passed in as index.
        navItems[highlighter.index] = item;
        return button;
    }
}
