namespace FuelMapTuner.Licensing;

/// <summary>
/// What an activation leaves on this machine: the token to present, the secret and activation
/// id that refresh (and release) the same seat, and when the licence was last checked with the
/// server, so a clock set back before that moment is noticed.
/// </summary>
public sealed record StoredLicense
{
    public required string Token { get; init; }
    public required string RefreshSecret { get; init; }
    public required string ActivationId { get; init; }
    /// <summary>When (UTC) the server last answered an activation or refresh.</summary>
    public DateTimeOffset LastCheckedAt { get; init; }
}
