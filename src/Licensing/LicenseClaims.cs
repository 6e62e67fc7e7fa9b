using System.Text.Json.Serialization;

namespace FuelMapTuner.Licensing;

/// <summary>
/// Claims inside a verified license token, serialized with short JSON keys.
/// </summary>
public sealed class LicenseClaims
{
    /// <summary>Claims schema version.</summary>
    [JsonPropertyName("v")]
    public int Version { get; set; }

    /// <summary>License record id.</summary>
    [JsonPropertyName("lic")]
    public string LicenseId { get; set; } = "";

    /// <summary>Account id.</summary>
    [JsonPropertyName("acct")]
    public string AccountId { get; set; } = "";

    /// <summary>Seat (activation) id this machine is bound to.</summary>
    [JsonPropertyName("seat")]
    public string ActivationId { get; set; } = "";

    /// <summary>Machine id the token is bound to.</summary>
    [JsonPropertyName("mach")]
    public string MachineId { get; set; } = "";

    /// <summary>Account email.</summary>
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    /// <summary>Plan id.</summary>
    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "";

    /// <summary>License tier, e.g. "shop".</summary>
    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "";

    /// <summary>Feature keys; backfilled to [] when absent.</summary>
    [JsonPropertyName("feat")]
    public string[] Features
    {
        // Never null, so HasFeature can search it without a null check.
        get => _features;
        // JSON null or an explicit null assignment becomes an empty array rather than null.
        set => _features = value ?? System.Array.Empty<string>();
    }
    /// <summary>
    /// Default for tokens that omit "feat", since the setter is not called then.
    /// </summary>
    private string[] _features = System.Array.Empty<string>();

    /// <summary>Named numeric limits (e.g. <c>projects</c>); backfilled to {} when absent.</summary>
    [JsonPropertyName("lim")]
    public Dictionary<string, int> Limits
    {
        // Never null, so Limit can call TryGetValue directly.
        get => _limits;
        // A null value from JSON or code is replaced by an empty dictionary.
        set => _limits = value ?? new Dictionary<string, int>();
    }
    /// <summary>
    /// Default for tokens that omit "lim"; a missing limit then reads as null from Limit.
    /// </summary>
    private Dictionary<string, int> _limits = new();

    /// <summary>Issued-at, unix seconds.</summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }

    /// <summary>Expiry, unix seconds.</summary>
    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    /// <summary>Grace period end, unix seconds.</summary>
    [JsonPropertyName("grace")]
    public long GraceEndsAt { get; set; }

    /// <summary>
    /// Period end, unix seconds, or null when the token doesn't carry it.
    /// </summary>
    [JsonPropertyName("pend")]
    public long? PeriodEndsAt { get; set; }

    /// <summary>License status.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    /// <summary>Issued-at as a <see cref="DateTimeOffset"/>.</summary>
    public DateTimeOffset IssuedAtUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAt);

    /// <summary>Expiry as a <see cref="DateTimeOffset"/>.</summary>
    public DateTimeOffset ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);

    /// <summary>Grace end as a <see cref="DateTimeOffset"/>.</summary>
    public DateTimeOffset GraceEndsAtUtc => DateTimeOffset.FromUnixTimeSeconds(GraceEndsAt);

    /// <summary>Period end as a <see cref="DateTimeOffset"/>, or <c>null</c> when absent.</summary>
    public DateTimeOffset? PeriodEndsAtUtc => PeriodEndsAt is { } s
        ? DateTimeOffset.FromUnixTimeSeconds(s)
        : null;

    /// <summary>True when the token grants <paramref name="feature"/>.</summary>
    public bool HasFeature(string feature) => Array.IndexOf(Features, feature) >= 0;

    /// <summary>A named numeric limit, or null if the token doesn't carry it.</summary>
    public int? Limit(string name) =>
        Limits.TryGetValue(name, out var value) ? value : null;

    /// <summary>Project cap ("lim.projects"), or null when absent.</summary>
    public int? ProjectLimit => Limit("projects");

    /// <summary>True for shop-tier tokens.</summary>
    public bool IsShopTier => Tier == "shop";

    /// <summary>
    /// True for statuses that still grant functionality; any unknown status is
    /// treated as not entitled.
    /// </summary>
    public bool IsEntitledStatus => Status is "active" or "trialing" or "past_due";
}
