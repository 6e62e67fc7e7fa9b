namespace FuelMapTuner.Licensing;

/// <summary>What a licence statement amounts to right now.</summary>
public enum LicenseStatus
{
    /// <summary>No usable licence on this machine: activation is needed.</summary>
    NotActivated,
    /// <summary>The build has no signing key, so licensing is dormant.</summary>
    Unlicensed,
    /// <summary>A verified token inside its validity window.</summary>
    Valid,
    /// <summary>The token is past its expiry but inside its offline grace: everything still works.</summary>
    Stale,
    /// <summary>The subscription has ended, or the offline grace ran out.</summary>
    Expired,
    /// <summary>The licence was revoked.</summary>
    Revoked,
    /// <summary>The system clock is earlier than the last licence check.</summary>
    Tampered,
}
