/*
 * Checks a workspace's maps, map actions, math channels, filters, time channels, grids and plots
 * against each other and against the loaded CSV log. It returns the problems as a list of findings
 * graded Problem, Warning, Info or Ok. RunConfigDiagnostics first builds the sets of known map ids
 * and channel names, and every later check reads those sets. Whether `_csvLog` has headers decides
 * which log-dependent checks run. Every name goes through NormalizeKey and is compared without
 * regard to case, so a reference matches however it is cased. The same name logic drives the
 * channel pickers, the list of map tokens and the live previews, which check a formula as it is
 * typed and run it over a sample of the prepared log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel : NotifyBase
    {
        private static System.Windows.Media.DoubleCollection FrozenDashes(params double[] v)
        {
            var dashes = new System.Windows.Media.DoubleCollection(v);
            // Freezing makes the WPF collection read-only, so one instance can be shared between
            // dash styles and used off the UI thread.
            dashes.Freeze();
            return dashes;
        }

        // ---------------------------------------------------------------------
        //  Configuration checks
        // ---------------------------------------------------------------------

        public List<DiagnosticFinding> RunConfigDiagnostics()
        {
            var findings = new List<DiagnosticFinding>();
            // A log object with zero headers counts as no log, so none of the checks against the
            // log run.
            bool logLoaded = _csvLog != null && _csvLog.Headers.Count > 0;

            var mapIds = new HashSet<string>(WorkspaceMaps.Select(m => NormalizeKey(m.MapId)), StringComparer.OrdinalIgnoreCase);
            var mathNames = new HashSet<string>(MathChannels.Select(m => NormalizeKey(m.Name)), StringComparer.OrdinalIgnoreCase);
            // With a log, the known channels are the ones the log actually provides, including
            // derived ones. Without a log, every available field counts as known, so formulas are
            // not flagged only because no data is loaded.
            var channelNames = logLoaded ? ChannelsPresentInLog() : new HashSet<string>(AvailableFields.Select(NormalizeKey), StringComparer.OrdinalIgnoreCase);
            // Math channel names count as known only in the no-log case; with a log,
            // ChannelsPresentInLog already adds the math channels that can calculate.
            if (!logLoaded) foreach (var m in mathNames) channelNames.Add(m);
            // Map formulas may read either maps or channels, so they are checked against the union
            // of map ids and channel names. Filters and math channels are checked against channel
            // names alone.
            var validNames = new HashSet<string>(mapIds, StringComparer.OrdinalIgnoreCase);
            foreach (var c in channelNames) validNames.Add(c);

            // 1) Duplicate map ids
            foreach (var g in WorkspaceMaps.GroupBy(m => NormalizeKey(m.MapId)).Where(g => g.Count() > 1))
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Problem,
                    Title = "Duplicate map id",
                    Detail = $"More than one map uses the id '{g.First().MapId}'. Map formulas can't tell them apart.",
                });

            // 2) Duplicate map names
            foreach (var g in WorkspaceMaps.GroupBy(m => (m.Name ?? "").Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1 && g.Key.Length > 0))
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Warning,
                    Title = "Duplicate map name",
                    Detail = $"More than one map is named '{g.Key}'. Consider renaming for clarity.",
                });

            // 3) Unknown references in formulas, filters, math channels, time channels
            foreach (var m in WorkspaceMaps)
            {
                // FormulaUnknownTokens reports each unknown name once per formula, so `[A]+[A]`
                // with an unknown `A` produces a single finding.
                foreach (var t in FormulaUnknownTokens(m.Formula, validNames))
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Problem,
                        Title = $"'{m.Name}' references [{t}]",
                        Detail = $"The formula for map '{m.Name}' uses [{t}], which is not a known map or channel.",
                    });
                // A map formula reads other maps, which only combine on a compatible grid.
                foreach (var token in ExtractBracketNames(m.Formula).Concat(ExtractBracketNames(m.InverseFormula)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Only tokens that name another map matter here; channel tokens find no map
                    // and are skipped.
                    var other = WorkspaceMaps.FirstOrDefault(x => NormalizeKey(x.MapId) == NormalizeKey(token));
                    if (other == null) continue;
                    var axisProblem = CrossGridProblem(m, other);
                    if (axisProblem != null)
                        findings.Add(new DiagnosticFinding
                        {
                            Severity = DiagnosticSeverity.Problem,
                            Title = $"'{m.Name}' reads a map on an incompatible grid",
                            Detail = axisProblem,
                        });
                }
                foreach (var t in FormulaUnknownTokens(m.InverseFormula, validNames))
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Problem,
                        Title = $"'{m.Name}' inverse references [{t}]",
                        Detail = $"The inverse formula for map '{m.Name}' uses [{t}], which is not a known map or channel.",
                    });
                // Checked only with a log loaded, because without one there is no column list to
                // test the value channel against.
                if (m.SourceKind == MapSourceKind.LogDerived && !string.IsNullOrWhiteSpace(m.LogValueChannelId) && logLoaded && !channelNames.Contains(NormalizeKey(m.LogValueChannelId)))
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Warning,
                        Title = $"'{m.Name}' reads a missing channel",
                        Detail = $"Map '{m.Name}' is log-derived from channel '{m.LogValueChannelId}', which isn't in the loaded log.",
                    });
                // The "]-[" test runs on the formula as written, but the ")*100" test runs with
                // spaces removed. For example, "([Lambda]-[Target]) * 100" on a map named "Lambda
                // diff" matches, while "([Lambda] - [Target])*100" does not.
                if (!string.IsNullOrWhiteSpace(m.Formula)
                    && m.Formula.Contains("]-[", StringComparison.Ordinal)
                    && m.Formula.Replace(" ", "").Contains(")*100", StringComparison.Ordinal)
                    && ((m.Name ?? "").ToLowerInvariant().Contains("lambda")
                        || (m.Name ?? "").ToLowerInvariant().Contains("diff")
                        || (m.Name ?? "").ToLowerInvariant().Contains("correct")))
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Info,
                        Title = $"'{m.Name}' uses a linear correction",
                        Detail = "This looks like a linear lambda difference. For an exact single-pass correction, the ratio form ([Actual]/[Target] - 1)*100 lands on target every time.",
                    });
            }
            // Map actions use the same map-or-channel name set as map formulas, and an unknown
            // name is graded Problem.
            foreach (var a in MapActions)
                foreach (var t in FormulaUnknownTokens(a.Formula, validNames))
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Problem,
                        Title = $"Action '{a.Name}' references [{t}]",
                        Detail = $"The map action '{a.Name}' uses [{t}], which is not a known map or channel.",
                    });
            foreach (var m in MathChannels)
            {
                // Math channel references are only a Warning and only checked with a log, since
                // without one channelNames is the broad field list.
                if (logLoaded)
                    foreach (var t in FormulaUnknownTokens(m.Expression, channelNames))
                        findings.Add(new DiagnosticFinding
                        {
                            Severity = DiagnosticSeverity.Warning,
                            Title = $"Math channel '{m.Name}' references [{t}]",
                            Detail = $"'{m.Name}' uses [{t}], which isn't in the loaded log or another channel.",
                        });
                // The availability check does not depend on a loaded log; it reads IsAvailable as
                // the channel itself reports it.
                if (m.Enabled && !m.IsAvailable)
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Warning,
                        Title = $"Math channel '{m.Name}' is unavailable",
                        Detail = $"'{m.Name}' is enabled but a channel it needs is missing, so it can't calculate.",
                    });
            }
            foreach (var f in CustomFilters)
            {
                if (logLoaded)
                    foreach (var t in FormulaUnknownTokens(f.Expression, channelNames))
                        findings.Add(new DiagnosticFinding
                        {
                            Severity = DiagnosticSeverity.Warning,
                            Title = $"Filter '{f.Name}' references [{t}]",
                            Detail = $"Filter '{f.Name}' uses [{t}], which isn't in the loaded log or another channel.",
                        });
                if (f.Enabled && !f.IsAvailable)
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Warning,
                        Title = $"Filter '{f.Name}' is unavailable",
                        Detail = $"Filter '{f.Name}' is enabled but a channel it needs is missing.",
                    });
            }
            foreach (var tc in TimeChannels)
            {
                // A time channel with no source selected is skipped here and reported by the next
                // check instead, so it never gets both findings.
                if (logLoaded && !string.IsNullOrWhiteSpace(tc.SourceChannelId) && !channelNames.Contains(NormalizeKey(tc.SourceChannelId)))
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Warning,
                        Title = $"Time channel '{tc.OutputChannelName}' source missing",
                        Detail = $"Its source channel '{tc.SourceChannelId}' isn't in the loaded log.",
                    });
                if (tc.Enabled && string.IsNullOrWhiteSpace(tc.SourceChannelId))
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Warning,
                        Title = $"Time channel '{tc.OutputChannelName}' has no source",
                        Detail = "It's enabled but no source channel is selected, so it produces nothing.",
                    });
            }

            // 4) Axes: channel set, breakpoints ascending, within log range (if loaded)
            foreach (var grid in Workspace?.AllGrids ?? Enumerable.Empty<GridDefinition>())
            {
                // Workspace cannot be null inside this loop, because a null workspace yields no
                // grids. With no entries in Grids the labels stay plain "X"/"Y"; otherwise each is
                // prefixed, e.g. "Main: X".
                string gridPrefix = Workspace.Grids.Count == 0 ? "" : grid.Label + ": ";
                CheckAxis(gridPrefix + "X", grid.AxisX, findings, channelNames, logLoaded);
                CheckAxis(gridPrefix + "Y", grid.AxisY, findings, channelNames, logLoaded);
                // A grid whose row filter reads a channel the log lacks never bins a single row, so
                // the pane shows an empty grid that looks exactly like a broken log.
                if (!string.IsNullOrWhiteSpace(grid.RowFilter))
                    foreach (var t in FormulaUnknownTokens(grid.RowFilter, channelNames))
                        findings.Add(new DiagnosticFinding
                        {
                            Severity = DiagnosticSeverity.Warning,
                            Title = $"{grid.Label} row filter references [{t}]",
                            Detail = $"The grid's row filter uses [{t}], which isn't in the loaded log, so no rows are binned into this grid.",
                        });
            }
            // The time channel check runs only with a log; the finding's text says the log's own
            // time is used as the fallback.
            if (!string.IsNullOrWhiteSpace(Workspace?.TimeChannelId) && logLoaded && !channelNames.Contains(NormalizeKey(Workspace.TimeChannelId)))
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Warning,
                    Title = "Time channel not found",
                    Detail = $"The workspace time channel '{Workspace.TimeChannelId}' isn't in the loaded log; the log's own time will be used.",
                });

            // 5) Unavailable / unknown channels used by scatter plots
            if (logLoaded)
            {
                foreach (var sp in ScatterPlots)
                {
                    // Pairing each role with its channel lets one check cover all the axes and
                    // name the one that is missing; a blank channel is treated as unused, not
                    // missing.
                    foreach (var (role, ch) in new[] { ("X", sp.XChannelId), ("Y", sp.YChannelId), ("Z", sp.ZChannelId) })
                        if (!string.IsNullOrWhiteSpace(ch) && !channelNames.Contains(NormalizeKey(ch)))
                            findings.Add(new DiagnosticFinding
                            {
                                Severity = DiagnosticSeverity.Warning,
                                Title = $"Scatter plot '{sp.Name}' {role} channel missing",
                                Detail = $"It plots '{ch}', which isn't in the loaded log.",
                            });
                }
                foreach (var sp in ScatterPlots3D)
                {
                    foreach (var (role, ch) in new[] { ("X", sp.XChannelId), ("Y", sp.YChannelId), ("Z", sp.ZChannelId), ("color", sp.ColorChannelId) })
                        if (!string.IsNullOrWhiteSpace(ch) && !channelNames.Contains(NormalizeKey(ch)))
                            findings.Add(new DiagnosticFinding
                            {
                                Severity = DiagnosticSeverity.Warning,
                                Title = $"3D plot '{sp.Name}' {role} channel missing",
                                Detail = $"It plots '{ch}', which isn't in the loaded log.",
                            });
                }
            }

            // 5b) Which log layout is active, and how many of its fields are used — so a surprise is
            // visible here instead of buried in a workspace file.
            if (logLoaded && ActiveLogProfile != null)
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Info,
                    Title = "Log type: " + ActiveLogProfile.Name,
                    Detail = $"{ActiveLogProfile.Mappings.Count} of its columns feed FTT signals" +
                        (ActiveLogProfile.FuelModel.Length > 0 ? "; fuel model: " + ActiveLogProfile.FuelModel + "." : "."),
                });
            // Uncertain signal matches are reported whether or not the log check block above ran.
            foreach (var m in UncertainSignalMatches)
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Warning,
                    Title = $"Check: is '{m.Column}' the {m.Signal.Name}?",
                    Detail = $"FTT wasn't sure ({m.Reason}), so it isn't used yet. Confirm it in Workspace Designer → Signals.",
                });

            // 5c) References that would be more transferable as signal ids (the durable-config path)
            int migrateCount = BuildSignalMigrationPlan().Count;
            // Only the number of migration-plan entries is shown; the plan itself is rebuilt each
            // time diagnostics run.
            if (migrateCount > 0)
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Info,
                    Title = $"{migrateCount} references use log column names",
                    Detail = "Converting them to FTT signals (Workspace → Convert to FTT signals…) makes this workspace work with any log type.",
                });

            // 6) Empty/missing optional definitions — informational only
            if (!logLoaded)
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Info,
                    Title = "No log loaded",
                    Detail = "Load a CSV log to also check that every channel your maps, filters and math use is present in the data.",
                });

            // The Ok finding goes first, and only when there is no Problem or Warning. Info
            // findings such as "No log loaded" can still follow it.
            if (!findings.Any(f => f.Severity == DiagnosticSeverity.Problem || f.Severity == DiagnosticSeverity.Warning))
                findings.Insert(0, new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Ok,
                    Title = "Configuration looks good",
                    Detail = logLoaded ? "No problems found in your workspace or against the loaded log." : "No problems found in your workspace.",
                });

            return findings;
        }

        /// <summary>
        /// Builds the set of names a loaded log effectively provides: its raw headers, then
        /// signal-mapped names, then derived channels. Later steps test membership in what earlier
        /// steps added, so the order matters.
        /// </summary>
        private HashSet<string> ChannelsPresentInLog()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no log the set is empty, so every channel reference would read as missing.
            if (_csvLog == null) return set;
            foreach (var h in _csvLog.Headers) set.Add(NormalizeKey(h));
            // Signal-mapped names count as present too, or every formula and grid axis that uses
            // them would read as missing.
            AddConfiguredSignalMappingFields(set);
            // Derived delay/convert channels are read by name by other channels; they count as
            // present once their source is.
            foreach (var tc in TimeChannels)
                if (tc.Enabled && !string.IsNullOrWhiteSpace(tc.OutputChannelName) && set.Contains(NormalizeKey(tc.SourceChannelId)))
                    set.Add(NormalizeKey(tc.OutputChannelName));
            // Time channels are added in list order. A delay channel fed by another time channel
            // counts as present only if its source comes earlier in TimeChannels.
            foreach (var m in MathChannels)
                if (m.IsAvailable)
                    set.Add(NormalizeKey(m.Name));
            return set;
        }

        /// <summary>
        /// Adds axis findings to the shared list. A null axis adds nothing. A channel is always
        /// required, but it is checked against the log only when one is loaded. Breakpoints must
        /// exist and rise strictly.
        /// </summary>
        private void CheckAxis(string label, AxisDefinition axis, List<DiagnosticFinding> findings, HashSet<string> channels, bool logLoaded)
        {
            if (axis == null) return;
            if (string.IsNullOrWhiteSpace(axis.ChannelId))
            {
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Problem,
                    Title = label + " axis has no channel",
                    Detail = "Pick the " + label + " axis channel in Workspace Designer -> Axes.",
                });
            }
            // axis.ChannelId is a workspace signal ID or math channel name; like every other channel
            // reference it must be normalized before the lookup.
            else if (logLoaded && !channels.Contains(NormalizeKey(axis.ChannelId)))
            {
                // This branch is skipped when the channel id is blank, so a blank channel gets
                // only the "no channel" finding.
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Problem,
                    Title = label + " axis channel missing",
                    Detail = $"The {label} axis uses '{axis.ChannelId}', which isn't in the loaded log — data can't be binned.",
                });
            }
            var bp = axis.Breakpoints;
            if (bp == null || bp.Count == 0)
            {
                findings.Add(new DiagnosticFinding
                {
                    Severity = DiagnosticSeverity.Problem,
                    Title = label + " axis has no breakpoints",
                    Detail = "Add " + label + " axis breakpoints in Workspace Designer -> Axes.",
                });
                // Returning here skips the ordering loop, which would have nothing to compare.
                return;
            }
            // Only the first out-of-order pair is reported. For [500, 1000, 1000, 2000], i=2 finds
            // 1000 <= 1000 and reports position 3; equal neighbours count as not ascending.
            for (int i = 1; i < bp.Count; i++)
            {
                if (bp[i] <= bp[i - 1])
                {
                    findings.Add(new DiagnosticFinding
                    {
                        Severity = DiagnosticSeverity.Warning,
                        Title = label + " axis breakpoints not ascending",
                        Detail = $"Breakpoint {bp[i]} at position {i + 1} is not greater than the previous ({bp[i - 1]}). Binning expects ascending values.",
                    });
                    break;
                }
            }
        }

        // ---------------------------------------------------------------------
        //  Channel list for the "is your formula right" pickers
        // ---------------------------------------------------------------------

        public List<FormulaChannelChoice> FormulaChannelChoices()
        {
            // Builds one picker entry per normalized name. The first loop takes the available
            // fields and labels each as a signal, math channel, delay/rate channel, raw log column
            // or plain field, in that order of priority. Library signals not already seen are
            // added after them.
            var list = new List<FormulaChannelChoice>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasLog = _csvLog != null;
            foreach (var f in AvailableFields) // log columns + signals + time/math channels
            {
                var key = NormalizeKey(f);
                // `seen` keeps the first spelling of a name and skips later variants that
                // normalize to the same key.
                if (!seen.Add(key)) continue;
                var sig = FindSignal(key);
                // A field that resolves to a signal is listed under the signal's id, not under the
                // field text it came from.
                if (sig != null) list.Add(new FormulaChannelChoice(sig.Id, sig.Id + " — " + sig.Name, true));
                else if (MathChannels.Any(m => NormalizeKey(m.Name) == key)) list.Add(new FormulaChannelChoice(f, f + " — math channel", true));
                else if (TimeChannels.Any(t => NormalizeKey(t.OutputChannelName) == key)) list.Add(new FormulaChannelChoice(f, f + " — delay/rate channel", true));
                // A bare log-column name means different things on different log types, so it is
                // pickable but flagged.
                else if (hasLog && _csvLog.Headers.Any(h => NormalizeKey(h) == key)) list.Add(new FormulaChannelChoice(f, f + " — log column, not a signal (breaks with other logs)", true));
                else list.Add(new FormulaChannelChoice(f, f, true));
            }
            // Signal-library signals (first instance only) not already covered above, matched by signal id.
            foreach (var s in EffectiveSignals.Where(x => x.Instance == 0))
            {
                // Only the first instance of each library signal is offered. Entries from this
                // loop get the flag false, unlike every entry from the first loop, and carry "(not
                // in this log)" only when a log is loaded.
                if (seen.Add(NormalizeKey(s.Id)))
                    list.Add(new FormulaChannelChoice(s.Id, s.Id + " — " + s.Name + (hasLog ? "   (not in this log)" : ""), false));
            }
            return list;
        }

        /// <summary>
        /// Lists the names a map formula may use. For a log-derived map "VE" without a formula it
        /// adds "VE.N", "VE.StdErr", "VE.StdDev" and "VE.Confidence". Distinct here uses the
        /// default comparer, so map ids that differ only in case both appear.
        /// </summary>
        public IReadOnlyList<string> MapTokenNames
            => WorkspaceMaps.Select(m => m.MapId)
                            .Where(id => !string.IsNullOrWhiteSpace(id))
                            .Distinct()
                            .Append("SampleCount")
                            .Concat(LogStatMapIds.SelectMany(id => new[] { "N", "StdErr", "StdDev", "Confidence" }.Select(s => id + "." + s)))
                            .ToList();

        /// <summary>
        /// Only log-derived maps with a non-blank id for which UsesFormula is false supply stat
        /// tokens.
        /// </summary>
        private IEnumerable<string> LogStatMapIds
            => WorkspaceMaps.Where(m => m.SourceKind == MapSourceKind.LogDerived && !UsesFormula(m) && !string.IsNullOrWhiteSpace(m.MapId))
                            .Select(m => m.MapId)
                            .Distinct();

        /// <summary>
        /// The [tokens] of a formula that are neither in validNames (normalized keys) nor a map
        /// stat token, each once.
        /// </summary>
        private IEnumerable<string> FormulaUnknownTokens(string formula, HashSet<string> validNames)
            => ExtractBracketNames(formula)
                   .Where(t => !validNames.Contains(NormalizeKey(t)) && !IsSpecialMapToken(t))
                   .Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts the "samplecount"/"samples" keys, or any stat token whose map part matches an
        /// existing map id. The stat token may name any map, not only a log-derived one.
        /// </summary>
        public bool IsSpecialMapToken(string token)
        {
            var key = NormalizeKey(token);
            if (key == "samplecount" || key == "samples") return true;
            return CellFilterEngine.TrySplitStatToken(token, out var mapPart, out _)
                && WorkspaceMaps.Any(m => string.Equals(NormalizeKey(m.MapId), NormalizeKey(mapPart), StringComparison.OrdinalIgnoreCase));
        }

        // -----------------------------------------------------------------
        // Live formula preview (the editor shows it as you type)
        // -----------------------------------------------------------------
        /// <summary>Validate a map/action/correction formula against the workspace's map ids.</summary>
        public FormulaPreview PreviewMapFormula(string expr)
        {
            // Checks a formula against map ids alone, so a channel name in a map formula shows as
            // an unknown map.
            if (string.IsNullOrWhiteSpace(expr)) return new FormulaPreview(false, "Enter a formula.");
            var toks = FormulaEvaluator.ExtractTokens(expr);
            var known = new HashSet<string>(WorkspaceMaps.Select(m => NormalizeKey(m.MapId)), StringComparer.OrdinalIgnoreCase);
            var unknown = toks.Where(t => !known.Contains(NormalizeKey(t)) && !IsSpecialMapToken(t))
                              .Select(NormalizeKey).Distinct().ToList();
            var warn = unknown.Count > 0 ? "   ⚠ unknown map: " + string.Join(", ", unknown) : "";
            // A syntax error is reported first, but the unknown-map warning is still appended to
            // its message.
            if (!MapFormulaEvaluator.TryValidate(expr, out var err)) return new FormulaPreview(false, err + warn);
            // The preview is flagged valid only when every token is a known map or special token.
            // The count shown is the number of entries ExtractTokens returned.
            return new FormulaPreview(unknown.Count == 0, $"OK — references {toks.Count} map(s).{warn}");
        }

        /// <summary>
        /// Checks a channel formula against the available fields, then shows a sample result: a
        /// numeric range, or for a boolean formula the share of rows where it is true.
        /// </summary>
        public FormulaPreview PreviewFormula(string expr, bool expectBoolean = false)
        {
            if (string.IsNullOrWhiteSpace(expr)) return new FormulaPreview(false, "Enter a formula.");
            var toks = FormulaEvaluator.ExtractTokens(expr);
            // Known names come from AvailableFields, the same source the channel pickers use.
            var known = new HashSet<string>(AvailableFields.Select(NormalizeKey), StringComparer.OrdinalIgnoreCase);
            var unknown = toks.Select(NormalizeKey).Where(t => !known.Contains(t)).Distinct().ToList();
            var warn = unknown.Count > 0 ? "   ⚠ unknown channel: " + string.Join(", ", unknown) : "";
            // A log with no rows is treated like no log, so the preview still checks syntax.
            if (_csvLog == null || _csvLog.Rows.Count == 0)
            {
                // No log: evaluate against zeros so omitted identifiers become 0 rather than an error.
                var zeros = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in toks) zeros[NormalizeKey(t)] = 0.0;
                // A null result means the evaluation failed, which is reported as a syntax
                // problem.
                var v = _formulas.Evaluate(expr, zeros, expectBoolean, FormulaNullHandling.TreatAsZero);
                return v == null ? new FormulaPreview(false, "Cannot evaluate — check syntax." + warn) : new FormulaPreview(unknown.Count == 0, "Valid (no log loaded)." + warn);
            }
            // Rows come from the prepared log rather than `_csvLog` directly, so derived channels
            // can be read by name.
            var log = EnsurePreparedLog();
            // The stride keeps evaluation to about 300 rows. For example, 1000 rows gives stride 3
            // (rows 0, 3, … 999, 334 samples), and 200 rows gives stride 1, which covers every
            // row.
            int n = log.Rows.Count, stride = Math.Max(1, n / 300);
            double mn = double.PositiveInfinity, mx = double.NegativeInfinity;
            int valid = 0, trues = 0; double? first = null;
            for (int i = 0; i < n; i += stride)
            {
                var v = _formulas.Evaluate(expr, log.Rows[i], expectBoolean, FormulaNullHandling.TreatAsZero);
                // Null, NaN and infinite results are left out of the range and the counts; if none
                // remain, the preview reports no result.
                if (v == null || !double.IsFinite(v.Value)) continue;
                first ??= v;
                if (v.Value < mn) mn = v.Value;
                if (v.Value > mx) mx = v.Value;
                // Any nonzero value counts as true, matching how a boolean result comes back as a
                // number.
                if (v.Value != 0) trues++;
                valid++;
            }
            if (valid == 0) return new FormulaPreview(false, "No result over the log — check channel names / syntax." + warn);
            // The percentage divides by the number of valid samples, not by every row in the log,
            // e.g. 50 true of 200 valid shows 25%.
            if (expectBoolean) return new FormulaPreview(unknown.Count == 0, $"✓ true on {trues} of {valid} sampled rows ({trues * 100.0 / valid:0}%){warn}");
            // `first` is the first finite sampled value, shown as a typical result next to the
            // range.
            return new FormulaPreview(unknown.Count == 0, $"✓ e.g. {first:0.###}   (range {mn:0.###} … {mx:0.###} over {valid} rows){warn}");
        }
    }
}
