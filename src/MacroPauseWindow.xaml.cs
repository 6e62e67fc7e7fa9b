using System.Threading.Tasks;
using System.Windows;

namespace FuelMapTuner;

/// <summary>Shown while a recorded macro waits at a pause step: the note from the editor and Continue / Stop.</summary>
public partial class MacroPauseWindow : Window
{
    /// <summary>
    /// Completes exactly once with the user's answer. AskAsync hands its Task to the waiting macro
    /// run.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();
    private bool _answered;

    public MacroPauseWindow(string macroName, string stepLabel, string message)
    {
        InitializeComponent();
        HeaderText.Text = "⏸ Macro \"" + macroName + "\" is paused";
        StepText.Text = stepLabel;
        MessageText.Text = string.IsNullOrWhiteSpace(message) ? "Click Continue when you're ready." : message;
        // Closing the window any other way counts as Stop, so the awaiting macro never hangs.
        Closed += (_, _) => { if (!_answered) _tcs.TrySetResult(false); };
    }

    /// <summary>Opens the (non-modal) pause window and returns true when the user clicks Continue, false on Stop / close.</summary>
    public static Task<bool> AskAsync(Window owner, string macroName, string stepLabel, string message)
    {
        var w = new MacroPauseWindow(macroName, stepLabel, message) { Owner = owner };
        w.Loaded += (_, _) =>
        {
            // Tuck it to the right of the main window.
            w.Left = owner.Left + owner.ActualWidth - w.ActualWidth - 40;
            w.Top = owner.Top + 120;
        };
        w.Show();
        w.Activate();
        // Show is non-modal, so the user can still work in the app while the macro waits.
        return w._tcs.Task;
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => Answer(true);

    private void Stop_Click(object sender, RoutedEventArgs e) => Answer(false);

    private void Answer(bool go)
    {
        // This is set before Close so the Closed handler does not override a Continue with false.
        _answered = true;
        _tcs.TrySetResult(go);
        Close();
    }
}
