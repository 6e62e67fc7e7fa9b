namespace FuelMapTuner.Licensing;

/// <summary>
/// Embedded P-256 public keys for verifying license tokens, keyed by key id.
/// </summary>
public static class SigningKeys
{
    /// <summary>
    /// kid -> base64(SPKI DER P-256 public key). A token with an unknown kid
    /// fails verification.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ByKeyId =
        new Dictionary<string, string>
        {
            // k1 - SPKI DER P-256 public key, base64
            ["k1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWLeT0sfS8/AEp2YSMmctlT41ZXmMAjfXJZGGOR9cRqpz5kbhlwMunDKW4jXh7qJxt01Zz8eUAx6jJKBYsQPWWg==",
        };
}
