/*
 * Writes an MCP server entry into the config files of three AI clients so each can launch
 * FttMcp.exe, and prepares and launches a dedicated Gemini workspace. Each Configure method first
 * checks the executable path, then reads the client's existing file, copies it to a .bak beside
 * it, replaces only the ServerKey entry, and writes the whole file back with the path from
 * Normalize. Failures come back as a Result with Ok false and a message instead of as exceptions.
 * The Gemini setup also rewrites the workspace's settings and GEMINI.md, which StartGemini
 * refreshes again before opening a console in that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FuelMapTuner.Services;

// Configures the user's own AI client to use the Tortarix Tuner
// Toolkit as an MCP server. The client (Claude Desktop, Codex CLI,
// Gemini CLI) owns the model and its login — the toolkit only writes the
// small config block that launches FttMcp.exe. Each Configure* method
// backs up the existing file to ".bak" before touching it. No secrets
// here, ever.
public static class AiConnectionSetup
{
    /// <summary>
    /// Used as the JSON key under mcpServers, as the TOML table name mcp_servers.&lt;key&gt; and as
    /// the text GeminiConfigured searches for, so renaming it leaves entries written under the old
    /// name in place.
    /// </summary>
    public const string ServerKey = "tortarix-tuner";

    /// <summary>
    /// Path carries the written config file on success; every failure return here leaves it null.
    /// </summary>
    public readonly record struct Result(bool Ok, string Message, string? Path = null);

    // FttMcp.exe sits next to the UI in normal installs. In a source-tree
    // run it's the sibling FttMcp project's build output — check both.
    public static string? ResolveFttMcpPath()
    {
        // Candidates are tried in insertion order (install folder, then the Debug and Release
        // build outputs), and the first existing file wins; null when none exists.
        var candidates = new List<string>();
        // BaseDirectory ends with a separator, and GetParent on such a path would only strip it
        // instead of moving up a level.
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        candidates.Add(Path.Combine(baseDir, "FttMcp.exe"));
        try
        {
            // For baseDir X\src\FuelMapTuner\bin\Debug\net8.0-windows this climbs four levels to
            // X\src, giving X\src\FttMcp\bin\Debug\net8.0-windows\FttMcp.exe and the Release
            // equivalent.
            var parent = Directory.GetParent(baseDir)?.Parent?.Parent?.Parent?.FullName;
            if (parent != null)
                foreach (var cfg in new[] { "Debug", "Release" })
                    candidates.Add(Path.Combine(parent, "FttMcp", "bin", cfg, "net8.0-windows", "FttMcp.exe"));
        }
        catch { }
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Accepts only an existing file named FttMcp.exe in any letter case, so a path to any other
    /// existing file is rejected.
    /// </summary>
    public static bool IsValidFttMcpPath(string? path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(path)
           && Path.GetFileName(path).Equals("FttMcp.exe", StringComparison.OrdinalIgnoreCase);

    public static string ClaudeConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");

    public static string CodexConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "config.toml");

    public static string GeminiConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "settings.json");

    // A dedicated, tiny Gemini workspace for Tortarix Tuner. The Start Gemini button launches
    // Gemini in this folder, where its project settings and GEMINI.md context are written.
    public static string GeminiWorkspaceDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TortarixTunerToolkit", "gemini");

    /// <summary>
    /// These are heuristics: Claude counts as installed when its config folder exists, Codex when
    /// its .codex folder exists or codex is on PATH, Gemini only by PATH.
    /// </summary>
    public static bool ClaudeLikelyInstalled() => Directory.Exists(Path.GetDirectoryName(ClaudeConfigPath)!);
    public static bool CodexLikelyInstalled() => Directory.Exists(Path.GetDirectoryName(CodexConfigPath)!) || OnPath("codex");
    public static bool GeminiLikelyInstalled() => OnPath("gemini");
    /// <summary>
    /// A plain text search, so ServerKey appearing anywhere in the file counts as configured.
    /// </summary>
    public static bool GeminiConfigured()
        => File.Exists(GeminiConfigPath) && File.ReadAllText(GeminiConfigPath).Contains(ServerKey);

    // Gemini's built-in tools that are switched off in the workspace: no file writes or edits,
    // no shell commands.
    public static readonly string[] GeminiExcludedBuiltIns = { "write_file", "replace", "run_shell_command" };

    public static Result ConfigureClaudeDesktop(string? fttMcpPath)
    {
        if (!IsValidFttMcpPath(fttMcpPath))
            return new Result(false, "FttMcp.exe not found — locate it with Browse.");
        try
        {
            var path = ClaudeConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var root = new JsonObject();
            bool malformed = false;
            if (File.Exists(path))
            {
                // An existing file that parses to a JSON object is edited in place with its other
                // keys kept; if it fails to parse or is not an object, root stays empty and its
                // old content survives only in the .bak copy.
                try { if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject existing) root = existing; }
                catch { malformed = true; }
                // Taken after reading and before writing; it overwrites any earlier .bak, so only
                // the state before the latest run is kept.
                Backup(path);
            }
            // A missing or non-object mcpServers is replaced by an empty object; other listed
            // servers are preserved and only the ServerKey entry is overwritten, so reruns never
            // duplicate it.
            var servers = root["mcpServers"] as JsonObject;
            if (servers == null) { servers = new JsonObject(); root["mcpServers"] = servers; }
            servers[ServerKey] = new JsonObject
            {
                ["command"] = Normalize(fttMcpPath!),
                ["args"] = new JsonArray()
            };
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            var note = malformed ? " (the previous file was unreadable and was backed up)" : "";
            return new Result(true, $"Claude Desktop configured{note}. Fully quit and reopen Claude Desktop, then start a new chat.", path);
        }
        catch (Exception ex) { return new Result(false, "Couldn't write the Claude Desktop config: " + ex.Message); }
    }

    public static Result ConfigureCodex(string? fttMcpPath)
    {
        if (!IsValidFttMcpPath(fttMcpPath))
            return new Result(false, "FttMcp.exe not found — locate it with Browse.");
        try
        {
            var path = CodexConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Read before Backup so the merge starts from the same text the .bak receives; a
            // missing file starts from an empty string.
            var existing = File.Exists(path) ? File.ReadAllText(path) : "";
            if (File.Exists(path)) Backup(path);
            // Removing the old table first keeps repeated runs from adding duplicate
            // [mcp_servers.tortarix-tuner] headers, which TOML rejects.
            var stripped = RemoveTomlTable(existing, $"mcp_servers.{ServerKey}");
            var block = new StringBuilder();
            block.Append($"[mcp_servers.{ServerKey}]\n");
            // Only command and args are written; any other keys the old table had were dropped
            // with it.
            block.Append($"command = \"{Normalize(fttMcpPath!)}\"\n");
            block.Append("args = []\n");
            // Trailing newlines are trimmed and one blank line separates old content from the new
            // table. Example: model = "x" followed by an old [mcp_servers.tortarix-tuner] block is
            // stripped to model = "x", then written as that line, a blank line and the fresh
            // block; an empty result writes the block alone.
            var joined = stripped.TrimEnd('\r', '\n');
            File.WriteAllText(path, joined.Length == 0 ? block.ToString() : joined + "\n\n" + block);
            return new Result(true, "Codex configured. Run \"codex\" in a terminal and sign in with ChatGPT — it's connected.", path);
        }
        catch (Exception ex) { return new Result(false, "Couldn't write the Codex config: " + ex.Message); }
    }

    /// <summary>
    /// Configures Gemini CLI: adds the MCP block (launched with --gemini) to Gemini's settings.json,
    /// backing up the existing file first, then refreshes the dedicated Gemini workspace.
    /// </summary>
    public static Result ConfigureGemini(string? fttMcpPath)
        => ConfigureGemini(fttMcpPath, GeminiConfigPath, GeminiWorkspaceDir);

    /// <summary>
    /// Takes the settings file and workspace folder explicitly; the one-argument overload supplies
    /// the user-profile defaults. The flow matches ConfigureClaudeDesktop apart from lenient
    /// parsing, the --gemini argument and the workspace refresh.
    /// </summary>
    public static Result ConfigureGemini(string? fttMcpPath, string settingsPath, string workspaceDir)
    {
        if (!IsValidFttMcpPath(fttMcpPath))
            return new Result(false, "FttMcp.exe not found — locate it with Browse.");
        try
        {
            var path = settingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var root = new JsonObject();
            bool malformed = false;
            if (File.Exists(path))
            {
                try
                {
                    // Comments and trailing commas are tolerated on read, but JsonNode keeps no
                    // comments, so a rewritten settings file loses them.
                    var opts = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
                    if (JsonNode.Parse(File.ReadAllText(path), default, opts) is JsonObject existing) root = existing;
                }
                catch { malformed = true; }
                Backup(path);
            }
            if (root["mcpServers"] is not JsonObject servers)
                root["mcpServers"] = servers = new JsonObject();
            servers[ServerKey] = new JsonObject
            {
                ["command"] = Normalize(fttMcpPath!),
                ["args"] = new JsonArray("--gemini")
            };
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            // Runs after settings.json is saved, so an exception here returns a failure Result
            // although the settings entry is already written.
            WriteGeminiWorkspace(workspaceDir);
            var note = malformed ? " (the previous settings file was unreadable and was backed up)" : "";
            return new Result(true,
                $"Gemini CLI configured{note}. Click \"Start Gemini\" (or run \"gemini\" in a terminal) and choose \"Use Gemini API Key\" with a key from aistudio.google.com/apikey.",
                path);
        }
        catch (Exception ex) { return new Result(false, "Couldn't write the Gemini config: " + ex.Message); }
    }

    // Rewrites the Tortarix Tuner workspace's settings and GEMINI.md. Runs on every successful
    // configure AND at Start Gemini, so edits reach existing installs at relaunch.
    public static void WriteGeminiWorkspace() => WriteGeminiWorkspace(GeminiWorkspaceDir);

    /// <summary>
    /// Both files are overwritten completely on every call, so hand edits in the workspace are
    /// replaced; missing folders are created first.
    /// </summary>
    public static void WriteGeminiWorkspace(string dir)
    {
        var gemDir = Path.Combine(dir, ".gemini");
        Directory.CreateDirectory(gemDir);
        // Produces an indented {"tools":{"exclude":["write_file","replace","run_shell_command"]}};
        // the cast to JsonNode? turns each string into an array element.
        var settingsJson = new JsonObject
        {
            ["tools"] = new JsonObject
            {
                ["exclude"] = new JsonArray(GeminiExcludedBuiltIns.Select(t => (JsonNode?)t).ToArray())
            }
        };
        File.WriteAllText(Path.Combine(gemDir, "settings.json"), settingsJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The project context Gemini loads from the folder it was launched in.
        File.WriteAllText(Path.Combine(dir, "GEMINI.md"),
"# Tortarix Tuner Toolkit\n\nYou are helping a user tune an engine with the Tortarix Tuner Toolkit (FTT), a Windows EFI\ndata-analysis and fuel-map tuning app. You are connected to it through the `tortarix-tuner`\nMCP server, whose tools read and drive the LIVE app on the user's screen.\n\nAt the start of every session:\n1. Call `ftt_instructions` and follow it — it is the rulebook for these tools.\n2. Call `get_workspace_notes` — the user's notes for this config override generic habits.\n\nRules:\n- Do the work through the tortarix-tuner tools. Do not write or edit files on this computer and\n  do not run shell commands (those tools are switched off here on purpose).\n- The user's config is only saved by the user: use `prompt_user_save`, never write it yourself.\n- For EFI math use the calc_* tools; to find problems in a log use `health_scan`.\n- If a tool says the app isn't running, ask the user to open the Toolkit.\n- Explain in plain terms what you changed; every change can be undone with Ctrl+Z in the app.\n\nBe economical — the free tier has a small daily budget:\n- If the user has a recorded macro for the job (macro action:'list'), run it with macro action:'run' —\n  one call does the whole routine. Then just report the result.\n- If get_workspace_notes returns aiSteps, that IS the procedure: do those steps exactly, in order,\n  one tool call per step, and stop to ask if a step fails. Don't add steps.\n- With no aiSteps, follow the Workspace Notes' steps in order. Typical fast path:\n  get_workspace_notes → health_scan (show:false) → the notes' map action(s) via map_action_run →\n  read_map the map you're editing once → map_tool (smooth / smart_fill / multiply) on the regions\n  that need it → tune_quality_report once to check → prompt_user_save.\n- Use the live tools (read_map, tune_quality_report). Skip get_tune_snapshot, compare_maps,\n  tune_change_report, read_config and get_config_path unless the user asks — they repeat what\n  you already have or may be out of date.\n- Don't call ui_get_state unless something looks wrong; each reply already shows what's on screen.\n");
    }

    // Launches `gemini` in its own window, in the dedicated workspace.
    // Returns null on success, else a user-facing message.
    public static string? StartGemini()
    {
        try
        {
            // Refreshed before the PATH check, so the workspace is rewritten even when Gemini is
            // then reported missing.
            WriteGeminiWorkspace();
            // When gemini is found, cmd.exe is started through the shell in a new window with the
            // workspace as working directory; success means only that cmd.exe started.
            if (!OnPath("gemini"))
                return "Gemini CLI isn't installed yet (or isn't on PATH). Install Node.js 20+ from nodejs.org, then in PowerShell run:  npm install -g @google/gemini-cli  — then reopen the Toolkit and click Start Gemini again.";
            // cmd /k keeps the window open for gemini's own login/trust prompts.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/k title Gemini — Tortarix Tuner Toolkit && gemini",
                WorkingDirectory = GeminiWorkspaceDir,
                UseShellExecute = true
            });
            return null;
        }
        catch (Exception ex) { return "Couldn't start Gemini: " + ex.Message; }
    }

    /// <summary>
    /// Turns C:\Apps\FttMcp.exe into C:/Apps/FttMcp.exe, which also needs no escaping inside a TOML
    /// basic string, where a backslash would begin an escape sequence.
    /// </summary>
    static string Normalize(string p) => p.Replace('\\', '/');

    /// <summary>
    /// Copies to path + ".bak", replacing an earlier backup; a failed copy is ignored and the
    /// caller still writes.
    /// </summary>
    static void Backup(string path)
    {
        try { File.Copy(path, path + ".bak", overwrite: true); } catch { }
    }

    // Removes [table] and its sub-tables ([table.x]) from TOML text, leaving everything else untouched.
    static string RemoveTomlTable(string content, string table)
    {
        if (string.IsNullOrEmpty(content)) return content;
        // CRLF becomes LF first, so the rebuilt text always uses LF endings.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        var keep = new List<string>();
        bool skipping = false;
        foreach (var line in lines)
        {
            if (TomlHeader(line, out var name))
            {
                // Re-decided at every header and kept for all lines until the next one. For
                // mcp_servers.tortarix-tuner, [mcp_servers.tortarix-tuner] and
                // [mcp_servers.tortarix-tuner.env] start skipping while [mcp_servers.other] ends
                // it; matching ignores case, and lines before the first header are kept.
                skipping = name.Equals(table, StringComparison.OrdinalIgnoreCase) ||
                           name.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase);
                if (skipping) continue;
            }
            if (!skipping) keep.Add(line);
        }
        return string.Join("\n", keep);
    }

    // "[name]" -> name; returns false for anything that isn't a table header.
    internal static bool TomlHeader(string line, out string name)
    {
        name = "";
        var t = line.Trim();
        // Trim strips every leading and trailing bracket and space, so [a], [ a ] and [[a]] all
        // yield a.
        if (t.StartsWith("[") && t.EndsWith("]")) { name = t.Trim('[', ']', ' '); return true; }
        return false;
    }

    /// <summary>
    /// Tries each PATH entry with .exe, .cmd, .bat and then the bare name, returning true on the
    /// first file found; an unset PATH or any exception gives false.
    /// </summary>
    static bool OnPath(string exe)
    {
        try
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            if (path == null) return false;
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                foreach (var ext in new[] { ".exe", ".cmd", ".bat", "" })
                    if (File.Exists(Path.Combine(dir, exe + ext))) return true;
            }
        }
        catch { }
        return false;
    }
}
