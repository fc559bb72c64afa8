/*
 * Builds the usage and options pages of the main window and keeps the option controls tied to the
 * saved settings. The page builders create controls through ControlFactory and store them in
 * window fields, either directly or through out parameters, so other window code can later fill in
 * values and read choices. On the options page, toggles, combo boxes and text boxes send their
 * changes to RefreshSettings. RefreshSettings does nothing while isInitializing is set, puts the
 * stored values back when EnsureUnlocked fails, and saves otherwise. The hotkey combo is filled
 * from the stored hotkey configuration plus fixed default keys, and GetSelectedHotkey and
 * SelectHotkey convert between its items and trimmed, uppercased key strings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the read-only usage page as a scrollable stack: a header, a three-column row of timer
    /// cards and a card of status rows. Each value text block is handed out through an out
    /// parameter into a window field, so those fields stay unassigned until this page has been
    /// built.
    /// </summary>
    UIElement BuildUsagePage()
    {
        ScrollViewer scroll = ControlFactory.CreateScrollViewer();

        StackPanel root = new StackPanel
        {
            Margin = new Thickness(0, 0, 4, 0)
        };

        root.Children.Add(CreateHeader("사용 현황", "오늘 누적 PC 사용 시간과 하드웨어 절전 해제 보호 상태를 확인합니다", null));

        // Gives three equal columns. The card margins below (left/right 0/8, 4/4, 8/0) leave 12
        // units between each pair of neighbours and none at the outer edges, so every card ends up
        // the same width (cell width minus 8).
        UniformGrid cardGrid = new UniformGrid
        {
            Columns = 3,
            Margin = new Thickness(0, 0, 0, 16)
        };

        cardGrid.Children.Add(CreateUsageCard("오늘 누적 사용", "자정 기준 초기화", out todayUsageText, new Thickness(0, 0, 8, 0)));
        cardGrid.Children.Add(CreateUsageCard("이번 세션 유지", "프로그램 시작 이후", out sessionText, new Thickness(4, 0, 4, 0)));
        cardGrid.Children.Add(CreateUsageCard("현재 무입력 유휴", "마우스·키보드 기준", out idleText, new Thickness(8, 0, 0, 0)));
        root.Children.Add(cardGrid);

        Border statusCard = ControlFactory.CreateCard(new Thickness(0));

        StackPanel statusRows = new StackPanel();

        // The two status rows use plain right-aligned TextBlocks, while the count and time rows
        // use FixedDigitTextBlock. Only the final row passes false, so no divider is drawn under
        // the last entry.
        statusRows.Children.Add(CreateStatusRow("절전 방지 · 기상 타이머 상태", out wakeStatusText, true));
        statusRows.Children.Add(CreateStatusRow("외부 미디어 · 화면 유지 감지", out mediaGuardStatus, true));
        statusRows.Children.Add(CreateValueRow("오늘 프로그램 실행 횟수", out launchCountValue, true));
        statusRows.Children.Add(CreateValueRow("오늘 시스템 절전 진입 횟수", out sleepCountDisplay, true));
        statusRows.Children.Add(CreateValueRow("최근 프로그램 시작 시각", out lastLaunchValue, false));

        statusCard.Child = statusRows;
        root.Children.Add(statusCard);

        scroll.Content = root;
        return scroll;
    }

    /// <summary>
    /// Builds one usage card that stacks a title, a large value and a caption. The value block goes
    /// back through valueText so the caller can store it in a field, and it shows "00:00:00" until
    /// something else writes to it.
    /// </summary>
    UIElement CreateUsageCard(string title, string caption, out FixedDigitTextBlock valueText, Thickness margin)
    {
        Border card = ControlFactory.CreateCard(new Thickness(20, 18, 20, 18));
        card.Margin = margin;

        StackPanel content = new StackPanel();

        TextBlock titleText = new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            Foreground = ControlFactory.SecondaryTextBrush
        };

        valueText = new FixedDigitTextBlock
        {
            Text = "00:00:00",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.TextBrush,
            Margin = new Thickness(0, 10, 0, 6)
        };

        TextBlock captionText = new TextBlock
        {
            Text = caption,
            FontSize = 11.5,
            Foreground = ControlFactory.HintTextBrush
        };

        content.Children.Add(titleText);
        content.Children.Add(valueText);
        content.Children.Add(captionText);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// Builds a setting row whose right side is a bold, right-aligned TextBlock starting at "-". No
    /// description text is passed to CreateSettingRow.
    /// </summary>
    UIElement CreateStatusRow(string label, out TextBlock valueText, bool showDivider)
    {
        valueText = new TextBlock
        {
            Text = "-",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.TextBrush,
            TextAlignment = TextAlignment.Right
        };

        return ControlFactory.CreateSettingRow(label, null, valueText, showDivider);
    }

    /// <summary>
    /// Works like CreateStatusRow but uses a FixedDigitTextBlock at a slightly larger size and sets
    /// no explicit text alignment.
    /// </summary>
    UIElement CreateValueRow(string label, out FixedDigitTextBlock valueText, bool showDivider)
    {
        valueText = new FixedDigitTextBlock
        {
            Text = "-",
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.TextBrush
        };

        return ControlFactory.CreateSettingRow(label, null, valueText, showDivider);
    }

    /// <summary>
    /// Builds the options page as five headed cards: startup and pre-run checks, audio output
    /// routing, power and process-kill policy, alarm sound and toasts, and data management.
    /// Controls are kept in fields so settings code can load and read them. Most of the handlers
    /// that save settings are wired near the end, once every control exists.
    /// </summary>
    UIElement BuildOptionsPage()
    {
        ScrollViewer scroll = ControlFactory.CreateScrollViewer();

        StackPanel root = new StackPanel
        {
            Margin = new Thickness(0, 0, 4, 0)
        };

        root.Children.Add(CreateHeader("실행 옵션", "모든 설정 변경은 별도 저장 버튼 없이 즉시 반영되고 보관됩니다", null));

        root.Children.Add(ControlFactory.CreateHeading("시작 및 실행 전 확인"));
        Border startupCard = ControlFactory.CreateCard(new Thickness(0));
        startupCard.Margin = new Thickness(0, 0, 0, 20);

        StackPanel startupRows = new StackPanel();

        runAtStartupCheck = ControlFactory.CreateToggleSwitch(false);
        startupRows.Children.Add(ControlFactory.CreateSettingRow("Windows 시작 시 자동 실행", "로그인 후 백그라운드에서 예약 감시를 자동으로 시작합니다", runAtStartupCheck, true));

        showMainAtStartupCheck = ControlFactory.CreateToggleSwitch(false);
        startupRows.Children.Add(ControlFactory.CreateSettingRow("프로그램 시작 시 기본 창 표시", "끄면 부팅이나 실행 직후 시스템 트레이에서만 조용히 대기합니다", showMainAtStartupCheck, true));

        StackPanel hotkeyPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Fills the combo right away from the stored hotkey configuration. Its SelectionChanged
        // handler is attached only near the end of this method, so this first fill does not
        // trigger a save.
        hotkeyCombo = ControlFactory.CreateComboBox(196, 32);
        hotkeyCombo.Margin = new Thickness(0, 0, 8, 0);
        PopulateHotkeyCombo();

        Button applyNowButton = ControlFactory.CreateSecondaryButton("지금 적용", 72, 32);
        applyNowButton.Margin = new Thickness(0, 0, 12, 0);
        // The button runs ApplySelectedSoundPreset on click. The toggle beside it in the same row
        // is a separate saved setting.
        applyNowButton.Click += ApplySelectedSoundPreset;

        applyDefaultSoundCheck = ControlFactory.CreateToggleSwitch(false);

        hotkeyPanel.Children.Add(hotkeyCombo);
        hotkeyPanel.Children.Add(applyNowButton);
        hotkeyPanel.Children.Add(applyDefaultSoundCheck);

        startupRows.Children.Add(ControlFactory.CreateSettingRow("시작 시 기본 사운드 자동 적용", "부팅·실행 시 기본 단축키를 적용합니다", hotkeyPanel, true));

        StackPanel previewPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        Button previewButton = ControlFactory.CreateSecondaryButton("미리보기", 76, 32);
        previewButton.Margin = new Thickness(0, 0, 12, 0);
        // The preview starts StartQuickTimer directly. It does not read or save the toggle next to
        // it.
        previewButton.Click += delegate { StartQuickTimer(); };

        preExecutionAlertCheck = ControlFactory.CreateToggleSwitch(false);
        previewPanel.Children.Add(previewButton);
        previewPanel.Children.Add(preExecutionAlertCheck);

        startupRows.Children.Add(ControlFactory.CreateSettingRow("종료·절전 1분 전 최상위 연장·취소 알림", "전체화면 게임 중에도 실행 60초 전에 최상단 레이어로 10분·30분 연장 및 취소를 띄웁니다", previewPanel, true));

        StackPanel confirmPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Holds the wait time in seconds and starts as "15". Because it is a text box, it is saved
        // on LostFocus rather than on each keystroke; that handler is wired near the end.
        confirmTimeoutBox = ControlFactory.CreateCodeTextBox("15", 52, 32, 13.5);

        TextBlock waitLabel = new TextBlock
        {
            Text = "초 대기",
            FontSize = 12.5,
            Foreground = ControlFactory.HintTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 14, 0)
        };

        confirmDialogCheck = ControlFactory.CreateToggleSwitch(false);

        confirmPanel.Children.Add(confirmTimeoutBox);
        confirmPanel.Children.Add(waitLabel);
        confirmPanel.Children.Add(confirmDialogCheck);

        startupRows.Children.Add(ControlFactory.CreateSettingRow("종료·다시 시작·최대 절전 직전 보조 확인 창 표시", "1분 전 알림을 끈 경우 작업 직전에 확인 창을 띄워 취소하거나 10분·30분 연장할 수 있습니다", confirmPanel, false));

        startupCard.Child = startupRows;
        root.Children.Add(startupCard);

        root.Children.Add(ControlFactory.CreateHeading("사운드 출력 분리 · 통합 전환"));
        Border audioCard = ControlFactory.CreateCard(new Thickness(0));
        audioCard.Margin = new Thickness(0, 0, 0, 20);

        StackPanel audioRows = new StackPanel();

        // Builds the device row by hand instead of through CreateSettingRow. A star column holds
        // the label and status text and an auto column holds the button, and CharacterEllipsis
        // trims long status text instead of letting it push the button aside.
        Border deviceRow = new Border
        {
            BorderBrush = ControlFactory.DividerBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 20, 14)
        };

        Grid deviceGrid = new Grid();

        deviceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        deviceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel deviceInfo = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };

        deviceInfo.Children.Add(new TextBlock
        {
            Text = "연결된 스피커 · 헤드셋 장치",
            FontSize = 13.5,
            Foreground = ControlFactory.TextBrush
        });

        audioRouteText = new TextBlock
        {
            Text = "연결된 장치를 확인하는 중입니다",
            FontSize = 12,
            Foreground = ControlFactory.HintTextBrush,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        deviceInfo.Children.Add(audioRouteText);

        Grid.SetColumn(deviceInfo, 0);
        deviceGrid.Children.Add(deviceInfo);

        Button deviceButton = ControlFactory.CreateSecondaryButton("스피커 · 헤드셋 선택", 136, 32);
        deviceButton.FontSize = 12;
        deviceButton.VerticalAlignment = VerticalAlignment.Center;
        deviceButton.Click += delegate { RunDeviceSetupDialog(); };

        Grid.SetColumn(deviceButton, 1);
        deviceGrid.Children.Add(deviceButton);
        deviceRow.Child = deviceGrid;
        audioRows.Children.Add(deviceRow);

        StackPanel modePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Labels, routes and buttons line up by index. Index 0 is never assigned, so it keeps
        // SplitMode's default zero value; index 1 is Join and index 2 is Merge. Only the first
        // chip starts checked.
        string[] modeLabels = new string[] { "분리 · 6", "헤드셋 · 7", "스피커 · 8" };
        SplitMode[] modeRoutes = new SplitMode[3];
        modeRoutes[1] = SplitMode.Join;
        modeRoutes[2] = SplitMode.Merge;
        for (int index = 0; index < 3; index++)
        {
            // Each button gets its own ModeApplier that carries this window, its index and its
            // route. The click handler therefore knows which mode it belongs to without capturing
            // the loop variable.
            ModeApplier applier = new ModeApplier();
            applier.host = this;
            applier.modeIndex = index;
            applier.route = modeRoutes[index];
            ToggleButton modeButton = CreateChipToggle(modeLabels[index], index == 0);
            modeButton.Width = 92;
            modeButton.Height = 32;
            // Leaves 8 units of space after the first two chips and none after the last.
            modeButton.Margin = new Thickness(0, 0, index < 2 ? 8 : 0, 0);
            modeButton.Click += applier.OnConfirmedClick;

            // Stores the button in routeToggles at the same index as its label and route.
            routeToggles[index] = modeButton;
            modePanel.Children.Add(modeButton);
        }

        audioRows.Children.Add(ControlFactory.CreateSettingRow("현재 사운드 출력 모드", "일반 소리(스피커)와 FPS 게임·디스코드(헤드셋)를 분리하거나 한쪽으로 통합합니다", modePanel, true));
        // The shortcut row is also built by hand. The left column lists the fixed Ctrl+Alt+6/7/8
        // tags, and the toggle in the right column is the saved setting for these shortcuts.
        Border shortcutRow = new Border
        {
            BorderBrush = ControlFactory.DividerBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 20, 14)
        };

        Grid shortcutGrid = new Grid();
        shortcutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        shortcutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel shortcutInfo = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        shortcutInfo.Children.Add(new TextBlock
        {
            Text = "사운드 출력 전환 전역 단축키",
            FontSize = 13.5,
            Foreground = ControlFactory.TextBrush
        });

        StackPanel shortcutTags = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };

        shortcutTags.Children.Add(ControlFactory.CreateTag("Ctrl+Alt+6"));
        shortcutTags.Children.Add(new TextBlock { Text = "분리 복귀", FontSize = 11.5, Foreground = ControlFactory.SecondaryTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 12, 0) });
        shortcutTags.Children.Add(ControlFactory.CreateTag("Ctrl+Alt+7"));
        shortcutTags.Children.Add(new TextBlock { Text = "전체 헤드셋", FontSize = 11.5, Foreground = ControlFactory.SecondaryTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 12, 0) });
        shortcutTags.Children.Add(ControlFactory.CreateTag("Ctrl+Alt+8"));
        shortcutTags.Children.Add(new TextBlock { Text = "전체 스피커·게임 포함", FontSize = 11.5, Foreground = ControlFactory.SecondaryTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) });

        shortcutInfo.Children.Add(shortcutTags);

        Grid.SetColumn(shortcutInfo, 0);
        shortcutGrid.Children.Add(shortcutInfo);

        audioRouteHotKeysCheck = ControlFactory.CreateToggleSwitch(false);
        Grid.SetColumn(audioRouteHotKeysCheck, 1);
        shortcutGrid.Children.Add(audioRouteHotKeysCheck);
        shortcutRow.Child = shortcutGrid;

        audioRows.Children.Add(shortcutRow);
        autoApplyOutputCheck = ControlFactory.CreateToggleSwitch(false);
        audioRows.Children.Add(ControlFactory.CreateSettingRow("시작 시 사운드 출력 모드 자동 적용", "부팅·실행 시 마지막으로 선택한 출력 모드(기본값 분리 모드)를 자동으로 맞춥니다", autoApplyOutputCheck, true));

        toggleSplitOnRepeatCheck = ControlFactory.CreateToggleSwitch(false);
        audioRows.Children.Add(ControlFactory.CreateSettingRow("전체 출력 단축키 재입력 시 분리 모드 복귀", "전체 헤드셋(7)이나 전체 스피커(8) 상태에서 같은 단축키를 한 번 더 누르면 분리 모드(6)로 돌아옵니다", toggleSplitOnRepeatCheck, true));

        // This row has no bottom border because it is the last one in the audio card. Its text box
        // holds executable names separated by semicolons.
        Border gameListRow = new Border
        {
            Padding = new Thickness(20, 14, 20, 16)
        };

        StackPanel gameListContent = new StackPanel();

        Grid gameListHeader = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8)
        };
        gameListHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gameListHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel gameListInfo = new StackPanel();
        gameListInfo.Children.Add(new TextBlock
        {
            Text = "분리 모드에서 헤드셋으로 보낼 FPS 게임·음성채팅 (.exe)",
            FontSize = 13.5,
            Foreground = ControlFactory.TextBrush
        });

        gameListInfo.Children.Add(new TextBlock
        {
            Text = "세미콜론(;)으로 구분하여 실행 파일명을 입력하면 분리 모드(Ctrl+Alt+6)에서 자동으로 헤드셋에 고정됩니다",
            FontSize = 12,
            Foreground = ControlFactory.HintTextBrush,
            Margin = new Thickness(0, 2, 0, 0)
        });

        Grid.SetColumn(gameListInfo, 0);
        gameListHeader.Children.Add(gameListInfo);

        Button restoreListButton = ControlFactory.CreateSecondaryButton("기본 목록 복원", 104, 30);
        restoreListButton.FontSize = 12;
        // Assigning Text does not raise LostFocus, so the restore button calls RefreshSettings
        // itself to save the restored default list.
        restoreListButton.Click += delegate { gameListTextBox.Text = AppSettings.SplitProcessNamesDefault; RefreshSettings(); };

        Grid.SetColumn(restoreListButton, 1);
        gameListHeader.Children.Add(restoreListButton);

        gameListTextBox = ControlFactory.CreateTextBox("", 34);
        // Saves only when the box loses focus, so text that is still being typed is not stored.
        gameListTextBox.LostFocus += delegate { RefreshSettings(); };

        gameListContent.Children.Add(gameListHeader);
        gameListContent.Children.Add(gameListTextBox);

        gameListRow.Child = gameListContent;
        audioRows.Children.Add(gameListRow);

        audioCard.Child = audioRows;
        root.Children.Add(audioCard);

        root.Children.Add(ControlFactory.CreateHeading("절전 대응 및 프로세스 종료 정책"));
        Border powerCard = ControlFactory.CreateCard(new Thickness(0));
        powerCard.Margin = new Thickness(0, 0, 0, 20);

        StackPanel powerRows = new StackPanel();

        preventIdleSleepCheck = ControlFactory.CreateToggleSwitch(false);
        powerRows.Children.Add(ControlFactory.CreateSettingRow("예약 대기 중 자동 절전 진입 방지", "모니터 자동 끄기는 유지하면서 본체가 먼저 유휴 절전되지 않도록 보호합니다", preventIdleSleepCheck, true));

        wakeFromSleepCheck = ControlFactory.CreateToggleSwitch(false);
        powerRows.Children.Add(ControlFactory.CreateSettingRow("절전 모드에서 자동 기상하여 실행", "수동 절전 상태에서도 하드웨어 기상 타이머로 PC를 깨워 예약 작업을 수행합니다", wakeFromSleepCheck, true));

        mediaExcludeCheck = ControlFactory.CreateToggleSwitch(false);
        powerRows.Children.Add(ControlFactory.CreateSettingRow("미디어 재생·화상회의 중 유휴 제외", "외부 프로그램이 화면 유지를 요청하는 동안에는 무입력 유휴로 간주하지 않습니다", mediaExcludeCheck, true));

        forceKillModeCombo = ControlFactory.CreateComboBox(248, 34);
        forceKillModeCombo.Items.Add("일반 종료 요청");
        forceKillModeCombo.Items.Add("응답 없을 때만 강제 종료 (권장)");
        forceKillModeCombo.Items.Add("항상 프로세스 강제 종료");
        powerRows.Children.Add(ControlFactory.CreateSettingRow("프로세스 강제 종료 방식", "강제 종료 사용 시 열려 있는 문서의 저장되지 않은 변경 사항이 손실될 수 있습니다", forceKillModeCombo, false));

        powerCard.Child = powerRows;
        root.Children.Add(powerCard);

        root.Children.Add(ControlFactory.CreateHeading("알람 사운드 및 로컬 토스트"));
        Border alarmCard = ControlFactory.CreateCard(new Thickness(0));
        alarmCard.Margin = new Thickness(0, 0, 0, 20);

        StackPanel alarmRows = new StackPanel();

        StackPanel soundPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        // The item order is tied to the Status enum. The listen button casts SelectedIndex to
        // Status, and the visibility handler compares it with Status.Inactive, so reordering these
        // items changes what those comparisons match.
        alarmSoundCombo = ControlFactory.CreateComboBox(196, 34);
        alarmSoundCombo.Items.Add("소리 없음");
        alarmSoundCombo.Items.Add("시스템 기본 알림음");
        alarmSoundCombo.Items.Add("사용자 사운드 파일 (.wav/.mp3)");
        alarmSoundCombo.Margin = new Thickness(0, 0, 8, 0);

        Button listenButton = ControlFactory.CreateSecondaryButton("미리듣기", 76, 34);
        listenButton.Margin = new Thickness(0, 0, 6, 0);
        // Plays whatever option is currently selected, using the current path text, even if
        // neither has been saved yet.
        listenButton.Click += delegate { NativeMethods.PlayNotificationSound((Status)alarmSoundCombo.SelectedIndex, customSoundPathBox.Text); };

        Button stopButton = ControlFactory.CreateSecondaryButton("정지", 56, 34);
        stopButton.Click += delegate { NativeMethods.StopNotificationSound(); };

        soundPanel.Children.Add(alarmSoundCombo);
        soundPanel.Children.Add(listenButton);
        soundPanel.Children.Add(stopButton);

        alarmRows.Children.Add(ControlFactory.CreateSettingRow("알람 소리 방식", null, soundPanel, true));
        Grid customSoundGrid = new Grid();
        customSoundGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        customSoundGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        customSoundPathBox = ControlFactory.CreateTextBox("", 34);
        customSoundPathBox.LostFocus += delegate { RefreshSettings(); };

        Grid.SetColumn(customSoundPathBox, 0);
        customSoundGrid.Children.Add(customSoundPathBox);

        Button browseButton = ControlFactory.CreateSecondaryButton("파일 선택", 88, 34);
        browseButton.Margin = new Thickness(8, 0, 0, 0);
        browseButton.Click += BrowseCustomSound;

        Grid.SetColumn(browseButton, 1);
        customSoundGrid.Children.Add(browseButton);

        // Starts collapsed. The SelectionChanged handler below makes it visible only while the
        // sound combo's SelectedIndex equals Status.Inactive.
        customSoundBorder = new Border
        {
            Background = ControlFactory.PanelAltBrush,
            BorderBrush = ControlFactory.DividerBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 12, 20, 12),
            Child = customSoundGrid,
            Visibility = Visibility.Collapsed
        };

        alarmRows.Children.Add(customSoundBorder);
        toastCheck = ControlFactory.CreateToggleSwitch(false);
        alarmRows.Children.Add(ControlFactory.CreateSettingRow("남은 시간 로컬 토스트 안내", "실행 10분·5분·3분·1분 전에 화면 우측 하단에 안내 창을 표시합니다", toastCheck, true));

        toastTransparentCheck = ControlFactory.CreateToggleSwitch(false);
        alarmRows.Children.Add(ControlFactory.CreateSettingRow("토스트 알림 반투명 효과", "화면을 가리지 않도록 알림 창을 은은한 반투명 상태로 띄웁니다", toastTransparentCheck, false));

        alarmCard.Child = alarmRows;
        root.Children.Add(alarmCard);

        root.Children.Add(ControlFactory.CreateHeading("포터블 데이터 및 프로그램 관리"));
        Border dataCard = ControlFactory.CreateCard(new Thickness(0));

        StackPanel dataRows = new StackPanel();

        StackPanel dataButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        Button openFolderButton = ControlFactory.CreateSecondaryButton("설정 폴더 열기", 112, 34);
        openFolderButton.Margin = new Thickness(0, 0, 8, 0);
        openFolderButton.Click += OpenDataFolder;

        Button cleanTracesButton = ControlFactory.CreateDangerButton("외부 흔적 정리", 112, 34);
        cleanTracesButton.Margin = new Thickness(0, 0, 8, 0);
        cleanTracesButton.Click += RemoveStartupAndShortcuts;

        Button exitButton = ControlFactory.CreateDangerButton("프로그램 끝내기", 116, 34);
        exitButton.Click += delegate { ExitApplication(); };

        dataButtons.Children.Add(openFolderButton);
        dataButtons.Children.Add(cleanTracesButton);
        dataButtons.Children.Add(exitButton);

        // IsPortableMode is read once, when the page is built, so the label and description show
        // the storage mode as it was at that moment.
        dataRows.Children.Add(ControlFactory.CreateSettingRow(SettingsStore.IsPortableMode ? "무설치 포터블 저장 모드" : "로컬 프로필 저장 모드", SettingsStore.IsPortableMode ? "실행 파일과 같은 폴더의 settings.json에 모든 설정과 예약을 보관합니다" : "실행 경로가 읽기 전용이므로 %LocalAppData%\\PureOff 폴더에 설정을 보관합니다", dataButtons, true));

        StackPanel infoButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        Button siteButton = ControlFactory.CreateSecondaryButton("공식 사이트", 96, 34);
        siteButton.Margin = new Thickness(0, 0, 8, 0);
        // Both links are resolved from scheduler.Settings when the button is clicked, not when the
        // page is built.
        siteButton.Click += delegate { OpenBrowser(SiteLinks.GetOfficialSiteBase(scheduler.Settings)); };

        Button guideButton = ControlFactory.CreateSecondaryButton("활용 가이드", 96, 34);
        guideButton.Margin = new Thickness(0, 0, 8, 0);
        guideButton.Click += delegate { OpenBrowser(SiteLinks.GetGuidesUrl(scheduler.Settings)); };

        Button supportButton = ControlFactory.CreatePrimaryButton("후원 · 정보", 104, 34);
        supportButton.Click += delegate { ShowAboutWindow(); };

        infoButtons.Children.Add(siteButton);
        infoButtons.Children.Add(guideButton);
        infoButtons.Children.Add(supportButton);
        dataRows.Children.Add(ControlFactory.CreateSettingRow("공식 배포 페이지 및 개발 후원", "기술 가이드 문서 열람, 최신 버전 확인, 무광고 개발 후원 안내 창을 엽니다", infoButtons, false));

        dataCard.Child = dataRows;
        root.Children.Add(dataCard);

        // One shared handler saves settings after any toggle click. It is attached here, after
        // every toggle has been created.
        RoutedEventHandler settingChanged = delegate { RefreshSettings(); };

        runAtStartupCheck.Click += settingChanged;
        showMainAtStartupCheck.Click += settingChanged;
        applyDefaultSoundCheck.Click += settingChanged;
        audioRouteHotKeysCheck.Click += settingChanged;
        autoApplyOutputCheck.Click += settingChanged;
        toggleSplitOnRepeatCheck.Click += settingChanged;
        preExecutionAlertCheck.Click += settingChanged;
        confirmDialogCheck.Click += settingChanged;
        preventIdleSleepCheck.Click += settingChanged;
        wakeFromSleepCheck.Click += settingChanged;
        mediaExcludeCheck.Click += settingChanged;
        toastCheck.Click += settingChanged;
        toastTransparentCheck.Click += settingChanged;

        confirmTimeoutBox.LostFocus += delegate { RefreshSettings(); };

        // SelectionChanged also fires when the selection changes from code, for example in
        // SelectHotkey. These handlers therefore rely on the isInitializing check inside
        // RefreshSettings to avoid saving while the UI is being filled.
        hotkeyCombo.SelectionChanged += delegate { RefreshSettings(); };
        forceKillModeCombo.SelectionChanged += delegate { RefreshSettings(); };
        // The visibility update runs before RefreshSettings and even when that call returns early,
        // so the custom sound row follows the selection during loading too.
        alarmSoundCombo.SelectionChanged += delegate { customSoundBorder.Visibility = alarmSoundCombo.SelectedIndex == (int)Status.Inactive ? Visibility.Visible : Visibility.Collapsed; RefreshSettings(); };

        scroll.Content = root;
        return scroll;
    }

    /// <summary>
    /// Acts as the single save step for option changes. While isInitializing is set it returns at
    /// once. If EnsureUnlocked returns false, LoadSettingsToUi writes the stored values back into
    /// the controls, which undoes the user's change. Otherwise SaveSettingsFromUi stores the
    /// current UI state.
    /// </summary>
    void RefreshSettings()
    {
        if (isInitializing)
        {
            return;
        }

        if (!EnsureUnlocked())
        {
            LoadSettingsToUi();
            return;
        }

        SaveSettingsFromUi();
    }

    /// <summary>
    /// Rebuilds the hotkey combo from ConfigStore, listing stored presets first and then any of the
    /// default keys "1", "9" and "0" not already present. Keys are compared without regard to case
    /// and stored uppercased in each item's Tag, which is what GetSelectedHotkey and SelectHotkey
    /// read back.
    /// </summary>
    void PopulateHotkeyCombo()
    {
        // Returns without doing anything while the combo has not been created yet, that is, before
        // BuildOptionsPage has run.
        if (hotkeyCombo == null)
        {
            return;
        }

        // Clearing removes the current selection. Once the SelectionChanged handler is attached,
        // this raises that event and reaches RefreshSettings.
        hotkeyCombo.Items.Clear();
        HotkeySettings settings = ConfigStore.LoadConfiguration();
        HashSet<string> addedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Presets are used only when the configuration is enabled and holds at least one entry;
        // otherwise only the default keys are listed.
        if (settings.Enabled && settings.HotkeyPresets.Count > 0)
        {
            for (int index = 0; index < settings.HotkeyPresets.Count; index++)
            {
                HotkeyEntry entry = settings.HotkeyPresets[index];
                if (string.IsNullOrEmpty(entry.HotKey))
                {
                    continue;
                }

                // Always-active presets are skipped, except one whose hotkey is "1", which is
                // kept.
                if (entry.AlwaysActive && !string.Equals(entry.HotKey, "1", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For example, presets with keys "a" and then "A" produce one item tagged "A"; the
                // second preset is skipped as a duplicate.
                string key = entry.HotKey.ToUpperInvariant();
                if (addedKeys.Contains(key))
                {
                    continue;
                }

                addedKeys.Add(key);
                // Uses PresetName when DisplayName is null or empty. The item label is HotkeyText,
                // a middle dot, then that name.
                string name = !string.IsNullOrEmpty(entry.DisplayName) ? entry.DisplayName : entry.PresetName;
                ComboBoxItem item = new ComboBoxItem
                {
                    Content = string.Format("{0} · {1}", entry.HotkeyText, name),
                    Tag = key
                };

                hotkeyCombo.Items.Add(item);
            }
        }

        // For example, if the presets added "1" and "A", this loop skips "1" and appends "9" and
        // then "0". These items use the configured prefix, or "Ctrl+Alt+" when the configuration
        // is disabled.
        string[] defaultKeys = new string[] { "1", "9", "0" };
        string prefix = settings.Enabled ? settings.HotkeyPrefix : "Ctrl+Alt+";
        foreach (string defaultKey in defaultKeys)
        {
            if (addedKeys.Contains(defaultKey))
            {
                continue;
            }

            addedKeys.Add(defaultKey);
            hotkeyCombo.Items.Add(new ComboBoxItem
            {
                Content = prefix + defaultKey,
                Tag = defaultKey
            });
        }
    }

    /// <summary>
    /// Returns the selected item's Tag, trimmed and uppercased. It falls back to
    /// AppSettings.DefaultSoundHotkeyText when the combo is missing, nothing is selected, or the
    /// Tag is not a non-blank string.
    /// </summary>
    string GetSelectedHotkey()
    {
        ComboBoxItem selected = hotkeyCombo != null ? hotkeyCombo.SelectedItem as ComboBoxItem : null;
        if (selected != null && selected.Tag is string && !string.IsNullOrWhiteSpace((string)selected.Tag))
        {
            return ((string)selected.Tag).Trim().ToUpperInvariant();
        }

        return AppSettings.DefaultSoundHotkeyText;
    }

    /// <summary>
    /// Trims and uppercases hotkey, treating blank input as AppSettings.DefaultSoundHotkeyText,
    /// then selects the item whose Tag matches it without regard to case. If no item matches, it
    /// appends one labelled with the fixed "Ctrl+Alt+" prefix and selects it, so a stored key
    /// missing from the list still shows. Selecting raises SelectionChanged, which saves settings
    /// unless isInitializing is set.
    /// </summary>
    void SelectHotkey(string hotkey)
    {
        if (hotkeyCombo == null)
        {
            return;
        }

        string key = string.IsNullOrWhiteSpace(hotkey) ? AppSettings.DefaultSoundHotkeyText : hotkey.Trim().ToUpperInvariant();
        int index;
        for (index = 0; index < hotkeyCombo.Items.Count; index++)
        {
            ComboBoxItem item = hotkeyCombo.Items[index] as ComboBoxItem;
            if (item != null && item.Tag is string && string.Equals((string)item.Tag, key, StringComparison.OrdinalIgnoreCase))
            {
                hotkeyCombo.SelectedIndex = index;
                return;
            }
        }

        ComboBoxItem newItem = new ComboBoxItem
        {
            Content = "Ctrl+Alt+" + key,
            Tag = key
        };

        hotkeyCombo.Items.Add(newItem);
        hotkeyCombo.SelectedItem = newItem;
    }
}
