namespace FuelMapTuner.Licensing;

/// <summary>Base64URL decode/encode helpers without padding.</summary>
internal static class Base64Url
{
    /// <summary>Decodes an unpadded Base64URL segment to raw bytes.</summary>
    public static byte[] Decode(string s)
    {
        // Maps the URL alphabet back to standard Base64.
        var standard = s.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of 4, e.g. length 10 gets 2 '='; length 4n gets none. A
        // length of 4n+1 still throws FormatException.
        var padded = standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

    /// <summary>Encodes raw bytes to unpadded Base64URL.</summary>
    public static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
