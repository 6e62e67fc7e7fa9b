/*
 * Gates startup on a licence key. Every edit to the key box is parsed to set a hint and the
 * Activate button, and a parsed key goes to the licensing service. Success closes this modal with
 * true; any other result becomes a message. When every seat is taken, the returned seats are
 * listed so one can be released, and activation is then retried with the same key. Both async
 * paths share the _closing token and the _closed flag, so work that finishes after the window
 * closes neither touches controls nor sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FuelMapTuner.Licensing;
using FuelMapTuner.Services;

namespace FuelMapTuner;

/// <summary>
/// Shown at launch until a licence key activates this machine.
///
/// Quit closes without a licence, which shuts the app down in <see cref="App.OnStartup"/>.
/// </summary>
public partial class ActivationWindow : Window
{
    private static readonly Brush ValidBrush    = new SolidColorBrush(Color.FromRgb(0x1B, 0x7F, 0x3B));
    private static readonly Brush ProblemBrush  = new SolidColorBrush(Color.FromRgb(0x8A, 0x2B, 0x2B));
    private static readonly Brush NeutralBrush  = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

    private readonly LicenseService _service;
    /// <summary>
    /// Cancelled in OnClosed so that a pending activation or seat release stops once the window
    /// goes away.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Set from the last failed result and cleared by ResetOutcome. Portal_Click falls back to a
    /// fixed page when it is null.
    /// </summary>
    private string? _portalUrl;
    /// <summary>
    /// Read by KeyBox_TextChanged so that typing while a request runs cannot re-enable Activate.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set before the token is cancelled. The async handlers check it after each await and stop if
    /// the window is already gone.
    /// </summary>
    private bool _closed;

    public ActivationWindow(LicenseService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        InitializeComponent();
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // Both catches keep closing from throwing: Cancel raises AggregateException when a
        // registered callback throws, and ObjectDisposedException on a disposed source.
        try { _closing.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { }
        base.OnClosed(e);
    }

    // -- Startup ---------------------------------------------------------------

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        PrefillFromClipboard();
        KeyBox.Focus();
        KeyBox.CaretIndex = KeyBox.Text.Length;
    }

    // Saves the user a round-trip to their email. The clipboard only fills the box when it
    // already parses, so a stray copy never lands there.
    private void PrefillFromClipboard()
    {
        string text;
        try
        {
            text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch (Exception)
        {
            return; // another process holds the clipboard; not worth surfacing
        }

        // Only text that Parse accepts is written back, in Format's layout; anything else,
        // including an empty clipboard, leaves the box untouched. Setting the text raises
        // KeyBox_TextChanged, which shows the valid hint.
        var key = LicenseKey.Parse(text);
        if (key is not null) KeyBox.Text = LicenseKey.Format(key);
    }

    // -- Input -----------------------------------------------------------------

    private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against handling text changes before initialization completes, when the other
        // named elements may not be set yet.
        if (!IsInitialized) return;

        // Any edit clears the previous message, portal button and seat list, since they belong to
        // the key that produced them.
        ResetOutcome();

        var raw = KeyBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            SetHint("", NeutralBrush);
            ActivateButton.IsEnabled = false;
            return;
        }

        if (LicenseKey.Parse(raw) is not null)
        {
            SetHint("✓  That key looks right.", ValidBrush);
            // A valid key stays disabled while a request is in flight; SetBusy re-evaluates the
            // button when the request ends.
            ActivateButton.IsEnabled = !_busy;
        }
        else
        {
            SetHint("That key isn't complete or has a typo in it.", ProblemBrush);
            ActivateButton.IsEnabled = false;
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKey.Parse(KeyBox.Text);
        if (key is null) return;
        await ActivateAsync(key);
    }

    // -- Activation ------------------------------------------------------------

    private async Task ActivateAsync(string normalizedKey)
    {
        SetBusy(true);
        // Clearing after SetBusy means a retry from ReleaseSeat_Click hides the old seat list
        // before the new result arrives.
        ResetOutcome();

        ActivationResult result;
        try
        {
            result = await _service.ActivateAsync(normalizedKey, _closing.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation through _closing means the window has closed, so there is nothing to
            // show.
            return;
        }
        finally
        {
            // Skipped once closed, so the controls of a closed window are not touched, including
            // on the cancellation path above.
            if (!_closed) SetBusy(false);
        }

        // The window can close while the request completes, and setting DialogResult on a closed
        // window would throw.
        if (_closed) return;

        if (result.Success)
        {
            // Setting DialogResult closes the modal, and ShowDialog then returns true, which App
            // treats as activated.
            DialogResult = true;
            return;
        }

        ShowFailure(result);
    }

    private void ShowFailure(ActivationResult result)
    {
        _portalUrl = result.PortalUrl;

        switch (result.Error)
        {
            case LicenseApiError.InvalidKey:
                ShowMessage("We don't recognise that key. Check it against your confirmation email, or paste it again.");
                break;

            case LicenseApiError.SeatsExhausted:
                ShowSeats(result);
                break;

            case LicenseApiError.SubscriptionInactive:
                ShowMessage(string.IsNullOrWhiteSpace(result.Message)
                    ? "This subscription isn't active. Update it in your account to continue."
                    : result.Message);
                // Only an inactive subscription shows the portal button.
                PortalButton.Visibility = Visibility.Visible;
                break;

            case LicenseApiError.LicenseRevoked:
                ShowMessage("This licence has been revoked, so it can't activate a machine. If that's unexpected, reply to your receipt email and we'll sort it out.");
                break;

            case LicenseApiError.RateLimited:
                ShowMessage("Too many activation attempts in a short time. Wait a minute and try again — nothing is wrong with your licence.");
                break;

            case LicenseApiError.Network:
                ShowMessage("Couldn't reach the licence server. Check your connection and try again — your licence is fine.");
                break;

            case LicenseApiError.MalformedResponse:
                ShowMessage(string.IsNullOrWhiteSpace(result.Message)
                    ? "The licence server returned something this version of the app can't read. Please update and try again."
                    : result.Message);
                break;

            default:
                ShowMessage(string.IsNullOrWhiteSpace(result.Message)
                    ? "Activation didn't complete. Please try again."
                    : result.Message);
                break;
        }
    }

    // -- Seat management -------------------------------------------------------

    private void ShowSeats(ActivationResult result)
    {
        var seats = result.Seats;
        // With no seat details there is nothing to release, so only the message is shown.
        if (seats.Count == 0)
        {
            ShowMessage(string.IsNullOrWhiteSpace(result.Message)
                ? "Every seat on this licence is in use."
                : result.Message);
            return;
        }

        // The count falls back to the listed seats: a null SeatsTotal with 3 seats reads "All 3
        // seats", and a total of 1 drops the plural s.
        var total = result.SeatsTotal ?? seats.Count;
        SeatsHeader.Text = $"All {total} seat{(total == 1 ? "" : "s")} on this licence are in use. "
                         + "Release the one you no longer need and this machine will activate straight away.";

        // Each row keeps its LicenseSeat, which ReleaseSeat_Click expects to find in the clicked
        // button's Tag.
        SeatList.ItemsSource = seats.Select(seat => new SeatRow(seat.MachineName, DescribeSeat(seat), seat)).ToList();
        SeatsPanel.Visibility = Visibility.Visible;
    }

    private static string DescribeSeat(LicenseSeat seat)
    {
        var parts = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(seat.AppVersion))
            parts.Add("version " + seat.AppVersion);
        // The date is shown in local time as day, short month and year, or "never used" if the
        // seat was never seen. A blank version is dropped, so there are at most two parts joined
        // by a bullet.
        parts.Add(seat.LastSeenAt is { } seen
            ? "last used " + seen.LocalDateTime.ToString("d MMM yyyy")
            : "never used");
        return string.Join("  •  ", parts);
    }

    private async void ReleaseSeat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: LicenseSeat seat }) return;

        // Editing the key hides the seat list, so the current text is the key whose seats are
        // shown; text that doesn't parse aborts the release.
        var key = LicenseKey.Parse(KeyBox.Text);
        if (key is null) return;

        SetBusy(true);
        SeatReleaseResult release;
        try
        {
            release = await SeatReleaseClient.ReleaseAsync(key, seat.ActivationId, _closing.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            if (!_closed) SetBusy(false);
        }

        if (_closed) return;

        if (!release.Released)
        {
            // The seat list stays visible after a failed release, so another seat can be chosen.
            ShowMessage("Couldn't release “" + seat.MachineName + "”. " + release.Message);
            return;
        }

        // Re-activate straight away now that a seat is free.
        await ActivateAsync(key);
    }

    // -- Buttons ---------------------------------------------------------------

    private void Portal_Click(object sender, RoutedEventArgs e)
        => LicensingHost.OpenUrl(_portalUrl ?? "https://vendor.example/app");

    private void Buy_Click(object sender, RoutedEventArgs e)
        => LicensingHost.OpenUrl("https://vendor.example/pricing");

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult after the window has closed would throw, so a late click does
        // nothing.
        if (_closed) return;
        DialogResult = false;
    }

    // -- State -----------------------------------------------------------------

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        KeyBox.IsEnabled = !busy;

        SeatList.IsEnabled = !busy;
        // Activate comes back only if the box still parses, matching KeyBox_TextChanged.
        ActivateButton.IsEnabled = !busy && LicenseKey.Parse(KeyBox.Text) is not null;
        // Cancel stays usable while busy; closing then cancels the request through _closing.
        CancelButton.IsEnabled = true;
    }

    private void SetHint(string text, Brush brush)
    {
        KeyHint.Text = text;
        KeyHint.Foreground = brush;
    }

    private void ShowMessage(string text)
    {
        MessageText.Text = text;
        MessageText.Foreground = ProblemBrush;
        MessageText.Visibility = Visibility.Visible;
    }

    private void ResetOutcome()
    {
        MessageText.Visibility = Visibility.Collapsed;
        PortalButton.Visibility = Visibility.Collapsed;
        SeatsPanel.Visibility = Visibility.Collapsed;
        SeatList.ItemsSource = null;
        _portalUrl = null;
    }

    /// <summary>One seat row. Public only so the data template can bind to it.</summary>
    public sealed record SeatRow(string MachineName, string Detail, LicenseSeat Seat);
}
