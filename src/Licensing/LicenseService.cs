namespace FuelMapTuner.Licensing;

/// <summary>
/// Holds this machine's licence and derives what it permits.
///
/// The statement comes from the stored token, verified against the signing keys handed in,
/// and from the times and status its claims carry — never from a fixed answer. Activation and
/// refresh go through the <see cref="ILicenseApi"/>; what they return is kept in the
/// <see cref="ILicenseStore"/>.
/// </summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>How often the background refresh asks the server for a fresh token.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);

    private readonly ILicenseApi _api;
    private readonly ILicenseStore _store;
    private readonly IReadOnlyDictionary<string, string> _signingKeys;
    private readonly string _machineId;
    private readonly string _machineName;
    private readonly string _appVersion;
    private readonly Action<LicenseState>? _onStateChanged;
    private readonly Func<string?>? _agreedDisclaimerVersion;
    private readonly CancellationTokenSource _disposing = new();
    private readonly SemaphoreSlim _refreshing = new(1, 1);
    private readonly object _gate = new();
    private Timer? _timer;

    private StoredLicense? _stored;
    /// <summary>Claims of the stored token, verified once whenever the token changes.</summary>
    private LicenseClaims? _claims;
    /// <summary>A refusal the server gave on refresh (revoked, subscription inactive), held until
    /// a token is accepted again.</summary>
    private LicenseStatus? _serverVerdict;
    private bool _storageWriteFailed;

    public LicenseService(
        ILicenseApi api,
        ILicenseStore store,
        IReadOnlyDictionary<string, string> signingKeys,
        string machineId,
        string machineName,
        string appVersion,
        Action<LicenseState>? onStateChanged = null,
        Func<string?>? agreedDisclaimerVersion = null)
    {
        _api = api;
        _store = store;
        _signingKeys = signingKeys;
        _machineId = machineId;
        _machineName = machineName;
        _appVersion = appVersion;
        _onStateChanged = onStateChanged;
        _agreedDisclaimerVersion = agreedDisclaimerVersion;
        Current = DeriveNow();
    }

    /// <summary>Raised after every activation, refresh and start, possibly off the UI thread.</summary>
    public event EventHandler? StateChanged;

    /// <summary>The statement last recorded (at start, activation or refresh).</summary>
    public LicenseState Current { get; private set; }

    /// <summary>The stored token as held, for callers that present it to the server.</summary>
    public string? CurrentToken
    {
        get { lock (_gate) return _stored?.Token; }
    }

    /// <summary>Load the stored licence, derive its statement, then refresh in the background.</summary>
    public void Start()
    {
        var stored = _store.Load();
        lock (_gate)
            Accept(stored);
        Publish();
        _timer ??= new Timer(_ => _ = RefreshAsync(), null, TimeSpan.Zero, RefreshInterval);
    }

    /// <summary>The statement for this moment, from the stored licence and the clock.</summary>
    public LicenseState DeriveNow()
    {
        StoredLicense? stored;
        LicenseClaims? claims;
        LicenseStatus? verdict;
        bool writeFailed;
        lock (_gate)
        {
            stored = _stored;
            claims = _claims;
            verdict = _serverVerdict;
            writeFailed = _storageWriteFailed;
        }

        var now = DateTimeOffset.UtcNow;
        if (claims is null)
        {
            return new LicenseState
            {
                Status = LicenseStatus.NotActivated,
                Message = stored is null
                    ? "This computer isn't activated. The app is read-only — you can still open, view, and save your work."
                    : "The licence on this computer couldn't be verified. Activate again to edit — you can still open, view, and save your work.",
                StorageWriteFailed = writeFailed,
            };
        }

        LicenseStatus status;
        string message;
        if (now < stored!.LastCheckedAt)
        {
            status = LicenseStatus.Tampered;
            message = "The system clock is set earlier than the last licence check.";
        }
        else if (verdict == LicenseStatus.Revoked || claims.Status == "revoked")
        {
            status = LicenseStatus.Revoked;
            message = "This licence has been revoked.";
        }
        else if (verdict == LicenseStatus.Expired || !claims.IsEntitledStatus)
        {
            status = LicenseStatus.Expired;
            message = "Your subscription has ended. The app is read-only.";
        }
        else if (now >= claims.GraceEndsAtUtc)
        {
            // Past the offline grace the licence can no longer be confirmed.
            status = LicenseStatus.Expired;
            message = "The licence couldn't be confirmed in time. The app is read-only until it reconnects.";
        }
        else if (now >= claims.ExpiresAtUtc)
        {
            status = LicenseStatus.Stale;
            message = "Couldn't reach the licence server. Everything still works until "
                      + claims.GraceEndsAtUtc.LocalDateTime.ToString("d") + ".";
        }
        else
        {
            status = LicenseStatus.Valid;
            message = "";
        }

        var periodEnd = claims.PeriodEndsAtUtc;
        return new LicenseState
        {
            Status = status,
            Message = message,
            Claims = claims,
            IsEditingAllowed = status is LicenseStatus.Valid or LicenseStatus.Stale,
            // Expired stays read-only behind the banner; revoked and a clock set back stop the app.
            RequiresRenewalWall = status is LicenseStatus.Revoked or LicenseStatus.Tampered,
            StorageWriteFailed = writeFailed,
            PeriodEndsAt = periodEnd,
            DaysUntilPeriodEnd = periodEnd is { } end ? (int)Math.Ceiling((end - now).TotalDays) : null,
        };
    }

    /// <summary>
    /// Ask the server for a fresh token for the stored seat. A network failure leaves the licence
    /// as it is; a seat the server no longer knows is cleared from this machine.
    /// </summary>
    public async Task RefreshAsync()
    {
        StoredLicense? stored;
        lock (_gate) stored = _stored;
        if (stored is null) return;

        try
        {
            await _refreshing.WaitAsync(_disposing.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }

        try
        {
            RefreshResult result;
            try
            {
                result = await _api.RefreshAsync(stored.ActivationId, stored.RefreshSecret, _appVersion,
                    _agreedDisclaimerVersion?.Invoke(), _disposing.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }

            lock (_gate)
            {
                // An activation during the call replaced the seat; this answer is about the old one.
                if (!ReferenceEquals(_stored, stored)) return;

                if (result.Success && result.Token is not null)
                {
                    var refreshed = stored with { Token = result.Token, LastCheckedAt = DateTimeOffset.UtcNow };
                    _storageWriteFailed = !_store.Save(refreshed);
                    Accept(refreshed);
                }
                else if (result.Released || result.Error is LicenseApiError.ActivationNotFound or LicenseApiError.InvalidRefreshSecret)
                {
                    // The seat is gone server-side, so this machine needs activating again.
                    _store.Clear();
                    Accept(null);
                }
                else if (result.Error == LicenseApiError.LicenseRevoked)
                {
                    _serverVerdict = LicenseStatus.Revoked;
                }
                else if (result.Error == LicenseApiError.SubscriptionInactive)
                {
                    _serverVerdict = LicenseStatus.Expired;
                }
            }
        }
        finally
        {
            _refreshing.Release();
        }

        Publish();
    }

    /// <summary>
    /// Activate this machine with <paramref name="key"/>. On success the licence is stored and
    /// the statement derived again; the server's result is returned as it came.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        var result = await _api.ActivateAsync(key, _machineId, _machineName, _appVersion,
            _agreedDisclaimerVersion?.Invoke(), cancellationToken).ConfigureAwait(false);
        if (!result.Success) return result;

        var license = new StoredLicense
        {
            Token = result.Token!,
            RefreshSecret = result.RefreshSecret!,
            ActivationId = result.ActivationId!,
            LastCheckedAt = DateTimeOffset.UtcNow,
        };
        lock (_gate)
        {
            _storageWriteFailed = !_store.Save(license);
            Accept(license);
        }
        Publish();
        return result;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _disposing.Cancel();
    }

    /// <summary>Take <paramref name="stored"/> as the licence in hand and verify its token once.
    /// A token for another machine verifies as nothing. Call under <see cref="_gate"/>.</summary>
    private void Accept(StoredLicense? stored)
    {
        _stored = stored;
        _serverVerdict = null;
        var claims = LicenseToken.Verify(stored?.Token, _signingKeys);
        _claims = claims is not null && claims.MachineId == _machineId ? claims : null;
    }

    private void Publish()
    {
        var state = DeriveNow();
        Current = state;
        _onStateChanged?.Invoke(state);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
