using System;
using System.IO;
using System.Text.Json;

namespace FuelMapTuner;

/// <summary>
/// Per-user preferences stored as indented JSON under the roaming application data folder.
/// </summary>
public sealed class UserSettings
{
    public string? LastConfigPath { get; set; }
    public string? LastConfigDirectory { get; set; }
    public string? LastCsvDirectory { get; set; }

    /// <summary>Zoom level applied to the map view (1.0 = 100%, ~2.0 = 200%).</summary>
    public double MapZoom { get; set; } = 1.0;

    private const string SettingsFileName = "user.json";
    private const string AppDataFolderName = "TortarixTunerToolkit";
    /// <summary>Pre-rename folder; read once on first launch after the app rename.</summary>
    private const string LegacyAppDataFolderName = "FuelMapTuner";

    public static string GetSettingsPath()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataFolderName);
        // This does nothing when the folder exists. It guarantees that Save and the legacy copy
        // have a folder to write into.
        _ = Directory.CreateDirectory(dir);
        return Path.Combine(dir, SettingsFileName);
    }

    public static UserSettings Load()
    {
        string path = GetSettingsPath();
        try
        {
            // One-shot copy of the pre-rename settings so long-time users don't
            // lose their last-used config path, zoom, and directory memory.
            if (!File.Exists(path))
            {
                // Migration runs only while the new file is absent, so it never replaces settings
                // already written to the new folder.
                TryMigrateLegacySettings(path);
            }
            // A JSON null literal deserializes to null. Properties missing from the file keep
            // their defaults, e.g. MapZoom 1.0.
            return File.Exists(path)
                ? (JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path)) ?? new UserSettings())
                : new UserSettings();
        }
        catch
        {
            // Unreadable or malformed settings fall back to defaults. The file stays until the
            // next Save overwrites it.
            return new UserSettings();
        }
    }

    public void Save()
    {
        string path = GetSettingsPath();
        string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Best-effort one-shot migration of the pre-rename <c>%APPDATA%\FuelMapTuner\user.json</c>
    /// to the new folder. Silent on any failure; never overwrites an existing target file.
    /// </summary>
    private static void TryMigrateLegacySettings(string newPath)
    {
        string legacyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            LegacyAppDataFolderName,
            SettingsFileName);
        if (!File.Exists(legacyPath))
        {
            return;
        }

        try
        {
            // A file created after the existence check makes this throw, and the catch below
            // absorbs it.
            File.Copy(legacyPath, newPath, overwrite: false);
        }
        catch
        {
            // Non-fatal — the user just won't have migrated last-path state.
        }
    }
}
