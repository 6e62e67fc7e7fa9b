/*
 * Sets up a dialog that connects Claude Desktop, the Codex CLI and Gemini CLI, in any combination,
 * to the Toolkit through FttMcp.exe, leaving all detection and configuration to AiConnectionSetup.
 * On opening it fills the path box from AiConnectionSetup's resolver and pre-ticks each app it
 * detects. Connect checks the path, then configures each ticked app and gathers the results into
 * one report. Start Gemini launches only once Gemini is configured. Every message, success or
 * error, goes through ShowResult.
 */
using System.IO;
using System.Windows;
using FuelMapTuner.Services;
using Microsoft.Win32;

namespace FuelMapTuner;

/// <summary>
/// Lets the tuner connect an AI of their choice (Claude, Codex or Gemini) to
/// the live Toolkit.
/// </summary>
public partial class ConnectAiWindow : Window
{
    public ConnectAiWindow()
    {
        InitializeComponent();
        // If the path can't be resolved the box is left empty, so Connect rejects it until the
        // user browses to the file.
        PathBox.Text = AiConnectionSetup.ResolveFttMcpPath() ?? "";

        bool claude = AiConnectionSetup.ClaudeLikelyInstalled();
        bool codex  = AiConnectionSetup.CodexLikelyInstalled();
        bool gemini = AiConnectionSetup.GeminiLikelyInstalled();

        // Pre-tick what's detected; if none, default to Claude.
        ClaudeCheck.IsChecked = claude || (!claude && !codex && !gemini);
        CodexCheck.IsChecked  = codex;
        GeminiCheck.IsChecked = gemini;

        ClaudeStatus.Text = claude
            ? "Detected on this PC. Simplest option — a chat window. Free plan works. Recommended."
            : "Not detected — install Claude Desktop first, then connect. Free plan works. Recommended.";
        CodexStatus.Text = codex
            ? "Detected on this PC. Terminal tool — no VS Code needed."
            : "Not detected — install the Codex CLI first (npm i -g @openai/codex). Terminal tool, no VS Code.";
        GeminiStatus.Text = gemini
            ? "Detected on this PC. Terminal tool. Sign in with a Gemini API key from aistudio.google.com/apikey (Google sign-in no longer works for personal accounts). Free keys: Flash models, limited and best-effort."
            : "Not detected — install Node.js 20+ (nodejs.org), then run  npm install -g @google/gemini-cli . Needs a Gemini API key from aistudio.google.com/apikey; free keys work on Flash models.";
        // Added after the detection text, so this note follows either status message.
        if (AiConnectionSetup.GeminiConfigured()) GeminiStatus.Text += " Already connected.";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Locate FttMcp.exe",
            Filter = "FttMcp (FttMcp.exe)|FttMcp.exe|Executables (*.exe)|*.exe",
            FileName = "FttMcp.exe",
        };
        // Cancelling the dialog leaves the current path as it was.
        if (dlg.ShowDialog(this) == true)
            PathBox.Text = dlg.FileName;
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so that spaces picked up when pasting don't fail the path check.
        var path = PathBox.Text.Trim();
        if (!AiConnectionSetup.IsValidFttMcpPath(path))
        {
            ShowResult("Couldn't find FttMcp.exe at that path. Use Browse… to locate it (it's in the Toolkit's install folder, or FttMcp\\bin\\...\\FttMcp.exe if you built from source).");
            return;
        }

        bool doClaude = ClaudeCheck.IsChecked == true;
        bool doCodex  = CodexCheck.IsChecked == true;
        bool doGemini = GeminiCheck.IsChecked == true;
        // With all three unticked, Connect stops here before any configuration is written.
        if (!doClaude && !doCodex && !doGemini)
        {
            ShowResult("Pick at least one AI app to connect.");
            return;
        }

        var sb = new System.Text.StringBuilder();
        // Each result becomes a ✓ or ✗ line, adds the written path only when it succeeded, and
        // ends with a blank line to separate entries.
        void Add(AiConnectionSetup.Result r)
        {
            sb.AppendLine((r.Ok ? "✓ " : "✗ ") + r.Message);
            if (r.Ok && r.Path is not null) sb.AppendLine("    " + r.Path);
            sb.AppendLine();
        }
        // The ticked apps are configured, and their results reported, in the order Claude, Codex,
        // Gemini.
        if (doClaude) Add(AiConnectionSetup.ConfigureClaudeDesktop(path));
        if (doCodex)  Add(AiConnectionSetup.ConfigureCodex(path));
        if (doGemini) Add(AiConnectionSetup.ConfigureGemini(path));

        sb.Append("Keep the Toolkit open while the AI works — it drives the live app on your screen.");
        ShowResult(sb.ToString().TrimEnd());
    }

    /// <summary>Launch Gemini CLI in its own window.</summary>
    private void StartGemini_Click(object sender, RoutedEventArgs e)
    {
        // Launching is refused until Gemini is configured, and the user is pointed to the Connect
        // step instead.
        if (!AiConnectionSetup.GeminiConfigured())
        {
            ShowResult("Connect Gemini first: tick \"Gemini CLI\" and click Connect, then Start Gemini.");
            return;
        }
        // StartGemini returns an error message or null, and null means the first-run instructions
        // are shown.
        var error = AiConnectionSetup.StartGemini();
        ShowResult(error ?? "Gemini is starting in a new window. The first time, choose \"Use Gemini API Key\" and paste a key from aistudio.google.com/apikey (\"Sign in with Google\" no longer works for personal accounts). With a free key, type  /model  and pick a Flash model. Then type  /mcp  to check the tortarix-tuner tools are connected, and ask it something — e.g. \"read my workspace notes, then run a health scan\". Gemini asks before using each tool; you can choose to always allow the tortarix-tuner tools.");
    }

    /// <summary>
    /// Stays visible once shown; each later message replaces the previous one.
    /// </summary>
    private void ShowResult(string text)
    {
        ResultText.Text = text;
        ResultBox.Visibility = Visibility.Visible;
    }
}
