using System.Security.Cryptography;
using System.Text;

namespace FuelMapTuner.Licensing;

/// <summary>
/// Licence key parsing.
///
/// The key format: sixteen characters of Crockford base32 body, four
/// characters of a truncated SHA-256 over a fixed domain tag, dashes for
/// readability:
///
/// <c>FTT-XXXXX-XXXXX-XXXXX-XXXXX</c>
///
/// The checksum rejects malformed input before anything touches the network
/// or burns an activation attempt. It is deliberately SIMPLE: the server
/// still validates live, so this only keeps honest typos away from it.
/// </summary>
public static class LicenseKey
{
    /// <summary>Display prefix.</summary>
    public const string Prefix = "FTT";

    /// <summary>
    /// Crockford base32 alphabet: no I, L, O or U, so the key never contains a
    /// character a human mis-reads.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private const int BodyLength = 16;

    private const int CheckLength = 4;

    /// <summary>
    /// Domain tag prepended to the normalized body before hashing. Changing it
    /// invalidates every existing key.
    /// </summary>
    private const string CheckDomain = "FTTKEY1";

    /// <summary>
    /// Validate and normalize raw user input into a canonical key string, or
    /// <c>null</c> when the input is not a well-formed key.
    ///
    /// <para>Lenient toward input: case, spaces, dashes and the display
    /// prefix are all accepted. Strict toward length and checksum: a typo, a
    /// transposed pair or a truncated key is rejected here and never sent to
    /// the server. I/L are read as 1 and O as 0 (the errors humans actually
    /// make).</para>
    /// </summary>
    public static string? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var normalized = Normalize(raw);
        // The length is checked before the alphabet check, so a 20-character string is the only
        // shape that reaches the checksum.
        if (normalized.Length != BodyLength + CheckLength)
        {
            return null;
        }

        // All-Crockford check first: a valid key is entirely from the
        // alphabet, so anything else is a clean rejection without touching
        // the checksum.
        foreach (var c in normalized)
        {
            // After normalization only ASCII letters and digits remain, so this mainly rejects U,
            // the one letter that normalization leaves but the alphabet lacks.
            if (!Alphabet.Contains(c))
            {
                return null;
            }
        }

        var body = normalized.Substring(0, BodyLength);
        var check = normalized[BodyLength..];
        // The string that comes back has no dashes and no prefix: it is 20 uppercase alphabet
        // characters.
        return Checksum(body) == check ? normalized : null;
    }

    /// <summary>
    /// Drop separators/whitespace, uppercase, I/L→1 and O→0, drop a display
    /// prefix.
    /// </summary>
    private static string Normalize(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            var c = char.ToUpperInvariant(ch);
            if (!char.IsAsciiLetterOrDigit(c))
            {
                continue;  // whitespace, dashes, dots: formatting only
            }
            // This mapping runs before the prefix check, so a prefix containing I, L or O would no
            // longer match.
            sb.Append(c switch { 'I' or 'L' => '1', 'O' => '0', _ => c });
        }
        var s = sb.ToString();

        // Strip the prefix only when the string is longer than a bare key, so a body that happens
        // to start with the same letters is not cut short. For example, a 23-character string
        // sheds three letters and leaves 20.
        if (s.StartsWith(Prefix, StringComparison.Ordinal) && s.Length > BodyLength + CheckLength)
        {
            s = s[Prefix.Length..];
        }

        // Whatever remains must be all-Crockford; anything else is rejected by
        // the alphabet check in Parse.
        return s;
    }

    /// <summary>
    /// Four characters from the first 20 bits of
    /// SHA-256(<see cref="CheckDomain"/> || body), each 5-bit group read
    /// MSB-first through the alphabet.
    /// </summary>
    private static string Checksum(string body)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(CheckDomain + body));
        // Takes the first 20 bits of the hash: all of byte 0, all of byte 1 and the high nibble of
        // byte 2. With bytes 0xAB, 0xCD, 0xEF this gives 0xABCDE.
        var v = (hash[0] << 12) | (hash[1] << 4) | (hash[2] >> 4);

        Span<char> buf = stackalloc char[CheckLength];
        for (var i = 0; i < CheckLength; i++)
        {
            // Picks 5-bit groups from high to low, shifting by 15, 10, 5 and 0, so every index
            // falls in 0..31 and stays inside the alphabet.
            buf[i] = Alphabet[(v >> ((CheckLength - 1 - i) * 5)) & 0b11111];
        }
        return new string(buf);
    }

    /// <summary>
    /// Format a canonical key into hyphenated output (<c>FTT-XXXXX-XXXXX-…</c>)
    /// for display and copy-to-clipboard. Accepts a <em>normalized</em> key
    /// (as returned by <see cref="Parse"/>); the separators are display
    /// formatting only. Returns the bare prefix when handed <c>null</c> or
    /// empty input.
    /// </summary>
    public static string Format(string normalized)
    {
        if (string.IsNullOrEmpty(normalized))
        {
            return Prefix;
        }

        var parts = new System.Collections.Generic.List<string>();
        // Groups of five: a 20-character key becomes four groups, and any shorter tail forms a
        // final short group.
        for (var i = 0; i < normalized.Length; i += 5)
        {
            parts.Add(normalized.Substring(i, Math.Min(5, normalized.Length - i)));
        }
        return $"{Prefix}-{string.Join('-', parts)}";
    }
}
