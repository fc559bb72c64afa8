/*
 * Draws a string in which every digit 0–9 takes the same fixed-width cell, sized from the glyph
 * "8", while any other character keeps its natural width. Because of this, columns of changing
 * numbers stay aligned. MeasureOverride and OnRender compute that cell width the same way, so the
 * drawn text fills exactly the measured size. Property setters invalidate measure and/or render
 * only when a value really changes. Text rendering options are reapplied at construction, on font
 * size or grayscale changes, and on DPI changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

public class FixedDigitTextBlock : FrameworkElement
{
    private string _text = string.Empty;
    private FontFamily _fontFamily = ControlFactory.NumericFontFamily;
    private double _fontSize = 20.0;
    private FontWeight _fontWeight = FontWeights.SemiBold;
    private Brush _foreground = ControlFactory.TextBrush;
    private bool _grayscaleText = false;

    public FixedDigitTextBlock()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        ApplyTextRenderingOptions();
    }

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as empty, so the measure and render loops never see null.
            string next = value ?? string.Empty;
            if (_text != next)
            {
                _text = next;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }
    }

    public FontFamily FontFamily
    {
        get => _fontFamily;
        set
        {
            // Assigning null restores the default numeric font instead of leaving the element
            // without a family.
            FontFamily next = value ?? ControlFactory.NumericFontFamily;
            if (_fontFamily != next)
            {
                _fontFamily = next;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }
    }

    public double FontSize
    {
        get => _fontSize;
        set
        {
            // Sizes below 10 are raised to 10 (setting 8 stores 10). The 0.01 tolerance stops
            // near-identical doubles from forcing a relayout.
            double next = Math.Max(10.0, value);
            if (Math.Abs(_fontSize - next) > 0.01)
            {
                _fontSize = next;
                ApplyTextRenderingOptions();
                InvalidateMeasure();
                InvalidateVisual();
            }
        }
    }

    public FontWeight FontWeight
    {
        get => _fontWeight;
        set
        {
            if (_fontWeight != value)
            {
                _fontWeight = value;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }
    }

    public Brush Foreground
    {
        get => _foreground;
        set
        {
            Brush next = value ?? ControlFactory.TextBrush;
            if (_foreground != next)
            {
                _foreground = next;
                // A brush change never alters glyph size, so only a repaint is requested, not a
                // new measure.
                InvalidateVisual();
            }
        }
    }

    public bool GrayscaleText
    {
        get => _grayscaleText;
        set
        {
            if (_grayscaleText != value)
            {
                // Grayscale only switches the rendering mode between Grayscale and ClearType, so
                // layout is untouched.
                _grayscaleText = value;
                ApplyTextRenderingOptions();
                InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// Falls back to 1.0 when GetDpi throws or reports a non-positive scale, so FormattedText
    /// always gets a usable pixelsPerDip.
    /// </summary>
    private double GetPixelsPerDip()
    {
        try
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            return dpi.PixelsPerDip > 0.0 ? dpi.PixelsPerDip : 1.0;
        }
        catch
        {
        }

        return 1.0;
    }

    private TextFormattingMode ResolveTextFormattingMode(double pixelsPerDip)
    {
        return TextFormattingMode.Ideal;
    }

    private void ApplyTextRenderingOptions()
    {
        double pixelsPerDip = GetPixelsPerDip();
        TextFormattingMode formattingMode = ResolveTextFormattingMode(pixelsPerDip);

        TextOptions.SetTextFormattingMode(this, formattingMode);
        TextOptions.SetTextRenderingMode(this, _grayscaleText ? TextRenderingMode.Grayscale : TextRenderingMode.ClearType);
    }

    /// <summary>
    /// FormattedText widths depend on pixelsPerDip, so a DPI change must re-measure as well as
    /// repaint.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ApplyTextRenderingOptions();
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Each call builds a fresh FormattedText from the current font size, foreground and DPI, with
    /// nothing cached between calls.
    /// </summary>
    private FormattedText BuildFormattedText(string glyph, Typeface typeface)
    {
        double pixelsPerDip = GetPixelsPerDip();
        TextFormattingMode formattingMode = ResolveTextFormattingMode(pixelsPerDip);
        return new FormattedText(
            glyph,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            _fontSize,
            _foreground,
            null,
            formattingMode,
            pixelsPerDip);
    }

    /// <summary>
    /// availableSize is ignored. Width is the sum of the cells and height is the "8" height, raised
    /// to the tallest non-digit glyph.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var typeface = new Typeface(_fontFamily, FontStyles.Normal, _fontWeight, FontStretches.Normal);
        var digitRef = BuildFormattedText("8", typeface);

        double digitWidth = Math.Ceiling(digitRef.WidthIncludingTrailingWhitespace) + 0.5;
        double lineHeight = Math.Ceiling(digitRef.Height);

        // Empty text still reports the line height, so the element keeps its row height while
        // blank.
        if (string.IsNullOrEmpty(_text))
        {
            return new Size(0d, lineHeight);
        }

        double totalWidth = 0.0;
        for (int i = 0; i < _text.Length; i++)
        {
            char ch = _text[i];
            if (ch >= '0' && ch <= '9')
            {
                totalWidth += digitWidth;
                continue;
            }

            var formatted = BuildFormattedText(ch.ToString(), typeface);
            totalWidth += formatted.WidthIncludingTrailingWhitespace;
            if (formatted.Height > lineHeight)
            {
                lineHeight = Math.Ceiling(formatted.Height);
            }
        }

        return new Size(Math.Ceiling(totalWidth), lineHeight);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (string.IsNullOrEmpty(_text))
        {
            return;
        }

        var typeface = new Typeface(_fontFamily, FontStyles.Normal, _fontWeight, FontStretches.Normal);
        // This must match the cell formula in MeasureOverride, or drawn digits would overrun or
        // underfill the measured width.
        var digitRef = BuildFormattedText("8", typeface);
        double digitWidth = Math.Ceiling(digitRef.WidthIncludingTrailingWhitespace) + 0.5;

        double x = 0.0;
        for (int i = 0; i < _text.Length; i++)
        {
            char ch = _text[i];
            var formatted = BuildFormattedText(ch.ToString(), typeface);
            if (ch >= '0' && ch <= '9')
            {
                // Centres the digit within its cell. A 9.8-wide glyph in a 12.5 cell is shifted
                // right by (12.5−9.8)/2 = 1.35.
                double glyphOffset = (digitWidth - formatted.WidthIncludingTrailingWhitespace) * 0.5;
                dc.DrawText(formatted, new Point(x + glyphOffset, 0.0));
                x += digitWidth;
            }
            else
            {
                // Non-digits advance by their own width, exactly as summed in MeasureOverride.
                dc.DrawText(formatted, new Point(x, 0.0));
                x += formatted.WidthIncludingTrailingWhitespace;
            }
        }
    }
}
