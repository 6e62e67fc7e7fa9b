using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FuelMapTuner.Licensing;

/// <summary>Derives a stable, hashed identifier for this machine.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class MachineIdentity
{
    /// <summary>Domain separation prefix for the machine hash.</summary>
    private const string HashDomain = "FTT-machine-v1|";

    /// <summary>
    /// Read from HKLM in the 64-bit view.
    /// </summary>
    private const string RegistryPath = @"SOFTWARE\Microsoft\Cryptography";
    private const string RegistryValue = "MachineGuid";

    /// <summary>Number of Base64Url characters kept from the hash.</summary>
    private const int IdentifierLength = 22;

    /// <summary>
    /// Hashed machine identifier based on the registry MachineGuid, or, if that
    /// can't be read, on a GUID generated on first use and stored locally.
    /// </summary>
    public static string Current => Lazy.Value;

    /// <summary>The computer's network name.</summary>
    public static string MachineName => Environment.MachineName;

    /// <summary>
    /// The same GUID always gives the same identifier, so a changed MachineGuid or fallback file
    /// changes the machine id.
    /// </summary>
    private static string Compute()
    {
        // Null and whitespace values both fall through to the fallback GUID.
        var guid = ReadMachineGuid();
        if (string.IsNullOrWhiteSpace(guid))
            guid = ReadOrCreateFallbackGuid();

        // "m_" + first 22 Base64Url characters of SHA-256(domain + guid).
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(HashDomain + guid));
        // 32 hash bytes encode to 43 characters; the first 22 are kept, giving 24 characters with
        // the "m_" prefix.
        return "m_" + Base64Url.Encode(hash)[..IdentifierLength];
    }

    /// <summary>
    /// Reads the registry MachineGuid; null when it can't be read.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        // Any failure, including access denial or missing keys, returns null so the fallback is
        // used.
        try
        {
            // Always read the 64-bit registry view.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(RegistryPath);
            // A value that isn't a string, such as a binary value, is treated as absent.
            return key?.GetValue(RegistryValue) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Per-machine GUID generated on first use, then stored.</summary>
    private static string ReadOrCreateFallbackGuid()
    {
        var path = Path.Combine(AppDataDirectory, FallbackFileName);
        try
        {
            // An empty or whitespace-only file counts as missing and is replaced with a new GUID.
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (existing.Length > 0) return existing;
            }
        }
        catch (Exception)
        {
            // Unreadable; generate a new GUID instead.
        }

        // Format "D" gives the hyphenated 36-character form.
        var guid = Guid.NewGuid().ToString("D");
        try
        {
            // Creates the folder if needed; if the write fails, each run gets a new GUID and so a
            // different machine id.
            Directory.CreateDirectory(AppDataDirectory);
            File.WriteAllText(path, guid);
        }
        catch (Exception)
        {
            // Not writable; the in-memory GUID is still used for this run.
        }

        return guid;
    }

    internal static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TortarixTunerToolkit");

    private const string FallbackFileName = "machine.id";

    /// <summary>Computed once, on first access.</summary>
    private static readonly Lazy<string> Lazy = new(Compute, isThreadSafe: true);
}
