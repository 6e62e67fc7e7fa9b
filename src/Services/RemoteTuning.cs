using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace FuelMapTuner.Services;

/// <summary>
/// Internet Remote Tuning (manual section 26), carried by RustDesk, an outside program that ships
/// unmodified in the RemoteTuning folder beside the exe or is installed on the computer. The
/// customer's Allow starts RustDesk so a tuner can ask to connect, and reads this computer's
/// RustDesk ID as the code; the tuner's Connect opens a RustDesk session to the code typed.
/// Only what this class started is ever ended.
/// </summary>
public sealed class RemoteTuning : INotifyPropertyChanged
{
    public static RemoteTuning Instance { get; } = new();

    private const string Title = "Internet Remote Tuning";

    // The copy started by Allow (customer side) and the session started by Connect (tuner side).
    private Process? _allowProcess;
    private Process? _connectProcess;
    private string _code = "";
    private string _tunerCode = "";

    private RemoteTuning() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>This computer's RustDesk ID in groups of three, e.g. "123 456 789"; empty while not allowing.</summary>
    public string Code
    {
        get => _code;
        private set { _code = value; Raise(nameof(Code)); }
    }

    /// <summary>The customer's code as the tuner typed it; spaces don't matter.</summary>
    public string TunerCode
    {
        get => _tunerCode;
        set { _tunerCode = value ?? ""; Raise(nameof(TunerCode)); }
    }

    public bool IsAllowing => _allowProcess != null;
    public bool IsConnecting => _connectProcess != null;
    public string AllowLabel => IsAllowing ? "Stop" : "Allow";
    public string ConnectLabel => IsConnecting ? "End Session" : "Connect";

