namespace FuelMapTuner.Licensing;

/// <summary>
/// The licence server as the service sees it: activate a machine, refresh its token, release
/// its seat. <see cref="LicenseApiClient"/> is the production implementation.
/// </summary>
public interface ILicenseApi
{
    Task<ActivationResult> ActivateAsync(
        string licenseKey,
        string machineId,
        string machineName,
        string appVersion,
        string? eulaVersion,
        CancellationToken cancellationToken);

    Task<RefreshResult> RefreshAsync(
        string activationId,
        string refreshSecret,
        string appVersion,
        string? eulaVersion,
        CancellationToken cancellationToken);

    Task<bool> DeactivateAsync(
        string activationId,
        string refreshSecret,
        CancellationToken cancellationToken);
}
