namespace FuelMapTuner.Services;

/// <summary>
/// Canonical form of a channel reference for name lookups: case-insensitive,
/// whitespace-free, ignoring a TunerStudio output channel's trailing "." delimiter.
/// Every lookup and every ambiguity check must agree on this or the same channel
/// resolves differently in different places.
/// </summary>
public static class ChannelKey
{
    /// <summary>
    /// "Engine Speed." becomes "enginespeed". Only spaces are removed; tabs inside the name are
    /// kept. Null or blank input gives "".
    /// </summary>
    public static string Normalize(string? input)
        => string.IsNullOrWhiteSpace(input) ? "" : input.Trim().TrimEnd('.').Replace(" ", "").ToLowerInvariant();
}
