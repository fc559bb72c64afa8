/*
 * Builds a fixed-width dialog with version text, buttons that open external pages, a button that
 * copies a contact address, and an editable base address for those pages. Each link button first
 * calls SaveSiteUrl, so the page address comes from what the user last typed. OpenLink then passes
 * the address built by SiteLinks to the browser helper, and ShowStatus reports the outcome. The
 * settings object from the caller is changed in place, and the onSettingsChanged callback runs
 * after every save. Closing through the footer button or the frame's close action also saves
 * first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

public class AboutWindow : Window
{
    /// <summary>
    /// Holds the settings the caller passed in. If null was passed, a new AppSettings is used
    /// instead, so saved addresses stay in this window's instance and go nowhere except through
    /// whatever the callback does.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// May be null. It is invoked at the end of every SaveSiteUrl call, even when normalization
    /// rejected the typed text and nothing changed.
    /// </summary>
    private readonly Action _onSettingsChanged;
    private readonly TextBox _siteUrlBox;
    private readonly TextBlock _statusText;

    public AboutWindow(Window owner, AppSettings settings, Action onSettingsChanged)
    {
        _settings = settings ?? new AppSettings();
        _onSettingsChanged = onSettingsChanged;
        // A visible owner is attached and the dialog centers on it. Otherwise the dialog has no
        // owner, centers on the screen and is made topmost so it stays above other windows.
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
        Title = "프로그램 정보 · 공식 배포 및 후원";
        Width = 544;
        // Width is fixed and height follows the content. NoResize keeps that layout as built.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = ControlFactory.CardBrush;
        Icon = ControlFactory.CreateAppIconSource();
        ControlFactory.ConfigureWindow(this, true, 48, false);

        StackPanel content = new StackPanel();

        Border headerCard = new Border { Background = ControlFactory.HoverBrush, BorderBrush = ControlFactory.DividerBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 12) };
        StackPanel headerStack = new StackPanel();
        Grid headerGrid = new Grid();
        // The star column lets the version text take the remaining width, and the auto column
        // keeps the badge at its natural width on the right edge.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock versionText = new TextBlock { Text = "PureOff Portable v1.8.0", FontFamily = ControlFactory.NumericFontFamily, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = ControlFactory.TextBrush, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(versionText, 0);
        StackPanel badgePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Ellipse badgeDot = ControlFactory.CreateDot(ControlFactory.SuccessBrush, 6);
        badgeDot.Margin = new Thickness(0, 0, 6, 0);
        TextBlock badgeText = new TextBlock { Text = "무설치 · 무광고 · 백그라운드 통신 0건", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = ControlFactory.SuccessBrush, VerticalAlignment = VerticalAlignment.Center };
        badgePanel.Children.Add(badgeDot); badgePanel.Children.Add(badgeText);
        Grid.SetColumn(badgePanel, 1);
        headerGrid.Children.Add(versionText); headerGrid.Children.Add(badgePanel);
        TextBlock descriptionText = new TextBlock { Text = "PureOff는 개인과 기업 모두 무료로 사용할 수 있는 독점 프리웨어(Proprietary Freeware)입니다. 프로그램 무단 변조·역공학(디컴파일)·재배포는 금지되며 아래 버튼은 Windows 기본 브라우저로 공식 페이지를 엽니다.", FontSize = 12.5, Foreground = ControlFactory.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, LineHeight = 19, Margin = new Thickness(0, 6, 0, 0) };
        headerStack.Children.Add(headerGrid); headerStack.Children.Add(descriptionText); headerCard.Child = headerStack;
        content.Children.Add(headerCard);

        Border linksCard = ControlFactory.CreateCard(new Thickness(0));
        linksCard.Margin = new Thickness(0, 0, 0, 12);
        StackPanel linksStack = new StackPanel();
        StackPanel siteButtons = new StackPanel { Orientation = Orientation.Horizontal };
        Button siteButton = ControlFactory.CreateSecondaryButton("공식 사이트", 92, 32);
        siteButton.FontSize = 12; siteButton.Margin = new Thickness(0, 0, 8, 0);
        // Saving before building the URL means an edited address takes effect at once. If the text
        // fails normalization, the previously stored base is used instead.
        siteButton.Click += delegate { SaveSiteUrl(); OpenLink(SiteLinks.GetOfficialSiteBase(_settings), "공식 배포 사이트를 기본 브라우저에서 열었습니다"); };
        Button guideButton = ControlFactory.CreateSecondaryButton("활용 가이드", 92, 32);
        guideButton.FontSize = 12;
        guideButton.Click += delegate { SaveSiteUrl(); OpenLink(SiteLinks.GetGuidesUrl(_settings), "기술 문서 및 활용 가이드를 열었습니다"); };
        siteButtons.Children.Add(siteButton); siteButtons.Children.Add(guideButton);
        linksStack.Children.Add(ControlFactory.CreateSettingRow("공식 배포 사이트 · 활용 가이드", "절전 자동 해제(RTCWAKE), 사운드 분리, 이퀄라이저 가이드를 확인합니다", siteButtons, true));

        StackPanel updateButtons = new StackPanel { Orientation = Orientation.Horizontal };
        Button downloadButton = ControlFactory.CreateSecondaryButton("다운로드 안내", 96, 32);
        downloadButton.FontSize = 12; downloadButton.Margin = new Thickness(0, 0, 8, 0);
        downloadButton.Click += delegate { SaveSiteUrl(); OpenLink(SiteLinks.GetDownloadUrl(_settings), "공식 다운로드 안내 페이지를 열었습니다"); };
        Button changelogButton = ControlFactory.CreateSecondaryButton("변경 내역", 96, 32);
        changelogButton.FontSize = 12;
        changelogButton.Click += delegate { SaveSiteUrl(); OpenLink(SiteLinks.GetChangelogUrl(_settings), "버전별 변경 내역 페이지를 열었습니다"); };
        updateButtons.Children.Add(downloadButton); updateButtons.Children.Add(changelogButton);
        linksStack.Children.Add(ControlFactory.CreateSettingRow("최신 버전 · 업데이트 확인", "공식 배포본 다운로드 및 버전별 업데이트 내역을 확인합니다", updateButtons, true));

        StackPanel supportButtons = new StackPanel { Orientation = Orientation.Horizontal };
        Button copyMailButton = ControlFactory.CreateSecondaryButton("문의 메일 복사", 98, 32);
        copyMailButton.FontSize = 12; copyMailButton.Margin = new Thickness(0, 0, 8, 0);
        // Setting the clipboard can throw, for example when another process holds it. The catch
        // then shows the address in the status line instead, and both outcomes use the non-error
        // color.
        copyMailButton.Click += delegate
        {
            try
            {
                System.Windows.Clipboard.SetText("contact@mail.example");
                ShowStatus("문의 이메일(contact@mail.example)을 클립보드에 복사했습니다", false);
            }
            catch
            {
                ShowStatus("문의 이메일: contact@mail.example", false);
            }
        };
        Button supportButton = ControlFactory.CreatePrimaryButton("개발 후원 안내", 104, 32);
        supportButton.FontSize = 12;
        supportButton.Click += delegate { SaveSiteUrl(); OpenLink(SiteLinks.GetSupportUrl(_settings), "공식 소개 및 개발 후원 안내 페이지를 열었습니다"); };
        supportButtons.Children.Add(copyMailButton); supportButtons.Children.Add(supportButton);
        linksStack.Children.Add(ControlFactory.CreateSettingRow("개발 후원 · 문의처", "무광고 유틸리티 개발과 가이드 문서 운영을 응원해 주세요", supportButtons, false));
        linksCard.Child = linksStack;
        content.Children.Add(linksCard);

        Grid urlGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        urlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        urlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        urlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock urlLabel = new TextBlock { Text = "배포 사이트 주소", FontSize = 12, Foreground = ControlFactory.HintTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(urlLabel, 0);
        // Seeded from SiteLinks.GetOfficialSiteBase, so the box shows the stored base address as
        // that method resolves it.
        _siteUrlBox = ControlFactory.CreateTextBox(SiteLinks.GetOfficialSiteBase(_settings), 32);
        _siteUrlBox.FontSize = 12;
        _siteUrlBox.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        _siteUrlBox.Padding = new Thickness(10, 0, 10, 0);
        Grid.SetColumn(_siteUrlBox, 1);
        Button resetUrlButton = ControlFactory.CreateGhostButton("기본 주소", 72, 32);
        resetUrlButton.FontSize = 11.5;
        resetUrlButton.Margin = new Thickness(8, 0, 0, 0);
        // Writing the default into the box before saving makes the box and the settings agree, and
        // the change callback fires.
        resetUrlButton.Click += delegate { _siteUrlBox.Text = "https://official-site.example/"; SaveSiteUrl(); ShowStatus("기본 공식 배포 주소로 복원했습니다", false); };
        Grid.SetColumn(resetUrlButton, 2);
        urlGrid.Children.Add(urlLabel); urlGrid.Children.Add(_siteUrlBox); urlGrid.Children.Add(resetUrlButton);
        content.Children.Add(urlGrid);

        // Starts in the hint color. ShowStatus later replaces both the text and the color.
        _statusText = new TextBlock { Text = "문의 이메일: contact@mail.example", FontSize = 11.5, Foreground = ControlFactory.HintTextBrush, Margin = new Thickness(0, 8, 0, 0) };
        content.Children.Add(_statusText);

        StackPanel footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Button closeButton = ControlFactory.CreateSecondaryButton("닫기", 88, 36);
        // Being both default and cancel, this button's Click, and therefore save-then-close, runs
        // on Enter as well as on Escape.
        closeButton.IsDefault = true; closeButton.IsCancel = true;
        closeButton.Click += delegate { SaveSiteUrl(); Close(); };
        footer.Children.Add(closeButton);

        // The frame's close delegate repeats the footer button's save-then-close, so closing
        // through either path stores the typed address.
        Content = DialogHelper.CreateDialogFrame(this, "프로그램 정보 · 공식 배포 및 후원", content, footer, delegate { SaveSiteUrl(); Close(); });
    }

    /// <summary>
    /// Trims the box text. Blank or whitespace-only input, such as "   ", trims to "" and restores
    /// the default base. Otherwise TryNormalizeHttpUrl runs with the flag true. On success, the
    /// settings and the box both receive the normalized form. On failure, the settings keep their
    /// previous value and the box keeps the user's text. The callback fires in every case that gets
    /// past the null guard.
    /// </summary>
    private void SaveSiteUrl()
    {
        // The box is assigned in the constructor after the link handlers are attached. This guard
        // makes a call that happens before that assignment do nothing.
        if (_siteUrlBox == null) return;
        string text = (_siteUrlBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(text))
        {
            _settings.OfficialSiteBaseUrl = "https://official-site.example/";
        }
        else
        {
            string normalized;
            if (SiteLinks.TryNormalizeHttpUrl(text, true, out normalized)) { _settings.OfficialSiteBaseUrl = normalized; _siteUrlBox.Text = normalized; }
        }
        if (_onSettingsChanged != null) _onSettingsChanged();
    }

    private void OpenLink(string url, string successMessage)
    {
        string error;
        // On success, the caller's message is shown in the accent color. On failure, the error
        // text from OpenWebUrl is shown after a prefix, in the danger color.
        if (SiteLinks.OpenWebUrl(url, out error)) ShowStatus(successMessage, false);
        else ShowStatus("열기 실패: " + error, true);
    }

    private void ShowStatus(string message, bool isError)
    {
        // The status text is created late in the constructor. A status request made before it
        // exists is dropped.
        if (_statusText == null) return;
        _statusText.Text = message;
        // Non-error messages use the accent brush, not the initial hint brush. After the first
        // status message, the line does not return to its starting color.
        _statusText.Foreground = isError ? ControlFactory.DangerBrush : ControlFactory.AccentBrush;
    }
}
