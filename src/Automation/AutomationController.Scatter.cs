using System.Text.Json;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Automation;

/// <summary>
/// Executes automation commands on the UI thread.
/// </summary>
public sealed partial class AutomationController
{
    /// <summary>
    /// Adds a 2-D scatter plot, or edits the one named, on the Scatter view: x, y, z ('none' for a
    /// solid colour), name (new_name when editing), point_size and the display transforms. Plots
    /// apply live, so there is no dialog to commit; the whole call is one undo step.
    /// </summary>
    private async Task<AutoResponse> GuidedScatterAsync(JsonElement a, bool edit)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");
        var name = ArgStr(a, "name");
        ScatterPlotDefinition? plot = null;
        if (edit)
        {
            if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required (the existing plot to edit).");
            plot = vm.ScatterPlots.FirstOrDefault(p => Eq(p.Name, name));
            if (plot is null) return NotFound("scatter plot", name, vm.ScatterPlots.Select(p => p.Name));
        }
        else if (string.IsNullOrWhiteSpace(ArgStr(a, "x")) || string.IsNullOrWhiteSpace(ArgStr(a, "y")))
            return AutoResponse.Fail("x and y are required (the channels to plot).");
        // Arguments are checked before anything changes, so a bad one leaves the plots as they were.
        var transforms = ScatterTransforms(a, out var transformError);
        if (transforms is null) return AutoResponse.Fail(transformError!);

