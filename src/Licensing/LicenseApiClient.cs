using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FuelMapTuner.Licensing;

/// <summary>
/// The production <see cref="ILicenseApi"/>: a single long-lived
/// <see cref="HttpClient"/> speaking the licence protocol.
///
/// One client per process for the process lifetime: it is shared, not
/// disposed per call, because recreating it per call defeats connection
/// reuse.
///
/// Hard timeouts everywhere: an unreachable licence server must never hang
/// the caller. No method throws for an HTTP- or transport-level failure —
/// those all come back as a typed <see cref="LicenseApiError"/> — so the
/// caller's error handling is a single switch, not a try/catch ladder.
/// </summary>
public sealed class LicenseApiClient : ILicenseApi, IDisposable
{
    /// <summary>
    /// Per-request timeout. A licence call is a tiny JSON POST; if it hasn't
    /// answered in 10 s the link is effectively offline.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a pooled connection may be reused before the handler
    /// transparently re-dials, so a broken network path lands on a fresh
    /// connection instead of failing until an app restart.
    /// </summary>
    public static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(2);

    private readonly HttpClient _http;
    private readonly bool _ownsHttpClient;
    private readonly Uri _baseAddress;

    /// <summary>
    /// Create a client against <paramref name="baseUrl"/> — the protocol
    /// root; a trailing slash is trimmed and the <c>/v1</c> prefix is added
    /// here so the protocol version lives in one place.
    /// <paramref name="httpClient"/> is injectable for tests (a stub
    /// <see cref="HttpMessageHandler"/>); when supplied the caller owns its
    /// lifetime and this client will not dispose it.
    /// </summary>
    public LicenseApiClient(string baseUrl, HttpClient? httpClient = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);

