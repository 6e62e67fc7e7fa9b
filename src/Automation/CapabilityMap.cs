/*
 * Builds a machine-readable catalogue of the objects an automated caller may configure. Each
 * object lists its tool names, manual section, guidance text and a rule set for each of its
 * fields: type, default, range, allowed values and whether the field is required. Build assembles
 * the whole tree from anonymous objects on every call, using the private Field helper so all field
 * entries share one property layout. Allowed-value lists for some enum-typed fields are read from
 * the model enums at run time, while others are written out as string arrays. No state is kept
 * between calls and no call order is needed, and the FieldSpec and ObjectSpec records declare
 * typed counterparts to a field entry and an object entry.
 */
using System.Collections.Generic;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Automation;

/// <summary>
/// A machine-readable catalogue of the things AI can configure, the field-by-field valid-value
/// rules for each, and a decision guide.
/// </summary>
public static class CapabilityMap
{
    /// <summary>
    /// Returns a new anonymous object on each call, holding a schema version, the usage guidance,
    /// the delay enum names and the array of object entries. Every value is built inside the
    /// method, so nothing is cached or shared, and a caller that changes the returned arrays
    /// affects only its own copy. Field defaults are passed as object and keep their literal types:
    /// 50 becomes a boxed int, "FixedMilliseconds" stays a string, false a bool, and null marks a
    /// field with no default.
    /// </summary>
    public static object Build()
    {
        // A const local that is emitted under the member name version, because an anonymous-type
        // member built by projection takes the local's name. It is fixed at 1 here and does not
        // move when entries are added or edited.
        const int version = 1;

        // A chain of string literals joined with + is folded into one compile-time constant, which
        // is what allows a const declaration here; it is returned as how_to_use. The text gives a
        // caller the same split the time_channel, row_filter and math_channel entries draw:
        // per-row expressions for filters and math channels, time channels for anything computed
        // across samples.
        const string How =
            "Consult this before configuring. Validate every value against the field's type/range/enum. " +
            "Prefer the native object (e.g. a Rate of Change time channel) over assembling primitives. " +
            "A math/filter expression is per-row and CANNOT compute a rate — rates must be time channels.";

        // Enum.GetNames returns the member names of TimeChannelKind and TimeDelayMode as strings,
        // so these lists follow the enum declarations with no edits here. The same two calls also
        // feed the kind and delay_mode fields of the time_channel entry, so the top-level
        // delay_enums and those field lists always hold the same names.
        var delayEnums = new { kind = System.Enum.GetNames<TimeChannelKind>(), mode = System.Enum.GetNames<TimeDelayMode>() };