        var steps = new List<string>();
        var unknown = new List<string>();
        using (vm.UndoHistory.BeginGroup(edit ? $"edit scatter plot '{name}'" : "add scatter plot"))
        {
            await SelectView("View.Scatter");
            if (plot is null)
            {
                await HighlightMain("Scatter.Add");
                vm.AddScatterPlotCommand.Execute(null);
                plot = vm.SelectedScatterPlot!;
                steps.Add($"Clicked + Add Plot — '{plot.Name}' is selected.");
            }
            else
            {
                vm.SelectedScatterPlot = plot;
                UiAutomationHelpers.Pump();
                steps.Add($"Selected scatter plot '{plot.Name}'.");
            }
            var p = plot;
            var newName = edit ? ArgStr(a, "new_name") : name;
            if (!string.IsNullOrWhiteSpace(newName))
                await SetMainField("Scatter.Name", () => p.Name = newName, steps, $"Name → {newName}.");
            if (ArgStr(a, "x") is { } x)
                await SetMainField("Scatter.X", () => p.XChannelId = PlotChannel(vm, x, unknown)!, steps, $"X → {x}.");
            if (ArgStr(a, "y") is { } y)
                await SetMainField("Scatter.Y", () => p.YChannelId = PlotChannel(vm, y, unknown)!, steps, $"Y → {y}.");
            if (ArgStr(a, "z") is { } z)
                await SetMainField("Scatter.Z", () => p.ZChannelId = PlotChannel(vm, z, unknown)!, steps, $"Z (colour) → {z}.");
            if (ArgInt(a, "point_size") is { } size)
                await SetMainField("Scatter.PointSize", () => p.PointSize = size, steps, $"Point size → {Math.Clamp(size, 1, 10)}.");
            await ApplyScatterTransforms(transforms, "Scatter", steps,
                (v => p.XDisplayScale = v, v => p.XDisplayOffset = v),
                (v => p.YDisplayScale = v, v => p.YDisplayOffset = v),
                (v => p.ZDisplayScale = v, v => p.ZDisplayOffset = v));
            // Selecting the plot is always the first step, so one step means nothing was asked.
            if (edit && steps.Count == 1) return AutoResponse.Fail("Nothing to change — provide at least one field to edit.");
        }
        if (unknown.Count > 0)
            steps.Add("⚠ Not found in the loaded log/workspace: " + string.Join(", ", unknown) + " — check the names.");
        return new AutoResponse
        {
            Ok = true,
            Narration = $"{(edit ? "Edited" : "Added")} scatter plot '{plot.Name}' ({plot.DisplayTitle}) — applied live.",
            Steps = steps,
            Result = new
            {
                name = plot.Name, x = plot.XChannelId, y = plot.YChannelId, z = plot.ZChannelId, pointSize = plot.PointSize,
                unknownChannels = unknown,
                note = "Applied live; one ui_undo reverts this call."
            },
            State = GetState()
        };
    }

    /// <summary>
    /// The same for a 3-D scatter plot on the 3D Scatter view: x, y, z (all three needed for a new
    /// plot), color ('none' for none), name / new_name, point_size and the display transforms.
    /// </summary>
    private async Task<AutoResponse> GuidedScatter3DAsync(JsonElement a, bool edit)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");
        var name = ArgStr(a, "name");
        ScatterPlot3DDefinition? plot = null;
        if (edit)
        {
            if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required (the existing 3D plot to edit).");
            plot = vm.ScatterPlots3D.FirstOrDefault(p => Eq(p.Name, name));
            if (plot is null) return NotFound("3D scatter plot", name, vm.ScatterPlots3D.Select(p => p.Name));
        }
        else if (new[] { "x", "y", "z" }.Any(k => string.IsNullOrWhiteSpace(ArgStr(a, k))))
            return AutoResponse.Fail("x, y and z are required (the channels to plot).");
        var transforms = ScatterTransforms(a, out var transformError);
        if (transforms is null) return AutoResponse.Fail(transformError!);

        var steps = new List<string>();
        var unknown = new List<string>();
        using (vm.UndoHistory.BeginGroup(edit ? $"edit 3D scatter plot '{name}'" : "add 3D scatter plot"))
        {
            await SelectView("View.Scatter3D");
            if (plot is null)
            {
                await HighlightMain("Scatter3D.Add");
                vm.AddScatterPlot3DCommand.Execute(null);
                plot = vm.SelectedScatterPlot3D!;
                steps.Add($"Clicked Add — '{plot.Name}' is selected.");
            }
            else
            {
                vm.SelectedScatterPlot3D = plot;
                UiAutomationHelpers.Pump();
                steps.Add($"Selected 3D scatter plot '{plot.Name}'.");
            }
            var p = plot;
            var newName = edit ? ArgStr(a, "new_name") : name;
            if (!string.IsNullOrWhiteSpace(newName))
                await SetMainField("Scatter3D.Name", () => p.Name = newName, steps, $"Name → {newName}.");
            if (ArgStr(a, "x") is { } x)
                await SetMainField("Scatter3D.X", () => p.XChannelId = PlotChannel(vm, x, unknown)!, steps, $"X → {x}.");
            if (ArgStr(a, "y") is { } y)
                await SetMainField("Scatter3D.Y", () => p.YChannelId = PlotChannel(vm, y, unknown)!, steps, $"Y → {y}.");
            if (ArgStr(a, "z") is { } z)
                await SetMainField("Scatter3D.Z", () => p.ZChannelId = PlotChannel(vm, z, unknown)!, steps, $"Z → {z}.");
            if (ArgStr(a, "color") is { } color)
                await SetMainField("Scatter3D.Color", () => p.ColorChannelId = PlotChannel(vm, color, unknown)!, steps, $"Colour → {color}.");
            if (ArgInt(a, "point_size") is { } size)
                await SetMainField("Scatter3D.PointSize", () => p.PointSize = size, steps, $"Point size → {Math.Clamp(size, 1, 10)}.");
            await ApplyScatterTransforms(transforms, "Scatter3D", steps,
                (v => p.XDisplayScale = v, v => p.XDisplayOffset = v),
                (v => p.YDisplayScale = v, v => p.YDisplayOffset = v),
                (v => p.ZDisplayScale = v, v => p.ZDisplayOffset = v));
            if (edit && steps.Count == 1) return AutoResponse.Fail("Nothing to change — provide at least one field to edit.");
        }
        if (unknown.Count > 0)
            steps.Add("⚠ Not found in the loaded log/workspace: " + string.Join(", ", unknown) + " — check the names.");
        return new AutoResponse
        {
            Ok = true,
            Narration = $"{(edit ? "Edited" : "Added")} 3D scatter plot '{plot.Name}' ({plot.DisplayTitle}) — applied live.",
            Steps = steps,
            Result = new
            {
                name = plot.Name, x = plot.XChannelId, y = plot.YChannelId, z = plot.ZChannelId, color = plot.ColorChannelId,
                pointSize = plot.PointSize, unknownChannels = unknown,
                note = "Applied live; one ui_undo reverts this call."
            },
            State = GetState()
        };
    }

    /// <summary>
    /// A plot channel in the spelling the pickers list it, or null for 'none'. A name the loaded log
    /// and workspace don't have is kept as given and noted in unknown.
    /// </summary>
    private static string? PlotChannel(MainViewModel vm, string given, List<string> unknown)
    {
        var name = given.Trim();
        if (name.Length == 0 || Eq(name, "none") || Eq(name, MainViewModel.NoChannel)) return null;
        var known = vm.AvailableFields.FirstOrDefault(f => Eq(f, name)) ?? vm.CsvHeaders.FirstOrDefault(h => Eq(h, name));
        if (known is null) unknown.Add(name);
        return known ?? name;
    }

    /// <summary>
    /// The display transforms asked for, per axis X, Y, Z (plotted = value × scale + offset):
    /// x_scale/x_offset (or xScale/xOffset) and the same for y and z. true_value/false_value (or
    /// trueValue/falseValue) place an on/off channel on Y: 1 is drawn at true_value, 0 at
    /// false_value. Null with an error when the arguments don't fit together.
    /// </summary>
    private static (double? Scale, double? Offset)[]? ScatterTransforms(JsonElement a, out string? error)
    {
        error = null;
        var axes = new[] { "x", "y", "z" };
        var t = axes.Select(k => (Scale: ArgDouble(a, k + "_scale") ?? ArgDouble(a, k + "Scale"),
                                   Offset: ArgDouble(a, k + "_offset") ?? ArgDouble(a, k + "Offset"))).ToArray();
        var on = ArgDouble(a, "true_value") ?? ArgDouble(a, "trueValue");
        var off = ArgDouble(a, "false_value") ?? ArgDouble(a, "falseValue");
        if (on.HasValue != off.HasValue)
        {
            error = "true_value and false_value go together (where 1 and 0 are drawn on Y).";
            return null;
        }
        if (on.HasValue) t[1] = (on - off, off);
        return t;
    }

    /// <summary>Sets each axis's display scale and offset that was asked for, as one visible step per axis.</summary>
    private async Task ApplyScatterTransforms((double? Scale, double? Offset)[] t, string view, List<string> steps,
        params (Action<double> Scale, Action<double> Offset)[] axes)
    {
        for (int i = 0; i < axes.Length; i++)
        {
            var (scale, offset) = t[i];
            if (scale is null && offset is null) continue;
            var set = axes[i];
            var axis = "XYZ"[i];
            var said = string.Join(", ", new[]
            {
                scale is { } s1 ? $"scale {s1:0.###}" : null,
                offset is { } o1 ? $"offset {o1:0.###}" : null,
            }.Where(w => w != null));
            await SetMainField($"{view}.{axis}Transform", () =>
            {
                if (scale is { } s) set.Scale(s);
                if (offset is { } o) set.Offset(o);
            }, steps, $"{axis} display transform → {said} (display only).");
        }
    }
}
