using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FuelMapTuner.Licensing;

/// <summary>
/// Verifies license tokens made of Base64URL segments separated by dots.
/// Format: <c>base64url(headerJson).base64url(claimsJson).base64url(signature)</c>,
/// signed with ES256 (P1363 raw signatures).
/// </summary>
public static class LicenseToken
{
    /// <summary>Shared JSON options: case-sensitive property names.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false
    };

    /// <summary>Oldest timestamp the verifier will believe (2001-09-09 UTC).</summary>
    public const long MinPlausibleUnixSeconds = 1_000_000_000;

    /// <summary>Newest timestamp the verifier will believe (2100-01-01 UTC).</summary>
    public const long MaxPlausibleUnixSeconds = 4_102_444_800;

    /// <summary>
    /// Verifies <paramref name="token"/> against the known public keys and
    /// returns its claims, or null when the token is malformed, its key id is
    /// unknown, its signature is invalid, or its claims are not acceptable.
    /// </summary>
    public static LicenseClaims? Verify(string? token, IReadOnlyDictionary<string, string> publicKeysByKid)
    {
        // Null, empty and whitespace-only tokens are rejected before any parsing.
        if (string.IsNullOrWhiteSpace(token)) return null;

        // A dot inside any segment gives a different part count, so extra or missing separators
        // fail here.
        var parts = token.Split('.');
        if (parts.Length != 3) return null;

        var headerSegment = parts[0];
        var claimsSegment = parts[1];
        var signatureSegment = parts[2];

        // Every segment must decode before anything is parsed, so bad Base64URL anywhere rejects
        // the whole token.
        byte[] header, claims, signature;
        try
        {
            header = Base64Url.Decode(headerSegment);
            claims = Base64Url.Decode(claimsSegment);
            signature = Base64Url.Decode(signatureSegment);
        }
        catch (FormatException)
        {
            return null;
        }

        // The header is read before verification only to pick the algorithm and key; malformed
        // JSON yields null.
        var headerInfo = TryDeserialize<TokenHeader>(header);
        // Exact, case-sensitive matches, so "es256" or another type is rejected.
        if (headerInfo is null || headerInfo.Algorithm != "ES256" || headerInfo.Type != "FTT") return null;
        // Only key ids in the supplied table are accepted, so an empty or unknown kid never
        // reaches signature checking.
        if (string.IsNullOrEmpty(headerInfo.KeyId) ||
            !publicKeysByKid.TryGetValue(headerInfo.KeyId, out var publicKeySpkiBase64))
            return null;

        // The signature covers the encoded segments exactly as received, not the decoded JSON, so
        // re-encoding would break verification.
        var signingInput = Encoding.ASCII.GetBytes(headerSegment + "." + claimsSegment);
        try
        {
            using var dsa = ECDsa.Create();
            // A malformed key string throws FormatException and a bad SPKI throws
            // CryptographicException; both return null below.
            dsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            // P1363 expects the raw 64-byte r||s form for P-256, not DER; a signature of the wrong
            // length simply fails.
            if (!dsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }

        // Claims are parsed only after the signature passes.
        var claimsInfo = TryDeserialize<LicenseClaims>(claims);
        // Only schema version 1 is accepted; a missing "v" reads as 0 and is rejected.
        if (claimsInfo is null || claimsInfo.Version != 1) return null;

        // Drop an implausible period end; reject tokens with implausible core timestamps.
        if (claimsInfo.PeriodEndsAt is { } periodEnds && !IsPlausible(periodEnds))
            claimsInfo.PeriodEndsAt = null;
        // Missing iat, exp or grace deserialize as 0, which is below the minimum, so tokens
        // lacking them are rejected.
        if (!IsPlausible(claimsInfo.IssuedAt) || !IsPlausible(claimsInfo.ExpiresAt) || !IsPlausible(claimsInfo.GraceEndsAt))
            return null;

        return claimsInfo;
    }

    /// <summary>
    /// True when <paramref name="unixSeconds"/> lies between
    /// <see cref="MinPlausibleUnixSeconds"/> and <see cref="MaxPlausibleUnixSeconds"/>.
    /// </summary>
    public static bool IsPlausible(long unixSeconds) =>
        unixSeconds >= MinPlausibleUnixSeconds && unixSeconds <= MaxPlausibleUnixSeconds;

    /// <summary>
    /// Clamps <paramref name="unixSeconds"/> into the plausible range and
    /// returns it as a <see cref="DateTimeOffset"/>.
    /// </summary>
    public static DateTimeOffset ClampToPlausible(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(
            Math.Clamp(unixSeconds, MinPlausibleUnixSeconds, MaxPlausibleUnixSeconds));

    /// <summary>
    /// Returns null for malformed JSON and for a JSON literal null.
    /// </summary>
    private static T? TryDeserialize<T>(byte[] utf8) where T : class
    {
        // Case-sensitive names mean "Alg" or "V" are ignored and their properties keep defaults.
        try { return JsonSerializer.Deserialize<T>(utf8, JsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>Token header fields.</summary>
    private sealed class TokenHeader
    {
        /// <summary>Signature algorithm, expected "ES256".</summary>
        [JsonPropertyName("alg")]
        public string Algorithm { get; set; } = "";

        /// <summary>Key id, e.g. "k1".</summary>
        [JsonPropertyName("kid")]
        public string KeyId { get; set; } = "";

        /// <summary>Token type, expected "FTT".</summary>
        [JsonPropertyName("typ")]
        public string Type { get; set; } = "";
    }
}
