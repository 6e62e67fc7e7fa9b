using System.Windows;
using Microsoft.Win32;

namespace FuelMapTuner.Automation;

/// <summary>
/// The app's save dialog. Automation can set the path the next save goes to (ui_click with
/// save_to), and that save then uses it without showing the dialog.
/// </summary>
public static class SaveAs
{
    private static string? _next;

    /// <summary>Sets the path the next Ask answers with; it is used once.</summary>
    public static void Next(string path) => _next = path;

    /// <summary>
    /// True with dlg.FileName set when there is somewhere to save: the path automation set, or the
    /// file the user picked. False when the user cancels.
    /// </summary>
    public static bool Ask(SaveFileDialog dlg, Window? owner = null)
    {
        if (_next is { } path)
        {
            _next = null;
            dlg.FileName = path;
            return true;
        }
        return (owner is null ? dlg.ShowDialog() : dlg.ShowDialog(owner)) == true;
    }
}
