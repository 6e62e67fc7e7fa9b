using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FuelMapTuner.Services;

/// <summary>
/// Creates a ready-to-go workspace (grids, maps, filters, a "copy diff" map action) for a chosen
/// fuel system, so a tuner can start from FTT's own template instead of building it by hand.
/// </summary>
public static class WorkspaceTemplates
{
    /// <summary>The fuel-system templates, in menu order: (FuelSystem, title, one-line description).</summary>
    public static readonly (FuelSystem System, string Title, string Description)[] Systems =
    {
        (FuelSystem.AlphaN, "Alpha-N",
            "Fuel table on RPM × throttle. Common on race engines with individual throttles."),
        (FuelSystem.SpeedDensity, "Speed density",
            "Fuel table on RPM × manifold pressure (MAP)."),
        (FuelSystem.VE, "VE (volumetric efficiency)",
            "VE % table on RPM × MAP; the ECU works the fuel out from it (e.g. FuelTech Vision VE mode)."),
        (FuelSystem.MassAir, "Mass air (MAF)",
            "The ECU meters fuel from a mass-airflow sensor. FTT shows the fuel error at each airflow, "
            + "to correct the MAF calibration."),
        (FuelSystem.Blend, "Alpha-N / speed density blend",
            "The ECU blends an Alpha-N table and a speed-density table by an Alpha-N % (e.g. MorDefy). "
            + "Two grids, each tuned from the rows where it supplies most of the fuel; laid out like a "
            + "motorcycle ECU (TPS or MAP across the top, RPM down the side, fuel in µs)."),
    };

    /// <summary>How the ECU corrects the fuel in closed loop, in menu order: (FuelCorrection, label, description).</summary>
    public static readonly (FuelCorrection Correction, string Label, string Description)[] Corrections =
    {
        (FuelCorrection.None, "None (open loop)",
            "The wideband reading is exactly what the table made."),
        (FuelCorrection.ClosedLoop, "Closed-loop correction %",
            "The ECU adds or removes fuel by one % (e.g. FuelTech O2 correction). "
            + "FTT takes it out of the actual λ."),
        (FuelCorrection.Trims, "Short- and long-term trims",
            "The ECU corrects with STFT and LTFT %. FTT takes both out of the actual λ."),
    };

    /// <summary>The fuel system a fuel-model name stands for, or null when it names none.</summary>
    public static FuelSystem? FromFuelModel(string? model)
    {
        // A null name is treated as empty. The match is exact and case-sensitive after trimming,
        // and any other text gives null.
        return (model ?? "").Trim() switch
        {
            "Alpha-N" => FuelSystem.AlphaN,
            "Speed density" => FuelSystem.SpeedDensity,
            "VE (volumetric efficiency)" => FuelSystem.VE,
            "Mass air" => FuelSystem.MassAir,
            "Alpha-N / speed density blend" => FuelSystem.Blend,
            _ => null,
        };
    }

    /// <summary>A fuel system's menu title.</summary>
    public static string Title(FuelSystem s)
        => Systems.First(x => x.System == s).Title;

    /// <summary>Whether the system can have secondary injectors.</summary>
    public static bool AllowsSecondary(FuelSystem s)
        => s is FuelSystem.AlphaN or FuelSystem.SpeedDensity or FuelSystem.Blend;

