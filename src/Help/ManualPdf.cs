using System.Diagnostics;
using System.IO;
using System.Text;

namespace FuelMapTuner.Help;

/// <summary>
/// Renders the manual HTML to a PDF using the Microsoft Edge already on every Windows
/// box (headless --print-to-pdf).
/// </summary>
public static class ManualPdf
{
    /// <summary>
    /// The "Open Manual PDF" target, cached under the user's local application data.
    /// </summary>
    public static string CachedPdfPath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(appData, "TortarixTunerToolkit", "TortarixTunerToolkit-Manual.pdf");
        }
    }

    /// <summary>
    /// Returns the cached or fresh PDF path, or null on any failure, and never throws.
    /// </summary>
    public static string? EnsurePdf()
    {
        try
        {
            var path    = CachedPdfPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Reuse a cached file only if it was written by THIS build. A plain file-exists
            // check would keep whatever copy a previous run happens to have on disk
            // forever, even after a rebuild that changes the manual. Compare against the
            // app's own executable's last-write time; if the PDF is older than the
            // executable, regenerate.
            if (File.Exists(path)) {
                var exe = Process.GetCurrentProcess().MainModule?.FileName;
                // When the executable path is unknown, any existing file is reused as is.
                if (exe == null || File.GetLastWriteTimeUtc(path) >= File.GetLastWriteTimeUtc(exe))
                {
                    return path;
                }
            }
            return Generate(path);
        }
        catch { return null; }
    }

    public static string? Generate(string pdfPath) {
        return HtmlToPdf(ManualExport.BuildHtml(), pdfPath);
    }

    public static string? HtmlToPdf(string html, string pdfPath)
    {
        try
        {
            var edge = FindEdge();
            if (edge == null) return null;

            // GUID names keep concurrent runs from sharing a temp page or profile.
            var tempHtmlPath = Path.Combine(Path.GetTempPath(),
                                            "ftt-print-" + Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(tempHtmlPath, html, new UTF8Encoding(false));
            var userData = Path.Combine(Path.GetTempPath(),
                                        "ftt-edge-" + Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo(edge)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("--headless");
            psi.ArgumentList.Add("--disable-gpu");
            psi.ArgumentList.Add("--no-first-run");
            // A throwaway profile stops the headless instance from sharing a profile with an Edge
            // window already open.
            psi.ArgumentList.Add("--user-data-dir=" + userData);
            psi.ArgumentList.Add("--no-pdf-header-footer");
            psi.ArgumentList.Add("--print-to-pdf=" + pdfPath);
            // A file URI percent-encodes spaces and other characters in the temp path.
            psi.ArgumentList.Add(new Uri(tempHtmlPath).AbsoluteUri);
            try
            {
                using var p = Process.Start(psi);
                if (p == null) return null;
                // The wait is bounded at 25 s. On timeout the process is killed and null is
                // returned.
                if (!p.WaitForExit(25000))
                {
                    try { p.Kill(); } catch { }
                    return null; // timed out
                }
            }
            finally
            {
                // Cleanup runs after a normal exit, a timeout or a start failure alike.
                try { if (Directory.Exists(userData)) Directory.Delete(userData, true); } catch { }
                try { File.Delete(tempHtmlPath); } catch { }
            }

            // Success is judged only by a file existing at pdfPath.
            return File.Exists(pdfPath) ? pdfPath : null;
        }
        catch { return null; }
    }

    private static string? FindEdge()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),    "Microsoft", "Edge", "Application", "msedge.exe"),
        };
        // The x86 Program Files location is checked first.
        foreach (var c in candidates) if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
        return null;
    }
}
