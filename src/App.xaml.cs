using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using FuelMapTuner.Controls;
using FuelMapTuner.Licensing;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;
using Velopack;

namespace FuelMapTuner;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    public static readonly bool ShowTermsAtStartup = true;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Velopack must run first, since install and update hooks may exit the process before any
        // UI appears.
        VelopackApp.Build().Run();

        // Hidden one-shot: regenerate the help-manual HTML pages and exit. Runs before any window
        // construction.
        if (e.Args.Length >= 1 && e.Args[0] == "--export-docs")
        {
            Help.ManualExport.WriteAll(e.Args.Length >= 2 ? e.Args[1] : AppContext.BaseDirectory);
            Shutdown(0);
            return;
        }

        // Failing to register the file association is ignored so the app still starts.
        try { FuelMapTuner.Services.FileAssociation.EnsureRegistered(); } catch { }

        ThemeManager.LoadSaved();

        if (ShowTermsAtStartup)
        {
            // While the terms dialog is the only window, closing it must not end the app on its
            // own.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var dlg = new DisclaimerWindow(false);
            if (dlg.ShowDialog() != true || !dlg.Agreed)
            {
                Shutdown(0);
                return;
            }
        }

        // Switched back so base.OnStartup and what follows run with normal close behaviour.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        base.OnStartup(e);

        HelpLink.RegisterF1();
        ChannelHover.Register();

        // Licensing has to start before any window that checks it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        LicensingHost.Start();

        if (!TryActivateIfUnlicensed())
        {
            Shutdown();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
        // Only once the main window exists may closing the last window end the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // A .ftt/.xml passed on the command line (e.g. by double-clicking it) is loaded once the
        // main window is up.
        var configArg = e.Args.FirstOrDefault(a => AppFile.IsConfigPath(a) && System.IO.File.Exists(a));
        if (configArg is not null)
        {
            // Deferred to Loaded priority so the main window and its view model are in place
            // before the file opens.
            Dispatcher.BeginInvoke(() =>
            {
                if (MainWindow?.DataContext is MainViewModel vm) vm.OpenConfigFile(configArg);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Shows the activation window when no licence is present, giving the user the chance to paste
    /// a key immediately rather than discovering the gate inside the app.
    ///
    /// Returns false when the user leaves the window without activating. Without a licensing
    /// service there is nothing to activate against, so the app runs on.
    /// </summary>
    private static bool TryActivateIfUnlicensed()
    {
        var service = LicensingHost.Service;
        // Any status other than NotActivated, such as expired or revoked, skips the activation
        // window here.
        if (service is null || service.Current.Status != LicenseStatus.NotActivated)
            return true; // already licensed, or nothing to activate against

        var window = new ActivationWindow(service);
        return window.ShowDialog() == true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        LicensingHost.Shutdown();
        base.OnExit(e);
    }
}
