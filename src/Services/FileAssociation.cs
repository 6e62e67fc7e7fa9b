using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FuelMapTuner.Services;

/// <summary>
/// Registers the .ftt config extension for the current user (HKCU, no admin) so the
/// shell can find both the program that opens it and its document icon. Runs once at
/// startup; a current registration is left untouched, and the obsolete config-file
/// registration is removed.
/// </summary>
public static class FileAssociation
{
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const int SHCNF_IDLIST = 0x0000;
    private const string TunerProgId = "TortarixTunerToolkit.Config";

    [DllImport("shell32.dll", SetLastError = true)]
    private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

    public static void EnsureRegistered()
    {
        // ProcessPath can be null. The main module is tried next, and if neither gives a path
        // nothing is registered.
        var exe = Environment.ProcessPath
                  ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exe)) return;

        // Quoting both the exe and %1 keeps paths with spaces as single arguments. IsUpToDate
        // compares against this exact string, so changing the format rewrites the keys on the next
        // start.
        var command = $"\"{exe}\" \"%1\"";

        using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;

        // This runs before the up-to-date check so the old association is removed even when .ftt
        // is already current.
        RemoveOldAssociation(classes);

        // A current registration skips every write and the shell notification.
        if (IsUpToDate(classes, command)) return;

        using (var ext = classes.CreateSubKey(".ftt")!)
            ext.SetValue(null, TunerProgId);

        using (var type = classes.CreateSubKey(TunerProgId)!)
        {
            type.SetValue(null, "Tortarix Tuner Toolkit Configuration");

            using (var icon = type.CreateSubKey("DefaultIcon")!)
                icon.SetValue(null, $"\"{exe}\",0");

            using (var open = type.CreateSubKey(@"shell\open\command")!)
                open.SetValue(null, command);
        }

        // Makes Explorer reload associations and icons so the change shows without a logoff.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Removes the obsolete registrations of the earlier .garrera/TunerConfig association.
    /// The .garrera extension is removed only if it still points at the old file type;
    /// the old file type itself is removed whenever it exists.
    /// </summary>
    private static void RemoveOldAssociation(RegistryKey classes)
    {
        const string oldProgId = "GarreraMotors.TunerConfig";

        bool extensionOurs;
        using (var ext = classes.OpenSubKey(".garrera"))
            extensionOurs = ext?.GetValue(null) as string == oldProgId;
        // If .garrera now points at another file type, it is left alone.
        if (extensionOurs)
            classes.DeleteSubKeyTree(".garrera", throwOnMissingSubKey: false);

        bool oldTypeExists;
        using (var oldType = classes.OpenSubKey(oldProgId))
            oldTypeExists = oldType is not null;
        if (oldTypeExists)
        {
            classes.DeleteSubKeyTree(oldProgId, throwOnMissingSubKey: false);
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }

    private static bool IsUpToDate(RegistryKey classes, string command)
    {
        using var ext = classes.OpenSubKey(".ftt");
        if (ext?.GetValue(null) as string != TunerProgId) return false;

        using var cmd = classes.OpenSubKey($@"{TunerProgId}\shell\open\command");
        // A command that differs only in letter case counts as current.
        return string.Equals(cmd?.GetValue(null) as string, command, StringComparison.OrdinalIgnoreCase);
    }
}
