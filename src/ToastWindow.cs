/*
 * Shows a borderless, topmost notification window that does not take focus. It holds a card with a
 * coloured dot, a title, wrapping body text and a close button. Clicking the card runs the
 * optional callback and closes the window; the close button and a timer started in the constructor
 * only close it. On Loaded, it first places the native window in physical pixels relative to
 * rectangles from NativeMethods.TryGetAnchorRects. If that fails, it converts those rectangles to
 * device-independent units, and without rectangles it uses the work-area corner. Every exit path
 * goes through CloseToast, which stops the timer before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;

public class ToastWindow : Window
{
    private readonly Border _card;
    private readonly DispatcherTimer _autoCloseTimer;
    private readonly Action _onClick;
    private HwndSource _hwndSource;

    /// <summary>
    /// onClick may be null. durationSeconds is raised to at least 2 when the timer is built.
    /// </summary>
    public ToastWindow(string title, string body, bool useBlur, Action onClick, int durationSeconds = 6)
    {
        _onClick = onClick;
        Title = title;

        Width = 360;
        // Width is fixed at 360 while height follows content, so a long wrapped body grows the
        // window downward.
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Background = ControlFactory.InkDarkBrush;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ControlFactory.ConfigureWindow(this, true, 0.0, true);

        // In the shown code, useBlur only lowers the window opacity to 0.92.
        double initialOpacity = useBlur ? 0.92 : 1.0;
        Opacity = initialOpacity;

        // Card
        _card = new Border
        {
            Background = ControlFactory.InkDarkBrush,
            BorderBrush = ControlFactory.SurfaceDarkBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 14),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // Inner grid: content + close ×
        var innerGrid = new Grid();
        // The star column gives the text all remaining width, and the auto column sizes to the
        // close button.
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        // Header row: icon dot + title
        var headerRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var dot = ControlFactory.CreateDot(ControlFactory.SuccessLightBrush, 6);
        dot.Margin = new Thickness(0, 0, 8, 0);
        var titleTb = new TextBlock
        {
            Text = title,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ControlFactory.DisabledTextBrush
        };
        headerRow.Children.Add(dot);
        headerRow.Children.Add(titleTb);

        // Body row
        var bodyTb = new TextBlock
        {
            Text = body,
            FontFamily = ControlFactory.BodyFontFamily,
            FontSize = 13.5,
            FontWeight = FontWeights.Normal,
            Foreground = ControlFactory.LightTextBrush,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        textStack.Children.Add(headerRow);
        textStack.Children.Add(bodyTb);

        Grid.SetColumn(textStack, 0);

        // Close ×
        var closeBtn = new Button
        {
            Width = 24, Height = 24,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, -2, -4, 0)
        };
        // A custom template replaces the default button chrome. The border is named CloseBd so the
        // hover trigger's setter can target it.
        var closeTemplate = new ControlTemplate(typeof(Button));
        var closeBdFactory = new FrameworkElementFactory(typeof(Border));
        closeBdFactory.Name = "CloseBd";
        closeBdFactory.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        closeBdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var iconFactory = new FrameworkElementFactory(typeof(Path));
        iconFactory.SetValue(Path.DataProperty, System.Windows.Media.Geometry.Parse(ControlFactory.IconPaths.CloseIcon));
        iconFactory.SetValue(Shape.StrokeProperty, ControlFactory.MutedTextBrush);
        iconFactory.SetValue(Shape.StrokeThicknessProperty, 1.4);
        iconFactory.SetValue(Shape.StrokeStartLineCapProperty, System.Windows.Media.PenLineCap.Round);
        iconFactory.SetValue(Shape.StrokeEndLineCapProperty, System.Windows.Media.PenLineCap.Round);
        iconFactory.SetValue(FrameworkElement.WidthProperty, 14.0);
        iconFactory.SetValue(FrameworkElement.HeightProperty, 14.0);
        iconFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        iconFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        closeBdFactory.AppendChild(iconFactory);
        closeTemplate.VisualTree = closeBdFactory;
        var closeTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
        closeTrigger.Setters.Add(new Setter(Border.BackgroundProperty, ControlFactory.SurfaceDarkBrush, "CloseBd"));
        closeTemplate.Triggers.Add(closeTrigger);
        closeBtn.Template = closeTemplate;
        // This handler closes the toast without invoking _onClick.
        closeBtn.Click += (s, e) => { e.Handled = true; CloseToast(); };
        Grid.SetColumn(closeBtn, 1);

        innerGrid.Children.Add(textStack);
        innerGrid.Children.Add(closeBtn);

        _card.Child = innerGrid;

        // Click anywhere on card → invoke action + close
        _card.MouseLeftButtonUp += (s, e) =>
        {
            // The null-conditional lets a toast without an action still close on click.
            _onClick?.Invoke();
            CloseToast();
        };

        Content = _card;

        // Caches the HwndSource once the native handle exists. The Loaded positioning relies on
        // it, and the same taskbar call is repeated after positioning.
        SourceInitialized += (s, e) =>
        {
            _hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (_hwndSource != null && _hwndSource.Handle != IntPtr.Zero)
            {
                NativeMethods.SetWindowTaskbarHidden(_hwndSource.Handle, false, true);
            }
        };

        // Position + entrance animation
        Loaded += (s, e) =>
        {
            // Forces layout so ActualHeight reflects SizeToContent. 88 is used only if the height
            // is still zero.
            UpdateLayout();
            double w = ActualWidth > 0 ? ActualWidth : Width;
            double h = ActualHeight > 0 ? ActualHeight : 88;

            // True when GetShellKind returns anything other than ResultKind's default. It chooses
            // the primary rectangle with top-right placement, otherwise the secondary one with
            // bottom-right placement.
            bool isWindows11 = NativeMethods.GetShellKind() != default(ResultKind);

            int primaryX, primaryY, primaryW, primaryH, secondaryX, secondaryY, secondaryW, secondaryH;
            bool positioned = NativeMethods.TryGetAnchorRects(
                out primaryX, out primaryY, out primaryW, out primaryH,
                out secondaryX, out secondaryY, out secondaryW, out secondaryH);

            if (positioned)
            {
                bool hwndOk = false;
                if (_hwndSource != null && _hwndSource.Handle != IntPtr.Zero)
                {
                    // Moves the window 32 pixels inside the chosen rectangle first, so its
                    // physical size and DPI are read at that location.
                    int initX = isWindows11 ? primaryX + 32 : secondaryX + 32;
                    int initY = isWindows11 ? primaryY + 32 : secondaryY + 32;
                    NativeMethods.MoveWindowTo(_hwndSource.Handle, initX, initY);

                    UpdateLayout();
                    int hwndX, hwndY, hwndW, hwndH;
                    if (NativeMethods.TryGetPhysicalWindowRect(_hwndSource.Handle, out hwndX, out hwndY, out hwndW, out hwndH))
                    {
                        uint dpi = NativeMethods.GetWindowDpi(_hwndSource.Handle);
                        // The gap is scaled from 96 DPI with a floor of 12. At 144 DPI it is
                        // 24×1.5 = 36 when the flag is true, or 16×1.5 = 24 otherwise; at 96 DPI
                        // it is 24 or 16.
                        int gap = Math.Max(12, (int)Math.Round((isWindows11 ? 24 : 16) * (dpi / 96.0)));

                        // Example: primaryX 0, primaryW 1920, hwndW 540, gap 36 gives X = 1344,
                        // and Y = primaryY+36. Otherwise the window sits gap pixels in from the
                        // secondary rectangle's bottom-right corner.
                        int hwndTargetX = isWindows11 ? primaryX + primaryW - hwndW - gap : secondaryX + secondaryW - hwndW - gap;
                        int hwndTargetY = isWindows11 ? primaryY + gap : secondaryY + secondaryH - hwndH - gap;

                        hwndOk = NativeMethods.MoveWindowTo(_hwndSource.Handle, hwndTargetX, hwndTargetY);
                    }
                }

                // This path runs when there is no handle, the rectangle read failed, or
                // MoveWindowTo returned false. Device pixels are converted with
                // TransformFromDevice (identity without a composition target), and fixed 24 or 16
                // unit margins are applied.
                if (!hwndOk)
                {
                    Matrix transform = Matrix.Identity;
                    var source = PresentationSource.FromVisual(this);
                    if (source != null && source.CompositionTarget != null)
                    {
                        transform = source.CompositionTarget.TransformFromDevice;
                    }

                    if (isWindows11)
                    {
                        Point point = transform.Transform(new Point(primaryX + primaryW, primaryY));
                        Left = Math.Round(point.X - w - 24);
                        Top = Math.Round(point.Y + 24);
                    }
                    else
                    {
                        Point point = transform.Transform(new Point(secondaryX + secondaryW, secondaryY + secondaryH));
                        Left = Math.Round(point.X - w - 16);
                        Top = Math.Round(point.Y - h - 16);
                    }
                }
            }
            else
            {
                // Without anchor rectangles, the toast sits 16 units in from the bottom-right of
                // SystemParameters.WorkArea.
                var workArea = SystemParameters.WorkArea;
                Left = workArea.Right - w - 16;
                Top = workArea.Bottom - h - 16;
            }

            if (_hwndSource != null && _hwndSource.Handle != IntPtr.Zero)
            {
                NativeMethods.SetWindowTaskbarHidden(_hwndSource.Handle, false, true);
            }

            // Only the card slides up 8 units over 180 ms; the window's own position does not
            // change.
            var translateTransform = new TranslateTransform(0, 8);
            _card.RenderTransform = translateTransform;

            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            translateTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
            {
                From = 8,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(180)),
                EasingFunction = easing
            });
        };

        // Auto-close timer
        _autoCloseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Max(2, durationSeconds))
        };
        // The countdown starts at construction, so time before Loaded also counts toward the
        // duration.
        _autoCloseTimer.Tick += (s, e) => CloseToast();
        _autoCloseTimer.Start();
    }

    /// <summary>
    /// Public entry point that lets other code close the toast through the same path as the timer
    /// and buttons.
    /// </summary>
    public void Dismiss()
    {
        CloseToast();
    }

    private void CloseToast()
    {
        _autoCloseTimer.Stop();
        // Stopping the timer first prevents later ticks from closing again. Any exception from
        // Close is swallowed, so repeated close requests do not throw.
        try { Close(); } catch { }
    }
}
