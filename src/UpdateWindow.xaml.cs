/*
 * A modal dialog that either runs an update check and download or shows an update that is already
 * staged, then offers a restart to install it. Both static entry points set the owner, hook Loaded
 * so the work starts once the named controls exist, and block the caller in ShowDialog.
 * RunCheckAsync passes a progress reporter and this window's cancellation token to
 * UpdateService.CheckAndStageAsync, then turns the returned outcome into headline and detail text.
 * A Ready outcome and the staged path share PresentReady, and closing the window cancels the token
 * so a running check ends without setting the final text.
 */
using System.Windows;
using FuelMapTuner.Services;

namespace FuelMapTuner;

/// <summary>
/// Update check, download progress, and restart prompt, as plain language.
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// This token source belongs to this window and lives as long as it does. OnClosed cancels it
    /// and then disposes it, which is how RunCheckAsync learns the window has gone.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    private UpdateWindow()
    {
        InitializeComponent();
    }

    /// <summary>Check for an update now.</summary>
    public static void ShowChecking(Window owner)
    {
        var window = new UpdateWindow { Owner = owner };
        // Because the check is started from Loaded, ShowDialog can block the caller while the
        // async handler runs on the UI thread.
        window.Loaded += async (_, _) => await window.RunCheckAsync();
        window.ShowDialog();
    }

    /// <summary>A check already found a staged update — this is its prompt.</summary>
    public static void ShowStaged(Window owner, string version)
    {
        var window = new UpdateWindow { Owner = owner };
        window.Loaded += (_, _) => window.PresentReady(version);
        window.ShowDialog();
    }

    private async Task RunCheckAsync()
    {
        HeadlineText.Text = "Checking for updates…";
        DetailText.Text = "";

        // This Progress is created on the UI thread, so each report is posted back to that thread
        // and can set controls directly. The first report shows the bar and switches the headline
        // to downloading.
        var progress = new Progress<int>(percent =>
        {
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.Value = percent;
            HeadlineText.Text = "Downloading update…";
        });

        UpdateService.UpdateCheck check;
        try
        {
            check = await UpdateService.CheckAndStageAsync(progress, _cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return; // the window was closed while the check ran
        }

        // This catches a close that happened after the check finished without throwing, so a
        // closed window's text is not changed.
        if (_cancellation.IsCancellationRequested) return;

        DownloadProgress.Visibility = Visibility.Collapsed;

        switch (check.Outcome)
        {
            case UpdateService.UpdateOutcome.Ready:
                PresentReady(check.Version);
                break;
            case UpdateService.UpdateOutcome.UpToDate:
                HeadlineText.Text = "You're up to date.";
                DetailText.Text = check.Version == null
                    ? "This is the newest version."
                    : $"Version {check.Version} is the newest version.";
                break;
            case UpdateService.UpdateOutcome.NotInstalled:
                HeadlineText.Text = "Updates aren't available for this copy.";
                DetailText.Text = "This looks like a build run from a folder rather than an installed copy, "
                                  + "so there's nothing to update. Nothing is wrong with your licence.";
                break;
            case UpdateService.UpdateOutcome.NotLicensed:
                HeadlineText.Text = "Updates need an active licence.";
                DetailText.Text = "Activate this machine to receive updates. Your existing work is unaffected "
                                  + "and the app keeps running.";
                break;
            // Any other outcome lands here. Detail, when it is not blank, is shown word for word
            // after the colon.
            default:
                HeadlineText.Text = "We couldn't check for updates.";
                DetailText.Text = string.IsNullOrWhiteSpace(check.Detail)
                    ? "The update server didn't answer. This is not a problem with your licence — try again later."
                    : $"The update server didn't answer: {check.Detail}";
                break;
        }
    }

    /// <summary>The restart prompt is the Install button — no separate countdown to sit through.</summary>
    private void PresentReady(string? version)
    {
        HeadlineText.Text = version == null ? "An update is ready." : $"Version {version} is ready.";
        DetailText.Text = "It will be applied when the app restarts. Save anything you have open first — "
                          + "restarting now will close the app.";
        InstallButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The button is disabled first so a second click cannot start another apply. If
    /// ApplyAndRestart returns false, the button is hidden and only Close is left.
    /// </summary>
    private void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        if (!UpdateService.ApplyAndRestart())
        {
            HeadlineText.Text = "The update couldn't be applied.";
            DetailText.Text = "Nothing has changed and the app is still usable. Try again, or reinstall from your account.";
            InstallButton.Visibility = Visibility.Collapsed;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Cancel runs before Dispose. Afterwards RunCheckAsync only reads IsCancellationRequested,
    /// which still answers after disposal.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        base.OnClosed(e);
    }
}
