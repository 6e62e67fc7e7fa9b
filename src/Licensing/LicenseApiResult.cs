using System;
using System.Collections.Generic;

namespace FuelMapTuner.Licensing;

/// <summary>One seat in the licence, as the portal reports it. Fields beyond ActivationId/MachineName
/// are nice-to-have context the panel can show; the EXE never needs them to be present.</summary>
public sealed record LicenseSeat
{
    /// <summary>
    /// Both are required members, so every initializer must set them. The nullable fields may be
    /// absent in any portal response.
    /// </summary>
    public required string ActivationId { get; init; }
    public required string MachineName { get; init; }
    public string? AppVersion { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }
    public DateTimeOffset? ActivatedAt { get; init; }
}

/// <summary>Common result of every LicenseApiClient call: the classified error plus anything the
/// portal said about the licence. Success is Error == None; IsTransportFailure is Error == Network
/// (a call that could not be made at all, as distinct from the portal sending a verdict).
/// Message is OPERATOR-facing text, exactly as the portal sent it — never composed here.</summary>
public abstract record LicenseApiResult
{
    public LicenseApiError Error { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Both flags derive from Error alone. Any error other than Network means the portal answered
    /// and refused.
    /// </summary>
    public bool Success => Error == LicenseApiError.None;
    public bool IsTransportFailure => Error == LicenseApiError.Network;
    /// <summary>The portal web app's origin (scheme + host), if the response carried one. Purchase
    /// and customer pages are portal-hosted; the EXE
    /// prefers this over its compiled default. Null when the response didn't say.</summary>
    public string? PortalUrl { get; init; }
    /// <summary>Seat counts — nullable: a failed call carries no restatement of the licence
    /// (a result never asserts what the portal didn't say).</summary>
    public int? SeatsTotal { get; init; }
    /// <summary>
    /// Null means the portal did not state a count; it must not be read as zero.
    /// </summary>
    public int? SeatsUsed { get; init; }
}

/// <summary>STARTUP validation and ACTIVATE results — a token to present from here on, plus the
/// engine's seat list when the portal volunteered one — or the refusal. Token/RefreshSecret/
/// ActivationId remain on their LicenseStore slot/file homes; the seat list lives here only.</summary>
public sealed record ActivationResult : LicenseApiResult
{
    /// <summary>
    /// Null on a refusal and whenever the portal sent none.
    /// </summary>
    public string? Token { get; init; }
    public string? RefreshSecret { get; init; }
    public string? ActivationId { get; init; }
    /// <summary>
    /// Never null by default: an empty list means the portal sent no seat list.
    /// </summary>
    public IReadOnlyList<LicenseSeat> Seats { get; init; } = System.Array.Empty<LicenseSeat>();
}

/// <summary>REFRESH result: a new token for the SAME slot, or — on a released seat — none, even
/// though the call itself succeeded (a clean 200, Error stays None).</summary>
public sealed record RefreshResult : LicenseApiResult
{
    public string? Token { get; init; }
    /// <summary>
    /// A released seat gives Success true with a null Token. Check Released before treating a
    /// missing token as a failure.
    /// </summary>
    public bool Released { get; init; }
}
