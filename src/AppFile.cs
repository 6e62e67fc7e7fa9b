namespace FuelMapTuner;

/// <summary>
/// Identity of a saved tuner configuration — a <c>.ftt</c> file whose contents are stored as XML.
/// </summary>
public static class AppFile
{
    /// <summary>The distinctive extension. Backed by .xml since that is how the contents are stored.</summary>
    public const string Extension = ".ftt";

    /// <summary>Friendly description Explorer shows for the type.</summary>
    public const string FriendlyName = "Tortarix Tuner Toolkit Configuration";

    /// <summary>ProgID for the .ftt association.</summary>
    public const string ProgId = "TortarixTunerToolkit.Config";

    /// <summary>Open dialog filter for saved tuner configurations (includes legacy .xml).</summary>
    public static string OpenFilter => $"Tuner config (*{Extension})|*{Extension}|XML config (*.xml)|*.xml|All files (*.*)|*.*";

    /// <summary>Save dialog filter for tuner configurations.</summary>
    public static string SaveFilter => $"Tuner config (*{Extension})|*{Extension}|XML config (*.xml)|*.xml";

    /// <summary>Suggested file name for the save dialog.</summary>
    public static string DefaultFileName => "TunerConfig" + Extension;

    /// <summary>True when a path should be treated as a Tortarix Tuner Toolkit config.</summary>
    public static bool IsConfigPath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && (path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
}
