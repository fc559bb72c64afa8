/*
 * Switches the visible page and builds the custom title bar and the page headers for the main
 * window. SelectPage clamps the requested index, restyles every navigation row so only the chosen
 * one looks selected, then puts that page into contentHost and can fade it in. BuildTitleBar
 * assembles a hidden lock indicator, a date label and the window buttons, and keeps
 * lockStatusPanel, dateText and maximizeButton in fields so they stay reachable after it returns.
 * CreateHeader is a static helper that lays out a title, a wrapping summary and an optional
 * trailing element in two columns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Automation;
using Forms = System.Windows.Forms;

public partial class MainWindow : Window {
    // 페이지 선택
    public void SelectPage(int index, bool animate) {
        // An out-of-range index falls back to the first page instead of throwing. With four pages,
        // both -1 and 4 select page 0. This assumes pageViews has at least one entry.
        if (index < 0 || index >= pageViews.Length) {
            index = 0;
        }
        currentPage = index;
        // Every row is restyled, not just the old and new selection, so the highlight is correct
        // whatever state the rows were in before. Null slots are skipped.
        for (int i = 0; i < navItems.Length; i++) {
            NavItem item = navItems[i];
            if (item != null) {
                bool selected = i == index;
                item.RowBorder.Background = selected ? ControlFactory.CardBrush : Brushes.Transparent;
                item.RowBorder.BorderBrush = selected ? ControlFactory.DividerBrush : Brushes.Transparent;
                item.IconPath.Stroke = selected ? ControlFactory.AccentBrush : ControlFactory.SecondaryTextBrush;
                item.TitleText.Foreground = selected ? ControlFactory.TextBrush : ControlFactory.SecondaryTextBrush;
                item.TitleText.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
                // Subtitles are optional, so a row without one only changes its icon and title.
                if (item.SubtitleText != null) {
                    item.SubtitleText.Foreground = selected ? ControlFactory.AccentBrush : ControlFactory.HintTextBrush;
                    item.SubtitleText.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
                }
            }
        }
        // Uses the clamped index, so the content shown always matches the highlighted row and
        // currentPage.
        contentHost.Content = pageViews[index];
        // With animate false the page swaps in instantly and no fade is played.
        if (animate) {
            ControlFactory.PlayFadeIn(pageViews[index]);
        }
    }

    // 제목 표시줄
    private UIElement BuildTitleBar() {
        // The star column holds the status panel and takes whatever width the auto-sized button
        // column leaves.
        Grid titleBar = new Grid{Margin = new Thickness(28.0, 8.0, 12.0, 0.0)};
        titleBar.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1.0, GridUnitType.Star)});
        titleBar.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
        StackPanel statusPanel = new StackPanel {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Starts collapsed, so it takes no space until made visible. Its right margin keeps it
        // apart from the date text when both are shown.
        lockStatusPanel = new StackPanel {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 16.0, 0.0),
            Visibility = Visibility.Collapsed
        };
        Ellipse lockDot = ControlFactory.CreateDot(ControlFactory.DangerBrush, 6.0);
        lockDot.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
        TextBlock lockText = new TextBlock {
            Text = "비밀번호 잠금 보호 중",
            FontSize = 12.0,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.DangerBrush
        };
        lockStatusPanel.Children.Add(lockDot);
        lockStatusPanel.Children.Add(lockText);
        // Starts empty, so the status area has no visible date until the text is set elsewhere.
        dateText = new TextBlock {
            Text = string.Empty,
            FontSize = 12.0,
            Foreground = ControlFactory.HintTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusPanel.Children.Add(lockStatusPanel);
        statusPanel.Children.Add(dateText);
        Grid.SetColumn(statusPanel, 0);
        StackPanel buttonPanel = new StackPanel {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Button hideButton = ControlFactory.CreateGhostButton("트레이 숨기기", 84.0, 28.0);
        hideButton.FontSize = 12.0;
        hideButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
        // Lets clicks reach this button inside the WindowChrome caption area instead of starting a
        // window drag.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(hideButton, true);
        // The hide button and the close chrome button both call Close(), so they end in the same
        // closing path.
        hideButton.Click += delegate { Close(); };
        Button minimizeButton = ControlFactory.CreateChromeButton(ControlFactory.IconPaths.MinusIcon, "최소화", false);
        minimizeButton.Click += delegate { WindowState = WindowState.Minimized; };
        maximizeButton = ControlFactory.CreateChromeButton(ControlFactory.IconPaths.SquareIcon, "최대화 / 복원", false);
        // Toggles the state: Maximized goes to Normal, and any other state goes to Maximized.
        maximizeButton.Click += delegate { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
        Button quitButton = ControlFactory.CreateChromeButton(ControlFactory.IconPaths.CloseIcon, "트레이로 닫기", true);
        quitButton.Click += delegate { Close(); };
        buttonPanel.Children.Add(hideButton);
        buttonPanel.Children.Add(minimizeButton);
        buttonPanel.Children.Add(maximizeButton);
        buttonPanel.Children.Add(quitButton);
        Grid.SetColumn(buttonPanel, 1);
        titleBar.Children.Add(statusPanel);
        titleBar.Children.Add(buttonPanel);
        return titleBar;
    }

    // 페이지 머리글
    private static StackPanel CreateHeader(string title, string summary, UIElement trailing = null) {
        StackPanel header = new StackPanel{Margin = new Thickness(0, 0, 0, 16)};
        // The star column lets the summary wrap within the width left after the auto-sized
        // trailing column.
        Grid headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1, GridUnitType.Star)});
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
        StackPanel titlePanel = new StackPanel();
        var titleBlock = new TextBlock {
            Text = title,
            FontFamily = ControlFactory.NumericFontFamily,
            FontSize = 22.0,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.TextBrush
        };
        // 한글 22px 제목이 기본 Subpixel으로 렌더될 때, 같은 픽셀 높이의 다른 시스템 폰트(버튼 라벨,
        // NumericUpDown 내부 TextBox 안의 숫자 등)보다 선명도가 떨어지는 현상을 방지.
        TextOptions.SetTextFormattingMode(titleBlock, TextFormattingMode.Ideal);
        TextBlock summaryBlock = new TextBlock {
            Text = summary,
            FontSize = 13.0,
            Foreground = ControlFactory.SecondaryTextBrush,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        titlePanel.Children.Add(titleBlock);
        titlePanel.Children.Add(summaryBlock);
        Grid.SetColumn(titlePanel, 0);
        headerGrid.Children.Add(titlePanel);
        // Alignment and margin are set only when trailing is a FrameworkElement. Any other
        // UIElement is placed in column 1 unchanged. Bottom alignment lines it up with the summary
        // line rather than the title.
        if (trailing != null) {
            (trailing as FrameworkElement)?.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
            (trailing as FrameworkElement)?.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 0, 0));
            Grid.SetColumn(trailing, 1);
            headerGrid.Children.Add(trailing);
        }
        header.Children.Add(headerGrid);
        return header;
    }
}