    /// <summary>
    /// Builds a complete, default-filled config for the chosen options: the workspace (grids and
    /// maps), channel filters (λ out of range, cold engine, throttle moving), cell filters
    /// (minimum samples, outliers), a math channel for the wideband with the ECU's corrections
    /// taken out, a λ delay channel, a rate-of-change channel and a "copy diff" map action.
    /// </summary>
    public static AppConfig Build(TemplateChoice c, Func<string, string> unitOf)
    {
        var cfg = new AppConfig();
        var ws = cfg.Workspace;
        // A blank or whitespace name falls back to "<title> workspace". Otherwise the name is
        // trimmed.
        ws.Name = string.IsNullOrWhiteSpace(c.Name) ? Title(c.System) + " workspace" : c.Name.Trim();
        ws.TimelineCursorEnabled = true;

        // MapIds run NewMap0, NewMap1… and DisplayOrder follows creation order. Reordering Map()
        // calls changes both the ids and the on-screen order. Formulas refer to ids, so a map must
        // exist before a formula names it.
        int next = 0, order = 0;
        string Id() => "NewMap" + next++;
        MapDefinition Map(string name, MapSourceKind kind, int decimals, string grid = "",
            string? formula = null, string? log = null, MapReportRole role = MapReportRole.None,
            FormulaNullHandling nulls = FormulaNullHandling.IgnoreCell)
        {
            var map = new MapDefinition
            {
                Name = name, MapId = Id(), DisplayOrder = order++, SourceKind = kind,
                DecimalPlaces = decimals, GridId = grid, Formula = formula, LogValueChannelId = log,
                ReportRole = role, NullHandling = nulls,
                // Only user-entered maps are typed in and saved with the config.
                IsEditable = kind == MapSourceKind.UserEntered,
                SaveContentsToConfig = kind == MapSourceKind.UserEntered,
            };
            ws.Maps.Add(map);
            return map;
        }

        string actualChannel = "LAMBDA";
        if (c.Correction != FuelCorrection.None)
        {
            // Undoes the correction the ECU added. With LAMBDA 0.90 and CL_CORR +5, LAMBDA_BASE =
            // 0.90 * 1.05 = 0.945. Every Actual Lambda map reads this channel instead of LAMBDA.
            actualChannel = "LAMBDA_BASE";
            cfg.MathChannels.Add(new MathChannelDefinition
            {
                Enabled = true,
                Name = actualChannel,
                Description = c.Correction == FuelCorrection.ClosedLoop
                    ? "Lambda the fuel table alone would have made: the wideband with the ECU's "
                      + "closed-loop correction taken out."
                    : "Lambda the fuel table alone would have made: the wideband with the short- and "
                      + "long-term trims taken out.",
                Expression = c.Correction == FuelCorrection.ClosedLoop
                    ? "[LAMBDA] * (1 + [CL_CORR] / 100)"
                    : "[LAMBDA] * (1 + ([STFT] + [LTFT]) / 100)",
            });
        }

        // Blend tables are in µs and show whole numbers. The other systems show 3 decimals.
        int fuelDec = c.System == FuelSystem.Blend ? 0 : 3; // µs-sized tables show whole µs

        // RPM in 500 rpm steps to 8000.
        IEnumerable<double> rpmAxis = Enumerable.Range(1, 16).Select(i => i * 500.0);
        // TPS 0–100 %, finer near closed throttle.
        double[] tpsAxis = { 0, 2, 5, 10, 15, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
        // MAP 20–200 kPa in 10 kPa steps.
        IEnumerable<double> mapAxis = Enumerable.Range(2, 19).Select(i => i * 10.0);
        // MAF 2–300 g/s.
        double[] mafAxis = { 2, 5, 10, 15, 20, 30, 40, 60, 80, 100, 150, 200, 250, 300 };

        var grid = ws.MainGrid;
        grid.AxisX = Axis("RPM", "rpm", 0, false, rpmAxis);
        // The load axis is shown with its high end at the top.
        grid.ReverseY = true;

        (MapDefinition? primary, MapDefinition diff, MapDefinition editPercent, MapDefinition? editedFuel) gridMaps;
        switch (c.System)
        {
            case FuelSystem.AlphaN:
                grid.AxisY = Axis("TPS", "%", 0, true, tpsAxis);
                gridMaps = AddGridMaps("", "");
                break;
            case FuelSystem.SpeedDensity:
                grid.AxisY = Axis("MAP", "kPa", 0, true, mapAxis);
                gridMaps = AddGridMaps("", "");
                break;
            case FuelSystem.VE:
                grid.AxisY = Axis("MAP", "kPa", 0, true, mapAxis);
                gridMaps = AddGridMaps("", "");
                break;
            case FuelSystem.MassAir:
                // Mass air puts airflow across the top and RPM down the side, which replaces the
                // RPM X axis set above.
                grid.AxisX = Axis("MAF", "g/s", 0, true, mafAxis);
                grid.AxisY = Axis("RPM", "rpm", 0, false, rpmAxis);
                gridMaps = AddGridMaps("", "");
                break;
            default:
                // Motorcycle-ECU style tables (e.g. the FuelTech Alpha-N and Speed Density tables on
                // one tab): TPS or MAP across the top, RPM down the side, fuel in µs, RPM increasing
                // upwards. Grid0 is tuned from the full-Alpha-N rows, Grid1 from the rest.
                // Both grids share the RPM axis: 800–5200 rpm in 200 rpm steps, then 400 rpm steps to 16000.
                double[] anRpmAxis =
                {
                    800, 1000, 1200, 1400, 1600, 1800, 2000, 2200, 2400, 2600, 2800, 3000, 3200, 3400,
                    3600, 3800, 4000, 4200, 4400, 4600, 4800, 5000, 5200, 5600, 6000, 6400, 6800, 7200,
                    7600, 8000, 8400, 8800, 9200, 9600, 10000, 10400, 10800, 11200, 11600, 12000, 12400,
                    12800, 13200, 13600, 14000, 14400, 14800, 15200, 15600, 16000,
                };
                // TPS breakpoints 1.3–102 %.
                double[] anBlendAxis = { 1.3, 1.9, 2.5, 3.1, 3.8, 5, 6.3, 7.5, 8.8, 10, 15, 20, 25, 30, 40, 50, 55, 60, 65, 70, 80, 90.1, 102 };
                // MAP breakpoints 0–67.2 kPa.
                double[] sdMapAxis = { 0, 2.2, 4.5, 6.7, 9, 11.2, 13.4, 17.9, 20.2, 22.4, 24.7, 26.9, 29.1, 31.4, 33.6, 35.9, 38.1, 40.3, 49.3, 58.3, 67.2 };

                grid.Description = "Alpha-N";
                grid.AxisX = Axis("TPS", "%", 1, true, anBlendAxis);
                grid.AxisY = Axis("RPM", "rpm", 0, false, anRpmAxis);
                // Blend tables grow RPM downwards, like the ECU's own table.
                grid.ReverseY = false;
                // 50%+ is the ECU's own split: Grid0 tunes the Alpha-N blend, Grid1 the speed
                // density. If the ECU splits another way (e.g. the blend inverted, a 1/0 switch,
                // or by throttle and RPM), change each grid's RowFilter.
                grid.RowFilter = "[AN_BLEND] >= 50";
                gridMaps = AddGridMaps("", "Alpha-N");

                // Grid1 uses the same RPM breakpoints as Grid0. ReverseX flips its MAP axis.
                var sd = new FuelMapTuner.Models.Workspace.GridDefinition
                {
                    Id = "Grid1", Description = "Speed density", RowFilter = "[AN_BLEND] < 50",
                    ReverseY = false, ReverseX = true,
                    AxisX = Axis("MAP", "kpa", 1, true, sdMapAxis), AxisY = Axis("RPM", "rpm", 0, false, anRpmAxis),
                };
                ws.Grids.Add(sd);
                // The tuple returned for Grid1 is discarded. The map tool target and the 3D view
                // ids set below always come from the first grid's maps.
                AddGridMaps(sd.Id, "Speed density");
                break;
        }

        // The map tool works on the edited table; the 3D view shows it over the raw ECU data.
        ws.MapToolTargetMapId = (gridMaps.editedFuel ?? gridMaps.editPercent).MapId;
        // Mass air has no edited table, so the 3D view falls back to the fuel-error map for both
        // top and bottom.
        ws.Map3DTopMapId = gridMaps.editedFuel?.MapId ?? gridMaps.diff.MapId; // finished table
        ws.Map3DBottomMapId = gridMaps.primary?.MapId ?? gridMaps.diff.MapId; // raw ECU data

        // λ shifted later by the exhaust path, so the toolkit's alignment can pull it back.
        cfg.TimeChannels.Add(new TimeChannelDefinition
        {
            Enabled = true,
            Kind = TimeChannelKind.TimeDelay, SourceChannelId = "LAMBDA", OutputChannelName = "LAMBDA",
            OutputMatchesSource = true, DelayMode = TimeDelayMode.FixedMilliseconds, FixedDelayMs = 0,
            ShowAlignmentPanel = true, AlignmentMapId = gridMaps.primary?.MapId ?? "",
            Description = "The wideband reads the exhaust a little after the fuel went in. "
                          + "Set the delay with Delay Alignment.",
        });

        // Throttle speed, %/s, for the fast-throttle filter. Calculated from the TPS channel (not
        // read from a TPS_ROC log column) so the filter works on any log.
        cfg.TimeChannels.Add(new TimeChannelDefinition
        {
            Enabled = true,
            Kind = TimeChannelKind.RateOfChange, OutputMatchesSource = false, SourceChannelId = "TPS",
            OutputChannelName = "TPS_ROC", WindowMs = 200,
            Description = "How fast the throttle is moving, %/s (calculated from TPS, so it works "
                          + "with any log).",
        });

        // Cold-engine bar in the log's own temperature unit, rounded to the nearest whole unit so
        // the filter reads clean (160 F, not 160.00073 F).
        string tempUnit = unitOf("ECT");
        // Converts 160 °F into the ECT unit. For °C this is 71.1, which rounds to 71. When no
        // conversion exists, 160 is kept as-is, whatever the unit is. The invariant culture keeps
        // the decimal point a '.' inside the expression.
        string tempLimit = (UnitConversion.CanConvert("F", tempUnit)
            ? Math.Round(UnitConversion.Convert(160, "F", tempUnit))
            : 160).ToString(CultureInfo.InvariantCulture);

        cfg.CustomFilters.Add(new CustomFilterDefinition
        {
            Enabled = true,
            Name = "Lambda out of range", ExcludeWhenTrue = true,
            Description = "Drops readings outside 0.6–1.3 λ (sensor warming up, misfire, fuel cut).",
            Expression = "[LAMBDA] < 0.6 || [LAMBDA] > 1.3",
        });
        cfg.CustomFilters.Add(new CustomFilterDefinition
        {
            Enabled = true,
            Name = "Engine cold", ExcludeWhenTrue = true,
            Description = $"Drops rows below {tempLimit} {(tempUnit == "F" || tempUnit == "C" ? "°" + tempUnit : tempUnit)} "
                          + "coolant (cold-start enrichment).",
            Expression = $"[ECT] < {tempLimit}",
        });
        cfg.CustomFilters.Add(new CustomFilterDefinition
        {
            Enabled = true,
            Name = "Throttle moving", ExcludeWhenTrue = true,
            Description = "Drops rows where the throttle moves faster than 300 %/s (acceleration "
                          + "enrichment), so the table is tuned from steady running.",
            Expression = "abs([TPS_ROC]) > 300",
        });
        // The 0.5 bar sits below the 0.6 λ lower limit, so it only catches a logged target of zero
        // or near zero.
        if (c.TargetFromLog)
        {
            cfg.CustomFilters.Add(new CustomFilterDefinition
            {
                Enabled = true,
                Name = "No lambda target", ExcludeWhenTrue = true,
                Description = "Drops rows where the ECU logs no λ target (0 at idle or fuel cut), "
                              + "which would make the difference meaningless.",
                Expression = "[LAMBDA_TARGET] < 0.5",
            });
        }

        // Tags the cell-filter format these rules are written in.
        cfg.CellFilters.Version = 2;
        // A cell needs at least 3 samples before its value counts.
        cfg.CellFilters.Rules.Add(new CellFilterRule { Name = "Minimum samples",
            Kind = CellFilterKind.MinSamples, Value = 3, Enabled = true });
        // Samples further than 2 sigma from the cell mean are dropped.
        cfg.CellFilters.Rules.Add(new CellFilterRule { Name = "Sigma outlier rejection",
            Kind = CellFilterKind.SigmaOutlier, Value = 2, Enabled = true });

        ws.Notes = Notes(c);
        return cfg;

        // One grid's maps: starting fuel, actual and target λ, difference, percent change, edited
        // fuel and samples, plus a Copy-diff action. suffix (when set) tags each map's name, so the
        // two grids of the blend template can't collide.
        (MapDefinition? primary, MapDefinition diff, MapDefinition editPercent, MapDefinition? editedFuel)
            AddGridMaps(string grid, string suffix)
        {
            // Suffix only when set — base names keep their expected names (Total starting fuel…).
            string Name(string n) => suffix.Length > 0 ? $"{n} ({suffix})" : n;
            const MapReportRole @base = MapReportRole.Base;
            MapDefinition? primary;
            MapDefinition? primaryStart = null;
            MapDefinition? secondaryStart = null;

            // Mass air gets no starting map, so primary stays null and the caller must handle
            // that.
            if (c.System == FuelSystem.MassAir)
            {
                // No fuel table: the ECU meters fuel from the MAF sensor, and FTT shows where.
                primary = null;
            }
            else if (c.System == FuelSystem.VE)
            {
                // A VE table; the ECU works fuel out from it (there is no secondary mode here).
                primary = Map(Name("Starting VE"), MapSourceKind.UserEntered, 1,
                    grid: grid, role: @base, nulls: FormulaNullHandling.TreatAsZero);
            }
            else if (c.SecondaryInjectors)
            {
                // Total starting fuel is their sum, so both tables must share the grid and units.
                primaryStart = Map(Name("Primary starting fuel"), MapSourceKind.UserEntered, fuelDec,
                    grid: grid, nulls: FormulaNullHandling.TreatAsZero);
                secondaryStart = Map(Name("Secondary starting fuel"), MapSourceKind.UserEntered, fuelDec,
                    grid: grid, nulls: FormulaNullHandling.TreatAsZero);
                // The base fuel and its edit feed the report, so one edit moves both injectors'
                // fuel by the same percentage.
                primary = Map(Name("Total starting fuel"), MapSourceKind.Computed, fuelDec,
                    grid: grid, formula: $"[{primaryStart.MapId}] + [{secondaryStart.MapId}]",
                    role: @base, nulls: FormulaNullHandling.TreatAsZero);
            }
            else
            {
                // A missing fuel cell counts as zero, so formulas built on it still produce a
                // value.
                primary = Map(Name("Starting fuel"), MapSourceKind.UserEntered, fuelDec,
                    grid: grid, role: @base, nulls: FormulaNullHandling.TreatAsZero);
            }

            var actual = Map(Name("Actual Lambda"), MapSourceKind.LogDerived, 3,
                grid: grid, log: actualChannel, nulls: FormulaNullHandling.IgnoreCell);
            // Reads the target from the log, or leaves it for the tuner to paste in. In both cases
            // a missing value leaves the cell out.
            var target = c.TargetFromLog
                ? Map(Name("Target Lambda"), MapSourceKind.LogDerived, 3,
                    grid: grid, log: "LAMBDA_TARGET", nulls: FormulaNullHandling.IgnoreCell)
                : Map(Name("Target Lambda"), MapSourceKind.UserEntered, 3,
                    grid: grid, nulls: FormulaNullHandling.IgnoreCell);
            bool mass = c.System == FuelSystem.MassAir;
            // Positive means leaner than target. With actual 0.88 and target 0.85 this gives (0.88
            // / 0.85 - 1) * 100 ≈ 3.5 %. The target map must be created before this line because
            // its MapId is baked into the formula.
            var diff = Map(Name(mass ? "Fuel error %" : "Difference Actual vs Target"),
                MapSourceKind.Computed, 1, grid: grid, formula: $"([{actual.MapId}] / [{target.MapId}] - 1) * 100",
                role: MapReportRole.Data, nulls: FormulaNullHandling.IgnoreCell);

            // The edit the report feeds back (shown as a clean percent), and — when there is a
            // fuel table to edit — the edited fuel, which lands straight in the tuned map.
            var editPercent = Map(Name("Percent Change"), MapSourceKind.UserEntered, 1,
                grid: grid, role: MapReportRole.None, nulls: FormulaNullHandling.TreatAsZero);
            MapDefinition? editedFuel = null;
            // Mass air has no starting map, so it gets no edited map or inverse either.
            if (primary != null)
            {
                // VE is a percentage, so it keeps 1 decimal even on blend.
                editedFuel = Map(Name(c.System == FuelSystem.VE ? "Edited VE"
                        : c.SecondaryInjectors ? "Total edited fuel" : "Edited fuel"),
                    MapSourceKind.Computed, c.System == FuelSystem.VE ? 1 : fuelDec,
                    grid: grid, formula: $"(1 + ([{editPercent.MapId}] / 100)) * [{primary.MapId}]",
                    role: MapReportRole.Edited, nulls: FormulaNullHandling.TreatAsZero);
                // The computed map is made editable so the Tune Map can change it.
                editedFuel.IsEditable = true; // edits flow back into Percent Change through the inverse formula
                // Setting Percent Change from an edited value. With a starting fuel of 10 and
                // Percent Change at 5, Edited fuel is 10.5; typing 11 gives ((11 / 10) - 1) * 100
                // = 10 %. The starting cell must be non-zero for this to give a number.
                editedFuel.InverseFormula = $"(([{editedFuel.MapId}] / [{primary.MapId}]) - 1) * 100";

                if (primaryStart != null && secondaryStart != null)
                {
                    var scale = Map(Name("Distribution (% primary)"), MapSourceKind.UserEntered, 1,
                        grid: grid, nulls: FormulaNullHandling.TreatAsZero);
                    // Splits the edited total by the primary share. For example, edited 12 with
                    // Distribution 60 gives primary 7.2 and secondary 4.8. The two always add back
                    // up to the edited total.
                    Map(Name("New primary fuel"), MapSourceKind.Computed, fuelDec,
                        grid: grid, formula: $"[{editedFuel.MapId}] * ([{scale.MapId}] / 100)",
                        nulls: FormulaNullHandling.TreatAsZero);
                    Map(Name("New secondary fuel"), MapSourceKind.Computed, fuelDec,
                        grid: grid, formula: $"[{editedFuel.MapId}] * ((100 - [{scale.MapId}]) / 100)",
                        nulls: FormulaNullHandling.TreatAsZero);
                }
            }

            // Sample count per cell, with 0 decimals. The Minimum samples cell filter acts on it.
            Map(Name("Samples"), MapSourceKind.Computed, 0, grid: grid,
                formula: "[SampleCount]", nulls: FormulaNullHandling.IgnoreCell);

            // One action per grid. The target map is filled with a copy of that grid's diff.
            cfg.MapActions.Add(new MapAction
            {
                Name = Name("Copy Diff to % Change"), Icon = "\uE8C8",
                TargetMap = editPercent.MapId, Formula = "[" + diff.MapId + "]",
            });
            return (primary, diff, editPercent, editedFuel);
        }
    }

    static string Notes(TemplateChoice c)
    {
        var notes = new StringBuilder();
        notes.AppendLine($"{Title(c.System)} workspace, made from FTT's template.");
        notes.AppendLine();
        notes.AppendLine("Getting started:");
        notes.AppendLine("1. Check each grid's axes against your ECU's table (Edit axes… above the map; "
                         + "paste the breakpoints straight from the ECU software).");
        if (c.System == FuelSystem.MassAir)
        {
            notes.AppendLine("2. Load a log. Fuel error % shows how far the mixture is from target at "
                             + "each airflow (column) and RPM.");
        }
        else
        {
            notes.AppendLine(c.System == FuelSystem.VE
                ? "2. Paste your ECU's VE table into Starting VE."
                : c.SecondaryInjectors
                    ? "2. Paste your ECU's primary and secondary fuel tables into Primary/Secondary starting fuel, and the primary share (%) into Distribution."
                    : "2. Paste your ECU's fuel table into Starting fuel.");
            notes.AppendLine(c.TargetFromLog
                ? "3. Target Lambda is read from the log (the ECU's target)."
                : "3. Paste or type your λ targets into Target Lambda.");
            notes.AppendLine("4. Load a log. Set the λ delay with Delay Alignment on the left panel.");
            notes.AppendLine("5. Click Copy Diff to % Change (map action) to fill Percent Change, then look "
                             + "over or smooth the edited table (the Tune Map: changes there flow back into "
                             + "Percent Change), and copy the edited table back to the ECU.");
        }
        notes.AppendLine();
        // Only printed when the LAMBDA_BASE math channel was added.
        if (c.Correction != FuelCorrection.None)
        {
            notes.AppendLine("Actual Lambda uses LAMBDA_BASE: the wideband with the ECU's own corrections "
                             + "taken out, so the base table is what gets corrected.");
        }
        if (c.System == FuelSystem.Blend)
        {
            notes.AppendLine("Two grids: Grid0 (Alpha-N) is tuned from rows where the ECU's Alpha-N blend is "
                             + "50% or more, Grid1 (Speed density) from the rest. If your ECU splits "
                             + "another way (blend inverted, a 1/0 switch, or by throttle and RPM), change "
                             + "each grid's Only bin rows where in the Workspace Designer (Grids).");
        }
        if (c.System == FuelSystem.MassAir)
        {
            notes.AppendLine("For mass air, correct the MAF calibration at each airflow by the fuel error in "
                             + "that column (weighted towards the cells with the most samples).");
        }
        // These numbers must match the filters and cell rules built above.
        notes.AppendLine("Filters drop λ out of range, a cold engine and a moving throttle; cell filters "
                         + "drop cells with fewer than 3 samples and outliers.");
        // Trims the trailing newline left by the last AppendLine.
        return notes.ToString().TrimEnd();
    }

    /// <summary>
    /// The breakpoints are copied into a new list, so the shared axis arrays can be passed to both
    /// grids.
    /// </summary>
    static AxisDefinition Axis(string channel, string units, int decimals, bool load,
        IEnumerable<double> bps)
        => new() { ChannelId = channel, Units = units, DecimalPlaces = decimals,
                   IsLoadAxis = load, Breakpoints = bps.ToList() };
}

/// <summary>What the tuner chose in the menu; drives <see cref="WorkspaceTemplates.Build"/>.</summary>
public sealed record TemplateChoice(
    FuelSystem System, FuelCorrection Correction, bool SecondaryInjectors,
    bool TargetFromLog, string Name);
