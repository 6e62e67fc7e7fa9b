namespace FuelMapTuner.Licensing;

/// <summary>
/// The classified outcome of a licence server call. None (the default) is success; Network is a
/// call that could not be made at all; the rest are the server's own verdicts.
/// </summary>
public enum LicenseApiError
{
    None,
    Network,
    InvalidRequest,
    InvalidKey,
    SeatsExhausted,
    SubscriptionInactive,
    LicenseRevoked,
    ActivationNotFound,
    InvalidRefreshSecret,
    RateLimited,
    ServerError,
    MalformedResponse,
}