        // Typed as object[] because each entry is its own anonymous object. Every entry carries
        // the same six members, id, title, guided_tool, manual_section, notes and fields, in that
        // order, and fields is itself an object[] of Field results. Some allowed-value lists are
        // drawn from CellFilterKind, MapSourceKind and the delay enums. Others are written as
        // literal string arrays: map_tool tool, efi_calculator tab, health_rule severity and
        // worst_is, and axis axis and regrid. Those literal lists are not tied to any enum type.
        var objects = new object[]
        {
            new
            {
                // In the time_channel entry, window_ms defaults to 50 within 1..60000 and delay_ms
                // to 250 within 0..5000. The window sizing rule, applied to a 25 Hz log, gives a
                // 1000 / 25 = 40 ms interval, so about 3 × 40 = 120 ms, with 80 ms as floor and
                // 200 ms as ceiling. sensor_distance_in and velocity_constant both default to 34
                // and carry no min or max. Only kind and source are flagged required. The
                // dependency of rpm_channel on RpmBased appears only in its notes, since the
                // required flag is a single bool.
                id = "time_channel", title = "Time / Delay Channel",
                guided_tool = "guided_create_time_channel", manual_section = "delay-channels (13)",
                notes = "Time-aware derived channel. This is the ONLY way to compute a rate/delta/derivative.",
                fields = new object[]
                {
                    Field("kind",  "enum", "RateOfChange", enums: System.Enum.GetNames<TimeChannelKind>(), required: true,
                          notes: "RateOfChange = per-second delta; TimeDelay = time shift; RollingAverage = smoothing; Difference = raw change."),
                    Field("source", "channel", null, required: true,
                          notes: "An existing channel key/name from the loaded log or workspace. Choose deliberately — the rate is computed on THIS channel."),
                    Field("name", "string", null, notes: "Output channel name (e.g. TPS_Rate). Ignored when overwrite_source = true."),
                    Field("description", "string", null, notes: null),
                    Field("overwrite_source", "bool", false,
                          notes: "true = write back in place under the source's name (use for a TimeDelay correction like O2 alignment). false = new separate channel (use for RateOfChange/RollingAverage/Difference)."),
                    Field("window_ms", "number", 50, min: 1, max: 60000,
                          notes: "For RateOfChange/RollingAverage/Difference. Size from the sample INTERVAL (1000/Hz): ~3x interval ideal, 2x floor, 5x ceiling. 25 Hz = 40 ms -> ~120 ms."),
                    Field("delay_ms", "number", 250, min: 0, max: 5000,
                          notes: "For TimeDelay with FixedMilliseconds mode."),
                    Field("delay_mode", "enum", "FixedMilliseconds", enums: System.Enum.GetNames<TimeDelayMode>(),
                          notes: "TimeDelay only."),
                    Field("rpm_channel", "channel", null,
                          notes: "RpmBased delay only — the speed channel. REQUIRED for RpmBased (else Actual Lambda is empty)."),
                    Field("sensor_distance_in", "number", 34,
                          notes: "RpmBased delay: exhaust sensor distance (inches)."),
                    Field("velocity_constant", "number", 34,
                          notes: "RpmBased delay: gas velocity constant (Gas 34, Methanol 40)."),
                    Field("enable", "bool", true,
                          notes: "Tick the channel's Enabled box so it computes and appears everywhere."),
                },
            },

            new
            {
                id = "row_filter", title = "Custom (row) Filter",
                guided_tool = "guided_create_row_filter", manual_section = "filters (12)",
                notes = "Boolean condition; a row is EXCLUDED when the condition is true. Enabled filters AND together.",
                fields = new object[]
                {
                    Field("name", "string", null, required: true),
                    Field("expression", "string", null, required: true,
                          notes: "Boolean ƒx expression referencing channels in [brackets], e.g. abs([TPS_Rate]) > 200. To filter on a rate, create the rate as a time channel first."),
                    Field("description", "string", null),
                    Field("enable", "bool", true),
                },
            },

            new
            {
                id = "math_channel", title = "Math Channel",
                guided_tool = "guided_create_math_channel / guided_edit_math_channel", manual_section = "math-channels (11)",
                notes = "Per-row formula. Stateless: cannot compute rates/deltas over time (use a time channel).",
                fields = new object[]
                {
                    Field("name", "string", null, required: true),
                    Field("expression", "string", null, required: true, notes: "e.g. [O2_General] + [O2_Correction]"),
                    Field("description", "string", null),
                    Field("enable", "bool", true),
                },
            },

            new
            {
                id = "scatter_plot", title = "2D Scatter Plot",
                guided_tool = "guided_add_scatter / guided_edit_scatter", manual_section = "scatter (see manual)",
                notes = "Presentation only (never changes the tune). X vs Y, optional Z channel mapped to point colour. Applied live.",
                fields = new object[]
                {
                    Field("x", "channel", null, required: true, notes: "Horizontal-axis channel (must exist in the loaded log)."),
                    Field("y", "channel", null, required: true, notes: "Vertical-axis channel."),
                    Field("z", "channel", null, notes: "Optional channel mapped to point colour; 'none' for a solid colour."),
                    Field("name", "string", null),
                    Field("point_size", "number", 2, min: 1, max: 10),
                },
            },

            new
            {
                id = "scatter_plot_3d", title = "3D Scatter Plot",
                guided_tool = "guided_add_scatter3d / guided_edit_scatter3d", manual_section = "scatter (see manual)",
                notes = "Presentation only. Three spatial axes X/Y/Z plus an optional colour channel (the 4th dimension). Applied live.",
                fields = new object[]
                {
                    Field("x", "channel", null, required: true),
                    Field("y", "channel", null, required: true),
                    Field("z", "channel", null, required: true),
                    Field("color", "channel", null, notes: "Optional 4th-dimension channel mapped to colour; 'none' for none."),
                    Field("name", "string", null),
                    Field("point_size", "number", 3, min: 1, max: 10),
                },
            },

            new
            {
                id = "map", title = "Map (fuel/target/computed table)",
                guided_tool = "map_add / map_edit / map_delete; map_read / map_set_cells; map_tool",
                manual_section = "maps (5), formulas (10)",
                notes =
                    "A grid of cells over the workspace X/Y axes. Read with map_read, write cells with " +
                    "map_set_cells, run tools with map_tool. Computed maps derive from a formula referencing " +
                    "other maps by [MapId]; an inverse formula gives two-way editing. [SampleCount] is a " +
                    "per-cell coverage token; [MapId.N], [MapId.StdErr], [MapId.StdDev], [MapId.Confidence], " +
                    "[MapId.Mean], [MapId.Rejected] (also RawN, Min, Max) are per-cell statistics of a log-derived map.",
                fields = new object[]
                {
                    Field("name", "string", null, required: true),
                    Field("source_kind", "enum", MapSourceKind.UserEntered.ToString(),
                          enums: System.Enum.GetNames<MapSourceKind>()),
                    Field("formula", "string", null,
                          notes: "For Computed maps: references other maps by [MapId], e.g. (1+[NewMap6]/100)*[NewMap2]."),
                    Field("inverse_formula", "string", null, notes: "Two-way sync: writes the change back to a paired editable map."),
                    Field("editable", "bool", false),
                    Field("decimal_places", "number", 2, min: 0, max: 3),
                    Field("log_value_channel", "channel", null,
                          notes: "For LogDerived maps: the channel binned per cell."),
                    Field("save_contents", "bool", false),
                },
            },

            new
            {
                id = "map_tool", title = "Map tuning tool (on a cell region)",
                guided_tool = "map_tool", manual_section = "grid-tools (6)",
                notes = "Runs on an editable map's cell region. Region = grid indices (x0/x1/y0/y1) or axis-value ranges (x_min/x_max, y_min/y_max). Undoable.",
                fields = new object[]
                {
                    Field("tool", "enum", null, enums: new[] { "smooth", "interp_h", "interp_v", "smart_fill", "add", "subtract", "multiply" }, required: true),
                    Field("target", "map", null, required: true, notes: "Editable target map id/name."),
                    Field("value", "number", null, notes: "Step for add/subtract; factor for multiply (1.05 = +5%)."),
                },
            },

            new
            {
                id = "delay_align", title = "Wideband O2 Delay-Alignment tuner",
                guided_tool = "delay_align_show / delay_align_set / delay_align_set_compare_map / delay_align_autofit / delay_align_accept / delay_align_get",
                manual_section = "delay-channels (13)",
                notes = "Drives the per-channel delay tuner. Set the slider (0-600 ms) or Auto-fit against a compare " +
                       "fuel map, then Accept to apply + enable. appliedMs (from delay_align_get / ui_get_state.delayAlign) " +
                       "is the EFFECTIVE delay in force (0 when the channel is disabled) — use it to confirm the O2 delay " +
                       "is not 0.",
                fields = new object[]
                {
                    Field("show", "bool", null, notes: "delay_align_show: reveal/hide the tuner panel."),
                    Field("ms", "number", null, min: 0, max: 600,
                          notes: "delay_align_set: slider delay."),
                    Field("map", "map", null, notes: "compare fuel map for the ripple overlay / auto-fit."),
                },
            },

            new
            {
                id = "cell_filters", title = "Cell Filters (left panel)",
                guided_tool = "set_cell_filters", manual_section = "filters (12)",
                notes =
                    "Decide which logged samples/cells count in each log-derived map: one ordered list of " +
                    "filters (minimum samples, sigma outlier rejection, max std error, max std error %, max " +
                    "std dev, min confidence, or a Condition formula), each optionally for one map; " +
                    "set_cell_filters replaces the whole list. Rejected cells are left empty. Maps recompute. " +
                    "Undoable. The user edits them in Workspace -> Cell Filters... Current values: ui_get_state -> cellFilters.",
                fields = new object[]
                {
                    Field("rules", "array", null, required: true,
                          notes: "The FULL list in run order, one object per filter with the fields below; [] clears them."),
                    Field("kind", "enum", null, enums: System.Enum.GetNames<CellFilterKind>(), required: true,
                          notes: "Per filter: which test it makes."),
                    Field("value", "number", null, min: 0, notes: "Per filter: its limit (every kind but Condition), e.g. 2 for sigma outliers."),
                    Field("formula", "string", null, notes: "Per filter, Condition only: a cell-stat formula, e.g. [StdErr] <= 0.01."),
                    Field("map", "map", null, notes: "Per filter: narrows it to one map (id or name)."),
                    Field("enabled", "bool", true),
                },
            },

            new
            {
                id = "timeline", title = "Timeline Cursor (left panel)",
                guided_tool = "set_timeline", manual_section = "timeline (14)",
                notes = "Cursor + trail on the map grid while scrubbing the log. Current values: ui_get_state -> timeline.",
                fields = new object[]
                {
                    Field("enabled", "bool", true),
                    Field("tail_length", "number", 50, min: 0, max: 100000, notes: "Trail length in samples."),
                },
            },

            new
            {
                id = "data_graph", title = "Data Graph channels",
                guided_tool = "graph_channels (no args = list)", manual_section = "data-graph (7)",
                notes = "Which channels the time-series Data Graph plots. Currently graphed: ui_get_state -> graphedChannels.",
                fields = new object[]
                {
                    Field("show", "string", null, notes: "JSON array of channel names to graph."),
                    Field("hide", "string", null, notes: "JSON array of channel names to stop graphing."),
                    Field("only", "bool", false, notes: "Graph exactly the 'show' list."),
                },
            },

            new
            {
                id = "efi_calculator", title = "EFI Calculator (Tools menu)",
                guided_tool = "calc_* tools + convert_units (compute, no app needed); ui_show_efi_calculator (show it to the user)",
                manual_section = "efi-calculator (21) — every formula with worked examples",
                notes =
                    "Injector-size / fuel-pressure change (map multiplier = 1/flow ratio, flow ∝ √ΔP), " +
                    "duty cycle, injector & pump sizing (BSFC), fuel/AFR switch, airflow/VE, " +
                    "air density correction (IAT/baro/humidity vs a 20 °C / 100 kPa reference → fuel multiplier + IAT and baro comp tables; calc_air_density_correction), " +
                    "boost/altitude, speed/gearing, ignition coil + injector electrical load and " +
                    "battery budget (calc_ignition_electrical; log_electrical_usage over a recorded log), unit conversion. " +
                    "Never estimate this math — call the tool. Apply a multiplier to a map with map_tool multiply.",
                fields = new object[]
                {
                    Field("tab", "enum", null,
                          enums: new[] { "injector", "pressure", "duty", "sizing", "fuel", "airflow", "density", "boost", "speed", "ignition", "units" },
                          notes: "ui_show_efi_calculator tab; call it with just the tab to list that tab's field keys."),
                },
            },

            new
            {
                id = "health_rule", title = "Log Health Scan rule (Workspace → Log Health Scan)",
                guided_tool = "health_rule_add / health_rule_edit / health_rule_delete / health_add_standard; run with health_scan",
                manual_section = "health-scan (24)",
                notes =
                    "A boolean ƒx condition over log channels that is TRUE while there's a problem; events " +
                    "shorter than min_duration_ms are ignored and TRUE rows < 0.25 s apart merge. Rules " +
                    "referencing channels missing from the log are skipped (available=false). Saved in the " +
                    "config; undoable. A built-in dropped-sample check always runs.",
                fields = new object[]
                {
                    Field("name", "string", null, required: true),
                    Field("condition", "formula(bool)", null, required: true,
                          notes: "e.g. [Lambda] > 0.92 && [TPS] > 70 — the user's channels, limits in the log's units."),
                    Field("severity", "enum", "Warning", enums: new[] { "Critical", "Warning", "Info" }),
                    Field("category", "string", "General",
                          notes: "Fueling, Ignition, Engine, Electrical, Data, General or custom."),
                    Field("min_duration_ms", "number", 200, min: 0,
                          notes: "0 = any single sample (e.g. knock)."),
                    Field("measure", "formula", null,
                          notes: "Optional value reported per event, e.g. [Lambda]."),
                    Field("worst_is", "enum", "Max", enums: new[] { "Max", "Min" }),
                    Field("advice", "string", null, notes: "Shown to the user with the result."),
                    Field("enabled", "bool", true),
                },
            },

            new
            {
                id = "axis", title = "Map Axis (X/rpm or Y/load)",
                guided_tool = "set_axes (both axes + re-grid) / set_axis / set_reverse_y",
                manual_section = "workspace (4), axes",
                notes =
                    "The two axes the grid is binned over. Prefer set_axes to retarget the grid to a different " +
                    "engine: set either/both axes' channel+breakpoints+units at once and RE-GRID every map so " +
                    "they stay congruent (regrid 'interpolate' resamples UserEntered/ConfigStored contents, " +
                    "'blank' clears them; Computed recompute, LogDerived rebin). Channels must be loaded-log " +
                    "columns. Read current values from ui_get_state -> axesAndSignals.",
                fields = new object[]
                {
                    Field("axis", "enum", null, enums: new[] { "x", "y" }, notes: "set_axis only (main grid). x = columns, y = rows; either can be RPM or load."),
                    Field("channel", "channel", null, notes: "FTT signal this axis bins on, e.g. RPM, TPS, MAP."),
                    Field("breakpoints", "string", null, notes: "Comma/space-separated numbers, need >=2, strictly increasing, e.g. '500,1000,2000,3000'."),
                    Field("units", "string", null, notes: "Axis units label, e.g. RPM or kPa."),
                    Field("decimal_places", "number", 3, min: 0, max: 3, notes: "Decimal places for this axis's breakpoint labels (trailing zeros trimmed), like a map's decimals."),
                    Field("reverse", "bool", null, notes: "Y axis: draw the highest value at the top. X axis: draw the highest value at the left."),
                    Field("regrid", "enum", "interpolate", enums: new[] { "interpolate", "keep", "blank" }, notes: "set_axes only: how existing map contents carry to the new grid."),
                },
            },

            new
            {
                id = "signal_matching", title = "Log Setup",
                guided_tool = "log_setup_read / log_setup_suggest (the user checks them) / signals_match_report / signal_match_set / signal_set_unit / signals_list / signals_convert_workspace",
                manual_section = "signals (27)",
                notes =
                    "Which log column feeds each FTT signal (RPM, LAMBDA, ECT…), in which unit. To help the user set " +
                    "up a log: log_setup_read, then log_setup_suggest — the suggestions show in Log Setup for the user " +
                    "to check. signal_match_set changes one directly.",
                fields = new object[]
                {
                    Field("signal", "string", null, required: true, notes: "Signal token, e.g. LAMBDA, ECT, EGT_3 (signals_list)."),
                    Field("column", "string", null, required: true, notes: "Exact log column name; '' clears."),
                    Field("column_unit", "string", null, notes: "Unit the column is logged in; omitted = detected from the data."),
                    Field("new_name", "string", null, notes: "Create the user's own signal with this name."),
                },
            },

            new
            {
                id = "map_action", title = "Map Action",
                guided_tool = "map_action_add / map_action_run / map_action_delete",
                manual_section = "grid-tools (6)",
                notes = "A named one-click operation: applies a formula to a target map.",
                fields = new object[]
                {
                    Field("name", "string", null, required: true),
                    Field("target_map", "map", null, required: true),
                    Field("formula", "string", null, required: true),
                    Field("icon", "string", null),
                },
            },
        };

