using System;
using System.Windows;
using System.Windows.Controls;

// 반복 예약 끄기 / 자동 재활성 설정 창.
// 반복 예약을 끌 때 언제 다시 켤지(오늘만 건너뛰기 · N일 뒤 · 직접 켤 때까지)를 고른다.
public class ScheduleReenableDialog : Window {
    // 다시 켤 시각(로컬). null이면 직접 켤 때까지 꺼 둔다. (창이 닫힌 뒤 호출자가 읽는다)
    public DateTime? ReenableTime { get; private set; }

    public ScheduleReenableDialog(Window owner, SchedulerEngine engine, ScheduleEntry entry, bool editMode) {
        // Setting Owner to a window that was never shown throws, so a null or hidden owner centers
        // on the screen instead.
        if (owner != null && owner.IsVisible) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        string title = editMode ? "자동 재활성 설정" : "반복 예약 끄기";
        Title = title;
        Width = 432;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);

        var panel = new StackPanel();
        string guideText = entry != null
            ? string.Format("{0} · {1} 예약을 언제 다시 켤지 지정합니다", ScheduleFormatter.GetTaskLabel(entry.Task), ScheduleFormatter.GetRepeatLabel(entry))
            : "예약을 언제 다시 켤지 지정합니다";
        // Zero ticks means no re-enable is pending. The stored value is UTC and is shown here in
        // local time.
        if (entry != null && entry.AutoEnableAtUtcTicks > 0)
            guideText += string.Format("\n현재 재활성 예정: {0:MM-dd HH:mm}", new DateTime(entry.AutoEnableAtUtcTicks, DateTimeKind.Utc).ToLocalTime());
        var guide = new TextBlock { Text = guideText, FontFamily = ControlFactory.BodyFontFamily, FontSize = 13, Foreground = ControlFactory.SecondaryTextBrush, Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(guide);

        // ① 오늘만 건너뛰기 — 다음 날(새벽 실행이면 그 실행 1분 뒤) 다시 켜기
        var rbSkip = ControlFactory.CreateRadioButton("오늘 실행만 건너뛰고 내일 다시 켜기", "ReenableGrp", true);
        rbSkip.Margin = new Thickness(0, 0, 0, 14); panel.Children.Add(rbSkip);

        // ② N일 뒤 다시 켜기
        var daysRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var rbDays = ControlFactory.CreateRadioButton("", "ReenableGrp", false);
        rbDays.Margin = new Thickness(0, 0, 10, 0);
        rbDays.VerticalAlignment = VerticalAlignment.Center;
        var cbDays = ControlFactory.CreateComboBox(76, 34);
        for (int i = 1; i <= 30; i++) cbDays.Items.Add(i);
        // This is set before the handler is attached, so the default of 3 days does not select the
        // N-days option.
        cbDays.SelectedItem = 3;
        cbDays.SelectionChanged += delegate { rbDays.IsChecked = true; };
        var daysNote = new TextBlock { Text = "일 뒤 자정에 다시 켜기", VerticalAlignment = VerticalAlignment.Center,
                                       FontFamily = ControlFactory.BodyFontFamily, FontSize = 13, Foreground = ControlFactory.SecondaryTextBrush, Margin = new Thickness(8, 0, 0, 0) };
        daysRow.Children.Add(rbDays); daysRow.Children.Add(cbDays); daysRow.Children.Add(daysNote);
        panel.Children.Add(daysRow);

        // ③ 직접 켤 때까지
        var rbManual = ControlFactory.CreateRadioButton("직접 다시 켤 때까지 꺼 두기", "ReenableGrp", false);
        rbManual.Margin = new Thickness(0, 0, 0, 8); panel.Children.Add(rbManual);

        // 액션 버튼
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = ControlFactory.CreateSecondaryButton("취소", 80, 36);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += delegate { DialogResult = false; Close(); };
        var ok = ControlFactory.CreatePrimaryButton(editMode ? "재활성 설정" : "반복 예약 끄기", 120, 36);
        ok.IsDefault = true;
        ok.Click += delegate {
            // Tomorrow at local midnight, or one minute after the next run if that run falls in
            // the first six hours of tomorrow. For example, a 01:30 run gives 01:31, so that run
            // is still skipped. With a null entry this is always midnight.
            if (rbSkip.IsChecked == true) ReenableTime = engine.GetTodayStatisticsEndUtc(entry, DateTime.Now);
            else if (rbDays.IsChecked == true) ReenableTime = DateTime.Today.AddDays(cbDays.SelectedItem is int days ? days : 1);
            else ReenableTime = null;
            DialogResult = true;
            Close();
        };
        btns.Children.Add(cancel); btns.Children.Add(ok);

        Content = DialogHelper.CreateDialogFrame(this, title, panel, btns, () => { DialogResult = false; Close(); });
    }
}
