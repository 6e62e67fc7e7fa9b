using System.Runtime.Versioning;

namespace FuelMapTuner.Licensing;

/// <summary>
/// The DPAPI-backed <see cref="ILicenseStore"/> — the Windows
/// production store, a thin shim over the token storage
/// <see cref="LicenseStorage"/> already owns.
///
/// Reuse is deliberate: <see cref="LicenseStorage"/> stays the single source
/// of truth, so this store and the static <see cref="LicenseStorage"/>
/// surface can never disagree about what is stored.
///
/// Semantics mirror <see cref="LicenseStorage"/>: <see cref="Load"/> returns
/// <c>null</c> when no usable token is stored; <see cref="Save"/> reports
/// success as a <c>bool</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiLicenseStore : ILicenseStore
{
    /// <inheritdoc />
    public StoredLicense? Load() => LicenseStorage.Load();

    /// <inheritdoc />
    public bool Save(StoredLicense license) => LicenseStorage.Save(license);

    /// <inheritdoc />
    public void Clear() => LicenseStorage.Clear();
}
