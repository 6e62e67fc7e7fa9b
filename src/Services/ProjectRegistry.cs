using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using FuelMapTuner.Licensing;

namespace FuelMapTuner.Services;

/// <summary>
/// Persists which cloud projects are active on this computer so the project limit and the
/// switch counter survive restarts.
///
/// This is a convenience, not the enforcement boundary: the list lives in per-user data and
/// can be deleted or restored by the user.
/// </summary>
public sealed class ProjectRegistry
{
    private const string FileName = "projects.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    [JsonPropertyName("switchCount")]
    public int SwitchCount { get; set; }

    /// <summary>
    /// The cloud projects currently active here, in the order they were activated.
    /// When switching at the limit the oldest is retired to make room for the new one.
    /// </summary>
    [JsonPropertyName("activeProjectIds")]
    public List<string> ActiveProjectIds { get; set; } = [];

    /// <summary>
    /// Cloud projects that have been claimed or switched to on this computer.
    /// </summary>
    [JsonPropertyName("editedProjectIds")]
    public List<string> EditedProjectIds { get; set; } = [];

    /// <summary>
    /// Last known cloud project names, keyed by project id. A convenience label, nothing more.
    /// </summary>
    [JsonPropertyName("projectNames")]
    public Dictionary<string, string> ProjectNames { get; set; } = [];

    // Set by LoadFrom() so Save() writes to the same place it was read from.
    [JsonIgnore]
    public string SavePath { get; set; } = "";

    [SupportedOSPlatform("windows")]
    public static string FilePath => Path.Combine(MachineIdentity.AppDataDirectory, FileName);

    [SupportedOSPlatform("windows")]
    public static ProjectRegistry Load() => LoadFrom(FilePath);

    internal static ProjectRegistry LoadFrom(string path)
    {
        ProjectRegistry registry;
        try
        {
            // A missing, unreadable or malformed file yields an empty registry instead of failing
            // startup, which also resets the switch count and active list.
            registry = File.Exists(path)
                ? JsonSerializer.Deserialize<ProjectRegistry>(File.ReadAllText(path), JsonOptions) ?? new ProjectRegistry()
                : new ProjectRegistry();
        }
        catch (Exception)
        {
            registry = new ProjectRegistry();
        }

        registry.SavePath = path;
        return registry;
    }

    public void Save()
    {
        try
        {
            var target = SavePath;
            if (string.IsNullOrWhiteSpace(target))
            {
                // Without a load path the default location is only available on Windows, so
                // elsewhere the save is skipped.
                if (!OperatingSystem.IsWindows())
                {
                    return;
                }

                target = FilePath;
            }

            var directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(target, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception)
        {
            // An unsaved registry only forgets which projects were active.
        }
    }

    /// <summary>
    /// Whether <paramref name="projectId"/> already holds one of the active slots, or, if not,
    /// whether one is free for it. Performs no mutation.
    ///
    /// A null or non-positive <paramref name="limit"/> means the limit is unknown, which is
    /// treated as allowed.
    /// </summary>
    public bool HoldsOrCanClaimSlot(string projectId, int? limit)
    {
        // Blank ids and unknown limits are allowed so a missing limit never blocks opening a
        // project.
        if (string.IsNullOrWhiteSpace(projectId) || limit is null or <= 0)
        {
            return true;
        }

        if (ActiveProjectIds.Contains(projectId, StringComparer.Ordinal))
        {
            return true;
        }

        return ActiveProjectIds.Count < limit.Value;
    }

    /// <summary>
    /// <see cref="HoldsOrCanClaimSlot"/>, but commits: records <paramref name="projectId"/> as
    /// active when there's room, and returns false with no state change when the limit would
    /// be exceeded.
    /// </summary>
    public bool TryClaimSlot(string projectId, int? limit)
    {
        if (string.IsNullOrWhiteSpace(projectId) || limit is null or <= 0)
        {
            // With no enforced limit the project is recorded as edited but does not take an active
            // slot.
            if (RecordEdited(projectId))
            {
                Save();
            }

            return true;
        }

        if (ActiveProjectIds.Contains(projectId, StringComparer.Ordinal))
        {
            if (RecordEdited(projectId))
            {
                Save();
            }

            return true;
        }

        // A full list is rejected here; only SwitchTo evicts older projects.
        if (ActiveProjectIds.Count >= limit.Value)
        {
            return false;
        }

        ActiveProjectIds.Add(projectId);
        RecordEdited(projectId);
        Save();
        return true;
    }

    /// <summary>
    /// Activates <paramref name="projectId"/> over the oldest project when the limit is already
    /// reached. Used by project switching, where the user explicitly chose to replace a project.
    /// </summary>
    public void SwitchTo(string projectId, int? limit)
    {
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return;
        }

        // Removing any existing entry first moves the project to the newest position and stops it
        // counting against the limit twice.
        ActiveProjectIds.RemoveAll(id => string.Equals(id, projectId, StringComparison.Ordinal));

        if (limit is > 0)
        {
            // Evicts from the front, which holds the oldest activation, until one slot is free; a
            // null or non-positive limit evicts nothing.
            while (ActiveProjectIds.Count >= limit.Value)
            {
                ActiveProjectIds.RemoveAt(0);
            }
        }

        ActiveProjectIds.Add(projectId);
        RecordEdited(projectId);
        // The counter rises on every switch, even when the project was already active.
        SwitchCount++;
        Save();
    }

    public void Remember(string? projectId, string? displayName)
    {
        if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(displayName))
        {
            return;
        }

        // Saving only on a changed name avoids rewriting the file on every lookup.
        if (ProjectNames.TryGetValue(projectId, out var existing) &&
            string.Equals(existing, displayName, StringComparison.Ordinal))
        {
            return;
        }

        ProjectNames[projectId] = displayName;
        Save();
    }

    public string? DisplayNameFor(string? projectId) =>
        string.IsNullOrWhiteSpace(projectId) || !ProjectNames.TryGetValue(projectId, out var name)
            ? null
            : name;

    private bool RecordEdited(string? projectId)
    {
        // Returns whether the list changed, so callers save only when something new was recorded.
        if (string.IsNullOrWhiteSpace(projectId) ||
            EditedProjectIds.Contains(projectId, StringComparer.Ordinal))
        {
            return false;
        }

        EditedProjectIds.Add(projectId);
        return true;
    }
}
