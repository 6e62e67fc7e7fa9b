using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace FuelMapTuner;

/// <summary>
/// Toggles between the Light and Dark resource palettes and remembers the choice.
/// </summary>
public static class ThemeManager
{
    public enum AppTheme { Light, Dark }

    public static AppTheme Current { get; private set; } = AppTheme.Light;

    // Stored in LocalAppData next to the app's other bits.
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TortarixTunerToolkit", "theme.txt");

    public static void Apply(AppTheme theme)
    {
        if (Application.Current == null) return;
        var merged = Application.Current.Resources.MergedDictionaries;
        // Any value other than Dark loads the Light palette.
        var uri = new Uri($"pack://application:,,,/Themes/{(theme == AppTheme.Dark ? "Dark" : "Light")}.xaml", UriKind.Absolute);
        var replacement = new ResourceDictionary { Source = uri };

        // Swap whichever palette dictionary is present (or insert first if not).
        var existing = merged.FirstOrDefault(d => d.Source != null &&
            (d.Source.OriginalString.EndsWith("Light.xaml", StringComparison.OrdinalIgnoreCase) ||
             d.Source.OriginalString.EndsWith("Dark.xaml", StringComparison.OrdinalIgnoreCase)));
        if (existing != null)
        {
            int i = merged.IndexOf(existing);
            // The new palette goes in at the old one's index before the old one is removed, so its
            // place in the lookup order stays the same.
            merged.Insert(i, replacement);
            merged.Remove(existing);
        }
        else merged.Insert(0, replacement);

        Current = theme;
        // Each Apply writes the file, including the one done by LoadSaved.
        Save(theme);
    }

    public static void Toggle() => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

    /// <summary>Call once at startup, before the window renders.</summary>
    public static void LoadSaved()
    {
        try
        {
            // A missing or unreadable file, or text that is not a theme name, leaves the default
            // Light theme. The name match ignores case.
            if (File.Exists(SettingsPath) && Enum.TryParse<AppTheme>(File.ReadAllText(SettingsPath).Trim(), true, out var t))
                Apply(t);
        }
        catch { /* keep default */ }
    }

    private static void Save(AppTheme theme)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists. Write errors are
            // swallowed so a theme switch never fails.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, theme.ToString());
        }
        catch { /* non-fatal */ }
    }
}
