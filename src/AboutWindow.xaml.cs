/*
 * Fills in the about dialog's version and licence lines from the shared licensing state when it is
 * constructed. The Terms and Close buttons open the disclaimer dialog or close the window.
 */
using System.Windows;
using FuelMapTuner.Licensing;
using FuelMapTuner.Services;

namespace FuelMapTuner;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + LicensingHost.AppVersion;
        PlanText.Text = "License: " + DescribePlan();
    }

    /// <summary>
    /// Returns "Not activated" when there are no claims or the tier is blank. Otherwise IsShopTier
    /// picks the plan name and the status adds a suffix, so an expired shop-tier licence reads "Pro
    /// plan (expired)".
    /// </summary>
    private static string DescribePlan()
    {
        var state = LicensingHost.Current;
        var claims = state.Claims;
        if (claims is null || string.IsNullOrWhiteSpace(claims.Tier))
            return "Not activated";

        var plan = claims.IsShopTier ? "Pro" : "Hobby";
        return state.Status switch
        {
            LicenseStatus.Expired  => plan + " plan (expired)",
            LicenseStatus.Revoked  => plan + " plan (revoked)",
            LicenseStatus.Tampered => plan + " plan (needs re-activation)",
            _                      => plan + " plan",
        };
    }

    /// <summary>
    /// Passes true, where App's startup passes false, and centres the modal dialog over this
    /// window.
    /// </summary>
    private void Terms_Click(object sender, RoutedEventArgs e)
        => new DisclaimerWindow(true) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
