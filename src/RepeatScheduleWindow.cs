/*
 * Builds a modal dialog that picks one repeat rule: daily, weekly on chosen weekdays, or monthly
 * on a day of the month. The three radio buttons share one group, and touching a weekday chip or
 * the day combo selects its own option. On confirm, the chosen option is read back into
 * RepeatMode, WeekdayMask and MonthDay, with DialogResult set to true. Cancel and the frame's
 * close button set it to false instead. The caller reads the properties after the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

// 반복 예약 추가 창.
// 현재 작업·시간 조건에 붙일 반복 주기(매일·매주 요일·매월 N일)를 고른다.
public class RepeatScheduleWindow : Window {
    /// <summary>
    /// Builds a weekday chip as a ToggleButton with a replaced template: a rounded Border named
    /// ChipBd wrapping a centred ContentPresenter. One IsChecked trigger restyles the chip while it
    /// is on.
    /// </summary>
    private static ToggleButton MakeDayBox(string label, bool on) {
        var box = new ToggleButton();
        box.Content = label;
        box.Width = 38; box.Height = 36;
        box.IsChecked = on;
        box.FontFamily = ControlFactory.BodyFontFamily;
        box.FontSize = 13;
        box.Cursor = System.Windows.Input.Cursors.Hand;
        var tpl = new ControlTemplate(typeof(ToggleButton));
        var bd = new System.Windows.FrameworkElementFactory(typeof(Border));
        bd.Name = "ChipBd";
        bd.SetValue(Border.BackgroundProperty, ControlFactory.HoverBrush);
        bd.SetValue(Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetValue(System.Windows.Media.RenderOptions.ClearTypeHintProperty,
                    System.Windows.Media.ClearTypeHint.Enabled);
        var cp = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        bd.AppendChild(cp);
        tpl.VisualTree = bd;
        // 로컬 값은 템플릿 트리거보다 우선하므로 기본 글자색은 스타일로 준다.
        box.Style = new Style(typeof(ToggleButton));
        box.Style.Setters.Add(new Setter(Control.ForegroundProperty, ControlFactory.SecondaryTextBrush));
        var tg = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        // The target name makes this Background apply to the template's ChipBd border, not to the
        // ToggleButton itself.
        tg.Setters.Add(new Setter(Border.BackgroundProperty, ControlFactory.AccentBrush, "ChipBd"));
        // 직사각 면에 그레이스케일 AA — 클리어타입의 자색 프린지 방지
        tg.Setters.Add(new Setter(System.Windows.Media.TextOptions.TextRenderingModeProperty,
                                  System.Windows.Media.TextRenderingMode.Grayscale, "ChipBd"));
        // These two setters have no target name, so they apply to the ToggleButton. A template
        // trigger outranks the Style setter, which is why a checked chip turns white.
        tg.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        tg.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        tpl.Triggers.Add(tg);
        box.Template = tpl;
        return box;
    }

    // 예약한 반복 규칙 (창이 닫힌 뒤 호출자가 읽는다)
    public Phase RepeatMode { get; private set; }
    /// <summary>
    /// Bit i is set when dayNames[i] is chosen, so bit 0 is Sunday and bit 6 is Saturday.
    /// </summary>
    public int WeekdayMask { get; private set; }
    /// <summary>
    /// A value from 1 to 31 taken from the combo box.
    /// </summary>
    public int MonthDay { get; private set; }

    public RepeatScheduleWindow(Window owner) {
        if (owner != null && owner.IsVisible) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "반복 예약 설정";
        Width = 432;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);
        // These defaults are set before the UI is built, so after a cancel, or after a daily
        // choice, the properties keep them.
        RepeatMode = Phase.Middle;
        // 0x3E has bits 1 to 5 set, matching the chips that start checked below.
        WeekdayMask = 0x3E;                       // 월~금 기본
        MonthDay = DateTime.Now.Day;

        var panel = new StackPanel();

        var guide = new TextBlock { Text = "현재 선택한 작업과 시간 조건으로 반복 주기를 지정합니다", FontFamily = ControlFactory.BodyFontFamily, FontSize = 13, Foreground = ControlFactory.SecondaryTextBrush, Margin = new Thickness(0, 0, 0, 16) };
        panel.Children.Add(guide);

        // ① 매일
        var rbDaily = ControlFactory.CreateRadioButton("매일 같은 조건으로 반복", "RepGrp", true);
        rbDaily.Margin = new Thickness(0, 0, 0, 14); panel.Children.Add(rbDaily);

        // ② 매주 — 요일 체크박스
        var rbWeekly = ControlFactory.CreateRadioButton("매주 선택한 요일에 반복", "RepGrp", false);
        rbWeekly.Margin = new Thickness(0, 0, 0, 10); panel.Children.Add(rbWeekly);
        var daysRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 0, 0, 16) };
        string[] dayNames = { "일", "월", "화", "수", "목", "금", "토" };
        var dayBoxes = new ToggleButton[7];
        for (int i = 0; i < 7; i++) {
            // i from 1 to 5 is Monday to Friday, which agrees with the 0x3E default mask.
            var db = MakeDayBox(dayNames[i], i >= 1 && i <= 5);   // 기본값: 월~금
            db.Margin = new Thickness(0, 0, i < 6 ? 6 : 0, 0);
            // Toggling any chip also selects the weekly option, so editing days implies weekly
            // repeat.
            db.Click += delegate { rbWeekly.IsChecked = true; };
            dayBoxes[i] = db;
            daysRow.Children.Add(db);
        }
        panel.Children.Add(daysRow);

        // ③ 매월 — N일, 말일 자동 보정
        var monthRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var rbMonth = ControlFactory.CreateRadioButton("매월", "RepGrp", false);
        rbMonth.Margin = new Thickness(0, 0, 10, 0);
        var cbDay = ControlFactory.CreateComboBox(76, 34);
        for (int i = 1; i <= 31; i++) cbDay.Items.Add(i);
        // The items are boxed ints 1 to 31, so today's day matches one of them by value.
        cbDay.SelectedItem = DateTime.Now.Day;
        // This handler is attached after the initial selection, so the default day does not select
        // the monthly option.
        cbDay.SelectionChanged += delegate { rbMonth.IsChecked = true; };
        // 28~31일 옵션은 짧은 달에서 말일로 보정됨
        var note = new TextBlock { Text = "일마다 반복 (말일 자동 보정)", VerticalAlignment = VerticalAlignment.Center,
                                   FontFamily = ControlFactory.BodyFontFamily, FontSize = 13, Foreground = ControlFactory.SecondaryTextBrush, Margin = new Thickness(8, 0, 0, 0) };
        monthRow.Children.Add(rbMonth); monthRow.Children.Add(cbDay); monthRow.Children.Add(note);
        panel.Children.Add(monthRow);

        // MinHeight reserves a line, so the layout does not jump when an error message appears.
        var status = new TextBlock { Foreground = ControlFactory.DangerBrush, FontSize = 12, MinHeight = 16, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(status);

        // 액션 버튼
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = ControlFactory.CreateSecondaryButton("취소", 80, 36);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += delegate { DialogResult = false; Close(); };
        var ok = ControlFactory.CreatePrimaryButton("반복 예약 추가", 120, 36);
        ok.IsDefault = true;
        ok.Click += delegate {
            if (rbDaily.IsChecked == true) {
                // Daily keeps WeekdayMask and MonthDay at their current values.
                RepeatMode = Phase.Middle;
            } else if (rbWeekly.IsChecked == true) {
                int mask = 0;
                // For example, with Monday and Wednesday checked, the mask is (1 << 1) | (1 << 3)
                // = 2 + 8 = 10.
                for (int i = 0; i < 7; i++) if (dayBoxes[i].IsChecked == true) mask |= 1 << i;
                // With no day checked, the dialog stays open, shows the message, and leaves
                // RepeatMode and DialogResult unchanged.
                if (mask == 0) { status.Text = "반복할 요일을 하나 이상 선택해 주세요"; return; }
                RepeatMode = Phase.Final; WeekdayMask = mask;
            } else {
                RepeatMode = Phase.Complete;
                // If SelectedItem is not an int, for example when nothing is selected, day 1 is
                // used.
                MonthDay = cbDay.SelectedItem is int md ? md : 1;
            }
            DialogResult = true;
            Close();
        };
        btns.Children.Add(cancel); btns.Children.Add(ok);

        // Closing from the frame works like the cancel button.
        Content = DialogHelper.CreateDialogFrame(this, "반복 예약 설정", panel, btns, () => { DialogResult = false; Close(); });
    }
}