        _baseAddress = new Uri(baseUrl.TrimEnd('/') + "/v1/");
        // Ownership is recorded only when the HttpClient is built here, so Dispose never releases
        // an injected client.
        _ownsHttpClient = httpClient is null;
        _http = httpClient ?? new HttpClient(
            new SocketsHttpHandler { PooledConnectionLifetime = PooledConnectionLifetime })
        {
            BaseAddress = _baseAddress,
            Timeout = DefaultTimeout,
        };
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }

    public async Task<ActivationResult> ActivateAsync(
        string licenseKey,
        string machineId,
        string machineName,
        string appVersion,
        string? eulaVersion,
        CancellationToken cancellationToken)
    {
        var request = new Dictionary<string, object?>
        {
            ["license_key"] = licenseKey,
            ["machine_id"] = machineId,
            ["machine_name"] = machineName,
            ["app_version"] = appVersion,
        };
        // When no EULA version is given, the "eula" key is left out of the request rather than
        // sent as null or empty.
        if (!string.IsNullOrEmpty(eulaVersion))
        {
            request["eula"] = eulaVersion;
        }

        var raw = await PostAsync("activate", request, cancellationToken).ConfigureAwait(false);

        if (raw.Error is not LicenseApiError.None)
        {
            // Even on failure, seat counts and the holder list are passed through so a
            // seats-exhausted result can show who is using each seat.
            return new ActivationResult
            {
                Error = raw.Error,
                Message = raw.Message ?? "",
                PortalUrl = raw.PortalUrl,
                SeatsTotal = raw.SeatsTotal,
                SeatsUsed = raw.SeatsUsed,
                Seats = ReadSeats(raw.Body),
            };
        }

        // A success-shaped body lacking the required fields is a contract
        // failure, not a crash — map it to MalformedResponse so the caller's
        // single error switch handles it like every other protocol anomaly.
        var token = ReadString(raw.Body, "token");
        var refreshSecret = ReadString(raw.Body, "refresh_secret");
        var activationId = ReadString(raw.Body, "activation_id");
        // All three fields are needed to refresh or release the seat later, so a body missing any
        // one of them is treated as malformed as a whole.
        if (token is null || refreshSecret is null || activationId is null)
        {
            return new ActivationResult
            {
                Error = LicenseApiError.MalformedResponse,
                Message = "The licence server returned an unexpected response. Please try again.",
            };
        }

        return new ActivationResult
        {
            Token = token,
            RefreshSecret = refreshSecret,
            ActivationId = activationId,
            SeatsTotal = raw.SeatsTotal,
            SeatsUsed = raw.SeatsUsed,
        };
    }

    public async Task<RefreshResult> RefreshAsync(
        string activationId,
        string refreshSecret,
        string appVersion,
        string? eulaVersion,
        CancellationToken cancellationToken)
    {
        var request = new Dictionary<string, object?>
        {
            ["activation_id"] = activationId,
            ["refresh_secret"] = refreshSecret,
            ["app_version"] = appVersion,
        };
        if (!string.IsNullOrEmpty(eulaVersion))
        {
            request["eula"] = eulaVersion;
        }

        var raw = await PostAsync("refresh", request, cancellationToken).ConfigureAwait(false);

        if (raw.Error is not LicenseApiError.None)
        {
            return new RefreshResult
            {
                Error = raw.Error,
                Message = raw.Message ?? "",
                PortalUrl = raw.PortalUrl,
                SeatsTotal = raw.SeatsTotal,
                SeatsUsed = raw.SeatsUsed,
                Released = ReadBool(raw.Body, "released"),
            };
        }

        var token = ReadString(raw.Body, "token");
        if (token is null)
        {
            return new RefreshResult
            {
                Error = LicenseApiError.MalformedResponse,
                Message = "The licence server returned an unexpected response. Please try again.",
            };
        }

        return new RefreshResult
        {
            Token = token,
            SeatsTotal = raw.SeatsTotal,
            SeatsUsed = raw.SeatsUsed,
        };
    }

    public async Task<bool> DeactivateAsync(
        string activationId,
        string refreshSecret,
        CancellationToken cancellationToken)
    {
        var raw = await PostAsync(
            "deactivate",
            new Dictionary<string, object?>
            {
                ["activation_id"] = activationId,
                ["refresh_secret"] = refreshSecret,
            },
            cancellationToken).ConfigureAwait(false);

        // Success means the server reported released=true. ActivationNotFound
        // also counts: the record is already gone, so the local slot can
        // clear. Anything else is a failure.
        return raw.Error switch
        {
            LicenseApiError.None => ReadBool(raw.Body, "released"),
            LicenseApiError.ActivationNotFound => true,
            _ => false,
        };
    }

    /// <summary>
    /// The one transport path every endpoint shares. POSTs
    /// <paramref name="body"/> as JSON to <c>v1/{path}</c> and decodes the
    /// envelope into a <see cref="RawResponse"/>.
    ///
    /// Transport faults (DNS failure, refused connection, TLS error, timeout)
    /// come back as <see cref="LicenseApiError.Network"/> with a human message
    /// — never as a thrown exception. The one exception to that: a
    /// cancellation the CALLER requested propagates as cancellation, because
    /// a network fault and an orderly shutdown must not be confused.
    /// </summary>
    private async Task<RawResponse> PostAsync(
        string path,
        Dictionary<string, object?> body,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, path));
            request.Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json");

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read even for error statuses, because failure details come in the JSON
            // envelope.
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return Interpret(response.IsSuccessStatusCode, (int)response.StatusCode, payload);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller asked us to stop: propagate so it can't be mistaken
            // for a network error.
            throw;
        }
        catch (OperationCanceledException)
        {
            // HttpClient.Timeout surfaces as a cancellation the caller did not
            // request — a timeout is a network failure.
            return RawResponse.Transport("The licence server did not respond in time.");
        }
        catch (HttpRequestException ex)
        {
            return RawResponse.Transport($"Couldn't reach the licence server: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Anything else from the handler stack is still a network-class
            // failure for the caller.
            return RawResponse.Transport($"Couldn't reach the licence server: {ex.Message}");
        }
    }

    /// <summary>
    /// Decode one response envelope. Success bodies are flat objects and
    /// failure bodies are <c>{"error": "&lt;code&gt;", ...}</c>; known codes
    /// map to their <see cref="LicenseApiError"/>, unknown ones to
    /// <see cref="LicenseApiError.ServerError"/>.
    ///
    /// A body that isn't valid JSON, or a non-object (array / string /
    /// number), maps to <see cref="LicenseApiError.MalformedResponse"/> —
    /// <see cref="JsonElement.TryGetProperty(string, out JsonElement)"/> would
    /// otherwise throw an <see cref="InvalidOperationException"/> on any
    /// non-object element.
    /// </summary>
    private static RawResponse Interpret(bool isSuccess, int statusCode, string payload)
    {
        JsonElement body;
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return RawResponse.Malformed();
            }
            // Clone detaches the element from the pooled document, which is disposed when this
            // block exits; without it every later read of Body would touch released memory.
            body = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return RawResponse.Malformed();
        }

        var portalUrl = ReadString(body, "portal_url");
        var seatsTotal = ReadInt(body, "seats_total");
        var seatsUsed = ReadInt(body, "seats_used");

        // Only the HTTP status decides success; an "error" field inside a 2xx body is ignored.
        if (isSuccess)
        {
            return new RawResponse
            {
                Body = body,
                SeatsTotal = seatsTotal,
                SeatsUsed = seatsUsed,
            };
        }

        var code = ReadString(body, "error");
        var error = code switch
        {
            "invalid_request" => LicenseApiError.InvalidRequest,
            "invalid_key" => LicenseApiError.InvalidKey,
            "seats_exhausted" => LicenseApiError.SeatsExhausted,
            "subscription_inactive" => LicenseApiError.SubscriptionInactive,
            "license_revoked" => LicenseApiError.LicenseRevoked,
            "activation_not_found" => LicenseApiError.ActivationNotFound,
            "invalid_refresh_secret" => LicenseApiError.InvalidRefreshSecret,
            "rate_limited" => LicenseApiError.RateLimited,
            // An unknown code is a server-side anomaly: surfaced as
            // ServerError for the caller.
            _ => LicenseApiError.ServerError,
        };

        var message = ReadString(body, "message");
        // A missing, non-string or blank message falls back to a text carrying the status code, so
        // the caller always has something to show.
        if (string.IsNullOrWhiteSpace(message))
        {
            message = $"The licence server returned an error ({statusCode}).";
        }

        return new RawResponse
        {
            Error = error,
            Message = message,
            Body = body,
            PortalUrl = portalUrl,
            SeatsTotal = seatsTotal,
            SeatsUsed = seatsUsed,
        };
    }

    /// <summary>
    /// Rebuild the seat list for <see cref="LicenseApiError.SeatsExhausted"/>
    /// so the app can show each holder. Tolerant by design: an entry lacking
    /// an activation id (unidentifiable for release) is skipped rather than
    /// failing the whole list.
    /// </summary>
    private static IReadOnlyList<LicenseSeat> ReadSeats(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("seats", out var seats)
            || seats.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<LicenseSeat>();
        }

        var result = new List<LicenseSeat>();
        // Entries that are not objects are skipped in the same way as entries without an
        // activation id.
        foreach (var entry in seats.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var activationId = ReadString(entry, "activation_id");
            if (activationId is null)
            {
                continue;
            }
            result.Add(new LicenseSeat
            {
                ActivationId = activationId,
                MachineName = ReadString(entry, "machine_name") ?? "Unknown machine",
                AppVersion = ReadString(entry, "app_version"),
                LastSeenAt = ReadUnixTime(entry, "last_seen_at"),
                ActivatedAt = ReadUnixTime(entry, "activated_at"),
            });
        }
        return result;
    }

    private static string? ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static int? ReadInt(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out var n)
            ? n
            : null;

    private static bool ReadBool(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.True;

    private static DateTimeOffset? ReadUnixTime(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt64(out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;

    /// <summary>
    /// One decoded envelope before it becomes a typed result: the public
    /// shape is per-result-type, this is the shared transport shape.
    /// </summary>
    private readonly record struct RawResponse
    {
        /// <summary>Success when <see cref="LicenseApiError.None"/>.</summary>
        public LicenseApiError Error { get; init; }

        public string? Message { get; init; }

        public JsonElement Body { get; init; }

        public string? PortalUrl { get; init; }

        public int? SeatsTotal { get; init; }

        public int? SeatsUsed { get; init; }

        public static RawResponse Transport(string message)
            => new() { Error = LicenseApiError.Network, Message = message };

        public static RawResponse Malformed()
            => new()
            {
                Error = LicenseApiError.MalformedResponse,
                Message = "The licence server returned an unexpected response. Please try again.",
            };
    }
}