    /// <summary>Allow, or Stop when already allowing.</summary>
    public async Task ToggleAllowAsync(Window owner)
    {
        if (_allowProcess != null)
        {
            StopAllow();
            return;
        }

        // The customer side prefers the Toolkit's own copy.
        string? exe = FindRustDesk(bundledFirst: true);
        if (exe == null)
        {
            NotFound(owner);
            return;
        }

        // A RustDesk already running (the tray app or its service) holds this computer's ID, so a
        // second copy can't be started beside it.
        if (IsRustDeskRunning(exe))
        {
            MessageBox.Show(owner,
                "RustDesk is already running on this computer, so the Toolkit can't start its own copy.\n\n" +
                "Quit RustDesk first: right-click its icon next to the clock and choose Quit (if RustDesk is installed as a service, " +
                "stop the RustDesk service too). Then click Allow again.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(owner,
                "Let your tuner see and use this computer over the internet?\n\n" +
                "Only do this for a tuner you know and have arranged a session with. Nobody can connect until you click Accept " +
                "in the RustDesk box, and you can disconnect at any time.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        Process started = Start(exe);
        _allowProcess = started;
        RaiseState();

        string? id = await Task.Run(() => WaitForId(exe));
        // Stop or Shutdown may have ended this copy while the ID was awaited.
        if (!ReferenceEquals(_allowProcess, started))
        {
            return;
        }

        if (id == null)
        {
            StopAllow();
            MessageBox.Show(owner, "RustDesk started but did not report this computer's ID, so there is no code to give your tuner. Click Allow to try again.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Code = Spaced(id);
    }

    /// <summary>Puts the code on the clipboard to text or email to the tuner.</summary>
    public void CopyCode()
    {
        if (string.IsNullOrEmpty(Code))
        {
            MessageBox.Show("There is no code yet: click Allow first.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(Code);
    }

    /// <summary>Connect to <see cref="TunerCode"/>, or End Session when connected.</summary>
    public Task ToggleConnectAsync(Window owner)
    {
        if (_connectProcess != null)
        {
            EndProcess(ref _connectProcess);
            RaiseState();
            return Task.CompletedTask;
        }

        string id = new string(TunerCode.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (id.Length == 0)
        {
            MessageBox.Show(owner, "Type your customer's code first.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return Task.CompletedTask;
        }

        // The tuner side uses an installed RustDesk when there is one.
        string? exe = FindRustDesk(bundledFirst: false);
        if (exe == null)
        {
            NotFound(owner);
            return Task.CompletedTask;
        }

        _connectProcess = Start(exe, "--connect", id);
        RaiseState();
        return Task.CompletedTask;
    }

    /// <summary>Ends whatever this class started; called when the main window closes.</summary>
    public void Shutdown()
    {
        EndProcess(ref _allowProcess);
        EndProcess(ref _connectProcess);
        Code = "";
        RaiseState();
    }

    private void StopAllow()
    {
        EndProcess(ref _allowProcess);
        Code = "";
        RaiseState();
    }

    private static void NotFound(Window owner)
    {
        MessageBox.Show(owner,
            "RustDesk, which carries the remote connection, was not found: neither in the RemoteTuning folder beside the Toolkit " +
            "nor installed on this computer. Reinstall the Toolkit, or install RustDesk, and try again.",
            Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The RemoteTuning folder beside the exe (a RustDesk exe there may carry its server settings in
    /// its file name, so any rustdesk*.exe is taken) or the standard install folder.
    /// </summary>
    private static string? FindRustDesk(bool bundledFirst)
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "RemoteTuning");
        string? bundled = Directory.Exists(folder) ? Directory.GetFiles(folder, "rustdesk*.exe").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault() : null;
        string installedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
        string? installed = File.Exists(installedPath) ? installedPath : null;
        return bundledFirst ? bundled ?? installed : installed ?? bundled;
    }

    private bool IsRustDeskRunning(string exe)
    {
        var names = new[] { "rustdesk", Path.GetFileNameWithoutExtension(exe) }.Distinct(StringComparer.OrdinalIgnoreCase);
        var running = names.SelectMany(Process.GetProcessesByName).ToList();
        bool any = running.Any(p => p.Id != _connectProcess?.Id);
        running.ForEach(p => p.Dispose());
        return any;
    }

    private Process Start(string exe, params string[] arguments)
    {
        // Each argument is passed as one, so a typed code can't add options of its own.
        var info = new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)!
        };
        var process = Process.Start(info)!;
        // Closing RustDesk's own window ends the state here too.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => Application.Current?.Dispatcher.InvokeAsync(() => Exited(process));
        return process;
    }

    private void Exited(Process process)
    {
        if (ReferenceEquals(_allowProcess, process))
        {
            _allowProcess = null;
            Code = "";
        }
        else if (ReferenceEquals(_connectProcess, process))
        {
            _connectProcess = null;
        }
        else
        {
            return;
        }

        process.Dispose();
        RaiseState();
    }

    private static void EndProcess(ref Process? process)
    {
        Process? p = process;
        process = null;
        if (p == null) return;
        // RustDesk starts helper processes of its own (server, connection manager); the whole tree goes.
        try
        {
            if (!p.HasExited) p.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { /* already gone */ }
        catch (Win32Exception) { /* a helper it raised beyond our rights */ }
        catch (AggregateException) { /* the same, for one of several helpers */ }
        p.Dispose();
    }

    /// <summary>
    /// Asks the running copy for its ID with RustDesk's --get-id, once a second for up to 30 seconds,
    /// until it prints one (digits only).
    /// </summary>
    private static string? WaitForId(string exe)
    {
        for (int attempt = 0; attempt < 30; attempt++)
        {
            var info = new ProcessStartInfo(exe, "--get-id")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)!
            };
            using (var query = Process.Start(info)!)
            {
                string output = query.StandardOutput.ReadToEnd();
                query.WaitForExit();
                string id = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
                if (id.Length > 0 && id.All(char.IsAsciiDigit))
                {
                    return id;
                }
            }

            Thread.Sleep(1000);
        }

        return null;
    }

    // "123456789" becomes "123 456 789".
    private static string Spaced(string id) =>
        string.Join(" ", Enumerable.Range(0, (id.Length + 2) / 3).Select(i => id.Substring(i * 3, Math.Min(3, id.Length - i * 3))));

    private void RaiseState()
    {
        Raise(nameof(IsAllowing));
        Raise(nameof(IsConnecting));
        Raise(nameof(AllowLabel));
        Raise(nameof(ConnectLabel));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
