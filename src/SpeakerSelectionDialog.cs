/*
 * A WPF dialog where the user picks one speaker and one headset from the output endpoints. It
 * shows which microphone would pair with the chosen headset and whether the equalizer engine is
 * already bound to each pick, then passes the choice to EqualizerApoSetup.ApplyDeviceSelection.
 * The constructor builds the whole layout in code and ends by calling LoadDevices. LoadDevices
 * fills both combo boxes from one ordered endpoint list and preselects devices through
 * AudioRouteResolver.ResolveDevices. While the lists are rebuilt, the _isLoading flag silences the
 * selection handlers, and the hint and status text are refreshed once afterwards. On success the
 * result stays in LastResult and DialogResult becomes true; the cancel path and the frame's close
 * path set it false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>
/// Both combo boxes list the same devices in the same order, so a given index means the same
/// endpoint in either box.
/// </summary>
public class SpeakerSelectionDialog : Window {
    /// <summary>
    /// Never null after construction, because the constructor falls back to a fresh AppSettings.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Capture endpoints, refilled on every LoadDevices call and read by UpdateHeadsetHint to pick
    /// the microphone that matches the headset.
    /// </summary>
    private readonly System.Collections.Generic.List<CacheItem> _inputDevices = new System.Collections.Generic.List<CacheItem>();
    private readonly ComboBox _speakerCombo;
    private readonly ComboBox _headsetCombo;
    private readonly TextBlock _headsetHintText;
    private readonly System.Windows.Controls.CheckBox _startupToggle;
    private readonly Ellipse _statusDot;
    private readonly TextBlock _statusText;
    /// <summary>
    /// True only inside LoadDevices, so that clearing and refilling the combos does not run the
    /// selection handlers while the lists are half built.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set only by ApplySelection; it keeps the last returned result even when that result did not
    /// succeed.
    /// </summary>
    public OptionsHolder LastResult { get; private set; }
    public SpeakerSelectionDialog(Window owner, AppSettings settings, bool isNewPc) {
        _settings = settings ?? new AppSettings();
        // Only a visible owner can be centred over; otherwise the dialog centres on screen and is
        // made topmost, since it has no owner window above which to appear.
        if (owner != null && owner.IsVisible) {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        } else {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
        }
        // The title is reused as the frame header passed to CreateDialogFrame at the end of the
        // constructor.
        string title = isNewPc ? "새 PC 스피커 · 헤드셋 선택" : "스피커 · 헤드셋 장치 선택";
        Title = title;
        Width = 544;
        // The width is fixed and the height grows with the content, so the wrapping intro and
        // status text decide the final window height.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);
        StackPanel body = new StackPanel();
        TextBlock introText = new TextBlock() {
            Text = isNewPc ? "현재 PC에서 사용할 스피커와 헤드셋만 선택하면 예약·오디오 분리·사운드 프리셋을 기존 셋팅 그대로 맞춰 줍니다" : "연결된 스피커와 헤드셋을 선택하면 출력 분리 단축키와 사운드 프리셋 장치 매핑이 함께 갱신됩니다",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13,
            Foreground = ControlFactory.SecondaryTextBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Margin = new Thickness(0, 0, 0, 16)
        };
        body.Children.Add(introText);
        StackPanel speakerSection = new StackPanel() {Margin = new Thickness(0, 0, 0, 16)};
        Grid speakerHeader = new Grid() {Margin = new Thickness(0, 0, 0, 8)};
        speakerHeader.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)});
        speakerHeader.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
        TextBlock speakerLabel = new TextBlock() {
            Text = "스피커 출력 장치",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.TextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(speakerLabel, 0);
        speakerHeader.Children.Add(speakerLabel);
        System.Windows.Controls.Button refreshButton = ControlFactory.CreateSecondaryButton("장치 새로고침", 96, 28);
        refreshButton.FontSize = 12;
        refreshButton.Click += RefreshButton_Click;
        Grid.SetColumn(refreshButton, 1);
        speakerHeader.Children.Add(refreshButton);
        speakerSection.Children.Add(speakerHeader);
        _speakerCombo = ControlFactory.CreateComboBox(double.NaN, 36);
        _speakerCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        speakerSection.Children.Add(_speakerCombo);
        StackPanel speakerTags = new StackPanel() {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // These tags are static captions; nothing in this dialog binds them to hotkeys.
        speakerTags.Children.Add(ControlFactory.CreateTag("Ctrl+Alt+6·8"));
        Border tagSpacer = new Border() {Width = 4};
        speakerTags.Children.Add(tagSpacer);
        speakerTags.Children.Add(ControlFactory.CreateTag("Ctrl+Alt+1·9·0"));
        speakerTags.Children.Add(new TextBlock() {
            Text = "일반 소리 · 음악/야간/시네마 사운드 프리셋 연결",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            Foreground = ControlFactory.HintTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        });
        speakerSection.Children.Add(speakerTags);
        body.Children.Add(speakerSection);
        StackPanel headsetSection = new StackPanel() {Margin = new Thickness(0, 0, 0, 16)};
        TextBlock headsetLabel = new TextBlock() {
            Text = "헤드셋 출력 장치",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.TextBrush,
            Margin = new Thickness(0, 0, 0, 8)
        };
        headsetSection.Children.Add(headsetLabel);
        _headsetCombo = ControlFactory.CreateComboBox(double.NaN, 36);
        _headsetCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Both handlers are attached only after both combos exist, because UpdateEngineStatus
        // reads the speaker and headset selections together.
        _headsetCombo.SelectionChanged += HeadsetCombo_SelectionChanged;
        _speakerCombo.SelectionChanged += SpeakerCombo_SelectionChanged;
        headsetSection.Children.Add(_headsetCombo);
        Grid headsetTags = new Grid() {
            Margin = new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        headsetTags.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
        headsetTags.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
        headsetTags.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)});
        System.Windows.Controls.Border splitTag = ControlFactory.CreateTag("Ctrl+Alt+6·7");
        splitTag.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(splitTag, 0);
        System.Windows.Controls.Border footstepTag = ControlFactory.CreateTag("Ctrl+Alt+2 상시");
        Grid.SetColumn(footstepTag, 1);
        // Kept as a field because UpdateHeadsetHint rewrites it; the initial text matches the
        // fallback text used when no microphone is found.
        _headsetHintText = new TextBlock() {
            Text = "FPS 게임·디스코드 분리 · 발소리 프리셋 상시 활성",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            Foreground = ControlFactory.HintTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(_headsetHintText, 2);
        headsetTags.Children.Add(splitTag);
        headsetTags.Children.Add(footstepTag);
        headsetTags.Children.Add(_headsetHintText);
        headsetSection.Children.Add(headsetTags);
        body.Children.Add(headsetSection);
        System.Windows.Controls.Border statusCard = new System.Windows.Controls.Border() {
            Background = ControlFactory.HoverBrush,
            BorderBrush = ControlFactory.DividerBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12)
        };
        StackPanel statusStack = new StackPanel();
        Grid startupRow = new Grid();
        startupRow.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)});
        startupRow.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
        TextBlock startupLabel = new TextBlock() {
            Text = "Windows 시작 시 자동 실행 등록",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13,
            Foreground = ControlFactory.TextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(startupLabel, 0);
        _startupToggle = ControlFactory.CreateToggleSwitch(false);
        // The toggle starts from the saved setting and is read back only when Apply is pressed.
        _startupToggle.IsChecked = _settings.RunAtWindowsStartup;
        Grid.SetColumn(_startupToggle, 1);
        startupRow.Children.Add(startupLabel);
        startupRow.Children.Add(_startupToggle);
        statusStack.Children.Add(startupRow);
        System.Windows.Controls.Border divider = new System.Windows.Controls.Border() {
            Height = 1,
            Background = ControlFactory.DividerBrush,
            Margin = new Thickness(0, 10, 0, 10)
        };
        statusStack.Children.Add(divider);
        Grid statusRow = new Grid();
        statusRow.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
        statusRow.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)});
        // UpdateEngineStatus recolours the dot: success colour when the engine is bound to both
        // picks, accent colour otherwise.
        _statusDot = ControlFactory.CreateDot(ControlFactory.AccentBrush, 6);
        _statusDot.Margin = new Thickness(0, 5, 8, 0);
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(_statusDot, 0);
        _statusText = new TextBlock() {
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            Foreground = ControlFactory.SecondaryTextBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 18
        };
        Grid.SetColumn(_statusText, 1);
        statusRow.Children.Add(_statusDot);
        statusRow.Children.Add(_statusText);
        statusStack.Children.Add(statusRow);
        statusCard.Child = statusStack;
        body.Children.Add(statusCard);
        StackPanel buttonBar = new StackPanel() {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        System.Windows.Controls.Button cancelButton = ControlFactory.CreateSecondaryButton(isNewPc ? "나중에" : "취소", 84, 36);
        // IsCancel makes Escape raise this button's Click, so Escape follows the same DialogResult
        // = false path as the button.
        cancelButton.IsCancel = true;
        cancelButton.Margin = new Thickness(0, 0, 8, 0);
        cancelButton.Click += CancelButton_Click;
        buttonBar.Children.Add(cancelButton);
        System.Windows.Controls.Button applyButton = ControlFactory.CreatePrimaryButton("선택한 장치로 설정 적용", 172, 36);
        // IsDefault lets Enter trigger ApplySelection, including its confirmation prompts.
        applyButton.IsDefault = true;
        applyButton.Click += ApplyButton_Click;
        buttonBar.Children.Add(applyButton);
        Content = DialogHelper.CreateDialogFrame(this, title, body, buttonBar, OnCloseRequested);
        // This runs last because LoadDevices and the status refresh it triggers touch every
        // control field, including _statusDot and _statusText.
        LoadDevices();
    }
    private void LoadDevices() {
        // Set before clearing, because Items.Clear drops the current selection and would otherwise
        // raise SelectionChanged on a half-empty list.
        _isLoading = true;
        try {
            _speakerCombo.Items.Clear();
            _headsetCombo.Items.Clear();
            _inputDevices.Clear();
            // The argument 0 fetches render (output) endpoints and 1 fetches capture (input)
            // endpoints, matching how the two lists are used below.
            System.Collections.Generic.List<CacheItem> outputs = AudioRouteResolver.GetEndpoints(0);
            System.Collections.Generic.List<CacheItem> inputs = AudioRouteResolver.GetEndpoints(1);
            if (inputs != null) {
                _inputDevices.AddRange(inputs);
            }
            // Two passes put non-monitor outputs first and monitor-audio outputs last, keeping the
            // original order inside each group. For example, [Monitor A, Speakers B, Headphones
            // C], where only A is monitor audio, becomes [B, C, A].
            System.Collections.Generic.List<CacheItem> ordered = new System.Collections.Generic.List<CacheItem>();
            int i;
            for (i = 0; i < outputs.Count; i++) {
                if (!AudioRouteResolver.IsMonitorAudio(outputs[i].Name)) {
                    ordered.Add(outputs[i]);
                }
            }
            int j;
            for (j = 0; j < outputs.Count; j++) {
                if (AudioRouteResolver.IsMonitorAudio(outputs[j].Name)) {
                    ordered.Add(outputs[j]);
                }
            }
            CacheItem speaker, headset, microphone;
            // Resolution runs on the reordered list, so the index found below lines up directly
            // with the combo positions.
            AudioRouteResolver.ResolveDevices(_settings, ordered, _inputDevices, out speaker, out headset, out microphone);
            int speakerIndex = -1;
            int headsetIndex = -1;
            // Each device gets its own wrapper in each combo, but both wrap the same CacheItem, so
            // the loop index k is valid for both boxes.
            for (int k = 0; k < ordered.Count; k++) {
                CacheItem device = ordered[k];
                bool isMonitor = AudioRouteResolver.IsMonitorAudio(device.Name);
                // A blank name gets a generic label, and monitor-audio devices get a suffix so
                // they can be told apart from real speakers.
                string label = string.IsNullOrWhiteSpace(device.Name) ? "오디오 출력 장치" : device.Name.Trim();
                if (isMonitor) {
                    label += " · 모니터 오디오";
                }
                SpeakerSelectionDialog.DeviceItem speakerItem = new SpeakerSelectionDialog.DeviceItem() {Device = device, DisplayText = label};
                SpeakerSelectionDialog.DeviceItem headsetItem = new SpeakerSelectionDialog.DeviceItem() {Device = device, DisplayText = label};
                _speakerCombo.Items.Add(speakerItem);
                _headsetCombo.Items.Add(headsetItem);
                // Ids are compared case-insensitively; if two entries shared an Id, the later one
                // would win.
                if (speaker != null && string.Equals(device.Id, speaker.Id, StringComparison.OrdinalIgnoreCase)) {
                    speakerIndex = k;
                }
                if (headset != null && string.Equals(device.Id, headset.Id, StringComparison.OrdinalIgnoreCase)) {
                    headsetIndex = k;
                }
            }
            // When the resolved speaker is missing or not in the list, the first entry, which is a
            // non-monitor device if one exists, is selected.
            if (speakerIndex < 0 && _speakerCombo.Items.Count > 0) {
                speakerIndex = 0;
            }
            // The headset fallback tries to differ from the speaker. With one entry it has to be
            // 0. If the speaker is not at 0, it is 0. If the speaker is at 0, it is 1. For
            // example, three entries with the speaker at 2 give headset 0.
            if (headsetIndex < 0 && _headsetCombo.Items.Count > 0) {
                int fallback;
                if (_headsetCombo.Items.Count <= 1) {
                    fallback = 0;
                } else if (speakerIndex != 0) {
                    fallback = 0;
                } else {
                    fallback = 1;
                }
                headsetIndex = fallback;
            }
            // With no outputs at all, both indices stay -1, the combos stay unselected, and the
            // getters return null.
            if (speakerIndex >= 0) {
                _speakerCombo.SelectedIndex = speakerIndex;
            }
            if (headsetIndex >= 0) {
                _headsetCombo.SelectedIndex = headsetIndex;
            }
        } finally {
            // Cleared in finally so that a failing endpoint query cannot leave the selection
            // handlers silenced for good.
            _isLoading = false;
        }
        // The handlers were skipped during loading, so the hint and status are refreshed once here
        // for the final selections.
        UpdateHeadsetHint();
        UpdateEngineStatus();
    }
    /// <summary>
    /// Returns null when the combo has no selection, which happens only when the device list is
    /// empty.
    /// </summary>
    private CacheItem GetSelectedSpeaker() {
        SpeakerSelectionDialog.DeviceItem item = _speakerCombo.SelectedItem as SpeakerSelectionDialog.DeviceItem;
        if (item == null) {
            return null;
        }
        return item.Device;
    }
    private CacheItem GetSelectedHeadset() {
        SpeakerSelectionDialog.DeviceItem item = _headsetCombo.SelectedItem as SpeakerSelectionDialog.DeviceItem;
        if (item == null) {
            return null;
        }
        return item.Device;
    }
    private void UpdateHeadsetHint() {
        CacheItem headset = GetSelectedHeadset();
        // A throwaway settings object carries only the currently selected headset's keyword, so
        // the microphone match follows the live pick without touching _settings. With no headset
        // selected, the saved keyword is used instead.
        AppSettings probe = new AppSettings() {
            HeadsetDeviceKeyword = ((headset != null) ? AudioRouteResolver.GetDeviceKeyword(headset) : _settings.HeadsetDeviceKeyword)
        };
        CacheItem microphone = AudioRouteResolver.ResolveMicrophone(headset, _inputDevices, probe);
        if (microphone != null && !string.IsNullOrWhiteSpace(microphone.Name)) {
            _headsetHintText.Text = "FPS·보이스 분리 · 마이크 자동 연결: " + AudioRouteResolver.FormatDeviceName(microphone.Name, _settings);
        } else {
            _headsetHintText.Text = "FPS 게임·디스코드 분리 · 발소리 프리셋 상시 활성";
        }
    }
    /// <summary>
    /// Chooses among three messages. The engine counts as installed when either the install path or
    /// the config path is non-empty.
    /// </summary>
    private void UpdateEngineStatus() {
        string installPath = EqualizerApoSetup.GetApoInstallPath();
        string configPath = EqualizerApoSetup.GetApoConfigPath();
        if (!string.IsNullOrEmpty(installPath) || !string.IsNullOrEmpty(configPath)) {
            CacheItem speaker = GetSelectedSpeaker();
            CacheItem headset = GetSelectedHeadset();
            // A missing selection counts as ready. For example, with only a speaker present and
            // bound, the success state shows; with the speaker bound but the headset unbound, the
            // accent "will connect on apply" message shows.
            bool speakerReady = speaker == null || EqualizerApoSetup.IsApoBoundToDevice(speaker.Id);
            bool headsetReady = headset == null || EqualizerApoSetup.IsApoBoundToDevice(headset.Id);
            if (speakerReady && headsetReady) {
                _statusDot.Fill = ControlFactory.SuccessBrush;
                _statusText.Text = "Equalizer APO · Peace 준비됨 · 선택한 장치에 4종 사운드 프리셋(1·2·9·0)과 출력 분리 모드를 바로 적용합니다";
                return;
            }
            _statusDot.Fill = ControlFactory.AccentBrush;
            _statusText.Text = "적용 시 선택한 스피커·헤드셋에 Equalizer APO 엔진을 자동 연결하고 4종 사운드 프리셋(1·2·9·0)을 매핑합니다";
        } else {
            _statusDot.Fill = ControlFactory.AccentBrush;
            _statusText.Text = "사운드 출력 분리(Ctrl+Alt+6·7·8)와 예약 설정이 선택한 장치 기준으로 즉시 적용됩니다";
        }
    }
    private void ApplySelection() {
        CacheItem speaker = GetSelectedSpeaker();
        CacheItem headset = GetSelectedHeadset();
        // Both selections are null only when no outputs were found, so the user is told to
        // reconnect devices and refresh instead of applying nothing.
        if (speaker == null && headset == null) {
            DialogHelper.ShowInputConfirm(this, "연결된 오디오 출력 장치를 찾지 못했습니다. 스피커 또는 헤드셋 연결 상태를 확인한 뒤 [장치 새로고침]을 눌러 주세요.", "오디오 장치 확인");
            return;
        }
        bool confirmed;
        // The same-device warning appears only when more than one entry exists; on a PC with a
        // single output, that device is applied to both roles without asking.
        if (speaker != null && headset != null && string.Equals(speaker.Id, headset.Id, StringComparison.OrdinalIgnoreCase) && _speakerCombo.Items.Count > 1) {
            confirmed = DialogHelper.ShowConfirm(this, "스피커와 헤드셋에 동일한 장치가 선택되었습니다.\n분리 모드(Ctrl+Alt+6)를 사용하려면 서로 다른 두 장치를 선택하는 것이 좋습니다. 이대로 적용할까요?", "동일 장치 선택 확인", "그대로 적용", false);
            if (!confirmed) {
                return;
            }
        }
        System.Windows.Input.Cursor previousCursor = Cursor;
        // The wait cursor is restored in finally, so an exception from the apply call does not
        // leave the window stuck on the busy cursor.
        Cursor = System.Windows.Input.Cursors.Wait;
        try {
            // IsChecked is nullable; the expression is true only when the toggle is definitely
            // checked, and an indeterminate state counts as off.
            LastResult = EqualizerApoSetup.ApplyDeviceSelection(_settings, speaker, headset, _startupToggle.IsChecked.GetValueOrDefault() && _startupToggle.IsChecked.HasValue, true, null, false);
        } finally {
            Cursor = previousCursor;
        }
        // On failure the dialog stays open and shows the result's Failures text, or a generic
        // message if there is none, so the user can change the picks and retry.
        if (LastResult != null && LastResult.Succeeded) {
            DialogResult = true;
            Close();
            return;
        }
        DialogHelper.ShowInputConfirm(this, (LastResult != null && !string.IsNullOrEmpty(LastResult.Failures)) ? LastResult.Failures : "오디오 장치 설정 적용 중 문제가 발생했습니다.", "설정 적용 확인");
    }

    /// <summary>
    /// Rebuilds both lists and re-runs resolution from _settings, so any picks made in the combos
    /// before refreshing are replaced.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e) {
        LoadDevices();
    }
    /// <summary>
    /// A headset change can alter the matched microphone, so both the hint and the engine status
    /// are refreshed.
    /// </summary>
    private void HeadsetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (_isLoading) {
            return;
        }
        UpdateHeadsetHint();
        UpdateEngineStatus();
    }
    /// <summary>
    /// The microphone hint depends only on the headset, so a speaker change refreshes just the
    /// engine status.
    /// </summary>
    private void SpeakerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (_isLoading) {
            return;
        }
        UpdateEngineStatus();
    }
    /// <summary>
    /// Closing by button, by Escape or through the frame's close callback all end with DialogResult
    /// false and leave LastResult as it was.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) {
        DialogResult = false;
        Close();
    }
    private void ApplyButton_Click(object sender, RoutedEventArgs e) {
        ApplySelection();
    }
    private void OnCloseRequested() {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// ToString supplies the text the combo shows when it renders items by their string form; a
    /// null DisplayText shows as an empty entry instead of failing.
    /// </summary>
    private sealed class DeviceItem {
        public override string ToString() {
            return DisplayText ?? string.Empty;
        }
        public CacheItem Device;
        public string DisplayText;
    }
}
