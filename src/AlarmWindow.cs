/*
 * Shows an always-on-top, fixed-width alarm notice with the time it was created and the alarm's
 * description. Every way out stops the notification sound: the confirm button, the frame's close
 * callback, and the window's Closed event. Once the native window handle exists, the window is
 * also pushed to the front.
 */
using System;
using System.Windows;
using System.Windows.Controls;

// 알람 알림 창.
// 예약 알람 발동 시 모든 창 위로 표시한다 — 확인하거나 창을 닫으면 알람 소리를 끈다.
public class AlarmWindow : Window {
    /// <summary>
    /// Static and stateless, so one delegate instance serves every alarm window; because it is
    /// attached to Closed, the sound stops even if the window is closed by some path other than the
    /// button.
    /// </summary>
    private static readonly EventHandler SilenceWhenClosed = delegate { NativeMethods.StopNotificationSound(); };

    public AlarmWindow(string description) {
        Title = "알람 알림";
        Width = 408;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;   // 알람은 모든 창 위로
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();

        ControlFactory.ConfigureWindow(this, true, 48, false);

        var panel = new StackPanel();

        // 상태 라벨 + 시각
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var dot = ControlFactory.CreateDot(ControlFactory.AccentBrush, 6);
        dot.Margin = new Thickness(0, 0, 8, 0);
        // The timestamp is captured when the constructor runs, in 24-hour form, not when the
        // window is first shown.
        var stamp = new TextBlock { Text = "발동 시각 · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), FontFamily = ControlFactory.BodyFontFamily, FontSize = 12, Foreground = ControlFactory.HintTextBrush };
        meta.Children.Add(dot); meta.Children.Add(stamp);
        panel.Children.Add(meta);

        // 알람 설명
        var desc = new TextBlock { Text = string.IsNullOrWhiteSpace(description) ? "지정한 알람 시각이 되었습니다" : description, FontFamily = ControlFactory.BodyFontFamily, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = ControlFactory.TextBrush, TextWrapping = TextWrapping.Wrap, LineHeight = 24 };
        // A null, empty or whitespace-only description is replaced by the default sentence above.
        panel.Children.Add(desc);

        // 액션 바 — 소리를 끄고 닫기
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var ok = ControlFactory.CreatePrimaryButton("확인 · 소리 끄기", 132, 36);
        ok.IsDefault = true;
        // The sound is stopped before Close, and then the Closed handler calls
        // StopNotificationSound once more.
        ok.Click += delegate { NativeMethods.StopNotificationSound(); Close(); };
        bar.Children.Add(ok);

        // 창이 어떤 경로로 닫히든 알람 소리만 남지 않도록 창 수명에 묶는다.
        Closed += SilenceWhenClosed;
        // SourceInitialized 시점에는 HWND가 준비됨.
        SourceInitialized += delegate {
            var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            // Skipped when there is no HwndSource or the handle is still zero.
            if (src != null && src.Handle != IntPtr.Zero) NativeMethods.BringToFront(src.Handle, true, true);
        };

        // The frame's close action mirrors the confirm button, so both exits behave the same.
        Content = DialogHelper.CreateDialogFrame(this, "PureOff 알람", panel, bar, () => { NativeMethods.StopNotificationSound(); Close(); });
    }
}
