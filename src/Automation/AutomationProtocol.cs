using System.Text.Json;

namespace FuelMapTuner.Automation;

/// <summary>
/// JSON-lines wire protocol over a named pipe.
/// Request : { "command": "<name>", "args": { ... } }            (one JSON object, one line)
/// Response: { "ok": true,  "narration": "<rendered sentence>", "state": { ...snapshot } }
///        or { "ok": false, "error": "<reason>" }
/// Each successful response carries "narration": a one-sentence rendering of what the command did.
/// </summary>
public static class AutomationProtocol
{
    /// <summary>Fixed pipe name so local agents/scripts can discover it without configuration.</summary>
    public const string PipeName = "ftt-automation";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so "command"/"args" bind to
    /// Command/Args; non-indented output keeps each response on one line.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };
}

public sealed class AutoRequest
{
    public string Command { get; set; } = "";
    /// <summary>
    /// Left as the default JsonElement when the request has no "args", so reading it then throws;
    /// check ValueKind first.
    /// </summary>
    public JsonElement Args { get; set; }
}

/// <summary>
/// `ok` reports whether a command COMPLETED, not what it achieved. Intent-level outcomes
/// are reported IN `result` while `ok` stays true.
/// </summary>
public sealed class AutoResponse
{
    public bool Ok { get; set; }
    public string? Narration { get; set; }   // one sentence rendering what the command did
    public List<string>? Steps { get; set; } // granular per-step log
    public object? State { get; set; }       // snapshot after the command
    public object? Result { get; set; }      // command-specific result
    public string? Error { get; set; }

    /// <summary>
    /// Only Ok and Error are set, so every other field is null in a failure reply.
    /// </summary>
    public static AutoResponse Fail(string error) => new() { Ok = false, Error = error };
}
