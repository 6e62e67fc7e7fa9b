using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace FuelMapTuner.Licensing;

/// <summary>
/// The token storage: the <see cref="StoredLicense"/> as JSON, encrypted with DPAPI for the
/// current user, in a file under the user's local app data folder.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LicenseStorage
{
    private const string FileName = "license.dat";

    public static string FilePath => Path.Combine(MachineIdentity.AppDataDirectory, FileName);

    /// <summary>The stored licence, or null when there is none or it can't be read or decrypted.</summary>
    public static StoredLicense? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            // A record missing a required field throws JsonException, so it counts as no licence.
            var license = JsonSerializer.Deserialize<StoredLicense>(json);
            return string.IsNullOrWhiteSpace(license?.Token) ? null : license;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Writes the licence; false when the folder or file can't be written.</summary>
    public static bool Save(StoredLicense license)
    {
        try
        {
            Directory.CreateDirectory(MachineIdentity.AppDataDirectory);
            var json = JsonSerializer.SerializeToUtf8Bytes(license);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Removes the stored licence; a file that can't be deleted is left as it is.</summary>
    public static void Clear()
    {
        try { File.Delete(FilePath); }
        catch (Exception) { }
    }
}
