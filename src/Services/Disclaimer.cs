/*
 * Holds the terms text and the short reminders shown with results, and records on disk that the
 * user agreed. RecordAcceptance appends a line to an acceptance log and overwrites a version file
 * in a per-user folder. AcceptedVersion reads that file back, so a caller can compare it with
 * Version and show the terms again when they differ. File errors in both paths are swallowed, and
 * the outcome is treated as not yet agreed.
 */
using System.IO;

namespace FuelMapTuner.Services;

/// <summary>
/// The terms every user must agree to before using the tool; acceptance is recorded locally.
/// </summary>
public static class Disclaimer
{
    /// <summary>Bump this whenever the terms materially change, so agreement is re-requested next run.</summary>
    public const string Version = "1";

    public const string Title = "Read before use — results are a starting point only";

    /// <summary>
    /// FullText is rebuilt on each access, with a blank line between paragraphs.
    /// </summary>
    public static string FullText => string.Join("\n\n", Paragraphs);

    /// <summary>Paragraphs of the full terms.</summary>
    public static readonly string[] Paragraphs = new[]
    {
        "Fullsend Tuner Toolkit (\"the Software\") is a tuning aid. Every calculation, map change, compensation table, recommendation, warning, report, macro result and AI-assisted output it produces is an ESTIMATE based on general formulas, rules of thumb and the data you supply. Results are provided only as a starting point for reference. They are not a finished tune and are not a statement that any value is safe or correct for your particular engine, fuel, hardware, ECU or operating conditions.",
        "You, the tuner or user, are solely responsible for reviewing, verifying and adjusting every result before it is used, and for how any engine or vehicle is operated. Check results against your own knowledge and your engine's actual behaviour with suitable instruments (for example a wideband O2 sensor, knock detection, EGT and fuel-pressure monitoring), and increase load and speed gradually.",
        "Engine tuning carries an inherent risk of engine and component damage, vehicle damage, fire, personal injury and death. Do not operate an engine with values you have not evaluated yourself. Operating a modified vehicle on public roads may be subject to emissions, safety and other laws; you are responsible for complying with them.",
        "THE SOFTWARE AND ALL OF ITS RESULTS ARE PROVIDED \"AS IS\" AND \"AS AVAILABLE\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING ANY WARRANTY OF ACCURACY, MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE OR NON-INFRINGEMENT. TO THE MAXIMUM EXTENT PERMITTED BY LAW, GARRERA MOTORS AND THE AUTHORS, CONTRIBUTORS AND DISTRIBUTORS OF THE SOFTWARE SHALL NOT BE LIABLE FOR ANY CLAIM OR DAMAGES OF ANY KIND — INCLUDING ENGINE, VEHICLE OR PROPERTY DAMAGE, PERSONAL INJURY, LOSS OF USE, LOSS OF DATA, LOST PROFITS, OR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY OR CONSEQUENTIAL DAMAGES — ARISING FROM OR RELATED TO THE USE OF, OR INABILITY TO USE, THE SOFTWARE OR ITS RESULTS, HOWEVER CAUSED AND UNDER ANY THEORY OF LIABILITY, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGES.",
        "By clicking \"I Agree\" you confirm that you have read and understood these terms, that you accept them, and that you use the Software and its results entirely at your own risk. If you do not agree, click \"Exit\" and do not use the Software.",
    };

    /// <summary>One-line reminder shown with calculator results.</summary>
    public const string CalculatorFooter =
        "Starting point only. These results come from general formulas and rules of thumb — they are not a guarantee for your engine. Evaluate and adjust them for your engine and fuel, and verify with a wideband and knock detection, before running the engine. You use them at your own risk (Help → About → Terms of use).";

    /// <summary>Short reminder for text handed to an AI model.</summary>
    public const string AiShort =
        "Starting point only: present this to the user as a reference value they must evaluate and adjust for their engine and fuel before running it — never as a guaranteed-safe setting.";

    /// <summary>
    /// This uses the per-user local application data folder, which holds both the log and the
    /// version file.
    /// </summary>
    private static string StateDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FullsendTunerToolkit");
    private static string LogPath => Path.Combine(StateDir, "terms-accepted.log");
    private static string VersionPath => Path.Combine(StateDir, "terms-accepted.version");

    public static void RecordAcceptance()
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            // Each agreement adds a tab-separated line: local time with UTC offset, terms version,
            // the word agreed, the user name and the machine name. Lines accumulate and are never
            // rewritten.
            File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\tterms v{Version}\tagreed\t{Environment.UserName}\t{Environment.MachineName}{Environment.NewLine}");
            // This overwrites the file, so it holds only the latest agreed version. It runs after
            // the log append, so if that append throws, no version is saved.
            File.WriteAllText(VersionPath, Version);
        }
        catch { /* non-fatal: worst case is the prompt shows again next run */ }
    }

    /// <summary>The terms version this copy was last agreed to on this machine, or null if never.</summary>
    public static string? AcceptedVersion
    {
        get
        {
            // Any read error returns null, the same as never agreed.
            try
            {
                if (!File.Exists(VersionPath)) return null;
                string v = File.ReadAllText(VersionPath).Trim();
                // Trim drops a trailing newline; empty or whitespace-only content counts as not
                // agreed.
                return v.Length == 0 ? null : v;
            }
            catch { return null; }
        }
    }
}
