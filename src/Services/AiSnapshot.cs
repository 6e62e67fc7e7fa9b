/*
 * Defines the snapshot's data shape: an AiSnapshot holds workspace and log details, a report text
 * and a list of SnapGrid entries, each pairing two AxisInfo breakpoint axes and per-cell sample
 * counts with the SnapMap tables laid over them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

/// <summary>What the MCP server reads to answer questions about the loaded tune.
/// Stored under LocalAppData.</summary>
public sealed class AiSnapshot
{
    public string Workspace { get; set; } = "";
    public string? LogPath { get; set; }
    public int LogRows { get; set; }
    public string SavedUtc { get; set; } = "";
    public List<SnapGrid> Grids { get; set; } = new();
    public string TuneReport { get; set; } = "";

    /// <summary>
    /// Shares the TortarixTunerToolkit folder under LocalApplicationData with the Gemini workspace.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TortarixTunerToolkit", "ai-snapshot.json");
}

public sealed class SnapGrid
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public AxisInfo AxisX { get; set; } = new();
    public AxisInfo AxisY { get; set; } = new();
    public int[][] SampleCounts { get; set; } = Array.Empty<int[]>();
    public List<SnapMap> Maps { get; set; } = new();

    /// <summary>The first map holding a report role, or null when none does.</summary>
    public SnapMap? MapOf(MapReportRole role) => Maps.FirstOrDefault(m => m.Role == role);
}

public sealed class AxisInfo
{
    public string Channel { get; set; } = "";
    public double[] Breakpoints { get; set; } = Array.Empty<double>();
}

public sealed class SnapMap
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public MapReportRole Role { get; set; }
    /// <summary>
    /// Cells are nullable, so a table can hold gaps where no value is set.
    /// </summary>
    public double?[][] Values { get; set; } = Array.Empty<double?[]>();
}
