namespace FuelMapTuner.Licensing;

/// <summary>
/// One derived statement of the licence: its status, the text to show for it, what it permits,
/// and the verified claims it rests on. Features and limits are read from those claims only.
/// </summary>
public sealed class LicenseState
{
    public LicenseStatus Status { get; init; }

    public string Message { get; init; } = "";

    /// <summary>The verified claims; null when no token verified.</summary>
    public LicenseClaims? Claims { get; init; }

    public bool IsEditingAllowed { get; init; }

    public bool RequiresRenewalWall { get; init; }

    /// <summary>True when the last licence could not be written to this machine.</summary>
    public bool StorageWriteFailed { get; init; }

    /// <summary>End of the paid or trial period, when the token carries it.</summary>
    public DateTimeOffset? PeriodEndsAt { get; init; }

    /// <summary>Whole days left until <see cref="PeriodEndsAt"/>, counted up; null without a period end.</summary>
    public int? DaysUntilPeriodEnd { get; init; }

    /// <summary>
    /// A feature is granted only while the licence is in force (valid, or stale inside its
    /// grace) and its claims name the feature.
    /// </summary>
    public bool HasFeature(string feature)
        => Status is LicenseStatus.Valid or LicenseStatus.Stale && Claims?.HasFeature(feature) == true;

    /// <summary>A named limit from the claims, or null when there are no claims or they don't set it.</summary>
    public int? Limit(string name) => Claims?.Limit(name);
}
