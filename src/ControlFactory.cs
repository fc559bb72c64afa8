/*
 * Builds the application's whole look in code: a fixed palette of frozen brushes, one resolved UI
 * font family shared by WPF and GDI+ text, and factory methods that return themed controls. Their
 * templates are assembled with FrameworkElementFactory or parsed once from XAML. Callers run
 * ApplyGlobalStyles and ConfigureWindow first, then build controls with the Create methods. Most
 * templates draw with the shared brushes directly rather than with the control's own Background or
 * BorderBrush. GDI fonts come from a lazily filled PrivateFontCollection guarded by fontLock, with
 * named system fonts as fallback. The remaining helpers place windows through NativeMethods when a
 * window handle exists and through WPF coordinates otherwise, and draw the app icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DrawingFont = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using Graphics = System.Drawing.Graphics;
using Path = System.Windows.Shapes.Path;
using WpfColor = System.Windows.Media.Color;


public static class ControlFactory
{
    // 목적: 앱 전체 UI 색상·폰트·컨트롤 생성 헬퍼.
    private static PrivateFontCollection privateFonts;
    /// <summary>
    /// Both template caches start null and are filled on the first CreateSlider or
    /// CreateScrollViewer call; every later control reuses the same parsed object, so a change to
    /// it shows on all of them.
    /// </summary>
    private static ControlTemplate sliderTemplate;
    private static Style scrollBarStyle;
    /// <summary>
    /// Guards the private font collection; CreateFont and CreateScaledFont take it and then call
    /// EnsureInstalledPrivateFonts, which takes it again; that works because a C# lock is
    /// re-entrant on the same thread.
    /// </summary>
    private static readonly object fontLock = new object();
    /// <summary>
    /// Holds every unmanaged font buffer handed to the private collection; entries are only added
    /// here, never removed or freed, so the memory lives as long as the process.
    /// </summary>
    private static readonly List<IntPtr> pinnedFontMemory = new List<IntPtr>();

    /// <summary>
    /// Static readonly fields initialize in text order, so every brush exists before UiFontFamily
    /// is resolved below; each is frozen, so setting its Color later throws instead of recoloring
    /// the UI.
    /// </summary>
    public static readonly SolidColorBrush PanelBrush = CreateFrozenBrush(242, 244, 247);
    public static readonly SolidColorBrush PanelAltBrush = CreateFrozenBrush(247, 248, 250);
    public static readonly SolidColorBrush CardBrush = CreateFrozenBrush(255, 255, 255);
    public static readonly SolidColorBrush HoverBrush = CreateFrozenBrush(238, 241, 245);
    public static readonly SolidColorBrush PressedBrush = CreateFrozenBrush(228, 233, 240);
    public static readonly SolidColorBrush AccentSoftBrush = CreateFrozenBrush(239, 244, 255);
    public static readonly SolidColorBrush InkDarkBrush = CreateFrozenBrush(17, 20, 28);
    public static readonly SolidColorBrush SurfaceDarkBrush = CreateFrozenBrush(34, 40, 54);
    public static readonly SolidColorBrush LightTextBrush = CreateFrozenBrush(238, 240, 245);
    public static readonly SolidColorBrush DisabledTextBrush = CreateFrozenBrush(163, 169, 184);
    public static readonly SolidColorBrush MutedTextBrush = CreateFrozenBrush(122, 130, 150);
    public static readonly SolidColorBrush TextBrush = CreateFrozenBrush(17, 24, 39);
    public static readonly SolidColorBrush SecondaryTextBrush = CreateFrozenBrush(75, 85, 101);
    public static readonly SolidColorBrush HintTextBrush = CreateFrozenBrush(107, 116, 135);
    public static readonly SolidColorBrush DividerBrush = CreateFrozenBrush(226, 230, 237);
    public static readonly SolidColorBrush BorderBrush = CreateFrozenBrush(207, 214, 224);
    public static readonly SolidColorBrush AccentBrush = CreateFrozenBrush(29, 78, 216);
    public static readonly SolidColorBrush AccentHoverBrush = CreateFrozenBrush(30, 64, 175);
    public static readonly SolidColorBrush AccentPressedBrush = CreateFrozenBrush(30, 58, 138);
    public static readonly SolidColorBrush SelectionBrush = CreateFrozenBrush(239, 244, 255);
    public static readonly SolidColorBrush AccentLightBrush = CreateFrozenBrush(191, 211, 254);
    public static readonly SolidColorBrush DangerBrush = CreateFrozenBrush(220, 38, 38);
    public static readonly SolidColorBrush DangerSoftBrush = CreateFrozenBrush(254, 242, 242);
    public static readonly SolidColorBrush DangerBorderBrush = CreateFrozenBrush(252, 165, 165);
    public static readonly SolidColorBrush SuccessBrush = CreateFrozenBrush(22, 163, 74);
    public static readonly SolidColorBrush SuccessLightBrush = CreateFrozenBrush(52, 211, 153);
    public static readonly SolidColorBrush SwitchOffBrush = CreateFrozenBrush(209, 214, 224);

    /// <summary>
    /// The three aliases copy UiFontFamily by reference and rely on sitting after it; moved above
    /// it, they would read null.
    /// </summary>
    public static readonly FontFamily UiFontFamily = ResolveUiFontFamily();
    public static readonly FontFamily BodyFontFamily = UiFontFamily;
    public static readonly FontFamily NumericFontFamily = UiFontFamily;
    public static readonly FontFamily FallbackFontFamily = UiFontFamily;

    // 목적: WPF 표시 폰트를 나눔스퀘어 네오 CT 계열로 맞춘다.
    // 업무: 설치 폰트 → 내장 pack 폰트 → 이름 기반 fallback 순으로 선택.
    private static FontFamily ResolveUiFontFamily()
    {
        // First choice is an installed family; any exception while enumerating system fonts is
        // swallowed and the next step runs.
        try
        {
            foreach (FontFamily candidate in Fonts.SystemFontFamilies)
            {
                if (IsNanumSquareNeo(candidate)) return candidate;
            }
        }
        catch { }

        try
        {
            // Reading UriSchemePack touches PackUriHelper, which registers the pack scheme so the
            // pack Uri below can be constructed; a non-empty value is the gate for using the
            // embedded fonts.
            string packScheme = PackUriHelper.UriSchemePack;
            if (!string.IsNullOrEmpty(packScheme))
            {
                // With a base URI, WPF tries each comma-separated entry in turn: the two
                // './fonts/#' entries look up the embedded font files by family name, then the
                // bare names fall back to installed fonts, ending with a platform font.
                return new FontFamily(new Uri("pack://application:,,,/PureOff;component/"),
                    "./fonts/#NanumSquare Neo CT, ./fonts/#나눔스퀘어 네오 CT, NanumSquare Neo CT, 나눔스퀘어 네오 CT, Malgun Gothic, 맑은 고딕");
            }
        }
        catch { }

        // Reached only if building the pack FontFamily threw or the scheme was empty; this list
        // resolves purely by installed names.
        return new FontFamily("나눔스퀘어 네오 CT, NanumSquare Neo CT, Malgun Gothic, 맑은 고딕");
    }

    // 목적: 폰트 패밀리가 나눔스퀘어 네오 CT 계열인지 식별한다.
    private static bool IsNanumSquareNeo(FontFamily candidate)
    {
        // Null is rejected, so the enumeration in ResolveUiFontFamily can pass any entry.
        if (candidate == null) return false;
        // Source is checked first against the Korean and English family names, ignoring case.
        if (string.Equals(candidate.Source, "나눔스퀘어 네오 CT", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate.Source, "NanumSquare Neo CT", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Otherwise every localized name in FamilyNames is compared the same way, so a family
        // whose Source differs but whose localized name matches still counts.
        if (candidate.FamilyNames != null)
        {
            foreach (string familyName in candidate.FamilyNames.Values)
            {
                if (string.Equals(familyName, "나눔스퀘어 네오 CT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(familyName, "NanumSquare Neo CT", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // 목적: 입력된 폰트 이름과 무관하게 공통 UI 폰트를 반환한다.
    public static FontFamily GetUiFontFamily(string previousFamilyText)
    {
        // The argument is never read; every caller gets the same UiFontFamily, whatever name it
        // passes.
        return UiFontFamily;
    }

    // 목적: ToolTip/Calendar 기본 스타일에 공통 폰트와 색상을 지정한다.
    public static void ApplyGlobalStyles(Application application)
    {
        // A null application does nothing; otherwise the styles are stored under their type keys,
        // replacing any implicit ToolTip or Calendar style already in the application resources.
        if (application == null) return;

        // The implicit ToolTip style uses the body font at 12 with dark text on the white card, a
        // 1px border, 10×6 padding and Ideal/ClearType text, so tooltip text matches window text.
        Style tooltipStyle = new Style(typeof(ToolTip));
        tooltipStyle.Setters.Add(new Setter(Control.FontFamilyProperty, BodyFontFamily));
        tooltipStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
        tooltipStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        tooltipStyle.Setters.Add(new Setter(Control.BackgroundProperty, CardBrush));
        tooltipStyle.Setters.Add(new Setter(Control.BorderBrushProperty, BorderBrush));
        tooltipStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        tooltipStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
        tooltipStyle.Setters.Add(new Setter(TextOptions.TextFormattingModeProperty, TextFormattingMode.Ideal));
        tooltipStyle.Setters.Add(new Setter(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType));
        tooltipStyle.Setters.Add(new Setter(RenderOptions.ClearTypeHintProperty, ClearTypeHint.Enabled));
        application.Resources[typeof(ToolTip)] = tooltipStyle;

        // Calendar only gets the font and the text rendering settings; its colors stay those of
        // the default template.
        Style calendarStyle = new Style(typeof(Calendar));
        calendarStyle.Setters.Add(new Setter(Control.FontFamilyProperty, BodyFontFamily));
        calendarStyle.Setters.Add(new Setter(TextOptions.TextFormattingModeProperty, TextFormattingMode.Ideal));
        calendarStyle.Setters.Add(new Setter(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType));
        application.Resources[typeof(Calendar)] = calendarStyle;
    }

    // 목적: GDI DrawingFont도 WPF와 같은 나눔스퀘어 네오 CT로 고정한다.
    public static DrawingFont CreateFont(float size, FontStyle style = FontStyle.Regular)
    {
        // Embedded private fonts take priority; the lock keeps the collection from being read
        // while another thread is still filling it.
        lock (fontLock)
        {
            EnsureInstalledPrivateFonts();
            // Families[0] is the first family in the collection; if both files failed to load,
            // Length is 0 and the named fallbacks below are used.
            if (privateFonts != null && privateFonts.Families.Length > 0)
            {
                System.Drawing.FontFamily family = privateFonts.Families[0];
                // When the family lacks the requested style, the font is made Regular, so a Bold
                // request can quietly come back regular.
                if (family.IsStyleAvailable(style)) return new DrawingFont(family, size, style);
                return new DrawingFont(family, size, FontStyle.Regular);
            }
        }

        // These are tried outside the lock, in order: the Korean and English names of the target
        // font, then platform fonts.
        string[] candidates = { "나눔스퀘어 네오 CT", "NanumSquare Neo CT", "맑은 고딕", "Malgun Gothic", "Segoe UI" };
        for (int i = 0; i < candidates.Length; i++)
        {
            try
            {
                DrawingFont candidate = new DrawingFont(candidates[i], size, style);
                // System.Drawing substitutes a default family when a name is unknown, so comparing
                // the resulting Name with the requested one detects the substitution; on a
                // mismatch the font is disposed and the next name is tried.
                if (string.Equals(candidate.Name, candidates[i], StringComparison.OrdinalIgnoreCase)) return candidate;
                candidate.Dispose();
            }
            catch { }
        }
        // Last resort is the menu font's family, at the requested size and style.
        return new DrawingFont(System.Drawing.SystemFonts.MenuFont.FontFamily, size, style);
    }

    // 목적: DPI 기준 픽셀 크기로 GDI DrawingFont를 생성한다.
    public static DrawingFont CreateScaledFont(float size, uint dpi, FontStyle style = FontStyle.Regular)
    {
        // A DPI under 72, including 0 from a failed query, is treated as 96.
        if (dpi < 72) dpi = 96;
        // Size is taken at 96 DPI and converted to pixels, never below 9px. Example: size 12 at
        // 144 DPI gives 12 × 1.5 = 18px; size 6 at 96 DPI gives 6, raised to 9.
        float pixelSize = Math.Max(9f, size * (dpi / 96f));
        // Same selection order as CreateFont, except each font is built in GraphicsUnit.Pixel with
        // pixelSize.
        lock (fontLock)
        {
            EnsureInstalledPrivateFonts();
            if (privateFonts != null && privateFonts.Families.Length > 0)
            {
                System.Drawing.FontFamily family = privateFonts.Families[0];
                if (family.IsStyleAvailable(style)) return new DrawingFont(family, pixelSize, style, System.Drawing.GraphicsUnit.Pixel);
                return new DrawingFont(family, pixelSize, FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            }
        }

        string[] candidates = { "나눔스퀘어 네오 CT", "NanumSquare Neo CT", "맑은 고딕", "Malgun Gothic", "Segoe UI" };
        for (int i = 0; i < candidates.Length; i++)
        {
            try
            {
                DrawingFont candidate = new DrawingFont(candidates[i], pixelSize, style, System.Drawing.GraphicsUnit.Pixel);
                if (string.Equals(candidate.Name, candidates[i], StringComparison.OrdinalIgnoreCase)) return candidate;
                candidate.Dispose();
            }
            catch { }
        }
        return new DrawingFont(System.Drawing.SystemFonts.MenuFont.FontFamily, pixelSize, style, System.Drawing.GraphicsUnit.Pixel);
    }

    // 목적: 설치된 폰트가 없을 때도 나눔스퀘어 네오 CT Brg/Cbd 파일을 GDI PrivateFontCollection에 적재한다.
    private static void EnsureInstalledPrivateFonts()
    {
        // Runs once: the collection is assigned before any file loads, so failures leave it empty
        // and later calls return at once without retrying.
        lock (fontLock)
        {
            if (privateFonts != null) return;
            privateFonts = new PrivateFontCollection();
            // Each embedded file gets its own try below, so one failing does not stop the other
            // from loading.
            string[] fontUris =
            {
                "pack://application:,,,/PureOff;component/fonts/nanumsquareneoct-brg.ttf",
                "pack://application:,,,/PureOff;component/fonts/nanumsquareneoct-cbd.ttf"
            };

            for (int i = 0; i < fontUris.Length; i++)
            {
                try
                {
                    // An empty pack scheme skips the file without raising an exception.
                    string packScheme = PackUriHelper.UriSchemePack;
                    if (string.IsNullOrEmpty(packScheme)) continue;

                    // .NET Framework WPF에서 PrivateFontCollection(GDI+)은 pack:// URI를 직접 열 수 없어 바이트로 적재한다.
                    System.Windows.Resources.StreamResourceInfo fontInfo =
                        Application.GetResourceStream(new Uri(fontUris[i], UriKind.Absolute));
                    // A missing resource yields null here and that file is skipped.
                    if (fontInfo == null || fontInfo.Stream == null) continue;

                    using (Stream fontStream = fontInfo.Stream)
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The whole resource is copied into a byte array so its length is known
                        // for the unmanaged allocation.
                        fontStream.CopyTo(ms);
                        byte[] fontBytes = ms.ToArray();
                        // The bytes go into unmanaged memory from AllocCoTaskMem because
                        // AddMemoryFont takes a pointer rather than an array.
                        IntPtr fontPtr = Marshal.AllocCoTaskMem(fontBytes.Length);
                        Marshal.Copy(fontBytes, 0, fontPtr, fontBytes.Length);
                        // AddMemoryFont은 포인터를 컬렉션 수명 동안 유지해야 하므로 원본을 명시적으로 소유 목록에 추가한다.
                        pinnedFontMemory.Add(fontPtr);
                        // The same buffer and length go first to
                        // NativeMethods.AddFontMemoryResource and then to the collection; because
                        // the pointer was recorded before these calls, it stays tracked even if
                        // either one throws.
                        NativeMethods.AddFontMemoryResource(fontPtr, (uint)fontBytes.Length);
                        privateFonts.AddMemoryFont(fontPtr, fontBytes.Length);
                    }
                }
                catch { }
            }
        }
    }

    // 목적: 창 단위 Ideal 서식과 ClearType/Grayscale 렌더링 설정.
    public static void ApplyTextRendering(Window window, bool grayscaleText)
    {
        // Null windows are ignored; formatting is always Ideal, and only the rendering mode and
        // ClearType hint depend on the flag.
        if (window == null) return;

        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Ideal);
        // Grayscale text pairs with ClearTypeHint.Auto, while ClearType text sets the hint to
        // Enabled so WPF may keep ClearType where it would otherwise fall back to grayscale.
        if (grayscaleText)
        {
            TextOptions.SetTextRenderingMode(window, TextRenderingMode.Grayscale);
            RenderOptions.SetClearTypeHint(window, ClearTypeHint.Auto);
        }
        else
        {
            TextOptions.SetTextRenderingMode(window, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(window, ClearTypeHint.Enabled);
        }
    }

    // 목적: WPF 창에 공통 폰트, 픽셀 스냅, 텍스트 렌더링 정책과 선택적 WindowChrome을 부여한다.
    public static void ConfigureWindow(Window window, bool useChrome = false, double captionHeight = 40, bool grayscaleText = false)
    {
        // Font, layout rounding and pixel snapping apply at once; calling this again on the same
        // window attaches another set of the event handlers below.
        if (window == null) return;
        window.FontFamily = BodyFontFamily;
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        ApplyTextRendering(window, grayscaleText);

        // Chrome replaces the OS frame: the top captionHeight pixels (40 by default) act as the
        // drag area, corners round at 12 and a 1px bottom glass edge is kept.
        if (useChrome)
        {
            System.Windows.Shell.WindowChrome chrome = new System.Windows.Shell.WindowChrome();
            chrome.CaptionHeight = captionHeight;
            chrome.CornerRadius = new CornerRadius(12);
            chrome.GlassFrameThickness = new Thickness(0, 0, 0, 1);
            // Resize borders are 6px only for CanResize or CanResizeWithGrip; other modes get 0,
            // so their edges do not resize.
            chrome.ResizeBorderThickness = (window.ResizeMode == ResizeMode.CanResize ||
                                            window.ResizeMode == ResizeMode.CanResizeWithGrip) ? new Thickness(6) : new Thickness(0);
            // With Aero caption buttons off, no system minimize, maximize or close buttons are
            // drawn inside the chrome.
            chrome.UseAeroCaptionButtons = false;
            System.Windows.Shell.WindowChrome.SetWindowChrome(window, chrome);
        }

        // The handlers reapply text rendering at SourceInitialized, Loaded and DpiChanged with the
        // values captured here, so the settings hold once the HWND exists, after layout and after
        // a monitor DPI change.
        window.SourceInitialized += delegate
        {
            ApplyTextRendering(window, grayscaleText);

            // The window handle exists only from SourceInitialized on, which is why the dark-mode
            // call waits for this event; false is passed, and a missing or zero handle skips the
            // call.
            HwndSource source = PresentationSource.FromVisual(window) as HwndSource;
            if (source != null && source.Handle != IntPtr.Zero) NativeMethods.SetImmersiveDarkMode(source.Handle, false);
        };

        window.Loaded += delegate
        {
            ApplyTextRendering(window, grayscaleText);
        };

        window.DpiChanged += delegate
        {
            ApplyTextRendering(window, grayscaleText);
        };
    }

    // 목적: Freeze된 단색 브러시 생성(스레드 간 공유 가능).
    private static SolidColorBrush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        // Freezing makes the brush read-only, which lets one instance be shared by every control
        // and across threads.
        SolidColorBrush brush = new SolidColorBrush(WpfColor.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    // 목적: 외부에서 사용하는 색상 브러시 생성 헬퍼.
    public static SolidColorBrush CreateBrush(byte red, byte green, byte blue) { return CreateFrozenBrush(red, green, blue); }

    // 목적: 16×16 라인형 path 아이콘을 생성한다.
    // 업무: size가 16이면 path를 그대로 반환하고, 그 외 값이면 비율 유지 Viewbox로 감싼 뒤 반환한다.
    public static UIElement CreatePathIcon(string pathData, double size = 16, Brush stroke = null, double thickness = 1.5)
    {
        // Geometry.Parse throws on malformed path data, so bad pathData surfaces as an exception
        // from this call.
        Path path = new Path();
        path.Data = Geometry.Parse(pathData);
        path.Stroke = stroke ?? SecondaryTextBrush;
        path.StrokeThickness = thickness;
        path.StrokeStartLineCap = PenLineCap.Round;
        path.StrokeEndLineCap = PenLineCap.Round;
        path.StrokeLineJoin = PenLineJoin.Round;
        // The path is fixed at 16×16 with Stretch.None, so the data is drawn in its own 0–16
        // coordinates.
        path.Stretch = Stretch.None;
        path.Width = 16;
        path.Height = 16;
        path.IsHitTestVisible = false;

        // Any size other than 16, beyond a 0.01 tolerance, wraps the path in a uniform Viewbox,
        // which scales strokes too: size 24 gives 1.5×, turning the default 1.5 stroke into 2.25.
        if (Math.Abs(size - 16.0) > 0.01)
        {
            Viewbox vb = new Viewbox();
            vb.Width = size;
            vb.Height = size;
            vb.Stretch = Stretch.Uniform;
            vb.Child = path;
            vb.IsHitTestVisible = false;
            return vb;
        }
        return path;
    }

    // 목적: 상태 표시용 점 인디케이터 생성.
    public static Ellipse CreateDot(Brush fill, double diameter = 6)
    {
        // A null fill falls back to the hint gray; the dot is centered vertically so it lines up
        // with text beside it.
        return new Ellipse
        {
            Width = diameter, Height = diameter,
            Fill = fill ?? HintTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    // 목적: 짧은 텍스트를 담는 pill형 태그 생성.
    public static Border CreateTag(string text)
    {
        Border pill = new Border();
        pill.Background = PanelBrush;
        pill.BorderBrush = BorderBrush;
        // The bottom border is 2 instead of 1, giving the tag a heavier lower edge.
        pill.BorderThickness = new Thickness(1, 1, 1, 2);
        pill.CornerRadius = new CornerRadius(5);
        pill.Padding = new Thickness(6, 2, 6, 2);
        pill.Margin = new Thickness(0, 0, 4, 0);
        pill.VerticalAlignment = VerticalAlignment.Center;
        RenderOptions.SetClearTypeHint(pill, ClearTypeHint.Enabled);

        TextBlock label = new TextBlock();
        label.Text = text;
        label.FontFamily = BodyFontFamily;
        label.FontSize = 11.5;
        label.FontWeight = FontWeights.Normal;
        label.Foreground = SecondaryTextBrush;

        pill.Child = label;
        return pill;
    }

    // 목적: 흰색 카드 Border 생성기.
    public static Border CreateCard(Thickness padding)
    {
        // Padding comes from the caller, and the card is returned without a child, so the caller
        // sets Child.
        Border card = new Border();
        card.Background = CardBrush;
        card.BorderBrush = DividerBrush;
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(12);
        card.Padding = padding;
        RenderOptions.SetClearTypeHint(card, ClearTypeHint.Enabled);
        return card;
    }

    // 목적: 기본 강조 버튼 빌더.
    public static Button CreatePrimaryButton(string text, double minWidth = 108, double height = 36)
    {
        Button btn = new Button();
        btn.Content = text;
        btn.MinWidth = minWidth; btn.Height = height;
        btn.Padding = new Thickness(16, 0, 16, 0);
        btn.FontFamily = BodyFontFamily; btn.FontSize = 13.5; btn.FontWeight = FontWeights.SemiBold;
        btn.Foreground = Brushes.White;
        btn.Background = AccentBrush; btn.BorderBrush = AccentBrush; btn.BorderThickness = new Thickness(1);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        // The Background and BorderBrush set above are not what draws the button:
        // ApplyButtonTemplate builds a Border from the brushes passed to it and then overwrites
        // Foreground with its own argument.
        ApplyButtonTemplate(btn, AccentBrush, AccentHoverBrush, AccentPressedBrush, AccentBrush, Brushes.White);
        return btn;
    }

    // 목적: 일반 보조 버튼 빌더.
    public static Button CreateSecondaryButton(string text, double minWidth = 88, double height = 36)
    {
        Button btn = new Button();
        btn.Content = text;
        btn.MinWidth = minWidth; btn.Height = height;
        btn.Padding = new Thickness(14, 0, 14, 0);
        btn.FontFamily = BodyFontFamily; btn.FontSize = 13; btn.FontWeight = FontWeights.Normal;
        btn.Foreground = TextBrush;
        btn.Background = CardBrush; btn.BorderBrush = BorderBrush; btn.BorderThickness = new Thickness(1);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        // Secondary states step from white to the hover gray to the pressed gray, with a constant
        // gray border.
        ApplyButtonTemplate(btn, CardBrush, HoverBrush, PressedBrush, BorderBrush, TextBrush);
        return btn;
    }

    // 목적: 테두리 없는 텍스트 버튼 빌더.
    public static Button CreateGhostButton(string text, double minWidth = 64, double height = 32)
    {
        Button btn = new Button();
        btn.Content = text;
        btn.MinWidth = minWidth; btn.Height = height;
        btn.Padding = new Thickness(12, 0, 12, 0);
        btn.FontFamily = BodyFontFamily; btn.FontSize = 12.5; btn.FontWeight = FontWeights.Normal;
        btn.Foreground = SecondaryTextBrush;
        btn.Background = HoverBrush; btn.BorderBrush = Brushes.Transparent; btn.BorderThickness = new Thickness(1);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        // Ghost states run one shade darker at each step: hover gray at rest, pressed gray on
        // hover, border gray when pressed, with no border. Because ApplyButtonTemplate sets
        // Foreground last, the SecondaryTextBrush assigned above is replaced by TextBrush.
        ApplyButtonTemplate(btn, HoverBrush, PressedBrush, BorderBrush, Brushes.Transparent, TextBrush);
        return btn;
    }

    // 목적: 위험 동작용 빨강 버튼 빌더.
    public static Button CreateDangerButton(string text, double minWidth = 88, double height = 36)
    {
        Button btn = new Button();
        btn.Content = text;
        btn.MinWidth = minWidth; btn.Height = height;
        btn.Padding = new Thickness(14, 0, 14, 0);
        btn.FontFamily = BodyFontFamily; btn.FontSize = 13; btn.FontWeight = FontWeights.SemiBold;
        btn.Foreground = DangerBrush;
        btn.Background = CardBrush; btn.BorderBrush = DangerBorderBrush; btn.BorderThickness = new Thickness(1);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        // The pressed shade is a new frozen brush made on each call rather than a shared field.
        ApplyButtonTemplate(btn, CardBrush, DangerSoftBrush, CreateFrozenBrush(254, 226, 226), DangerBorderBrush, DangerBrush);
        return btn;
    }

    // 목적: 타이틀바 아이콘 버튼(최소화/닫기) 빌더.
    public static Button CreateChromeButton(string pathData, string toolTip, bool isClose)
    {
        // Fixed at 36×32 and not focusable, so clicking it does not take keyboard focus from the
        // window content.
        Button btn = new Button();
        btn.Width = 36; btn.Height = 32;
        btn.ToolTip = toolTip;
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        btn.Focusable = false;
        // WindowChrome.CaptionHeight 영역에서 Button 클릭을 OS non-client 처리로 넘기지 않게 한다.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(btn, true);

        // ControlTemplate → Border(배경) → Path 아이콘
        ControlTemplate tmpl = new ControlTemplate(typeof(Button));

        // The template uses fixed brushes, so the button's own Background or Foreground has no
        // effect on what is drawn.
        FrameworkElementFactory bdFactory = new FrameworkElementFactory(typeof(Border));
        bdFactory.Name = "ChromeBd";
        bdFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));

        FrameworkElementFactory pathFactory = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        pathFactory.Name = "ChromeIcon";
        pathFactory.SetValue(System.Windows.Shapes.Path.DataProperty,
            System.Windows.Media.Geometry.Parse(pathData));
        pathFactory.SetValue(System.Windows.Shapes.Shape.StrokeProperty, SecondaryTextBrush);
        pathFactory.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.35);
        pathFactory.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        pathFactory.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        pathFactory.SetValue(FrameworkElement.WidthProperty, 16.0);
        pathFactory.SetValue(FrameworkElement.HeightProperty, 16.0);
        pathFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        pathFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        bdFactory.AppendChild(pathFactory);
        tmpl.VisualTree = bdFactory;

        // Close buttons turn the danger red with a white icon on hover; the others get the hover
        // gray and the darker text color.
        Trigger mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        if (isClose)
        {
            mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, DangerBrush, "ChromeBd"));
            mouseOverTrigger.Setters.Add(new Setter(System.Windows.Shapes.Shape.StrokeProperty, Brushes.White, "ChromeIcon"));
        }
        else
        {
            mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, HoverBrush, "ChromeBd"));
            mouseOverTrigger.Setters.Add(new Setter(System.Windows.Shapes.Shape.StrokeProperty, TextBrush, "ChromeIcon"));
        }
        tmpl.Triggers.Add(mouseOverTrigger);

        btn.Template = tmpl;
        return btn;
    }

    // 목적: 버튼에 기본/Hover/Pressed/Focus/Disabled 상태 템플릿을 적용한다.
    public static void ApplyButtonTemplate(Button button, Brush background, Brush hoverBackground, Brush pressedBackground, Brush borderBrush, Brush foreground, double cornerRadius = 8)
    {
        // Only the shared Brushes.White instance counts here; a separately created white brush
        // compares false and gets the ClearType branch instead.
        bool isPrimaryStrongWhite = object.ReferenceEquals(foreground, Brushes.White);

        ControlTemplate tmpl = new ControlTemplate(typeof(Button));

        FrameworkElementFactory bdFactory = new FrameworkElementFactory(typeof(Border));
        bdFactory.Name = "BtnBorder";
        bdFactory.SetValue(Border.BackgroundProperty, background);
        bdFactory.SetValue(Border.BorderBrushProperty, borderBrush);
        // BorderThickness and Padding are copied from the button at this point, so changing them
        // after the template is built does not change the drawn border.
        bdFactory.SetValue(Border.BorderThicknessProperty, button.BorderThickness);
        bdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
        bdFactory.SetValue(Border.PaddingProperty, button.Padding);

        // 흰 글씨 강조 버튼은 Grayscale, 그 외는 ClearType으로 렌더링한다.
        if (isPrimaryStrongWhite)
        {
            // White-on-accent text is rendered in grayscale; the other branch only raises the
            // ClearType hint and leaves the rendering mode inherited.
            bdFactory.SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.Grayscale);
        }
        else
        {
            bdFactory.SetValue(RenderOptions.ClearTypeHintProperty, ClearTypeHint.Enabled);
        }

        FrameworkElementFactory cpFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        cpFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cpFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        bdFactory.AppendChild(cpFactory);

        tmpl.VisualTree = bdFactory;

        Trigger mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBackground, "BtnBorder"));
        tmpl.Triggers.Add(mouseOverTrigger);

        // Triggers apply in order, and a later trigger wins on the same target property, so while
        // pressed (which also means hovered) the pressed background overrides the hover one.
        Trigger pressedTrigger = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, pressedBackground, "BtnBorder"));
        tmpl.Triggers.Add(pressedTrigger);

        // Keyboard focus changes only the border color, so it can show together with the hover or
        // pressed background.
        Trigger focusedTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focusedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "BtnBorder"));
        tmpl.Triggers.Add(focusedTrigger);

        // Disabling fades the border and everything in it to 45% opacity; the colors themselves do
        // not change.
        Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "BtnBorder"));
        tmpl.Triggers.Add(disabledTrigger);

        button.Template = tmpl;
        // Foreground is set on the button so the ContentPresenter text inherits it; this replaces
        // any Foreground the caller set earlier.
        button.Foreground = foreground;
    }

    // 목적: 둥근 토글 스위치(CheckBox Template 교체) 빌더.
    public static CheckBox CreateToggleSwitch(bool isChecked = false)
    {
        // The template has no ContentPresenter, so any Content assigned later is not shown;
        // clicking still toggles IsChecked as on a normal CheckBox.
        CheckBox chk = new CheckBox();
        chk.IsChecked = isChecked;
        chk.Width = 40; chk.Height = 22;
        chk.Cursor = System.Windows.Input.Cursors.Hand;
        chk.VerticalAlignment = VerticalAlignment.Center;

        ControlTemplate tmpl = new ControlTemplate(typeof(CheckBox));

        // The track is 40×22 with corner radius 11, half its height, so its ends are fully round.
        FrameworkElementFactory trackFactory = new FrameworkElementFactory(typeof(Border));
        trackFactory.Name = "SwitchTrack";
        trackFactory.SetValue(FrameworkElement.WidthProperty, 40.0);
        trackFactory.SetValue(FrameworkElement.HeightProperty, 22.0);
        trackFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        trackFactory.SetValue(Border.BackgroundProperty, SwitchOffBrush);

        FrameworkElementFactory thumbFactory = new FrameworkElementFactory(typeof(Border));
        thumbFactory.Name = "SwitchThumb";
        thumbFactory.SetValue(FrameworkElement.WidthProperty, 18.0);
        thumbFactory.SetValue(FrameworkElement.HeightProperty, 18.0);
        thumbFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        thumbFactory.SetValue(Border.BackgroundProperty, Brushes.White);
        thumbFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        thumbFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The 18px thumb sits 2px from the left when off; checked moves it to a 20px margin, so 20
        // + 18 = 38 leaves the same 2px on the right of the 40px track.
        thumbFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
        trackFactory.AppendChild(thumbFactory);

        tmpl.VisualTree = trackFactory;

        // Nothing is animated; the thumb jumps between the two margins when IsChecked changes.
        Trigger checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, AccentBrush, "SwitchTrack"));
        checkedTrigger.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(20, 0, 0, 0), "SwitchThumb"));
        tmpl.Triggers.Add(checkedTrigger);

        // Only the track is targeted when disabled, but the thumb is its child and fades with it.
        Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "SwitchTrack"));
        tmpl.Triggers.Add(disabledTrigger);

        chk.Template = tmpl;
        return chk;
    }

    // 목적: 라운드 박스와 체크 마크를 가진 CheckBox 빌더.
    public static CheckBox CreateCheckBox(string text, bool isChecked = false)
    {
        CheckBox chk = new CheckBox();
        chk.Content = text;
        chk.IsChecked = isChecked;
        chk.FontFamily = BodyFontFamily; chk.FontSize = 13; chk.Foreground = TextBrush;
        chk.Cursor = System.Windows.Input.Cursors.Hand;
        chk.VerticalAlignment = VerticalAlignment.Center;

        ControlTemplate tmpl = new ControlTemplate(typeof(CheckBox));

        FrameworkElementFactory panelFactory = new FrameworkElementFactory(typeof(StackPanel));
        panelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        // An 18px box with radius 5; the check mark inside has a 3px margin, so the uniformly
        // stretched mark fills a 12×12 area.
        FrameworkElementFactory boxFactory = new FrameworkElementFactory(typeof(Border));
        boxFactory.Name = "ChkBox";
        boxFactory.SetValue(FrameworkElement.WidthProperty, 18.0);
        boxFactory.SetValue(FrameworkElement.HeightProperty, 18.0);
        boxFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        boxFactory.SetValue(Border.BackgroundProperty, CardBrush);
        boxFactory.SetValue(Border.BorderBrushProperty, BorderBrush);
        boxFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1.2));
        boxFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        FrameworkElementFactory markFactory = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        markFactory.Name = "ChkMark";
        markFactory.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse(IconPaths.CheckIcon));
        markFactory.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Brushes.White);
        markFactory.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.8);
        markFactory.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        markFactory.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        markFactory.SetValue(System.Windows.Shapes.Shape.StrokeLineJoinProperty, PenLineJoin.Round);
        markFactory.SetValue(System.Windows.Shapes.Shape.StretchProperty, Stretch.Uniform);
        markFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3));
        // The mark starts collapsed, so both the unchecked and the null (indeterminate) state show
        // an empty box; only IsChecked true makes it visible.
        markFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);

        boxFactory.AppendChild(markFactory);

        FrameworkElementFactory cpFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        cpFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        cpFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        panelFactory.AppendChild(boxFactory);
        panelFactory.AppendChild(cpFactory);
        tmpl.VisualTree = panelFactory;

        Trigger mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        mouseOverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "ChkBox"));
        tmpl.Triggers.Add(mouseOverTrigger);

        // The checked trigger follows the hover trigger, so a checked box keeps the accent border
        // whether or not it is hovered.
        Trigger checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, AccentBrush, "ChkBox"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "ChkBox"));
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "ChkMark"));
        tmpl.Triggers.Add(checkedTrigger);

        chk.Template = tmpl;
        return chk;
    }

    // 목적: 원형 라디오 버튼 빌더.
    public static RadioButton CreateRadioButton(string text, string groupName, bool isChecked = false)
    {
        RadioButton rb = new RadioButton();
        rb.Content = text;
        rb.GroupName = groupName;
        rb.IsChecked = isChecked;
        rb.FontFamily = BodyFontFamily; rb.FontSize = 13.5; rb.Foreground = TextBrush;
        rb.Cursor = System.Windows.Input.Cursors.Hand;
        rb.VerticalAlignment = VerticalAlignment.Center;

        ControlTemplate tmpl = new ControlTemplate(typeof(RadioButton));

        FrameworkElementFactory panelFactory = new FrameworkElementFactory(typeof(StackPanel));
        panelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        // The outer ring is 18px with radius 9, a full circle.
        FrameworkElementFactory outerFactory = new FrameworkElementFactory(typeof(Border));
        outerFactory.Name = "RadOuter";
        outerFactory.SetValue(FrameworkElement.WidthProperty, 18.0);
        outerFactory.SetValue(FrameworkElement.HeightProperty, 18.0);
        outerFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        outerFactory.SetValue(Border.BackgroundProperty, CardBrush);
        outerFactory.SetValue(Border.BorderBrushProperty, BorderBrush);
        outerFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1.4));
        outerFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        // An 8px white dot centered in the ring stays collapsed until the button is checked.
        FrameworkElementFactory innerFactory = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        innerFactory.Name = "RadInner";
        innerFactory.SetValue(FrameworkElement.WidthProperty, 8.0);
        innerFactory.SetValue(FrameworkElement.HeightProperty, 8.0);
        innerFactory.SetValue(System.Windows.Shapes.Shape.FillProperty, Brushes.White);
        innerFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        innerFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        innerFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);

        outerFactory.AppendChild(innerFactory);

        FrameworkElementFactory cpFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        cpFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        cpFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        panelFactory.AppendChild(outerFactory);
        panelFactory.AppendChild(cpFactory);
        tmpl.VisualTree = panelFactory;

        Trigger mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        mouseOverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "RadOuter"));
        tmpl.Triggers.Add(mouseOverTrigger);

        // RadioButton derives from ToggleButton, so ToggleButton.IsCheckedProperty is the same
        // property the button sets when it is chosen in its group.
        Trigger checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, AccentBrush, "RadOuter"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "RadOuter"));
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "RadInner"));
        tmpl.Triggers.Add(checkedTrigger);

        rb.Template = tmpl;
        return rb;
    }

    // 목적: 라운드 테두리 TextBox 빌더.
    public static TextBox CreateTextBox(string text = "", double height = 36)
    {
        TextBox txt = new TextBox();
        // Null text becomes an empty string.
        txt.Text = text ?? string.Empty;
        txt.Height = height;
        txt.Padding = new Thickness(10, 0, 10, 0);
        txt.VerticalContentAlignment = VerticalAlignment.Center;
        txt.FontFamily = BodyFontFamily; txt.FontSize = 13; txt.Foreground = TextBrush;
        txt.Background = CardBrush; txt.BorderBrush = BorderBrush; txt.BorderThickness = new Thickness(1);
        txt.CaretBrush = AccentBrush;
        // The template binds to Background, BorderBrush and BorderThickness, so the values set
        // just above are what the border draws.
        ApplyTextBoxTemplate(txt);
        return txt;
    }

    // 목적: 최대 4자리 숫자만 입력받는 가운데 정렬 TextBox 빌더.
    public static TextBox CreateCodeTextBox(string text, double width = 64, double height = 40, double fontSize = 16)
    {
        TextBox txt = new TextBox();
        // Text is assigned as given, and MaxLength limits only what the user types, so a longer
        // initial value is kept.
        txt.Text = text;
        txt.Width = width; txt.Height = height;
        txt.Padding = new Thickness(4, 0, 4, 0);
        txt.VerticalContentAlignment = VerticalAlignment.Center;
        txt.HorizontalContentAlignment = HorizontalAlignment.Center;
        txt.FontFamily = NumericFontFamily; txt.FontSize = fontSize; txt.FontWeight = FontWeights.SemiBold;
        txt.Foreground = TextBrush; txt.Background = CardBrush;
        txt.BorderBrush = BorderBrush; txt.BorderThickness = new Thickness(1);
        txt.CaretBrush = AccentBrush;
        txt.MaxLength = 4;
        // Ideal formatting is turned on only for sizes of 16.5 and up; the default of 16 keeps the
        // inherited mode.
        if (fontSize >= 16.5) TextOptions.SetTextFormattingMode(txt, TextFormattingMode.Ideal);
        ApplyTextBoxTemplate(txt);
        // 클릭 시 숫자열 즉시 전체 선택 (re-click re-select 포함)
        txt.GotKeyboardFocus += delegate { txt.SelectAll(); };
        // A click on an unfocused box is marked handled and replaced by Focus(), so caret
        // placement does not undo the SelectAll from GotKeyboardFocus; once the box has focus,
        // clicks pass through normally.
        txt.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
        {
            if (!txt.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                txt.Focus();
            }
        };
        // 숫자 외 입력 차단 (소수점 포함)
        txt.PreviewTextInput += delegate(object sender, TextCompositionEventArgs e)
        {
            // Any non-digit character in the composed text rejects the whole input; char.IsDigit
            // also accepts non-ASCII decimal digits.
            for (int i = 0; i < e.Text.Length; i++)
            {
                if (!char.IsDigit(e.Text[i])) { e.Handled = true; return; }
            }
        };
        return txt;
    }

    // 목적: TextBox에 라운드 테두리·포커스·비활성 템플릿을 적용한다.
    public static void ApplyTextBoxTemplate(TextBox textBox, double cornerRadius = 8)
    {
        // Shared by CreateTextBox and CreateCodeTextBox, and usable on any TextBox.
        ControlTemplate tmpl = new ControlTemplate(typeof(TextBox));

        FrameworkElementFactory bdFactory = new FrameworkElementFactory(typeof(Border));
        bdFactory.Name = "TxtBd";
        // TemplateBinding forwards the TextBox's own brushes and thickness, unlike the button
        // templates, so later changes to them do show.
        bdFactory.SetValue(Border.BackgroundProperty,
            new TemplateBindingExtension(Control.BackgroundProperty));
        bdFactory.SetValue(Border.BorderBrushProperty,
            new TemplateBindingExtension(Control.BorderBrushProperty));
        bdFactory.SetValue(Border.BorderThicknessProperty,
            new TemplateBindingExtension(Control.BorderThicknessProperty));
        bdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
        bdFactory.SetValue(RenderOptions.ClearTypeHintProperty, ClearTypeHint.Enabled);

        FrameworkElementFactory scrollFactory = new FrameworkElementFactory(typeof(ScrollViewer));
        // A TextBox hosts its editing area in the element named PART_ContentHost; under any other
        // name the box shows no editable text.
        scrollFactory.Name = "PART_ContentHost";
        scrollFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        scrollFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bdFactory.AppendChild(scrollFactory);

        tmpl.VisualTree = bdFactory;

        // IsKeyboardFocusWithin is used rather than IsKeyboardFocused because focus sits on an
        // inner element of the content host.
        Trigger focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "TxtBd"));
        tmpl.Triggers.Add(focusTrigger);

        // When disabled, a fixed gray background on TxtBd overrides the template-bound Background.
        Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "TxtBd"));
        disabledTrigger.Setters.Add(new Setter(Border.BackgroundProperty, HoverBrush, "TxtBd"));
        tmpl.Triggers.Add(disabledTrigger);

        textBox.Template = tmpl;
    }

    // 목적: 라운드 테두리 PasswordBox 빌더.
    public static PasswordBox CreatePasswordBox(double height = 36)
    {
        PasswordBox box = new PasswordBox();
        box.Height = height;
        box.Padding = new Thickness(10, 0, 10, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.FontFamily = BodyFontFamily; box.FontSize = 13.5; box.Foreground = TextBrush;
        box.Background = CardBrush; box.BorderBrush = BorderBrush; box.BorderThickness = new Thickness(1);
        box.CaretBrush = AccentBrush;

        // Same structure as ApplyTextBoxTemplate with a fixed corner radius of 8; the PasswordBox
        // also needs PART_ContentHost for its input area.
        ControlTemplate tmpl = new ControlTemplate(typeof(PasswordBox));

        FrameworkElementFactory bdFactory = new FrameworkElementFactory(typeof(Border));
        bdFactory.Name = "PwdBd";
        bdFactory.SetValue(Border.BackgroundProperty,
            new TemplateBindingExtension(Control.BackgroundProperty));
        bdFactory.SetValue(Border.BorderBrushProperty,
            new TemplateBindingExtension(Control.BorderBrushProperty));
        bdFactory.SetValue(Border.BorderThicknessProperty,
            new TemplateBindingExtension(Control.BorderThicknessProperty));
        bdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bdFactory.SetValue(RenderOptions.ClearTypeHintProperty, ClearTypeHint.Enabled);

        FrameworkElementFactory scrollFactory = new FrameworkElementFactory(typeof(ScrollViewer));
        scrollFactory.Name = "PART_ContentHost";
        scrollFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        scrollFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bdFactory.AppendChild(scrollFactory);

        tmpl.VisualTree = bdFactory;

        // The only trigger is the focus border, so a disabled box keeps its normal look.
        Trigger focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "PwdBd"));
        tmpl.Triggers.Add(focusTrigger);

        box.Template = tmpl;
        return box;
    }

    // 목적: 라운드 드롭다운 ComboBox 템플릿을 완성한다.
    public static ComboBox CreateComboBox(double width = 200, double height = 36)
    {
        ComboBox combo = new ComboBox();
        // A NaN or non-positive width leaves Width unset, so the combo takes its size from layout.
        if (!double.IsNaN(width) && width > 0) combo.Width = width;
        combo.Height = height;
        combo.FontFamily = BodyFontFamily; combo.FontSize = 13; combo.Foreground = TextBrush;
        combo.Background = CardBrush; combo.BorderBrush = BorderBrush; combo.BorderThickness = new Thickness(1);
        combo.VerticalContentAlignment = VerticalAlignment.Center;
        combo.Cursor = System.Windows.Input.Cursors.Hand;

        // The item container style applies to every ComboBoxItem the combo generates, including
        // those for plain data items.
        Style cbiStyle = new Style(typeof(ComboBoxItem));
        cbiStyle.Setters.Add(new Setter(Control.FontFamilyProperty, BodyFontFamily));
        cbiStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13d));
        cbiStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        cbiStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
        cbiStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1)));
        cbiStyle.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));

        ControlTemplate itemTmpl = new ControlTemplate(typeof(ComboBoxItem));
        FrameworkElementFactory itemBd = new FrameworkElementFactory(typeof(Border));
        itemBd.Name = "ItemBd";
        itemBd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        itemBd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        itemBd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory itemCp = new FrameworkElementFactory(typeof(ContentPresenter));
        itemCp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        itemBd.AppendChild(itemCp);
        itemTmpl.VisualTree = itemBd;

        // The highlight follows both mouse hover and keyboard movement through the list.
        Trigger itemHighlight = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
        itemHighlight.Setters.Add(new Setter(Border.BackgroundProperty, HoverBrush, "ItemBd"));
        itemTmpl.Triggers.Add(itemHighlight);

        // ComboBoxItem derives from ListBoxItem, so this is the same IsSelected property; declared
        // after the highlight trigger, its background wins when an item is both selected and
        // highlighted.
        Trigger itemSelected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        itemSelected.Setters.Add(new Setter(Border.BackgroundProperty, SelectionBrush, "ItemBd"));
        // The Foreground and FontWeight setters name no target, so they apply to the item itself
        // and reach the ContentPresenter by inheritance.
        itemSelected.Setters.Add(new Setter(Control.ForegroundProperty, AccentBrush));
        itemSelected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        itemTmpl.Triggers.Add(itemSelected);

        cbiStyle.Setters.Add(new Setter(Control.TemplateProperty, itemTmpl));
        combo.ItemContainerStyle = cbiStyle;

        // The combo is a Grid of three layers in this order: a toggle button filling the cell, the
        // content site over it, and the popup.
        ControlTemplate tmpl = new ControlTemplate(typeof(ComboBox));
        FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));

        ControlTemplate toggleTmpl = new ControlTemplate(typeof(ToggleButton));
        FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
        bd.Name = "ComboBd";
        bd.SetValue(Border.BackgroundProperty, CardBrush);
        bd.SetValue(Border.BorderBrushProperty, BorderBrush);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetValue(RenderOptions.ClearTypeHintProperty, ClearTypeHint.Enabled);

        FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        arrow.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse(IconPaths.ChevronDownIcon));
        arrow.SetValue(System.Windows.Shapes.Path.StrokeProperty, HintTextBrush);
        arrow.SetValue(System.Windows.Shapes.Path.StrokeThicknessProperty, 1.5);
        arrow.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        arrow.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        arrow.SetValue(System.Windows.Shapes.Shape.StrokeLineJoinProperty, PenLineJoin.Round);
        arrow.SetValue(FrameworkElement.WidthProperty, 16d);
        arrow.SetValue(FrameworkElement.HeightProperty, 16d);
        arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        bd.AppendChild(arrow);
        toggleTmpl.VisualTree = bd;

        Trigger mouseOver = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        mouseOver.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "ComboBd"));
        toggleTmpl.Triggers.Add(mouseOver);

        Trigger dropDownOpen = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        dropDownOpen.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "ComboBd"));
        toggleTmpl.Triggers.Add(dropDownOpen);

        // The toggle covers the whole combo, so a click anywhere opens the list; it cannot take
        // focus, which stays with the combo.
        FrameworkElementFactory toggleFactory = new FrameworkElementFactory(typeof(ToggleButton));
        toggleFactory.Name = "ToggleButton";
        toggleFactory.SetValue(Control.TemplateProperty, toggleTmpl);
        toggleFactory.SetValue(UIElement.FocusableProperty, false);
        // ClickMode.Press opens the list on mouse down rather than mouse up.
        toggleFactory.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
        // The TwoWay binding keeps the toggle and IsDropDownOpen in step: a click writes the new
        // state to the combo, and closing the list elsewhere unchecks the toggle, which also
        // drives the accent border trigger.
        Binding isDropDownBind = new Binding("IsDropDownOpen");
        isDropDownBind.Mode = BindingMode.TwoWay;
        isDropDownBind.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
        toggleFactory.SetBinding(ToggleButton.IsCheckedProperty, isDropDownBind);

        FrameworkElementFactory contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentFactory.Name = "ContentSite";
        // It is not hit-testable, so clicks on the shown selection fall through to the toggle
        // beneath.
        contentFactory.SetValue(UIElement.IsHitTestVisibleProperty, false);
        contentFactory.SetValue(ContentPresenter.ContentProperty,
            new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
        contentFactory.SetValue(ContentPresenter.ContentTemplateProperty,
            new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
        contentFactory.SetValue(ContentPresenter.ContentStringFormatProperty,
            new TemplateBindingExtension(ComboBox.SelectionBoxItemStringFormatProperty));
        // The 30px right margin keeps text clear of the arrow, which takes 16px plus a 10px right
        // margin.
        contentFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 30, 0));
        contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);

        // IsOpen is bound one way, so only the combo's IsDropDownOpen opens or closes the popup.
        FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup));
        popup.Name = "Popup";
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        // AllowsTransparency lets the rounded corners show through and is needed for the Fade
        // animation to run.
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        popup.SetValue(UIElement.FocusableProperty, false);
        popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);
        popup.SetBinding(Popup.IsOpenProperty,
            new Binding("IsDropDownOpen") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });

        FrameworkElementFactory popupBdFactory = new FrameworkElementFactory(typeof(Border));
        popupBdFactory.Name = "DropDownBorder";
        popupBdFactory.SetValue(Border.BackgroundProperty, CardBrush);
        popupBdFactory.SetValue(Border.BorderBrushProperty, BorderBrush);
        popupBdFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        popupBdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        popupBdFactory.SetValue(Border.PaddingProperty, new Thickness(4));
        popupBdFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
        // MinWidth follows the combo's ActualWidth, so the list is never narrower than the box;
        // MaxHeight follows MaxDropDownHeight, and the ScrollViewer scrolls beyond it.
        popupBdFactory.SetBinding(FrameworkElement.MinWidthProperty,
            new Binding("ActualWidth") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        popupBdFactory.SetBinding(FrameworkElement.MaxHeightProperty,
            new Binding("MaxDropDownHeight") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        popupBdFactory.SetValue(TextElement.FontFamilyProperty, BodyFontFamily);
        popupBdFactory.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Ideal);
        popupBdFactory.SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType);
        popupBdFactory.SetValue(RenderOptions.ClearTypeHintProperty, ClearTypeHint.Enabled);

        FrameworkElementFactory scrollFactory = new FrameworkElementFactory(typeof(ScrollViewer));
        scrollFactory.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scrollFactory.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        // A StackPanel marked IsItemsHost receives the generated items directly, with no
        // ItemsPresenter.
        FrameworkElementFactory itemsPresenter = new FrameworkElementFactory(typeof(StackPanel));
        itemsPresenter.SetValue(Panel.IsItemsHostProperty, true);
        // Contained navigation stops the arrow keys at the first and last item instead of
        // wrapping.
        itemsPresenter.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Contained);
        scrollFactory.AppendChild(itemsPresenter);

        popupBdFactory.AppendChild(scrollFactory);

        popup.AppendChild(popupBdFactory);
        grid.AppendChild(toggleFactory);
        grid.AppendChild(contentFactory);
        grid.AppendChild(popup);

        tmpl.VisualTree = grid;

        // No target name is given, so the whole combo fades to 50% when disabled.
        Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        tmpl.Triggers.Add(disabledTrigger);

        combo.Template = tmpl;
        return combo;
    }

    // 목적: 공통 폰트·색상을 적용한 DatePicker 빌더.
    public static DatePicker CreateDatePicker(double width = 156, double height = 36)
    {
        // Only properties are set here; the DatePicker keeps its default template.
        return new DatePicker
        {
            Width = width,
            Height = height,
            FontFamily = BodyFontFamily,
            FontSize = 13,
            Foreground = TextBrush,
            Background = CardBrush,
            BorderBrush = BorderBrush,
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    // 목적: 테마형 Slider 빌더(템플릿은 최초 1회 파싱 후 재사용).
    public static Slider CreateSlider(double minimum, double maximum, double width = 220)
    {
        Slider slider = new Slider();
        slider.Minimum = minimum; slider.Maximum = maximum;
        // The height is fixed at 24, and the template centers a 6px bar and an 18px thumb inside
        // it.
        slider.Width = width; slider.Height = 24;
        slider.VerticalAlignment = VerticalAlignment.Center;
        slider.Cursor = System.Windows.Input.Cursors.Hand;

        // The template is parsed on the first call only; later sliders share the same instance.
        if (sliderTemplate == null)
        {
            // The colors in this XAML are fixed hex values equal to BorderBrush (track),
            // AccentBrush (fill and thumb ring) and AccentSoftBrush (thumb hover), so changing
            // those fields does not change the slider. PART_Track must keep its name for the
            // Slider to find its track. The repeat buttons run DecreaseLarge and IncreaseLarge, so
            // a click on the track moves the value by LargeChange; the decrease side draws the
            // blue fill from the start up to the thumb.
            sliderTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='{x:Type Slider}'>
    <Grid VerticalAlignment='Center'>
        <Border Height='6' CornerRadius='3' Background='#CFD6E0' VerticalAlignment='Center'/>
        <Track x:Name='PART_Track'>
            <Track.DecreaseRepeatButton>
                <RepeatButton Command='Slider.DecreaseLarge' Focusable='False'>
                    <RepeatButton.Template>
                        <ControlTemplate TargetType='{x:Type RepeatButton}'>
                            <Border Height='6' CornerRadius='3,0,0,3' Background='#1D4ED8' VerticalAlignment='Center'/>
                        </ControlTemplate>
                    </RepeatButton.Template>
                </RepeatButton>
            </Track.DecreaseRepeatButton>
            <Track.IncreaseRepeatButton>
                <RepeatButton Command='Slider.IncreaseLarge' Focusable='False'>
                    <RepeatButton.Template>
                        <ControlTemplate TargetType='{x:Type RepeatButton}'>
                            <Border Height='6' Background='Transparent' VerticalAlignment='Center'/>
                        </ControlTemplate>
                    </RepeatButton.Template>
                </RepeatButton>
            </Track.IncreaseRepeatButton>
            <Track.Thumb>
                <Thumb Focusable='False'>
                    <Thumb.Template>
                        <ControlTemplate TargetType='{x:Type Thumb}'>
                            <Border x:Name='ThumbCircle' Width='18' Height='18' CornerRadius='9'
                                    Background='#FFFFFF' BorderBrush='#1D4ED8' BorderThickness='2'/>
                            <ControlTemplate.Triggers>
                                <Trigger Property='IsMouseOver' Value='True'>
                                    <Setter TargetName='ThumbCircle' Property='Background' Value='#EFF4FF'/>
                                </Trigger>
                            </ControlTemplate.Triggers>
                        </ControlTemplate>
                    </Thumb.Template>
                </Thumb>
            </Track.Thumb>
        </Track>
    </Grid>
</ControlTemplate>");
        }

        slider.Template = sliderTemplate;
        return slider;
    }

    // 목적: 얇은 캡슐형 세로 스크롤바를 가진 ScrollViewer 빌더.
    public static ScrollViewer CreateScrollViewer()
    {
        ScrollViewer sv = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // Cached lazily like the slider template and shared by every viewer this method returns.
        if (scrollBarStyle == null)
        {
            // The style fixes Width at 8, and the track is reversed so values grow downward, which
            // suits the vertical bar; horizontal scrolling is disabled above. The page buttons are
            // invisible but still clickable, so clicking above or below the 5px thumb pages the
            // content.
            scrollBarStyle = (Style)System.Windows.Markup.XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type ScrollBar}'>
    <Setter Property='Width' Value='8'/>
    <Setter Property='MinWidth' Value='8'/>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='{x:Type ScrollBar}'>
                <Grid Background='Transparent' Width='8' Margin='2,2,0,2'>
                    <Track x:Name='PART_Track' IsDirectionReversed='True'>
                        <Track.DecreaseRepeatButton>
                            <RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0' Focusable='False'/>
                        </Track.DecreaseRepeatButton>
                        <Track.IncreaseRepeatButton>
                            <RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0' Focusable='False'/>
                        </Track.IncreaseRepeatButton>
                        <Track.Thumb>
                            <Thumb Focusable='False'>
                                <Thumb.Template>
                                    <ControlTemplate TargetType='{x:Type Thumb}'>
                                        <Border x:Name='SbThumb' Width='5' CornerRadius='2.5' Background='#CFD6E0'/>
                                        <ControlTemplate.Triggers>
                                            <Trigger Property='IsMouseOver' Value='True'>
                                                <Setter TargetName='SbThumb' Property='Background' Value='#9CA3AF'/>
                                            </Trigger>
                                        </ControlTemplate.Triggers>
                                    </ControlTemplate>
                                </Thumb.Template>
                            </Thumb>
                        </Track.Thumb>
                    </Track>
                </Grid>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>");
        }

        // Stored in this viewer's own resources under the ScrollBar type, so it styles only scroll
        // bars inside this viewer, including those of nested controls that do not set their own
        // style.
        sv.Resources[typeof(ScrollBar)] = scrollBarStyle;
        return sv;
    }

    // 목적: 흰색 라운드 카드 형태의 ContextMenu 빌더.
    public static ContextMenu CreateContextMenu()
    {
        ContextMenu menu = new ContextMenu();
        menu.FontFamily = BodyFontFamily; menu.FontSize = 13; menu.Foreground = TextBrush;
        // The text settings are set directly on the menu, and the MenuItem style below repeats the
        // font and color for each item.
        TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(menu, TextRenderingMode.ClearType);
        RenderOptions.SetClearTypeHint(menu, ClearTypeHint.Enabled);

        // ── ContextMenu 컨테이너 ControlTemplate → 흰색 카드(라운드·1px 테두리) ──
        ControlTemplate menuTmpl = new ControlTemplate(typeof(ContextMenu));

        // A white card with 4px padding around the item host.
        FrameworkElementFactory menuBdFactory = new FrameworkElementFactory(typeof(Border));
        menuBdFactory.SetValue(Border.BackgroundProperty, CardBrush);
        menuBdFactory.SetValue(Border.BorderBrushProperty, BorderBrush);
        menuBdFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        menuBdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        menuBdFactory.SetValue(Border.PaddingProperty, new Thickness(4));
        menuBdFactory.SetValue(RenderOptions.ClearTypeHintProperty, ClearTypeHint.Enabled);

        FrameworkElementFactory panelFactory = new FrameworkElementFactory(typeof(StackPanel));
        panelFactory.SetValue(Panel.IsItemsHostProperty, true);
        // Cycle navigation wraps the arrow keys from the last item to the first and back.
        panelFactory.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Cycle);

        menuBdFactory.AppendChild(panelFactory);
        menuTmpl.VisualTree = menuBdFactory;
        menu.Template = menuTmpl;

        // MenuItem Style (Setters 방식으로 템플릿 속성 지정)
        Style itemStyle = new Style(typeof(MenuItem));
        itemStyle.Setters.Add(new Setter(Control.FontFamilyProperty, BodyFontFamily));
        itemStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13d));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        itemStyle.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));

        ControlTemplate itemTmpl = new ControlTemplate(typeof(MenuItem));

        // Each item's MiBd border is the target for the hover and disabled triggers, with 10px
        // padding on the left and 12px on the right.
        FrameworkElementFactory miBdFactory = new FrameworkElementFactory(typeof(Border));
        miBdFactory.Name = "MiBd";
        miBdFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        miBdFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        miBdFactory.SetValue(Border.PaddingProperty, new Thickness(10, 6, 12, 6));

        // 템플릿의 Grid에는 ColumnDefinition을 자식으로 붙일 수 없으므로 20px 체크 열은 머리글의 왼쪽 여백으로 둔다.
        FrameworkElementFactory gridFactory = new FrameworkElementFactory(typeof(Grid));

        // 체크 마크
        FrameworkElementFactory chkFactory = new FrameworkElementFactory(typeof(Path));
        chkFactory.Name = "MiChk";
        chkFactory.SetValue(Path.DataProperty,
            Geometry.Parse(IconPaths.CheckIcon));
        chkFactory.SetValue(Shape.StrokeProperty, AccentBrush);
        chkFactory.SetValue(Shape.StrokeThicknessProperty, 1.7);
        chkFactory.SetValue(Shape.StretchProperty, Stretch.Uniform);
        chkFactory.SetValue(FrameworkElement.WidthProperty, 12.0);
        chkFactory.SetValue(FrameworkElement.HeightProperty, 12.0);
        chkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        chkFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        chkFactory.SetValue(Grid.ColumnProperty, 0);

        FrameworkElementFactory headerFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        headerFactory.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        // With RecognizesAccessKey off, underscores in headers are shown as text instead of being
        // treated as access-key markers.
        headerFactory.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
        headerFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The 20px left margin leaves room for the 12px check mark drawn in the same Grid cell.
        headerFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(20, 0, 0, 0));

        gridFactory.AppendChild(chkFactory);
        gridFactory.AppendChild(headerFactory);

        miBdFactory.AppendChild(gridFactory);
        itemTmpl.VisualTree = miBdFactory;

        // Trigger 1: IsHighlighted
        Trigger highlightTrigger = new Trigger { Property = MenuItem.IsHighlightedProperty, Value = true };
        highlightTrigger.Setters.Add(new Setter(Border.BackgroundProperty, HoverBrush, "MiBd"));
        itemTmpl.Triggers.Add(highlightTrigger);

        // Trigger 2: IsChecked
        Trigger checkedTrigger = new Trigger { Property = MenuItem.IsCheckedProperty, Value = true };
        // The mark depends only on IsChecked; IsCheckable is not looked at here.
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "MiChk"));
        itemTmpl.Triggers.Add(checkedTrigger);

        // Trigger 3: IsEnabled false
        Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "MiBd"));
        itemTmpl.Triggers.Add(disabledTrigger);

        itemStyle.Setters.Add(new Setter(Control.TemplateProperty, itemTmpl));

        // An implicit style keyed by MenuItem in the menu's resources, so items added to this menu
        // pick it up unless they set their own Style.
        menu.Resources[typeof(MenuItem)] = itemStyle;
        return menu;
    }

    // 목적: 메뉴용 1px 구분선 빌더.
    public static Separator CreateSeparator()
    {
        Separator sep = new Separator();
        ControlTemplate tmpl = new ControlTemplate(typeof(Separator));
        // A 1px line with 6px side margins and 4px vertical margins; the template ignores the
        // Separator's own brush and size properties.
        FrameworkElementFactory lineFactory = new FrameworkElementFactory(typeof(Border));
        lineFactory.SetValue(FrameworkElement.HeightProperty, 1.0);
        lineFactory.SetValue(Border.BackgroundProperty, DividerBrush);
        lineFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 4, 6, 4));
        tmpl.VisualTree = lineFactory;
        sep.Template = tmpl;
        return sep;
    }

    // 목적: 섹션 제목 TextBlock 빌더.
    public static TextBlock CreateHeading(string text)
    {
        // The 12px bottom margin spaces the heading from the content below it.
        return new TextBlock
        {
            Text = text,
            FontFamily = BodyFontFamily, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            Margin = new Thickness(0, 0, 0, 12)
        };
    }

    // 목적: 섹션 사이 가로 구분선.
    public static Border CreateDivider(double top = 12, double bottom = 12)
    {
        // The margins default to 12 above and 12 below.
        return new Border
        {
            Height = 1,
            Background = DividerBrush,
            Margin = new Thickness(0, top, 0, bottom)
        };
    }

    // 목적: 제목·설명(왼쪽)과 컨트롤(오른쪽)로 구성된 설정 행 컨테이너.
    public static Border CreateSettingRow(string title, string description, UIElement control, bool showDivider = true)
    {
        Border row = new Border();
        row.Padding = new Thickness(20, 14, 20, 14);

        // With the divider, the row draws only a 1px bottom line; without it, the row has no
        // border at all.
        if (showDivider)
        {
            row.BorderBrush = DividerBrush;
            row.BorderThickness = new Thickness(0, 0, 0, 1);
        }

        Grid grid = new Grid();
        // The text takes the remaining width (star) and the control only what it needs (Auto), so
        // long titles wrap rather than push the control out.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 왼쪽 텍스트 영역
        StackPanel txtArea = new StackPanel();
        txtArea.VerticalAlignment = VerticalAlignment.Center;
        txtArea.Margin = new Thickness(0, 0, 16, 0);

        // 제목
        TextBlock titleBlock = new TextBlock();
        titleBlock.Text = title;
        titleBlock.FontFamily = BodyFontFamily;
        titleBlock.FontSize = 13.5;
        titleBlock.FontWeight = FontWeights.Normal;
        titleBlock.Foreground = TextBrush;
        titleBlock.TextWrapping = TextWrapping.Wrap;
        txtArea.Children.Add(titleBlock);

        // 설명 (있을 때만 출력)
        if (!string.IsNullOrEmpty(description))
        {
            // Built only for a non-empty description; otherwise the title alone is centered beside
            // the control.
            TextBlock desc = new TextBlock();
            desc.Text = description;
            desc.FontFamily = BodyFontFamily;
            desc.FontSize = 12;
            desc.Foreground = HintTextBrush;
            desc.Margin = new Thickness(0, 4, 0, 0);
            desc.TextWrapping = TextWrapping.Wrap;
            txtArea.Children.Add(desc);
        }

        Grid.SetColumn(txtArea, 0);
        grid.Children.Add(txtArea);

        // 오른쪽 컨트롤 (CheckBox, Slider 등)
        if (control != null)
        {
            // The control's VerticalAlignment is overwritten with Center; a control that is not a
            // FrameworkElement keeps its own.
            FrameworkElement fe = control as FrameworkElement;
            if (fe != null)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            // The control becomes a child of this grid, so it must not already have a parent, or
            // WPF throws when it is added.
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }

        row.Child = grid;
        return row;
    }

    // 목적: 요소를 아래에서 살짝 올라오며 나타나게 하는 페이드인 애니메이션.
    public static void PlayFadeIn(UIElement element)
    {
        if (element == null) return;

        // The element starts 4px lower and invisible; any RenderTransform it already had is
        // replaced here.
        element.RenderTransform = new TranslateTransform { Y = 4 };
        element.Opacity = 0;

        CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        Duration dur = new Duration(TimeSpan.FromMilliseconds(140));

        // Both animations last 140 ms with ease-out, so the movement slows toward the end.
        DoubleAnimation fadeIn = new DoubleAnimation(0, 1, dur) { EasingFunction = ease };
        DoubleAnimation slideUp = new DoubleAnimation(4, 0, dur) { EasingFunction = ease };

        TranslateTransform transform = (TranslateTransform)element.RenderTransform;
        // Only the fade's Completed does the cleanup, which works because both animations share
        // one duration. Clearing with null lets local values apply again: Opacity is set to 1 and
        // the transform is removed, so the element ends with no RenderTransform at all.
        fadeIn.Completed += delegate
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            element.RenderTransform = null;
        };

        element.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        transform.BeginAnimation(TranslateTransform.YProperty, slideUp);
    }

    // 목적: TextBox 정수 값을 범위로 제한해 읽고, 실패 시 기본값을 반환한다.
    public static int ReadIntOrDefault(TextBox textBox, int min, int max, int fallback)
    {
        if (textBox == null) return fallback;
        int value;
        // The text is trimmed before parsing; null text, letters or values beyond the int range
        // all fail TryParse and return fallback, which is not clamped.
        if (!int.TryParse((textBox.Text ?? string.Empty).Trim(), out value)) return fallback;
        // Clamping: with min 1 and max 10, " 12 " gives 10 and "0" gives 1. If min exceeds max,
        // the min check runs first, so small values return min and large ones return max.
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    // 목적: 창이 작업 영역 경계 근처에 있으면 경계에 밀착시킨다.
    // 업무: 창 핸들이 있으면 네이티브 경로로 처리하고, 없으면 WPF 좌표로 스냅한다.
    public static void SnapToWorkArea(Window window, double snapDistance = 14)
    {
        // Only windows in the normal state move; maximized or minimized ones are left alone.
        if (window == null || window.WindowState != WindowState.Normal) return;

        PresentationSource ps = PresentationSource.FromVisual(window);
        HwndSource hwndSource = ps as HwndSource;
        // With a live handle, the native path does the snapping and the WPF code below is skipped.
        if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
        {
            NativeMethods.SnapWindowToWorkArea(hwndSource.Handle, snapDistance);
            return;
        }

        Rect workArea = SystemParameters.WorkArea;
        // An unmeasured window (ActualWidth 0) uses Width, which may be NaN; the comparisons then
        // fail and the right or bottom edge is not snapped.
        double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

        // X 축 스냅
        if (Math.Abs(window.Left - workArea.Left) <= snapDistance)
        {
            // The left edge is tested first, so a window near both edges snaps left. Example: work
            // area left 0, window at 10 and distance 14 gives Left 0.
            window.Left = workArea.Left;
        }
        else if (Math.Abs((window.Left + width) - workArea.Right) <= snapDistance)
        {
            // Right edge example: work right 1920, window left 1500 and width 410 put the right
            // edge at 1910, 10 away, so Left becomes 1510.
            window.Left = workArea.Right - width;
        }

        // Y 축 스냅
        if (Math.Abs(window.Top - workArea.Top) <= snapDistance)
        {
            // The vertical axis follows the same rule, top before bottom.
            window.Top = workArea.Top;
        }
        else if (Math.Abs((window.Top + height) - workArea.Bottom) <= snapDistance)
        {
            window.Top = workArea.Bottom - height;
        }
    }

    // 목적: 창이 화면 안에 보이는 위치인지 판정한다.
    public static bool IsWindowOnScreen(Window window)
    {
        if (window == null) return false;

        PresentationSource ps = PresentationSource.FromVisual(window);
        HwndSource hwndSource = ps as HwndSource;
        int left;
        int top;
        int right;
        int bottom;
        // With a handle and a readable physical rectangle, the answer comes entirely from
        // NativeMethods.IsOnAnyScreen.
        if (hwndSource != null && hwndSource.Handle != IntPtr.Zero && NativeMethods.TryGetPhysicalWindowRect(hwndSource.Handle, out left, out top, out right, out bottom))
        {
            return NativeMethods.IsOnAnyScreen(left, top, right, bottom);
        }

        // Without that, the position must first pass AppSettings.IsValidPosition.
        if (!AppSettings.IsValidPosition(window.Left, window.Top)) return false;

        // Unmeasured windows without a usable Width or Height are treated as 220×96.
        double width = window.ActualWidth > 0 ? window.ActualWidth : (!double.IsNaN(window.Width) && window.Width > 0 ? window.Width : 220);
        double height = window.ActualHeight > 0 ? window.ActualHeight : (!double.IsNaN(window.Height) && window.Height > 0 ? window.Height : 96);

        Rect workArea = SystemParameters.WorkArea;
        // Fitting inside the primary work area settles it as on screen.
        if (workArea.Width > 0 && workArea.Height > 0 &&
            AppSettings.FitsInWorkArea(window.Left, window.Top, width, height, workArea.Left, workArea.Top, workArea.Right, workArea.Bottom))
        {
            return true;
        }

        double virtualLeft = SystemParameters.VirtualScreenLeft;
        double virtualTop = SystemParameters.VirtualScreenTop;
        double virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
        double virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;

        // Otherwise the window must fit the virtual screen spanning all monitors; if the virtual
        // screen is empty, this check is skipped.
        if (virtualRight > virtualLeft && virtualBottom > virtualTop &&
            !AppSettings.FitsInWorkArea(window.Left, window.Top, width, height, virtualLeft, virtualTop, virtualRight, virtualBottom))
        {
            return false;
        }

        // Reached when the window fits the virtual screen, which returns true, or when the virtual
        // screen is empty, which returns false.
        return virtualRight > virtualLeft && virtualBottom > virtualTop;
    }

    // 목적: 창이 화면 밖이면 작업 영역 중앙(또는 우측 상단)으로 옮긴다.
    // 업무: 창 핸들이 있으면 물리 좌표로 이동하고, 없으면 WPF 좌표로 배치한다.
    public static bool CenterWindow(Window window, bool centered = true)
    {
        if (window == null) return false;
        // A window already on screen is not moved and false is returned; true means the window was
        // repositioned.
        if (IsWindowOnScreen(window)) return false;

        double width = window.ActualWidth > 0 ? window.ActualWidth : (!double.IsNaN(window.Width) && window.Width > 0 ? window.Width : 220);
        double height = window.ActualHeight > 0 ? window.ActualHeight : (!double.IsNaN(window.Height) && window.Height > 0 ? window.Height : 96);
        Rect workArea = SystemParameters.WorkArea;

        PresentationSource ps = PresentationSource.FromVisual(window);
        HwndSource hwndSource = ps as HwndSource;
        if (hwndSource != null && hwndSource.Handle != IntPtr.Zero)
        {
            LayoutInfo workCoords;
            // With a handle, placement uses the physical work rectangle returned by
            // NativeMethods.TryGetCachedMonitor.
            if (NativeMethods.TryGetCachedMonitor(out workCoords))
            {
                int workWidth = workCoords.WorkRight - workCoords.WorkLeft;
                int workHeight = workCoords.WorkBottom - workCoords.WorkTop;
                // The scale is the physical work size over the WPF work size, for example 2880 /
                // 1920 = 1.5.
                double scaleX = workArea.Width > 0 ? workWidth / workArea.Width : 1.0;
                double scaleY = workArea.Height > 0 ? workHeight / workArea.Height : 1.0;
                // A ratio of 0.25 or less, or above 6, is reset to 1.
                if (scaleX <= 0.25 || scaleX > 6.0) scaleX = 1.0;
                if (scaleY <= 0.25 || scaleY > 6.0) scaleY = 1.0;

                // The size is converted to pixels with floors of 80×48; the margin is 24 scaled
                // and at least 16, which is 36 at a scale of 1.5.
                int pixelWidth = Math.Max(80, (int)Math.Round(width * scaleX));
                int pixelHeight = Math.Max(48, (int)Math.Round(height * scaleY));
                int pixelMargin = Math.Max(16, (int)Math.Round(24.0 * scaleX));
                int left;
                int top;
                if (centered)
                {
                    // Integer division centers the window, and a window larger than the work area
                    // is pinned to its left or top. Example: work left 0 and width 2880, window
                    // 400 DIPs becomes 600px, so left is 1140.
                    left = Math.Max(workCoords.WorkLeft, workCoords.WorkLeft + ((workWidth - pixelWidth) / 2));
                    top = Math.Max(workCoords.WorkTop, workCoords.WorkTop + ((workHeight - pixelHeight) / 2));
                }
                else
                {
                    // Top-right placement: the right edge minus width and margin, never left of
                    // the work area, and one margin below the top.
                    left = Math.Max(workCoords.WorkLeft, workCoords.WorkRight - pixelWidth - pixelMargin);
                    top = workCoords.WorkTop + pixelMargin;
                }

                if (NativeMethods.MoveWindowTo(hwndSource.Handle, left, top))
                {
                    // After a successful move, WPF Left and Top are rewritten from pixels only
                    // when the current values fail AppSettings.IsValidPosition; a failed move
                    // falls through to the WPF path below.
                    if (!AppSettings.IsValidPosition(window.Left, window.Top) && workArea.Width > 0 && workArea.Height > 0)
                    {
                        window.Left = Math.Round(left / scaleX);
                        window.Top = Math.Round(top / scaleY);
                    }
                    return true;
                }
            }
        }

        // With no usable work area, the window goes to 80,80.
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            window.Left = 80;
            window.Top = 80;
            return true;
        }

        if (centered)
        {
            // The same placement in WPF units, rounded, with a 24 DIP margin for the top-right
            // case.
            window.Left = Math.Max(workArea.Left, Math.Round(workArea.Left + ((workArea.Width - width) / 2.0)));
            window.Top = Math.Max(workArea.Top, Math.Round(workArea.Top + ((workArea.Height - height) / 2.0)));
        }
        else
        {
            window.Left = Math.Max(workArea.Left, Math.Round(workArea.Right - width - 24));
            window.Top = Math.Round(workArea.Top + 24);
        }

        return true;
    }

    // 목적: 파란 원 위에 흰색 시계형 선을 그린 앱 아이콘을 생성한다.
    public static System.Drawing.Icon CreateAppIcon(int size = 32)
    {
        // The bitmap and Graphics are disposed on the way out; only the cloned icon leaves this
        // method.
        using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(size, size))
        {
            using (Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Clearing to transparent keeps the corners outside the circle see-through.
                g.Clear(System.Drawing.Color.Transparent);

                // 원형 배경
                float margin = size * 0.06f;
                // The circle is inset 6% on each side: at size 32 the margin is 1.92, so the
                // circle is about 28.2px across.
                System.Drawing.RectangleF circle = new System.Drawing.RectangleF(margin, margin, size - margin * 2, size - margin * 2);
                using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0x1D, 0x4E, 0xD8)))
                    g.FillEllipse(fill, circle);

                // 흰색 원호와 세로선
                float sw = Math.Max(2f, size * 0.10f);
                // The pen width is 10% of size and at least 2 (3.2 at size 32); the arc sits inset
                // 24% on each side.
                float inset = size * 0.24f;
                System.Drawing.RectangleF clock = new System.Drawing.RectangleF(inset, inset, size - inset * 2, size - inset * 2);
                using (System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.White, sw))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // GDI+ angles run clockwise from the positive x-axis, so an arc starting at
                    // -52° and sweeping 284° ends at 232°, leaving a 76° gap centered on 270°,
                    // straight up.
                    g.DrawArc(pen, clock, -52f, 284f);
                    // The vertical stroke at the center runs from 19% to 48% of the height,
                    // passing through the gap at the top of the arc.
                    g.DrawLine(pen, size * 0.5f, size * 0.19f, size * 0.5f, size * 0.48f);
                }
            }

            IntPtr handle = IntPtr.Zero;
            try
            {
                // GetHicon creates an unmanaged icon handle that has to be destroyed separately.
                handle = bmp.GetHicon();
                using (System.Drawing.Icon temp = System.Drawing.Icon.FromHandle(handle))
                {
                    // Icon.FromHandle does not take ownership of the handle, so a clone is
                    // returned and the handle is released in finally.
                    return (System.Drawing.Icon)temp.Clone();
                }
            }
            finally
            {
                // Runs whether or not GetHicon or Clone throws, so the handle does not outlive
                // this call.
                DestroyIconHandle(handle);
            }
        }
    }

    // 목적: 앱 아이콘을 WPF ImageSource로 변환한다.
    public static ImageSource CreateAppIconSource()
    {
        using (System.Drawing.Icon baseIcon = CreateAppIcon(48))
        {
            // Built from a 48px icon and frozen so the image can be shared across threads; the
            // icon is disposed once the conversion is done.
            ImageSource source = Imaging.CreateBitmapSourceFromHIcon(baseIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
    }

    private static void DestroyIconHandle(IntPtr iconHandle)
    {
        // The zero check covers the case where GetHicon threw before a handle was assigned.
        if (iconHandle != IntPtr.Zero) DestroyIcon(iconHandle);
    }

    /// <summary>
    /// The user32 DestroyIcon call releases an icon handle; DestroyIconHandle ignores its return
    /// value.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr iconHandle);

    // 목적: 16×16 라인형 아이콘 path 데이터 모음.
    public static class IconPaths
    {
        /// <summary>
        /// Each constant is path markup in a 16×16 coordinate space for Geometry.Parse; CheckIcon
        /// and ChevronDownIcon are used by the templates above. In the circle paths the arc ends at
        /// 7.99 rather than 8, so that its end point differs from its start point.
        /// </summary>
        public const string ClockIcon = "M 8,1.5 A 6.5,6.5 0 1 1 7.99,1.5 Z M 8,4.2 L 8,8 L 10.6,9.6";
        public const string ListIcon = "M 3,4 L 13,4 M 3,8 L 13,8 M 3,12 L 13,12";
        public const string BarChartIcon = "M 2.5,12.5 L 2.5,8.5 M 6.2,12.5 L 6.2,4.5 M 9.8,12.5 L 9.8,6.8 M 13.5,12.5 L 13.5,3";
        public const string SlidersIcon = "M 2.5,4.5 L 13.5,4.5 M 5.5,2.7 L 5.5,6.3 M 2.5,11.5 L 13.5,11.5 M 10.5,9.7 L 10.5,13.3";
        public const string MonitorIcon = "M 2,3.2 L 14,3.2 L 14,10.8 L 2,10.8 Z M 5.5,13.2 L 10.5,13.2 M 8,10.8 L 8,13.2";
        public const string LockIcon = "M 4,7.2 L 12,7.2 L 12,13.5 L 4,13.5 Z M 5.5,7.2 L 5.5,5 A 2.5,2.5 0 0 1 10.5,5 L 10.5,7.2";
        public const string UnlockIcon = "M 4,7.2 L 12,7.2 L 12,13.5 L 4,13.5 Z M 5.5,7.2 L 5.5,4.8 A 2.5,2.5 0 0 1 10.3,4";
        public const string TrashIcon = "M 3,4.2 L 13,4.2 M 6,4.2 L 6,2.6 L 10,2.6 L 10,4.2 M 4.4,4.2 L 5,13.4 L 11,13.4 L 11.6,4.2";
        public const string ChevronDownIcon = "M 4.2,6.2 L 8,10 L 11.8,6.2";
        public const string CheckIcon = "M 3.2,8.4 L 6.5,11.6 L 12.8,4.6";
        public const string FolderIcon = "M 2,4.2 L 6.2,4.2 L 7.6,5.8 L 14,5.8 L 14,12.8 L 2,12.8 Z";
        public const string PlayIcon = "M 5,3.2 L 12.6,8 L 5,12.8 Z";
        public const string RepeatIcon = "M 3,5.5 L 12.5,5.5 M 10,3 L 12.8,5.5 L 10,8 M 13,10.5 L 3.5,10.5 M 6,8 L 3.2,10.5 L 6,13";
        public const string PlusIcon = "M 8,3 L 8,13 M 3,8 L 13,8";
        public const string GlobeIcon = "M 8,1.8 A 6.2,6.2 0 1 1 7.99,1.8 Z M 2,8 L 14,8 M 8,1.8 C 9.8,3.6 10.6,5.8 10.6,8 C 10.6,10.2 9.8,12.4 8,14.2 C 6.2,12.4 5.4,10.2 5.4,8 C 5.4,5.8 6.2,3.6 8,1.8 Z";
        public const string HeartIcon = "M 8,13.4 L 3.1,8.6 A 3.1,3.1 0 0 1 7.5,4.2 L 8,4.8 L 8.5,4.2 A 3.1,3.1 0 0 1 12.9,8.6 Z";
        public const string ExternalLinkIcon = "M 6.5,3.5 L 3.5,3.5 L 3.5,12.5 L 12.5,12.5 L 12.5,9.5 M 9,3.5 L 12.5,3.5 L 12.5,7 M 7.2,8.8 L 12.5,3.5";
        public const string MinusIcon = "M 3,8 L 13,8";
        public const string SquareIcon = "M 3.5,3.5 L 12.5,3.5 L 12.5,12.5 L 3.5,12.5 Z";
        public const string CloseIcon = "M 3.5,3.5 L 12.5,12.5 M 12.5,3.5 L 3.5,12.5";
    }
}
