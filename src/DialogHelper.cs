/*
 * Builds the app's modal dialogs in code. DialogHelper's static methods show a MessageDialog and
 * turn its nullable dialog result into a plain outcome. CreateDialogFrame supplies the shared card
 * layout (title bar, body, optional footer and close button) that every window here uses as its
 * Content. TaskRunConfirmWindow counts down before a scheduled PowerAction and reports the chosen
 * button through Result, not the dialog result; when the settings are locked, its cancel and
 * extend buttons go through PasswordPromptWindow first. PasswordSetupWindow collects a new
 * password twice and exposes it through NewPassword. Every window sets DialogResult, so each must
 * be shown with ShowDialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

public static class DialogHelper
{
    /// <summary>
    /// Shows a one-button dialog with no cancel button and ignores its result; the call returns
    /// only after the user closes it.
    /// </summary>
    public static void ShowNotice(Window owner, string message, string title = "안내")
    {
        MessageDialog dialog = new MessageDialog(owner, title, message, "확인", null, false);
        dialog.ShowDialog();
    }
    /// <summary>
    /// Builds the same one-button dialog as ShowNotice and differs only in its default title.
    /// </summary>
    public static void ShowInputConfirm(Window owner, string message, string title = "입력 확인")
    {
        MessageDialog dialog = new MessageDialog(owner, title, message, "확인", null, false);
        dialog.ShowDialog();
    }
    /// <summary>
    /// Returns true only when the confirm button set DialogResult to true. The cancel button, Esc
    /// (through IsCancel) and the title-bar close button all set false, and a null result also maps
    /// to false. When danger is true the confirm button uses the danger style.
    /// </summary>
    public static bool ShowConfirm(Window owner, string message, string title = "확인", string confirmText = "확인", bool danger = false)
    {
        MessageDialog dialog = new MessageDialog(owner, title, message, confirmText, "취소", danger);
        bool? result = dialog.ShowDialog();
        bool confirmed = result == true;
        return confirmed;
    }
    /// <summary>
    /// Builds a 12px rounded card and returns it for the caller to assign as window Content. A null
    /// onClose leaves out the close button. A null footer leaves the third row empty, so its Auto
    /// height collapses to zero.
    /// </summary>
    internal static Border CreateDialogFrame(Window owner, string title, UIElement body, UIElement footer, Action onClose)
    {
        Border frame = new Border();
        frame.Background = ControlFactory.CardBrush;
        frame.BorderBrush = ControlFactory.BorderBrush;
        frame.BorderThickness = new Thickness(1);
        frame.CornerRadius = new CornerRadius(12);
        RenderOptions.SetClearTypeHint(frame, ClearTypeHint.Enabled);

        Grid layout = new Grid();
        // The title row has a fixed 48px height, the body takes the remaining space and the footer
        // sizes to its content.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid titleBar = new Grid();
        titleBar.Margin = new Thickness(24, 12, 12, 0);
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock titleText = new TextBlock
        {
            Text = title,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 15.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.TextBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleText, 0);
        titleBar.Children.Add(titleText);

        // The close button is added only when a callback is given. TaskRunConfirmWindow passes
        // null, so its countdown can't be dismissed from the title bar.
        if (onClose != null)
        {
            Button closeButton = ControlFactory.CreateChromeButton(ControlFactory.IconPaths.CloseIcon, "닫기", true);
            closeButton.Click += delegate { onClose(); };
            Grid.SetColumn(closeButton, 1);
            titleBar.Children.Add(closeButton);
        }
        Grid.SetRow(titleBar, 0);
        layout.Children.Add(titleBar);

        Border bodyBorder = new Border
        {
            Padding = new Thickness(24, 12, 24, 16),
            Child = body,
        };
        Grid.SetRow(bodyBorder, 1);
        layout.Children.Add(bodyBorder);

        if (footer != null)
        {
            Border footerBorder = new Border
            {
                Background = ControlFactory.PanelAltBrush,
                BorderBrush = ControlFactory.DividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 11, 11),
                Padding = new Thickness(24, 14, 24, 14),
                Child = footer,
            };
            Grid.SetRow(footerBorder, 2);
            layout.Children.Add(footerBorder);
        }

        frame.Child = layout;
        return frame;
    }
}

internal class MessageDialog : Window
{
    public MessageDialog(Window owner, string title, string message, string confirmText, string cancelText, bool danger)
    {
        // The owner is used only when it is visible. Otherwise the dialog is centered on the
        // screen and made Topmost so it can't open behind other windows.
        if (owner != null && owner.IsVisible)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
        }
        Title = title;
        Width = 408;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);

        TextBlock messageText = new TextBlock
        {
            Text = message ?? string.Empty,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13.5,
            Foreground = ControlFactory.SecondaryTextBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
        };

        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // A cancel button is added only for non-empty cancelText. ShowNotice passes null, so its
        // dialog has just one button and no IsCancel target for Esc.
        if (!string.IsNullOrEmpty(cancelText))
        {
            Button cancel = ControlFactory.CreateSecondaryButton(cancelText, 84, 36);
            cancel.IsCancel = true;
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += delegate
            {
                DialogResult = false;
                Close();
            };
            buttons.Children.Add(cancel);
        }
        // A null confirmText falls back to the default label. IsDefault lets Enter trigger this
        // button.
        Button confirm = danger ? ControlFactory.CreateDangerButton(confirmText ?? "확인", 92, 36) : ControlFactory.CreatePrimaryButton(confirmText ?? "확인", 92, 36);
        confirm.IsDefault = true;
        confirm.Click += delegate
        {
            DialogResult = true;
            Close();
        };
        buttons.Children.Add(confirm);

        // The title-bar close callback reports false, the same as the cancel button.
        Content = DialogHelper.CreateDialogFrame(this, title, messageText, buttons, delegate
        {
            DialogResult = false;
            Close();
        });
    }
}

public class TaskRunConfirmWindow : Window
{
    private readonly AppSettings _settings;
    private readonly PowerAction _action;
    private readonly string _message;
    private readonly bool _allowExtend;
    private readonly FixedDigitTextBlock _countdownText;
    private readonly TextBlock _messageText;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Starts at no less than 3 and drops by one on each timer tick. When it reaches zero the
    /// action runs.
    /// </summary>
    private int _remainingSeconds;
    /// <summary>
    /// True only while ConfirmPassword has its prompt open. The tick handler reads it to skip
    /// pulling this window to the front.
    /// </summary>
    private bool _isPrompting;

    /// <summary>
    /// Starts as StepKind.Running. After that, only Finish writes it.
    /// </summary>
    private StepKind _result;
    public StepKind Result
    {
        get { return _result; }
        private set { _result = value; }
    }

    public TaskRunConfirmWindow(PowerAction action, int seconds, AppSettings settings, string message = null, bool allowExtend = true)
    {
        _action = action;
        _settings = settings;
        _message = message ?? string.Empty;
        _allowExtend = allowExtend;
        // Clamps short or invalid delays. For example, 0 or -5 becomes 3, and 60 stays 60.
        _remainingSeconds = Math.Max(3, seconds);
        Result = StepKind.Running;
        Title = "예약 작업 실행 확인";
        Width = 488;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);

        StackPanel content = new StackPanel();

        Border countPanel = new Border
        {
            Background = ControlFactory.HoverBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 12),
        };
        StackPanel countRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Ellipse dot = ControlFactory.CreateDot(ControlFactory.AccentBrush, 6);
        dot.Margin = new Thickness(0, 0, 10, 0);
        _countdownText = new FixedDigitTextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = ControlFactory.AccentBrush };
        TextBlock countLabel = new TextBlock
        {
            Text = "초 뒤 자동 실행",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13.5,
            Foreground = ControlFactory.SecondaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        countRow.Children.Add(dot);
        countRow.Children.Add(_countdownText);
        countRow.Children.Add(countLabel);
        countPanel.Child = countRow;
        content.Children.Add(countPanel);

        _messageText = new TextBlock
        {
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13.5,
            Foreground = ControlFactory.SecondaryTextBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
        };
        content.Children.Add(_messageText);
        // Must run after both text blocks exist. It fills in the first countdown value before any
        // tick.
        UpdateText();

        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button cancel = ControlFactory.CreateSecondaryButton("취소", 76, 36);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        // Cancel and the two extend buttons ask for the password only when the settings are
        // locked. A failed or dismissed prompt returns early, which leaves the window open and the
        // countdown still running.
        cancel.Click += delegate
        {
            if (!ConfirmPassword())
            {
                return;
            }
            // Cancel reports StepKind.Running, ext10 reports Stopping and ext30 reports Stopped.
            // Finish always sets DialogResult to true, so callers can tell these apart only
            // through Result.
            Finish(StepKind.Running);
        };
        buttons.Children.Add(cancel);

        // The extend buttons exist only when _allowExtend is set.
        if (_allowExtend)
        {
            Button ext10 = ControlFactory.CreateSecondaryButton("10분 연장", 92, 36);
            ext10.Margin = new Thickness(0, 0, 8, 0);
            ext10.Click += delegate
            {
                if (!ConfirmPassword())
                {
                    return;
                }
                Finish(StepKind.Stopping);
            };
            Button ext30 = ControlFactory.CreateSecondaryButton("30분 연장", 92, 36);
            ext30.Margin = new Thickness(0, 0, 8, 0);
            ext30.Click += delegate
            {
                if (!ConfirmPassword())
                {
                    return;
                }
                Finish(StepKind.Stopped);
            };
            buttons.Children.Add(ext10);
            buttons.Children.Add(ext30);
        }

        // Running now needs no password. It reports StepKind.Idle, the same result as the
        // countdown reaching zero.
        Button runNow = ControlFactory.CreatePrimaryButton(ScheduleFormatter.GetTaskLabel(action), 108, 36);
        runNow.Click += delegate { Finish(StepKind.Idle); };
        buttons.Children.Add(runNow);

        Content = DialogHelper.CreateDialogFrame(this, string.Format("{0} 실행 확인", ScheduleFormatter.GetTaskLabel(action)), content, buttons, null);

        _timer = new DispatcherTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        // Each second, the window is brought back to the front if another window has taken the
        // foreground. This is skipped while the password prompt is open, so the prompt keeps
        // focus. The countdown itself keeps running during the prompt.
        _timer.Tick += delegate
        {
            if (!_isPrompting)
            {
                HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
                if (src != null && src.Handle != IntPtr.Zero && NativeMethods.IsNotForeground(src.Handle))
                {
                    NativeMethods.BringToFront(src.Handle, false, true);
                }
            }

            // Starting from 3, the first two ticks show 02 and 01. The third tick reaches 0 and
            // calls Finish without updating the text.
            _remainingSeconds--;
            if (_remainingSeconds <= 0)
            {
                Finish(StepKind.Idle);
                return;
            }
            UpdateText();
        };

        // SourceInitialized is the first point where the window handle exists, so the initial
        // bring-to-front is done here, not in the constructor.
        SourceInitialized += delegate
        {
            HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
            if (src != null && src.Handle != IntPtr.Zero)
            {
                NativeMethods.BringToFront(src.Handle, true, true);
            }
        };
        // The timer starts on Loaded, so counting begins only once the window is shown. Closed
        // stops it when the window closes by any path other than Finish.
        Loaded += delegate { _timer.Start(); };
        Closed += delegate { _timer.Stop(); };
    }

    /// <summary>
    /// Returns true without prompting when there are no settings or no password lock. Otherwise it
    /// returns true only if the prompt's dialog result is true.
    /// </summary>
    private bool ConfirmPassword()
    {
        if (_settings == null || !_settings.IsPasswordLocked)
        {
            return true;
        }
        // The flag is set before ShowDialog blocks, because timer ticks keep arriving during the
        // modal prompt. The finally block clears it even if the prompt throws.
        _isPrompting = true;
        try
        {
            PasswordPromptWindow dlg = new PasswordPromptWindow(_settings, "잠금 상태에서는 작업 취소와 연장에 비밀번호가 필요합니다");
            // Owning the prompt keeps it above this Topmost window.
            dlg.Owner = this;
            bool? res = dlg.ShowDialog();
            bool ok = res == true;
            return ok;
        }
        finally
        {
            _isPrompting = false;
        }
    }

    /// <summary>
    /// "D2" pads to at least two digits, so 7 shows as "07" and 100 as "100". The message uses the
    /// caller's text first, then the wording with extend options, and otherwise the cancel-only
    /// wording.
    /// </summary>
    private void UpdateText()
    {
        _countdownText.Text = _remainingSeconds.ToString("D2");
        if (!string.IsNullOrEmpty(_message))
        {
            _messageText.Text = string.Format(
                "{0}\n예약된 '{1}' 작업을 연장하거나 중단하려면 아래에서 선택하세요",
                _message,
                ScheduleFormatter.GetTaskLabel(_action));
            return;
        }

        if (_allowExtend)
        {
            _messageText.Text = string.Format(
                "예정된 '{0}' 작업이 곧 진행됩니다. 계속 작업하려면 10분·30분 연장을, 중단하려면 취소를 선택하세요",
                ScheduleFormatter.GetTaskLabel(_action));
            return;
        }

        _messageText.Text = string.Format(
            "선택한 '{0}' 작업이 곧 실행됩니다. 중단하려면 취소를 선택하세요",
            ScheduleFormatter.GetTaskLabel(_action));
    }

    /// <summary>
    /// The timer is stopped first so that a pending tick can't call Finish a second time.
    /// DialogResult is true for every outcome, and Result carries the distinction.
    /// </summary>
    private void Finish(StepKind result)
    {
        _timer.Stop();
        Result = result;
        DialogResult = true;
        Close();
    }
}

public class PasswordSetupWindow : Window
{
    /// <summary>
    /// Stays null unless the apply button passed validation.
    /// </summary>
    private string _newPassword;
    public string NewPassword
    {
        get { return _newPassword; }
        private set { _newPassword = value; }
    }

    public PasswordSetupWindow(Window owner)
    {
        if (owner != null && owner.IsVisible)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // Unlike MessageDialog, this window is not made Topmost when there is no visible
            // owner.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        Title = "비밀번호 잠금 설정";
        Width = 408;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);

        StackPanel content = new StackPanel();
        TextBlock info = new TextBlock
        {
            Text = "비밀번호를 설정하면 예약 삭제·옵션 변경·프로그램 종료 시 본인 확인을 거칩니다",
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13,
            Foreground = ControlFactory.SecondaryTextBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };
        content.Children.Add(info);

        TextBlock pwLabel = new TextBlock { Text = "새 비밀번호", FontSize = 12.5, Foreground = ControlFactory.SecondaryTextBrush, Margin = new Thickness(0, 0, 0, 6) };
        PasswordBox pw1 = ControlFactory.CreatePasswordBox(36);
        pw1.Margin = new Thickness(0, 0, 0, 12);
        TextBlock confirmLabel = new TextBlock { Text = "비밀번호 다시 입력", FontSize = 12.5, Foreground = ControlFactory.SecondaryTextBrush, Margin = new Thickness(0, 0, 0, 6) };
        PasswordBox pw2 = ControlFactory.CreatePasswordBox(36);
        TextBlock warn = new TextBlock
        {
            Foreground = ControlFactory.DangerBrush,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            MinHeight = 16,
        };

        content.Children.Add(pwLabel);
        content.Children.Add(pw1);
        content.Children.Add(confirmLabel);
        content.Children.Add(pw2);
        content.Children.Add(warn);

        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button cancel = ControlFactory.CreateSecondaryButton("취소", 80, 36);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += delegate
        {
            DialogResult = false;
            Close();
        };
        Button apply = ControlFactory.CreatePrimaryButton("잠금 시작", 96, 36);
        apply.IsDefault = true;
        // Checks for an empty first password, then for a mismatch, in that order. A
        // whitespace-only password passes. On failure only the warning text changes and the window
        // stays open.
        apply.Click += delegate
        {
            if (string.IsNullOrEmpty(pw1.Password))
            {
                warn.Text = "비밀번호를 입력해 주세요";
                return;
            }
            if (pw1.Password != pw2.Password)
            {
                warn.Text = "두 비밀번호 입력값이 일치하지 않습니다";
                return;
            }
            NewPassword = pw1.Password;
            DialogResult = true;
            Close();
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(apply);

        Content = DialogHelper.CreateDialogFrame(this, "비밀번호 잠금 설정", content, buttons, delegate
        {
            DialogResult = false;
            Close();
        });
        // Focus is requested once the window has loaded, so typing can start right away in the
        // first box.
        Loaded += delegate { pw1.Focus(); };
    }
}

public class PasswordPromptWindow : Window
{
    /// <summary>
    /// Always Topmost and centered on the screen. Any Owner is set by the caller, as
    /// ConfirmPassword does.
    /// </summary>
    public PasswordPromptWindow(AppSettings lockSettings, string message)
    {
        Title = "비밀번호 확인";
        Width = 396;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);

        StackPanel content = new StackPanel();
        TextBlock label = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(message) ? "잠금 보호 중입니다. 계속하려면 비밀번호를 입력하세요" : message,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13,
            Foreground = ControlFactory.SecondaryTextBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        };
        PasswordBox pw = ControlFactory.CreatePasswordBox(36);
        TextBlock warn = new TextBlock
        {
            Foreground = ControlFactory.DangerBrush,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            MinHeight = 16,
        };

        content.Children.Add(label);
        content.Children.Add(pw);
        content.Children.Add(warn);

        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button cancel = ControlFactory.CreateSecondaryButton("취소", 80, 36);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += delegate
        {
            DialogResult = false;
            Close();
        };
        Button ok = ControlFactory.CreatePrimaryButton("확인", 88, 36);
        ok.IsDefault = true;
        ok.Click += delegate
        {
            // The check is done by SettingsStore.VerifyPassword against lockSettings. On a
            // mismatch the window stays open for another try, with the box cleared and refocused.
            if (SettingsStore.VerifyPassword(lockSettings, pw.Password))
            {
                DialogResult = true;
                Close();
                return;
            }
            warn.Text = "비밀번호가 일치하지 않습니다";
            pw.Clear();
            pw.Focus();
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        Content = DialogHelper.CreateDialogFrame(this, "잠금 비밀번호 확인", content, buttons, delegate
        {
            DialogResult = false;
            Close();
        });
        Loaded += delegate { pw.Focus(); };
    }
}
