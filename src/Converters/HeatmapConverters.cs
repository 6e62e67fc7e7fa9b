/*
 * Turns heatmap cell values into brushes, and list indexes into step labels and visibility. Both
 * heatmap converters expect four bound values in order: the cell value, the range minimum, the
 * range maximum and a heatmap on/off flag. TryCreateColor turns the cell's place in that range
 * into a colour. The foreground converter reuses that colour to choose black or white text.
 * Missing, non-numeric or flat-range input gives a transparent background and the theme's text
 * brush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace FuelMapTuner.Converters;

public sealed class HeatmapValueToBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 4) return Brushes.Transparent;

        // Only a boxed true turns tinting on; null, an unset binding or false leave the cell
        // untinted.
        if (values[3] is not bool heatmap || !heatmap) return Brushes.Transparent;

        if (!TryGetDouble(values[0], out var value)) return Brushes.Transparent;
        if (!TryGetDouble(values[1], out var min)) return Brushes.Transparent;
        if (!TryGetDouble(values[2], out var max)) return Brushes.Transparent;

        var range = max - min;
        // A near-zero span returns early, before a brush is built; TryCreateColor repeats the
        // check for callers that use it directly.
        if (Math.Abs(range) < 1e-12) return Brushes.Transparent;

        if (!TryCreateColor(value, min, max, out var color)) return Brushes.Transparent;
        var scb = new SolidColorBrush(color);
        // Each call builds a new brush; freezing it makes it read-only and cheaper for the
        // rendering system to use.
        scb.Freeze();
        return scb;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static bool TryGetDouble(object o, out double v)
    {
        v = 0.0;
        if (o == null) return false;

        switch (o)
        {
            case double d:
                v = d;
                return true;
            case float f:
                v = f;
                return true;
            case int i:
                v = i;
                return true;
            case long l:
                v = l;
                return true;
            case decimal dec:
                v = (double)dec;
                return true;
            default:
                // Other types go through their text, parsed with the invariant culture, so "12.5"
                // parses; on failure v is 0 and the result is false.
                return double.TryParse(o.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }

    // Fully saturated, full-brightness HSV ramp: the value's position between min and max
    // sweeps the hue from 0° to 240°. A flat range or a NaN/infinite position gives no colour.
    public static bool TryCreateColor(double value, double min, double max, out Color color)
    {
        color = Colors.Transparent;

        var range = max - min;
        if (Math.Abs(range) < 1e-12) return false;

        // Example: min 10, max 20, value 15 gives t = 0.5 and hue 120°, which is green. Value 25
        // clamps to t = 1, giving 240°, which is blue. If min is above max the range is negative
        // and the ramp runs backwards.
        var t = (value - min) / range;
        if (double.IsNaN(t) || double.IsInfinity(t)) return false;
        if (t < 0) t = 0;
        if (t > 1) t = 1;

        var hueDeg = 240.0 * t;
        color = HsvToRgb(hueDeg, 1.0, 1.0);
        return true;
    }

    private static Color HsvToRgb(double hDeg, double s, double v)
    {
        // Wraps any hue, including negatives, into 0 to 360 before picking a sector.
        hDeg = ((hDeg % 360.0) + 360.0) % 360.0;
        var c = v * s;
        // x is the secondary channel. At hue 60°, (60/60 % 2) − 1 = 0, so x = 1 and red plus green
        // give yellow. At 120°, x = 0, giving pure green.
        var x = c * (1.0 - Math.Abs(((hDeg / 60.0) % 2.0) - 1.0));
        var m = v - c;

        double r = 0, g = 0, b = 0;
        if (hDeg < 60) { r = c; g = x; b = 0; }
        else if (hDeg < 120) { r = x; g = c; b = 0; }
        else if (hDeg < 180) { r = 0; g = c; b = x; }
        else if (hDeg < 240) { r = 0; g = x; b = c; }
        else if (hDeg < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }

        // With full saturation and brightness, m is 0, so each channel rounds to 0 or 255 at
        // sector edges.
        byte R = (byte)Math.Round((r + m) * 255.0);
        byte G = (byte)Math.Round((g + m) * 255.0);
        byte B = (byte)Math.Round((b + m) * 255.0);
        return Color.FromRgb(R, G, B);
    }
}

// Cell text follows the cell tint so it stays legible: black on bright cells, white on dark ones.
public sealed class HeatmapValueToForegroundConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var heatmap = values != null && values.Length >= 4 && values[3] is bool h && h;

        if (heatmap
            && TryGetDouble(values[0], out var value)
            && TryGetDouble(values[1], out var min)
            && TryGetDouble(values[2], out var max)
            && HeatmapValueToBrushConverter.TryCreateColor(value, min, max, out var color))
        {
            // ITU-R BT.601 perceived luma — decides which of black/white reads on this colour.
            var luma = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
            // Yellow (255,255,0) has luma of about 226 and gets black text. Pure green has about
            // 149.7 and pure blue about 29; both get white text.
            return luma > 150.0 ? Brushes.Black : Brushes.White;
        }

        // Without a heatmap colour the theme's text brush applies, else white.
        return Application.Current?.TryFindResource("App.Text") as Brush ?? Brushes.White;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static bool TryGetDouble(object o, out double v)
    {
        v = 0.0;
        if (o == null) return false;

        switch (o)
        {
            case double d: v = d; return true;
            case float f: v = f; return true;
            case int i: v = i; return true;
            case long l: v = l; return true;
            case decimal dec: v = (double)dec; return true;
            default:
                return double.TryParse(o.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}

// Zero-based index shown as a one-based step number ("1.", "2.", ...).
public sealed class StepNumberConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-int value gives an empty label rather than a number.
        if (value is not int index) return "";
        return $"{index + 1}.";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

// Zero → visible; anything else → collapsed.
public sealed class ZeroToVisibleConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int zero counts; a long zero or null collapses the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i && i == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
