using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel : NotifyBase
    {
        // LOG SETUP
        /// <summary>
        /// The chat assistant sets up the log from what the user said: it places the suggested column links
        /// (making new signals in "My signals" where the car doesn't name one), marks signals that aren't in
        /// the log, and opens Log Setup pre-filled with amber AI guesses. Nothing is applied silently
        /// — the user still clicks ✓ on each guess and Finish. When the user is already mid
        /// Log Setup, it doesn't steal the current work window.
        /// </summary>
        public MapOpResult LogSetupSuggest(IReadOnlyList<AiLinkSuggestion> links, IReadOnlyList<string> notInLog)
        {
            // Needs a log AND a profile: without one there is nothing for Log Setup to work on
            if (_csvLog == null || ActiveLogProfile == null)
            {
                return Fail("No log loaded. Ask the user to load a log first (Load CSV).");
            }
            // Reuses the setup already in progress when there is one, so guesses are added to the
            // user's current work instead of replacing it.
            LogSetupViewModel? setup = CurrentOrNewLogSetup();
            var applied = new List<string>();
            var problems = new List<string>();
            foreach (AiLinkSuggestion s in links)
            {
                // A missing column or signal name is looked up as an empty string rather than
                // null, so it simply finds nothing and is reported.
                LogColumnItem? column = setup.ColumnNamed(s.Column ?? "");
                if (column == null) { problems.Add(s.Signal + ": '" + s.Column + "' isn't a column of this log."); continue; }
                SignalLinkItem? row = setup.ItemFor(s.Signal ?? "");
                if (row == null)
                {
                    // A signal the car's vocabulary doesn't name (AFR2, Fuel_Press): make one in "My signals"
                    // rather than dropping the suggestion — the user had to say a name to raise it
                    if (string.IsNullOrWhiteSpace(s.NewName)) { problems.Add(s.Signal + ": no such signal (signals_list), and no new_name to make one."); continue; }
                    // With no quantity given, "Other" is assumed; the match ignores case but keeps
                    // the library's own spelling.
                    string? quantity = UnitConversion.Quantities.FirstOrDefault(x => x.Equals(s.Quantity ?? "Other", StringComparison.OrdinalIgnoreCase));
                    if (quantity == null) { problems.Add($"{s.Signal}: unknown quantity '{s.Quantity}'. One of: {string.Join(", ", UnitConversion.Quantities)}."); continue; }
                    IReadOnlyList<string> units = UnitConversion.UnitsOf(quantity);
                    // With no unit given, the quantity's first unit is used; a quantity without
                    // units takes an empty unit and skips the unit check.
                    string unit = !string.IsNullOrWhiteSpace(s.Unit) ? UnitConversion.Canonical(s.Unit!) : (units.FirstOrDefault() ?? "");
                    if (units.Count > 0 && !units.Contains(unit)) { problems.Add($"{s.Signal}: '{s.Unit}' isn't a {quantity} unit. One of: {string.Join(", ", units)}."); continue; }
                    var defn = new SignalDefinition
                    {
                        Id = NewSignalId(string.IsNullOrWhiteSpace(s.Signal) ? s.NewName : s.Signal),
                        Name = s.NewName.Trim(),
                        Quantity = quantity,
                        Unit = unit,
                        Category = "My signals",
                        Description = "Suggested by the AI assistant."
                    };
                    setup.AddSignalForColumn(defn, isNew: true, column, column.HeaderUnit);
                    // Looked up again by the new id so the rest of the loop works on the row that
                    // was just made.
                    row = setup.ItemFor(defn.Id);
                }
                string unitGuess;
                if (!string.IsNullOrWhiteSpace(s.ColumnUnit))
                {
                    unitGuess = UnitConversion.Canonical(s.ColumnUnit!);
                    // A stated unit that can't convert to what this signal wants would just be ignored at convert
                    // time — say so now, in words, rather than lose it silently
                    if (row!.Unit.Length > 0 && UnitConversion.UnitsOf(row.Signal.Quantity).Count > 0 && !UnitConversion.CanConvert(unitGuess, row.Unit))
                    {
                        problems.Add($"{row.Token}: a column in '{s.ColumnUnit}' can't feed it ({row.Signal.Quantity}). Units: {string.Join(", ", UnitConversion.UnitsOf(row.Signal.Quantity))}.");
                        continue;
                    }
                }
                else unitGuess = GuessColumnUnit(row!.Signal, column.Name);
                setup.AiSuggest(row!, column, unitGuess, (s.Reason ?? "").Trim());
                // The conversion is shown only when the column's unit differs from the signal's,
                // e.g. "AFR ← Lambda1 (lambda→afr)".
                applied.Add(row.Token + " ← " + column.Name + (unitGuess.Length > 0 && UnitConversion.Canonical(unitGuess) != UnitConversion.Canonical(row.Unit) ? $" ({unitGuess}→{row.Unit})" : ""));
            }
            foreach (string signal in notInLog)
            {
                SignalLinkItem? row = setup.ItemFor(signal);
                if (row == null) { problems.Add(signal + ": no such signal."); continue; }
                // Never unravel a signal the user (or an imported car file) wired up just because the chat
                // names no column for it — only a guess can be moved along
                if (row.Column != null && !row.IsGuess) { problems.Add(row.Token + ": already set to " + row.Column.Name + "; left as it is."); continue; }
                // A guess is unlinked before marking not-in-log so the row doesn't show both a
                // column and "not in this log".
                if (row.Column != null) setup.Disconnect(row);
                row.NotInLog = true;
                applied.Add(row.Token + ": not in this log");
            }
            // Go straight to Connect signals rather than making the user click through to the suggestions
            setup.Step = 2;
            // An already open Log Setup just shows the new guesses; otherwise the window is handed the setup
            bool open = OpenLogSetup != null;
            if (!open)
            {
                if (ShowLogSetupFor != null)
                {
                    // The window learns of it by being pushed the setup. Clear the mailbox first
                    PendingLogSetup = null;
                    ShowLogSetupFor(setup);
                }
                else PendingLogSetup = setup;   // Nobody is listening yet — the window picks it up when it next appears
            }
            string line = $"{applied.Count} suggestion(s) are in Log Setup as amber AI guesses for the user to check" +
                          (open ? "." : " (Log Setup opened on Connect signals).") +
                          " Nothing is saved until the user clicks ✓ on the ones that are right and then Finish. Tell the user what you suggested and why, especially anything you weren't sure of.";
            // With problems, both lists go back so the assistant can tell the user which items
            // were placed and which weren't.
            if (problems.Count > 0) return OkResult(line + $" {problems.Count} couldn't be placed.", new { settings_changed = applied, not_changed = problems });
            return OkResult(line, applied);
        }

        /// <summary>Called when a Log Setup step closes — forgets it so nothing keeps writing into a dead window.</summary>
        public void LogSetupClosed(LogSetupViewModel setup)
        {
            // Reference checks so closing an older setup doesn't clear a newer one that's open or
            // waiting.
            if (ReferenceEquals(OpenLogSetup, setup)) OpenLogSetup = null;
            if (ReferenceEquals(PendingLogSetup, setup)) PendingLogSetup = null;
        }

        // MACROS
        public Func<string, string, Task<(bool Ok, string Result)>>? MacroCommandRunner { get; set; }
        /// <summary>Pause hook: (macroName, progressText, message) → keep going? Returns false when the user stops the macro.</summary>
        public Func<string, string, string, Task<bool>>? MacroPauseHandler { get; set; }

        // ---- Recording — every user action appends to the recording; RunMacroAsync replays -------
        public bool IsRecordingMacro => _recording != null;
        public bool IsPlayingMacro => _macroPlaying;
        public int RecordingStepCount => _recording?.Steps.Count ?? 0;
        public string RecordButtonText => IsRecordingMacro ? $"Stop ({RecordingStepCount})" : "Record";
        /// <summary>
        /// Playback suppresses recording, so steps a macro replays are never captured back into a
        /// recording.
        /// </summary>
        private bool Recording => _recording != null && !_macroPlaying;
        private void RaiseRecording()
        {
            Raise(nameof(IsRecordingMacro));
            Raise(nameof(RecordingStepCount));
            Raise(nameof(RecordButtonText));
        }
        public void RefreshMacroButtons()
        {
            MacroButtons.Clear();
            foreach (MacroDefinition m in Macros.Where(m => m.ShowAsButton)) MacroButtons.Add(m);
        }
        /// <summary>The library macro currently being recorded INTO (Record new steps mode), or null.</summary>
        public MacroDefinition? RecordingInto => _recordInto;
        public void StartMacroRecording(MacroDefinition? into = null, int insertAt = -1)
        {
            // The license check comes first, so without the feature nothing changes beyond the
            // status text.
            if (!LicensingHost.HasFeatureNow("macros")) { StatusText = "Macros are a Pro feature. Upgrade to Pro to record or run macros."; return; }
            // Recording never starts during playback or on top of another recording; the call just
            // returns.
            if (_macroPlaying || _recording != null) return;
            // Always record into a scratch macro. When `into` is given,
            // Stop merges the new steps into that macro instead (so a finished macro can be added onto)
            _recording = new MacroDefinition { Name = UniqueMacroName("Macro") };
            _recordInto = into;
            // Insert point is clamped to the target's step range: -1 or anything past the end
            // appends, so with 5 steps insertAt 9 becomes 5.
            _recordInsertAt = into == null ? 0 : (insertAt < 0 || insertAt > into.Steps.Count ? into.Steps.Count : insertAt);
            HookRecordingObjects();
            RaiseRecording();
            StatusText = into == null
                ? "● Recording a macro — do your routine; every action is captured. Click Stop when done."
                : "● Recording more steps into \"" + into.Name + "\" — every action is captured. Click Stop when done.";
        }
        public MacroDefinition? StopMacroRecording()
        {
            MacroDefinition? m = _recording;
            MacroDefinition? into = _recordInto;
            // Cleared before unhooking and raising, so the buttons never show recording still on
            // after Stop.
            _recording = null;
            _recordInto = null;
            UnhookRecordingObjects();
            RaiseRecording();
            // Only merges when the target is still in the library; if it was deleted meanwhile,
            // the new steps come back as a standalone scratch macro instead.
            if (m != null && into != null && Macros.Contains(into))
            {
                // Clamped again because the target macro's steps may have been removed while
                // recording was in progress.
                int at = Math.Min(_recordInsertAt, into.Steps.Count);
                foreach (MacroStep s in m.Steps) into.Steps.Insert(at++, s);
                if (m.Steps.Count > 0) MarkDirty();
                StatusText = $"Recording stopped — added {m.Steps.Count} step(s) to \"{into.Name}\".";
                return into;
            }
            StatusText = m == null ? "" : $"Recording stopped — {m.Steps.Count} step(s).";
            return m;
        }
        public void AddMacro(MacroDefinition m, int index = -1)
        {
            // Names are unique case-insensitively; a clash gets a numbered name rather than being
            // rejected.
            if (string.IsNullOrWhiteSpace(m.Name)) m.Name = UniqueMacroName("Macro");
            else if (Macros.Any(x => string.Equals(x.Name, m.Name, StringComparison.OrdinalIgnoreCase))) m.Name = UniqueMacroName(m.Name);
            if (index < 0 || index > Macros.Count) Macros.Add(m); else Macros.Insert(index, m);
            RefreshMacroButtons();
            MarkDirty();
        }
        /// <summary>Adds a new empty macro to the library and returns it — the button for designing one wholesale</summary>
        public MacroDefinition NewEmptyMacro()
        {
            MacroDefinition m = new MacroDefinition { Name = UniqueMacroName("Macro") };
            AddMacro(m);
            return m;
        }
        public MacroDefinition DuplicateMacro(MacroDefinition source)
        {
            MacroDefinition copy = source.Clone(UniqueMacroName(source.Name + " copy"));
            int at = Macros.IndexOf(source);
            // The copy goes right after its source; a source that isn't in the library puts it at
            // the end.
            AddMacro(copy, at < 0 ? -1 : at + 1);
            return copy;
        }
        /// <summary>The name as-is if it's free (the bare default "Macro" always gets a number), otherwise with " 2", " 3"… appended (macro names are unique)</summary>
        public string UniqueMacroName(string baseName)
        {
            bool Taken(string n) => Macros.Any(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase));
            // The bare default always gets a number, so the first new macro is "Macro 1"; any
            // other free name is kept as-is, and a taken one starts at " 2".
            if (baseName != "Macro" && !Taken(baseName)) return baseName;
            int i = baseName == "Macro" ? 1 : 2;
            while (Taken($"{baseName} {i}")) i++;
            return $"{baseName} {i}";
        }
        private void AddStep(MacroStep s)
        {
            if (!Recording) return;
            // Recording is true here, so the scratch macro exists.
            _recording!.Steps.Add(s);
            RaiseRecording();
            StatusText = $"● Recording — step {_recording.Steps.Count}: {s.Description}";
        }
        private string MapName(string id) => WorkspaceMaps.FirstOrDefault(m => string.Equals(m.MapId, id, StringComparison.OrdinalIgnoreCase))?.Name ?? id ?? "?";
        private string XLabel(int x) { var b = ActiveGrid.AxisX?.Breakpoints; return b != null && x >= 0 && x < b.Count ? b[x].ToString("0.###", CultureInfo.InvariantCulture) : "col " + x; }
        /// <summary>
        /// With the Y axis shown reversed, screen row y maps to breakpoint Count-1-y: on 10
        /// breakpoints, row 0 is labelled with breakpoint 9.
        /// </summary>
        private string YLabel(int y) { var b = ActiveGrid.AxisY?.Breakpoints; if (b == null || b.Count == 0) return "row " + y; int j = Workspace.ReverseYAxis ? b.Count - 1 - y : y; return j >= 0 && j < b.Count ? b[j].ToString("0.###", CultureInfo.InvariantCulture) : "row " + y; }
        private string RegionText((int x0, int x1, int y0, int y1) r) => $"{ActiveGrid.AxisX?.ChannelId ?? "X"} {XLabel(r.x0)}–{XLabel(r.x1)}, {ActiveGrid.AxisY?.ChannelId ?? "Y"} {YLabel(r.y0)}–{YLabel(r.y1)}";
        private static MacroStep WithRect(MacroStep s, (int x0, int x1, int y0, int y1) r) =>
            s.Set("x0", r.x0.ToString(CultureInfo.InvariantCulture)).Set("x1", r.x1.ToString(CultureInfo.InvariantCulture)).Set("y0", r.y0.ToString(CultureInfo.InvariantCulture)).Set("y1", r.y1.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// Round-trip format so a recorded value like 0.1 parses back to exactly the same double on
        /// replay.
        /// </summary>
        private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        private void RecordToolStep(string tool, double value = 0)
        {
            if (!Recording || _cells == null) return;
            var rect = GetSelectionRect();
            string target = GetMapToolTargetLayer();
            // A tool step without a region or a map target couldn't be replayed, so it is left
            // unrecorded.
            if (rect == null || string.IsNullOrWhiteSpace(target)) return;   // nothing selected / non-map target → nothing to replay
            string what = tool == "smooth" ? "Smooth" : tool == "interp_h" ? "Interpolate across" : tool == "interp_v" ? "Interpolate down" : tool == "smart_fill" ? "Smart Fill" : tool == "add" ? "Add " + Num(value) + " to" : tool == "multiply" ? "Multiply by " + Num(value) : tool;
            var s = new MacroStep { Kind = "map_tool", Description = $"{what} {MapName(target)} — {RegionText(rect.Value)}" }
                .Set("tool", tool).Set("view", SelectedMapLayer).Set("target", target).Set("value", Num(value));
            AddStep(WithRect(s, rect.Value));
        }
        private void RecordMapActionStep(MapAction? a)
        {
            if (!Recording || a == null) return;
            AddStep(new MacroStep { Kind = "map_action", Description = "Run map action \"" + a.Name + "\"" }.Set("name", a.Name));
        }
        private void RecordFillStep(double value)
        {
            if (!Recording) return;
            var rect = GetSelectionRect();
            if (rect == null) return;
            var s = new MacroStep { Kind = "fill", Description = $"Fill {MapName(SelectedMapLayer)} with {Num(value)} — {RegionText(rect.Value)}" }
                .Set("view", SelectedMapLayer).Set("value", Num(value));
            AddStep(WithRect(s, rect.Value));
        }
        private void RecordCopyStep()
        {
            if (!Recording) return;
            var rect = GetSelectionRect();
            var s = new MacroStep { Kind = "copy", Description = "Copy " + MapName(SelectedMapLayer) + (rect != null ? " — " + RegionText(rect.Value) : " (whole map)") }
                .Set("view", SelectedMapLayer);
            AddStep(rect != null ? WithRect(s, rect.Value) : s);
        }
        private void RecordPasteStep()
        {
            if (!Recording) return;
            var rect = GetSelectionRect();
            // Asks whether a copy step will run before this paste on replay: either one already
            // recorded this session, or an enabled copy that sits before the insert point of the
            // macro being added onto.
            bool copiedThisRun = _recording!.Steps.Any(x => x.Kind == "copy") || (_recordInto?.Steps.Take(_recordInsertAt).Any(x => x.Kind == "copy" && x.Enabled) ?? false);
            var s = new MacroStep { Kind = "paste", Description = "Paste into " + MapName(SelectedMapLayer) + (rect != null ? " at " + XLabel(rect.Value.x0) + ", " + YLabel(rect.Value.y0) : "") +
                (copiedThisRun ? "" : "  (pastes whatever is on the clipboard when the macro runs)") }.Set("view", SelectedMapLayer);
            AddStep(rect != null ? WithRect(s, rect.Value) : s);
        }
        /// <summary>Typed cell values: diff the grid before/after one edit and record exactly the cells that changed for the edited view (x,y,value triples)</summary>
        private void RecordCellEdits(Dictionary<string, double?>[,] before, Dictionary<string, double?>[,] after)
        {
            if (!Recording) return;
            string view = SelectedMapLayer;
            var cells = new List<string>();
            int rows = after.GetLength(0), cols = after.GetLength(1);
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < cols; x++)
                {
                    // A missing key counts as null, so a view appearing or disappearing in a cell
                    // registers as a change.
                    before[y, x].TryGetValue(view, out double? b);
                    after[y, x].TryGetValue(view, out double? a);
                    // A cleared cell is recorded with an empty value, e.g. "3,1," rather than
                    // "3,1,0".
                    if (a != b) cells.Add(x + "," + y + "," + (a is double v ? Num(v) : ""));
                }
            }
            // Nothing changed, so no empty step is added.
            if (cells.Count == 0) return;   // everything was already that value
            AddStep(new MacroStep { Kind = "set_cells", Description = $"Type {cells.Count} cell value(s) into {MapName(view)}" }
                .Set("view", view).Set("cells", string.Join(";", cells)));
        }
        /// <summary>Record a command call with its exact arguments</summary>
        public void RecordCommandStep(string command, string argsJson, string description)
        {
            if (!Recording) return;
            AddStep(new MacroStep { Kind = "command", Description = description }.Set("command", command).Set("args", argsJson));
        }
        // PROPERTY-CHANGE RECORDING — time channels, filters, math channels and cell filter rules aren't commands: their rows bind straight to the live objects, so the recorder watches those objects' property changes and records them as "set_prop" steps (kind + key + property + new value)
        private void HookRecordingObjects()
        {
            void Hook(System.ComponentModel.INotifyPropertyChanged o, string kind, string name)
            {
                // Each object's kind and name key are stored at hook time; objects added after
                // recording starts aren't watched.
                _recObjects[o] = (kind, name);
                o.PropertyChanged += Recording_PropertyChanged;
                _recHooked.Add(o);
            }
            foreach (TimeChannelDefinition tc in TimeChannels) Hook(tc, "time_channel", tc.OutputChannelName);
            foreach (CustomFilterDefinition cf in CustomFilters) Hook(cf, "filter", cf.Name);
            foreach (MathChannelDefinition mc in MathChannels) Hook(mc, "math", mc.Name);
            if (CellFilters is { } cfs) foreach (CellFilterRule r in cfs.Rules) Hook(r, "cell_filter", r.Name);
        }
        private void UnhookRecordingObjects()
        {
            // Unsubscribes exactly the objects hooked, so an object removed from its list
            // meanwhile is still released.
            foreach (System.ComponentModel.INotifyPropertyChanged o in _recHooked) o.PropertyChanged -= Recording_PropertyChanged;
            _recHooked.Clear();
            _recObjects.Clear();
        }
        private void Recording_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!Recording || sender == null || e.PropertyName == null) return;
            if (!_recObjects.TryGetValue(sender, out var ident)) return;
            // IsAvailable is excluded even when tracked, so a state flag the app flips itself
            // never lands in the macro as a user edit.
            if (!StateSnapshot.Tracks(sender, e.PropertyName) || e.PropertyName == "IsAvailable") return;   // a watched object's unrelated property isn't an edit worth recording
            object? after = StateSnapshot.Get(sender, e.PropertyName);
            // IFormattable values are written with the invariant culture so a recorded 0.5 replays
            // the same on a machine that uses a decimal comma.
            string value = after is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : (after?.ToString() ?? "");
            // A text box fires one change per keystroke — fold consecutive changes to the same object+property into one edit, so replay sets the final value instead of retyping each keystroke
            var last = _recording!.Steps.LastOrDefault();
            // Folding requires the previous step to be the very last one; any other action in
            // between starts a fresh set_prop step, so edit order is kept.
            if (last != null && last.Kind == "set_prop" && last.Get("kind") == ident.Item1 && last.Get("key") == ident.Item2 && last.Get("prop") == e.PropertyName)
            {
                last.Set("value", value);
                last.Description = PropDescription(ident.Item1, ident.Item2, e.PropertyName, value);
            }
            else AddStep(new MacroStep { Kind = "set_prop", Description = PropDescription(ident.Item1, ident.Item2, e.PropertyName, value) }
                .Set("kind", ident.Item1).Set("key", ident.Item2).Set("prop", e.PropertyName).Set("value", value));
            // Renaming changes the object's identity key — keep the diff map in step, otherwise a later edit to
            // the renamed object would be recorded under its old name
            if (NameProps.Contains(e.PropertyName)) _recObjects[sender] = (ident.Item1, value);
        }
        private static string PropDescription(string kind, string name, string prop, string value)
        {
            string where = kind switch { "time_channel" => "Time channel \"" + name + "\"", "filter" => "Filter \"" + name + "\"", "math" => "Math channel \"" + name + "\"", "cell_filter" => "Cell filter \"" + name + "\"", _ => "Cell filters" };
            return $"{where}: {prop} = {(value.Length == 0 ? "(blank)" : value)}";
        }

        /// <summary>A pause step — replays by popping a dialog with <paramref name="message"/> until the tuner clicks Continue (or Stop the macro)</summary>
        public static MacroStep NewPauseStep(string message) =>
            new MacroStep { Kind = "pause", Description = PauseDescription(message) }.Set("message", message);
        public static string PauseDescription(string? message) => "⏸ Pause — " + (string.IsNullOrWhiteSpace(message) ? "wait for me to click Continue" : message);

        /// <summary>When recording, record a pause step</summary>
        public void RecordPause(string message)
        {
            if (!Recording) return;
            AddStep(NewPauseStep(message));
        }
        public MacroDefinition? FindMacro(string name) => Macros.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Replays a macro's enabled steps one by one. Stops at the first failing step, or when the user stops it
        /// at a pause. Everything runs in one undo group, so a single Undo reverses the whole run.
        /// </summary>
        public async Task<MacroRunResult> RunMacroAsync(MacroDefinition macro)
        {
            List<string> log = new();
            if (!LicensingHost.HasFeatureNow("macros")) return new MacroRunResult(false, 0, 0, "Macros are a Pro feature. Upgrade to Pro to run macros.", log, false);
            if (_recording != null) return new MacroRunResult(false, 0, 0, "Stop recording before running a macro.", log, false);
            if (_macroPlaying) return new MacroRunResult(false, 0, 0, "A macro is already running.", log, false);
            // Disabled steps are dropped before counting, so "step n of m" counts only the steps
            // that will run.
            var steps = macro.Steps.Where(s => s.Enabled).ToList();
            _macroPlaying = true;
            Raise(nameof(IsPlayingMacro));
            int done = 0;
            try
            {
                // One undo group for the whole run; early returns inside still dispose it, so a
                // stopped run undoes as one step too.
                using (UndoHistory.BeginGroup("macro '" + macro.Name + "'"))
                {
                    foreach (MacroStep s in steps)
                    {
                        StatusText = $"▶ {macro.Name}: step {done + 1}/{steps.Count} — {s.Description}";
                        if (s.Kind == "pause")
                        {
                            // A pause isn't a failure — it stops the macro until the tuner clicks Continue (or
                            // Stop, which fails the macro). With no host wired
                            // up (tests, UI-less running) a pause just passes through
                            StatusText = $"⏸ {macro.Name} paused at step {done + 1}/{steps.Count} — {s.Get("message")}";
                            // A null handler means keep going, so a run with no UI never blocks at
                            // a pause.
                            bool keepGoing = MacroPauseHandler == null || await MacroPauseHandler(macro.Name, $"Step {done + 1} of {steps.Count}", s.Get("message") ?? "");
                            if (!keepGoing)
                            {
                                log.Add($"■ {done + 1}. {s.Description} — stopped by you");
                                string stopped = $"Macro '{macro.Name}' stopped at the pause (step {done + 1} of {steps.Count}).";
                                StatusText = stopped;
                                return new MacroRunResult(false, done, steps.Count, stopped + " Steps already done can be undone with Edit → Undo (one step).", log, true);
                            }
                            // Recompute is forced before continuing so the next step reads maps
                            // reflecting the steps already done.
                            FlushRecompute();
                            log.Add($"✓ {done + 1}. {s.Description} — continued");
                            done++;
                            continue;
                        }
                        (bool ok, string msg) = await RunStepAsync(s);
                        // A debounced recompute still pending from this step is run now, so the
                        // next step never works on stale maps.
                        FlushRecompute();
                        // A short 60 ms pause between steps; it doesn't run after a pause step,
                        // which already waited on the user.
                        await Task.Delay(60);   // let routed mouse-up / async tasks land before the next step
                        if (!ok)
                        {
                            log.Add($"✗ {done + 1}. {s.Description} — {msg}");
                            string stopped = $"Macro '{macro.Name}' stopped at step {done + 1} of {steps.Count}: {msg}";
                            StatusText = stopped;
                            return new MacroRunResult(false, done, steps.Count, stopped + " Steps already done can be undone with Edit → Undo (one step).", log, false);
                        }
                        log.Add($"✓ {done + 1}. {s.Description}" + (string.IsNullOrEmpty(msg) ? "" : " — " + msg));
                        done++;
                    }
                }
                string fin = $"Macro '{macro.Name}' finished — {done} step(s). Edit → Undo reverses the whole run.";
                StatusText = fin;
                return new MacroRunResult(true, done, steps.Count, fin, log, false);
            }
            finally
            {
                _macroPlaying = false;
                Raise(nameof(IsPlayingMacro));
                _toolRegionOverride = null;
                _toolTargetOverride = null;
            }
        }
        /// <summary>
        /// Runs only if a recompute was waiting; the timer is stopped first so it doesn't fire a
        /// second time.
        /// </summary>
        private void FlushRecompute() { if (_recomputeTimer?.IsEnabled == true) { _recomputeTimer.Stop(); RecomputeMaps(); } }
        private bool TryRect(MacroStep s, out (int x0, int x1, int y0, int y1) r, out string error)
        {
            r = default; error = "";
            if (_cells == null) { error = "No map grid (load a log or configure the axes)."; return false; }
            int rows = _cells.GetLength(0), cols = _cells.GetLength(1);
            // Non-short-circuit & so every coordinate is parsed and assigned; a missing or
            // non-numeric corner fails the whole region rather than defaulting to zero.
            if (!(int.TryParse(s.Get("x0"), out int x0) & int.TryParse(s.Get("x1"), out int x1) & int.TryParse(s.Get("y0"), out int y0) & int.TryParse(s.Get("y1"), out int y1)))
            { error = "The step has no cell region."; return false; }
            // Bounds are inclusive on both ends: a region (0,3,0,2) covers 4 columns by 3 rows and
            // needs a grid of at least 4×3. Reversed corners are rejected, not swapped.
            if (x0 < 0 || y0 < 0 || x1 >= cols || y1 >= rows || x0 > x1 || y0 > y1)
            { error = $"The recorded region doesn't fit this map grid ({cols}×{rows}) — the axes may have changed."; return false; }
            r = (x0, x1, y0, y1); return true;
        }
        private bool TrySelectMap(string mapId, out string error)
        {
            error = "";
            // An empty map id means the step isn't tied to a map, so the current selection stays.
            if (string.IsNullOrWhiteSpace(mapId)) return true;
            if (!WorkspaceMaps.Any(m => string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase))) { error = "Map '" + mapId + "' no longer exists in this config."; return false; }
            // Only set when different, so selecting the map that is already shown raises no
            // change.
            if (!string.Equals(SelectedMapLayer, mapId, StringComparison.OrdinalIgnoreCase)) SelectedMapLayer = mapId;
            return true;
        }
        /// <summary>
        /// Unparseable text reads as 0, not as an error.
        /// </summary>
        private static double ParseNumberOrZero(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
}