        // Returns the catalogue with four members. version is projected from the local const and
        // keeps that name, while how_to_use and delay_enums rename How and delayEnums to the
        // snake_case spelling used throughout the entries. delay_enums is an anonymous object with
        // kind and mode arrays. objects is the entry array as built, so its order is the written
        // order of the entries.
        return new
        {
            version,
            how_to_use = How,
            delay_enums = delayEnums,
            objects,
        };
    }

    /// <summary>
    /// Wraps one field rule in an anonymous object with the members name, type, default, min, max,
    /// enum, required and notes. The @ prefix lets the C# keywords default and enum serve as member
    /// names, and the resulting names carry no @. Omitted optional arguments leave min, max, enum
    /// and notes null and required false, so a field with no range simply carries null bounds. The
    /// default is the third positional parameter, which is why calls like Field("name", "string",
    /// null, required: true) pass null before the named arguments. Integer literals given for min
    /// or max convert implicitly to double.
    /// </summary>
    private static object Field(string name, string type, object? def = null, double? min = null, double? max = null, string[]? enums = null, bool required = false, string? notes = null)
        => new { name, type, @default = def, min, max, @enum = enums, required, notes };

    /// <summary>
    /// Typed counterpart of a field entry, with the same eight members in the same order as the
    /// Field helper's output and the same defaults for the optional ones, but in PascalCase. As a
    /// positional record it compares by value member by member, but Enum is an array compared by
    /// reference. Two specs whose Enum arrays hold equal names but are separate instances are
    /// therefore not equal.
    /// </summary>
    public sealed record FieldSpec(
        string Name,
        string Type,
        object? Default = null,
        double? Min = null,
        double? Max = null,
        string[]? Enum = null,
        bool Required = false,
        string? Notes = null);

    /// <summary>
    /// Typed counterpart of an object entry, with two differences: Fields is a
    /// List&lt;FieldSpec&gt; rather than an array, and Notes is optional and last, whereas Build
    /// supplies notes for every entry. Record equality compares Fields by reference, so two
    /// ObjectSpecs built from equal but distinct lists are unequal.
    /// </summary>
    public sealed record ObjectSpec(
        string Id,
        string Title,
        string GuidedTool,
        string ManualSection,
        List<FieldSpec> Fields,
        string? Notes = null);
}
