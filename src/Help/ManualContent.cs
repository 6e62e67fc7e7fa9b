/*
 * Builds the program's user manual as data: an ordered, read-only list of numbered sections. Each
 * section is filled with ManualBlock pieces: paragraphs, headings, bullet lists, numbered steps,
 * code samples and notes. Nearly all of the text is literal. Two parts come from elsewhere. The
 * terms-of-use paragraphs come from Disclaimer.Paragraphs, at indexes 0 to 3, so that list needs
 * at least four entries. The standard-signal list in section 27 is generated from
 * SignalCatalog.Defaults. The whole list is built once, the first time ManualContent is used, and
 * after that it is only read through Sections.
 */
using System.Collections.Generic;
using System.Linq;
using FuelMapTuner.Services;

namespace FuelMapTuner.Help
{
    /// <summary>User manual content, structured into numbered sections.</summary>
    public static class ManualContent
    {
        /// <summary>
        /// Built once by Build, in the static initializer, the first time ManualContent is touched.
        /// Any later change to Disclaimer.Paragraphs or SignalCatalog.Defaults is not reflected
        /// until the process restarts. An exception thrown while building, such as a missing
        /// disclaimer paragraph, surfaces as a type-initialization failure on first access.
        /// Sections keep the order they have in Build.
        /// </summary>
        public static IReadOnlyList<ManualSection> Sections { get; } = Build();

        /// <summary>
        /// Each section is written with an object initializer. Its Blocks property uses a nested
        /// collection initializer (Blocks = { ... }), which calls Add on the collection the section
        /// already holds rather than assigning a new one. So ManualSection must create its own
        /// non-null Blocks collection. The in-text references ("section 13", "section 27, Your
        /// signal library") point at these Number strings by hand. Renumbering, inserting or
        /// reordering a section means updating every such reference in the prose.
        /// </summary>
        private static List<ManualSection> Build()
        {
            // Sections are listed in the same order as their Number values, "1" through "28". Code
            // blocks are single strings joined with "\n", and their columns are lined up with
            // spaces, so keep the padding when editing a table row. In section 27, Bullets
            // receives the generated array from StandardSignalList, one bullet per signal
            // category. Each entry shows the Id in brackets, with "_n" appended for numbered
            // signals, then the name and any unit. Units "F" and "C" get a degree sign, so "F"
            // shows as "(°F)", and a signal with an empty unit gets no parentheses.
            return new List<ManualSection>
            {
                new() { Id = "overview", Number = "1", Title = "Overview", Blocks =
                {
                    ManualBlock.Para("Tortarix Tuner Toolkit (FTT) is a configurable EFI data-analysis and fuel-map " +
                        "tuning application. Nothing about the ECU is hard-coded: the axes, the maps, the channels it " +
                        "reads from your logs, the formulas, the filters, and the derived channels are all defined by " +
                        "your configuration. The same program adapts to any ECU and any CSV log format."),

                    ManualBlock.Head("Terms of use — results are a starting point only"),
                    ManualBlock.Para("Every time FTT starts, after the splash screen, it shows these terms. Tick the box " +
                        "and click I Agree to continue, or click Exit to quit. Only the person at the computer can accept: " +
                        "the AI connection doesn't exist until you have. Each acceptance is recorded with the date in " +
                        "%LOCALAPPDATA%\\TortarixTunerToolkit\\terms-accepted.log. You can read the terms again any time under " +
                        "Help → About → Terms of use, and a short version is at the bottom of every EFI Calculator tab."),
                    ManualBlock.Para(Disclaimer.Paragraphs[0]),
                    ManualBlock.Para(Disclaimer.Paragraphs[1]),
                    ManualBlock.Para(Disclaimer.Paragraphs[2]),
                    ManualBlock.Para(Disclaimer.Paragraphs[3]),

                    ManualBlock.Head("The two files you work with"),
                    ManualBlock.Bullets(
                        "Config XML — your entire setup: the workspace (axes, maps, signal mappings), math channels, filters, time/delay channels, map actions, scatter and graph settings, and any map contents you choose to save. This is what you save and reload.",
                        "CSV log(s) — the recorded data from a session. Logs are read-only; FTT never modifies them. You can load several and they append into one continuous log."),

                    ManualBlock.Note("Help is one click away everywhere: click a round ? next to a feature to open these instructions at the part that explains it, or hover over anything (a button, panel, tab or window) and press F1. The Instructions window stays open beside the app while you work."),

                    ManualBlock.Head("The main areas of the window"),
                    ManualBlock.Bullets(
                        "Ribbon (tabs: Home, Map, Setup, Analysis, Macros, Tools) — one-click buttons for the main functions, grouped by job (full list below). The menu bar above it (File, Edit, Workspace, View, Tools, Help) has the same functions.",
                        "Left panel — Filters, Delay Alignment tuners, Cell Filters, and Timeline Cursor settings.",
                        "Center tabs — Map View, Data Graph, Scatter Plots, and 3D Scatter Plot.",
                        "Right panel — 3D Mapping (view one or two maps as 3D surfaces).",
                        "Timeline — a shared time plot beneath the tabs with a movable cursor that ties every view together.",
                        "Status bar — the loaded CSV path on the left, status messages on the right, and a 📝 Notes button when the config has Workspace Notes."),

                    ManualBlock.Head("Ribbon tabs — where every button is"),
                    ManualBlock.Para("The ribbon across the top is organized into tabs, Windows 11 style. Click a tab name to switch; the selected tab is underlined in red. Hover any button for a tooltip that says what it does (and its hotkey). If the window is too narrow to show a whole tab, scroll it sideways — nothing is ever cut off."),
                    ManualBlock.Code(
                        "Tab        Group               Buttons\n" +
                        "Home       File                Load CSV · Close CSV · New Config · Load Config · Save Config\n" +
                        "           Edit                Undo (Ctrl+Z) · Redo (Ctrl+Y)\n" +
                        "           Clipboard           Copy (Ctrl+C) · Paste (Ctrl+V)\n" +
                        "Map        Map Tools           Smooth (S) · Interp H (H) · Interp V (V) · Smart Fill ·\n" +
                        "                               Multiply (M) · − [step] + · Tune Map selector\n" +
                        "           Clipboard           Copy · Paste\n" +
                        "           Map Actions         your one-click map actions (section 6)\n" +
                        "Setup      Workspace           Log Setup · Designer · Notes\n" +
                        "           Channels & Filters  Filters · Math Channels · Time / Delays\n" +
                        "Analysis   Check & Evaluate    Check Setup · Health Scan · Tune Report · HP / Torque\n" +
                        "           Export              AI Snapshot\n" +
                        "Macros     Record              ● Record / Stop · ⏸ Add pause (while recording) · Macros…\n" +
                        "           My Macros           your recorded macros (section 25)\n" +
                        "Tools      Calculators         EFI Calculator\n" +
                        "           AI                  Connect to AI\n" +
                        "           View & Help         Dark / Light · Instructions · About\n" +
                        "Internet   Get help from       Allow (becomes Stop, then Disconnect) · your code\n" +
                        "Remote     your tuner\n" +
                        "Tuning     Help a customer     Customer's code · Connect (becomes End Session)"),
                    ManualBlock.Note("While a macro is recording, a \"● Recording — Stop\" button also shows at the right end of the tab row, so you can stop from any tab. While a remote tuner is connected, a \"● Remote tuner connected — Disconnect\" button shows there too (section 26)."),

                    ManualBlock.Head("Every menu item"),
                    ManualBlock.Bullets(
                        "File — New Configuration… (from a fuel-system template, section 4), Load CSV… (open or append logs, section 3), Close CSV (unload the log), Load Config…, Save Config, Save Config As… (section 17), Exit. New Configuration, Load Config and Exit ask to save first if the config has unsaved changes.",
                        "Edit — Undo (Ctrl+Z) and Redo (Ctrl+Y): one shared history for everything you (or a connected AI) change.",
                        "Workspace — Designer (maps, Grids & Axes, map actions, notes: sections 4–6, 28); Filters, Math Channels, and Channel Time/Delays (the three tabs of the Filters & Math Channels settings: sections 11–13); Cell Filters (the Cell Filter Editor, section 12); Smart Fill Settings (section 6, Smart Fill); Log Setup (section 3); Convert to FTT Signals and Signal Library (section 27); Power / Torque (section 19); Check My Setup, Tune Quality Report, and Export Snapshot for AI (section 22); Log Health Scan (section 24); Notes (section 4).",
                        "View — Dark Mode (section 16).",
                        "Tools — EFI Calculator: injector-size and fuel-pressure changes, duty cycle, injector & pump sizing, fuel/AFR, airflow & VE, air density (IAT / baro / humidity comp tables), boost & altitude, speed & gearing, ignition & electrical load (coil dwell current, battery budget), and a unit converter, with every formula (section 21).",
                        "Help — Connect to AI… (section 20), Internet Remote Tuning (opens that ribbon tab, section 26), Instructions (this manual), About (version and maker)."),

                    ManualBlock.Note("Tip: use the search box at the top-left of this window to jump straight to any topic — it highlights matches as you type. The \"Open PDF manual\" button opens the same manual as a printable PDF.")
                }},

                new() { Id = "getting-started", Number = "2", Title = "Getting Started", Blocks =
                {
                    ManualBlock.Para("A typical first session, start to finish:"),
                    ManualBlock.Steps(
                        "Start FTT, read the terms of use and click I Agree (section 1). Everything FTT calculates or changes is a starting point you evaluate and adjust for your engine and fuel.",
                        "With no configuration yet, the map says \"Open a CSV data log to get started\". Click Load CSV… there (or File → Load CSV…). Select several files to append them into one continuous log. FTT matches the log's columns to its standard signals (RPM, TPS, LAMBDA…) and tells you in the status bar what it found.",
                        "FTT offers the configurations it has used with this kind of log. The first time there are none: choose New configuration and FTT builds one from a fuel-system template it suggests from the log (section 4), then asks for the axes. Change it as you like and save it (File → Save Config); next time it's offered with this kind of log. You can also open a config first (File → Load Config…).",
                        "If the configuration needs something FTT couldn't find in the log, Log Setup opens by itself: connect the columns it couldn't place (section 3, Log Setup). Then set up your maps (Workspace → Designer, Maps tab, section 5) and their axes (Grids & Axes tab, sections 4 and 28).",
                        "Pick the map to view from the \"Displayed Map\" dropdown on the Map View tab.",
                        "Explore the data: scrub the timeline cursor, open the Data Graph tab to plot channels over time, and use Scatter Plots to see relationships.",
                        "Tune: edit map cells directly, or use Map Tools (Smooth, Interp, Smart Fill) writing to your chosen Tune Map.",
                        "Save your work (File → Save Config) so the workspace and any saved map contents persist."),
                    ManualBlock.Note("You can reopen a config any time; it restores your entire setup, including scatter/graph layouts and saved map tables. Logs are loaded separately each session."),
                }},

                new() { Id = "logs", Number = "3", Title = "Loading Logs (CSV)", Blocks =
                {
                    ManualBlock.Para("Use File → Load CSV… to open one or more logs. FTT reads the first line as the " +
                        "column header and the rest as comma-separated numeric data. Values that can't be parsed as " +
                        "numbers become blank (missing) for that cell."),
                    ManualBlock.Para("A big log can take a while to open. A box over the window shows the file being read, with how far along it is, then the log being prepared; the window takes no clicks until it is done."),
                    ManualBlock.Head("Which configuration?"),
                    ManualBlock.Para("FTT learns which configurations you use with each kind of log. When you open a log (with no log loaded yet), it asks which configuration the log is for, listing first the ones used with this kind of log, most recent first — for example the regular and the restrictor StackZuki configurations, which read the same FuelTech logs but have different targets. The configuration that's open now is marked \"open now\"."),
                    ManualBlock.Bullets(
                        "Pick one and click Open (or double-click it). If it isn't the open configuration, it's opened first; unsaved changes to the open one are offered for saving.",
                        "You can pick any configuration, even one FTT doesn't expect — under Other configurations, or with Browse… — for example to start a new configuration from it. Save As afterwards keeps the original as it was, and the new file is offered with this kind of log from then on.",
                        "FTT learns a link whenever a log is opened with a configuration, or a configuration is saved while a log is loaded. ✕ next to a configuration stops offering it for this kind of log (the file isn't touched).",
                        "New from template… starts a new configuration for this log from a fuel-system template, with the choices read from the log (section 4, New configuration from a template).",
                        "No question is asked when the answer is obvious: the only configuration used with this kind of log is already open. A kind of log FTT hasn't met before always asks, so you can start from a template."),

                    ManualBlock.Head("Log Setup"),
                    ManualBlock.Para("Log Setup is the one place for how logs feed FTT: which column of the log is each " +
                        "FTT signal (RPM, LAMBDA, ECT…), the unit the log records it in, the unit FTT uses for each " +
                        "signal, and your own signals. It opens by itself only when it's needed — when the configuration " +
                        "uses a signal FTT couldn't surely find in the log. A kind of log FTT already knows opens with " +
                        "no questions. You can also open it any time from Workspace → Log Setup… or the Log Setup button " +
                        "on the Setup tab; it opens on Connect signals, and the steps at the top take you anywhere."),
                    ManualBlock.Steps(
                        "Reading the file — a preview of the first rows as FTT read them, with the number of rows and the time unit. If the numbers look right, go on.",
                        "What made this log — what FTT thinks wrote the log (e.g. FuelTech Vision) and the fuel system. Give this kind of log a name you'll recognise.",
                        "Connect signals — your log's columns on the left, FTT's signals on the right, with lines between them. Drag a column onto the signal it measures (or a signal onto its column). Each column shows a sample value and a small trend line, so you can see what it is. Green = connected, dashed amber = FTT's guess (click ✓ if it's right), red dot = the configuration needs it and it isn't connected yet. Hover a guess to see why it was made. Click a line to check or change the unit the log records it in — conversions show on the line, e.g. AFR → λ. Right-click a line (or click ✕ next to the signal) to remove it, or right-click a log column to make a new signal from it. \"Not in this log\" tells FTT this kind of log doesn't record a signal, so it stops asking; Undo next to it takes that back. To reach a column or signal that's off screen, drag toward the top or bottom edge of the list and it scrolls. The List view does the same with a column list for each signal — handy with the keyboard; It's right and Disconnect act on the selected row.",
                        "Summary — what's connected and converted, and anything still missing. Finish saves it with this kind of log; every later log of the kind opens with no questions."),

                    ManualBlock.Bullets(
                        "Each signal's unit (e.g. °F) is shown next to its name: click it to change the unit FTT uses for that signal everywhere — °C instead of °F, psi instead of kPa. That's a preference, not a fix for the log: a log recorded in another unit is converted on its connection. On Finish you see every number in your formulas that changes with it first (section 27, Units and the numbers in your formulas).",
                        "+ New signal… adds your own signal for something FTT has no name for (suspension travel, line pressure); connect its column like any other. Right-clicking a log column does the same with that column already connected.",
                        "Show all signals lists every FTT signal, not just the ones this configuration uses.",
                        "The signal list starts with Needs your attention — new signals, ones the configuration needs that aren't connected, and guesses to check — then the rest under their category (Engine, Mixture, Fuel, Temperatures…), alphabetically within each. Connected log columns line up with their signals; the others are alphabetical (use Find a column to narrow them down).",
                        "With no log loaded, Log Setup shows just the signals, so you can still change units and add signals."),

                    ManualBlock.Head("Ask AI to help"),
                    ManualBlock.Para("If you've connected an AI app (Help → Connect to AI, section 20), click Ask AI to help… on Connect signals. FTT puts a request on the clipboard; paste it into your AI app. The AI reads the log's column names, the units in their headers and how each column's values behave — their range, whether they're whole numbers or a few fixed steps, whether they only ever rise — and works out which signal each one is. Its suggestions appear in Log Setup as amber guesses marked \"AI's guess\"; hover one to read its reason. Click ✓ on the ones that are right and fix the rest. Nothing is saved until you click Finish."),
                    ManualBlock.Note("Log Setup is one undo step (Edit → Undo), unit changes included."),

                    ManualBlock.Head("Appending multiple logs"),
                    ManualBlock.Para("If a log is already loaded, newly opened files are appended to the current log " +
                        "rather than replacing it. This lets you stitch several sessions together:"),
                    ManualBlock.Bullets(
                        "Columns are matched by name (case- and punctuation-insensitive), so minor header differences still line up.",
                        "A column present in only some files is allowed — it reads as missing data for the portions " +
                        "of the combined log that don't have it.",
                        "The time column of each appended file is offset by the previous log's end time, so the " +
                        "combined timeline runs continuously instead of resetting to zero.",
                        "The bottom status bar lists the loaded log file name(s) so you can see at a glance what's " +
                        "open — handy when several logs are appended into one timeline."),

                    ManualBlock.Head("Units in headers"),
                    ManualBlock.Para("If a column header ends with a unit in parentheses — for example \"Fuel Pressure(psi)\" or \"Coolant(F)\" — FTT reads that unit and offers unit conversion for that channel in the Data Graph. Many loggers (including FuelTech CSV exports) omit units; that's fine, everything still works and the Data Graph groups channels intelligently without them (see Data Graph)."),
                    ManualBlock.Para("Some ECUs add non-log data to the end of the CSV — a Performance Electronics PE3 appends its calibration and serial number in binary. FTT stops reading at the first line of binary data and says in the status bar how many lines it ignored, so the junk never turns a numeric column into text."),

                    ManualBlock.Note("Logs are opened read-only and with full sharing, so a file that's also open in a text editor or still being written by the logger will still load."),

                    ManualBlock.Para("File → Close CSV unloads the current log without touching your config."),
                }},

                new() { Id = "workspace", Number = "4", Title = "Workspace & Configuration", Blocks =
                {
                    ManualBlock.Para("The workspace is the heart of your setup. Open Workspace → Designer to edit it. It has three tabs: Maps (which maps exist and how they're calculated — section 5), Grids & Axes (below) and Notes (below). Which log column feeds each FTT signal is in Log Setup (section 3)."),

                    ManualBlock.Head("Grids & Axes tab"),
                    ManualBlock.Para("Every map lives on a grid — an X axis and a Y axis. Grids are numbered like maps: Grid0 is the main grid, then Grid1, Grid2… Most workspaces only have Grid0. The tab's Grid box picks which grid you're editing (Editing grid), and holds + New grid, Delete grid, the grid's Description and its Only bin rows where filter (all in section 28). The Axes box below shows that grid's axes; Edit axes… opens the axis editor (section 28, Editing a grid's axes) — the same editor as Edit axes… on the map view."),
                    ManualBlock.Bullets(
                        "Time Channel — what provides the time axis. Leave blank to use the TIME signal: the log column connected to it in Log Setup (Time, Time (sec), Timestamp, Elapsed…); with none, the row number is used. Only pick a column here if the log's clock has an unusual name and you don't want to match it to TIME. Time unit — Auto reads it from the header (e.g. \"Time(ms)\") or the log's units row, otherwise works it out from the spacing of the samples, and shows what it found next to the box; or set s / ms / µs explicitly. The time axis is normalized to seconds so delays, rates and rolling averages are correct whatever unit your log records.",
                        "Axes — each axis has a signal (the FTT signal that positions data on that axis, e.g. RPM, TPS or MAP), units, decimals, a load-axis flag and breakpoints, and which way the rows and the columns run (e.g. highest at the left). The summary here is read-only: change them with Edit axes…."),

                    ManualBlock.Head("New configuration from a template"),
                    ManualBlock.Para("File → New Configuration… (or New Config on the Home tab) starts a configuration from a template for your fuel system, set up the way a tuner would: the ECU's fuel table, Actual Lambda from the log, Target Lambda, the % difference, a Percent Change map filled by one click, and the edited table — plus filters, a throttle-rate channel, a λ delay to align, cell filters and Workspace Notes on how to use it. When a log is loaded (or you're opening one), the choices are read from it."),
                    ManualBlock.Bullets(
                        "Alpha-N — fuel table on RPM × throttle.",
                        "Speed density — fuel table on RPM × manifold pressure.",
                        "VE (volumetric efficiency) — VE % table on RPM × MAP; Starting VE and Edited VE instead of fuel.",
                        "Mass air (MAF) — RPM × airflow; Fuel error % shows how far off the mixture is at each airflow, to correct the MAF calibration.",
                        "Alpha-N / speed density blend — two grids laid out like a motorcycle ECU's tables (e.g. MorDefy): Grid0 TPS across the top × RPM down the side, tuned from the rows where the ECU's Alpha-N blend is 50% or more, and Grid1 MAP (highest at the left) × RPM from the rest. Each has its own maps, report maps and map action; fuel values are whole microseconds. If your ECU splits another way (blend inverted, a 1/0 switch, or by throttle and RPM with no blend channel), change each grid's Only bin rows where — see Grids."),
                    ManualBlock.Bullets(
                        "How the ECU corrects fuel while it runs: none, a closed-loop correction %, or short- and long-term trims. With a correction, Actual Lambda reads LAMBDA_BASE — the wideband with the correction taken out — so the base table is what gets corrected.",
                        "Staged secondary injectors add primary and secondary starting fuel, their total, Distribution (% primary) and the new primary and secondary tables.",
                        "Lambda target: paste or type the ECU's target table, or read the target from the log (rows with no target are filtered out).",
                        "The window shows exactly which grids, maps, filters and map actions you'll get before you click Create.",
                        "Filters it adds: Lambda out of range (outside 0.6–1.3 λ), Engine cold (below 160 °F, in your log's unit), Throttle moving (faster than 300 %/s, from the TPS_ROC rate channel it also adds) and, when the target comes from the log, No lambda target. Cell filters: at least 3 samples, and outliers beyond 2σ. Change any of them afterwards.",
                        "Fuel tables start in ms with 3 decimals (the blend's in whole µs); Target Lambda starts empty until you paste or type your ECU's targets.",
                        "The Tune Map starts on the edited table (Percent Change for mass air). The edited table is editable with an inverse formula, so smoothing or typing there writes the matching % back into Percent Change (section 5)."),
                    ManualBlock.Steps(
                        "Click Create. If the open configuration has unsaved changes, you're asked to save them first.",
                        "The axis editor opens for each grid: check the breakpoints against your ECU's table, or paste your ECU's (the template's are typical ones).",
                        "If the log is missing a signal the template needs (e.g. AN_BLEND or LAMBDA_TARGET), Log Setup opens next so you can match it.",
                        "Paste your ECU's fuel table into Starting fuel (or Starting VE), and the targets into Target Lambda.",
                        "Load a log (it's reloaded for you if one was open), set the λ delay with Delay Alignment, and tune.",
                        "Save As to keep it — it's offered with this kind of log from then on."),

                    ManualBlock.Head("Notes"),
                    ManualBlock.Para("The Notes tab (and Workspace → Notes) stores free-text Workspace Notes with the config — the tuning workflow, quirks and rules for THIS setup (e.g. \"do the O2 offset first, 150–250 ms\", \"keep Target Lambda\", \"smooth with the map tool, not by hand\"). They're saved in your config, and a status-bar 📝 Notes button appears when notes are present. A connecting AI is instructed to read them at session start and follow them before tuning — they OVERRIDE its generic defaults. These are separate from the software manual: the manual documents the program; Workspace Notes document how this config must be processed."),

                    ManualBlock.Head("AI Steps (exact steps for a connected AI)"),
                    ManualBlock.Para("Below the notes, the Notes tab has a second box: AI Steps. The notes explain the method in your words; the AI Steps are a numbered list of exact tool calls that a connected AI follows in order — so for a routine job like one tuning round it doesn't have to work the method out from prose. That makes the AI faster and more consistent, and uses much less of a free-tier AI's budget. Ask the AI to \"do the AI steps\" (or \"do one tuning round\")."),
                    ManualBlock.Steps(
                        "Open Workspace → Designer → Notes.",
                        "Click \"Draft from my setup\". A first version is written from this config: health scan, setup check, your enabled row filters, each of your map actions in order, reading and smoothing the map they write to, the Tune Quality Report (it uses the Base/Edited/Data maps saved as Report roles), then hand-back and Save As. With several grids, the map steps are repeated for each grid's edited map and the report is summarized for each grid plus all grids together.",
                        "Edit it to match how you tune: add, remove or reword steps, change the smoothing region rules, add stopping points (\"ask me before continuing\").",
                        "Save the config. The AI Steps are stored with it, so every AI session on this config follows the same procedure."),
                    ManualBlock.Code(
                        "Example (drafted from a config with a \"Copy Diff to % Change\" action):\n" +
                        "1. health_scan(show:false). If a Critical rule found events, list the worst 3 and ask me\n" +
                        "   whether to continue.\n" +
                        "2. check_setup(show:false). If it reports any Problem, stop and tell me.\n" +
                        "3. Row filters that should be ON: \"Lambda OOR\", \"TP Delta\". Don't change filters.\n" +
                        "4. map_action_run(name:\"Copy Diff to % Change\")  — writes to \"Percent Change\".\n" +
                        "5. read_map(\"Percent Change\") once.\n" +
                        "6. Smooth only the block that has data ... map_tool(tool:\"smooth\", target:\"Percent Change\",\n" +
                        "   xMin:<low X>, xMax:<high X>, yMin:<low Y>, yMax:<high Y>). One call.\n" +
                        "7. tune_quality_report(show:true). Summarize it in 3 lines.\n" +
                        "8. Tell me what changed and what to copy back to the ECU, then prompt_user_save(). Stop there."),
                    ManualBlock.Bullets(
                        "Write one tool call per step, using the tool names in section 23 and your own map, action and channel names in quotes. Plain-language steps (\"tell me…\", \"ask me before…\") are fine too.",
                        "The AI gets the AI Steps first, with an instruction to follow them exactly and in order and to stop and ask if one fails; your notes are given as background.",
                        "An AI only changes the AI Steps when you ask it to (ai_steps with confirm), and any change is undoable.",
                        "The 📝 Notes button in the status bar shows both the notes and the AI Steps."),

                    ManualBlock.Note("Golden rule: no channel names are ever assumed by the program. Every axis, map source, formula token, and delay source is something you pick — an FTT signal, a map, or a channel you made."),
                }},

                new() { Id = "maps", Number = "5", Title = "Maps & Map Types", Blocks =
                {
                    ManualBlock.Para("Maps are the tables shown on the Map View tab. Add and configure them in Workspace Designer → Maps. Each map has a Name, a MapId (its internal identifier used in formulas: Map0, Map1…), a display order, decimal places (0–3), an Editable flag, a Report role, a Grid (Grid0, Grid1… — which grid's axes and size it uses, section 28), and a Source type."),

                    ManualBlock.Head("The four map source types"),
                    ManualBlock.Bullets(
                        "UserEntered — you type the values directly into the grid. Turn on \"Save\" (SaveContentsToConfig) to persist the cell contents in your config so they reload next time.",
                        "LogDerived — each cell is populated from the log using a chosen Log Value signal or channel, binned by its grid's X/Y axes (e.g. average LAMBDA per cell). Only log rows that pass the workspace filters and the grid's Only bin rows where filter count.",
                        "Computed — the map is calculated from a Formula that references other maps by MapId (e.g. add a primary and secondary fuel map together).",
                        "ConfigStored — the table is loaded and saved from a named table in your config."),

                    ManualBlock.Head("Formulas and inverse formulas on maps"),
                    ManualBlock.Para("A Computed map's Formula references other maps by MapId in square brackets, for example [PrimaryFuel] + [SecondaryFuel]. An Inverse Formula lets a change to one map propagate back to a related editable map — for example, editing a total-fuel map can update the underlying base map through the inverse relationship."),
                    ManualBlock.Para("A Computed map that's Editable and has an Inverse Formula can be typed into, pasted into and used as the Tune Map: each edit is written back through the inverse formula. The templates do this: Edited fuel = (1 + [Percent Change] ÷ 100) × [Starting fuel], with the inverse (([Edited fuel] ÷ [Starting fuel]) − 1) × 100 writing into Percent Change — so smoothing the edited table changes Percent Change to match."),
                    ManualBlock.Para("Null handling controls what a formula does with missing inputs: TreatAsZero substitutes 0; IgnoreCell leaves the result blank."),

                    ManualBlock.Head("Sample count (coverage) map"),
                    ManualBlock.Para("To see how many log samples landed in each cell — the most- and least-used cells, and coverage gaps — make a Computed map whose Formula is [SampleCount]. It turns the per-cell \"Samples: N\" you see when hovering a cell into a full, heatmap-colored map of where the engine actually spends its time."),
                    ManualBlock.Bullets(
                        "Add a map, set Source = Computed, Formula = [SampleCount]; usually leave Editable off and Save off — it's derived, not typed.",
                        "Color it as a heatmap so heavily-used cells stand out at a glance.",
                        "Shape it like any formula: round([SampleCount], 0); or [SampleCount] / 250 * 100 to read it as a percent of an expected maximum; or IIF([SampleCount] < 5, 0, [SampleCount]) to hide thinly-sampled cells.",
                        "It responds to ROW filters live: enable a filter (e.g. wide-open-throttle only, or exclude tip-in) and the counts drop to just the matching rows; remove it and they go back up.",
                        "It is the raw binned count — every row that fell in the cell, before cell-level sigma / minimum-sample filtering (the same number as the hover 'Samples'). Cells with no samples read 0."),
                    ManualBlock.Note("Sample count is a per-cell statistic, so it lives on a MAP, not a scatter axis (scatter points are per-row). For the scatter equivalent — where points cluster most — use a 2D scatter's Density color mode. The [SampleCount] formula token is covered in section 10, along with per-cell statistics of a log map such as [ActualLambda.N] and [ActualLambda.StdErr] (standard error)."),

                    ManualBlock.Head("Report role (which maps the Tune Report compares)"),
                    ManualBlock.Para("Each map has a Report role in Workspace Designer → Maps: none, Base (the tune before edits), Edited (the tune after edits), or Data (what the log asked for, e.g. a lambda-difference map). Each grid has its own set: at most one map on a grid holds each role — picking a role for one map clears it from the other maps on that grid, never from another grid's. So an Alpha-N / speed-density hybrid has a Base, an Edited and a Data map on its Alpha-N grid AND on its speed-density grid, and the report covers both. The Tune Report reads these roles, so the link travels WITH the map: renaming a map, changing its MapId, or reordering never breaks it. Only Base and Edited are required; Data is optional."),
                    ManualBlock.Para("You can set the roles here, or the first time you run the Tune Report a dialog lets you pick the maps and it sets the roles for you (hold Ctrl when opening the report to re-pick). If a role's map is deleted, the report simply asks you to pick again."),

                    ManualBlock.Head("Displaying a map"),
                    ManualBlock.Para("On the Map View tab, choose the map to view from the \"Displayed Map\" dropdown. Non-editable maps are read-only; editable maps can be changed directly in the grid."),

                    ManualBlock.Code("Example — a combined fuel map (Computed):\n" +
                                     "    MapId:   TotalFuel\n" +
                                     "    Formula: [PrimaryFuel] + [SecondaryFuel]\n\n" +
                                     "Example — a cell-usage / coverage map (Computed):\n" +
                                     "    MapId:   CellUsage\n" +
                                     "    Formula: [SampleCount]\n\n" +
                                     "Example — a lambda-error map (Computed, from log-derived inputs):\n" +
                                     "    Formula: [ActualLambda] - [TargetLambda]"),
                }},

                new() { Id = "grid-tools", Number = "6", Title = "Editing the Map Grid & Map Tools", Blocks =
                {
                    ManualBlock.Head("Editing cells"),
                    ManualBlock.Para("The grid behaves like a tuning spreadsheet. Row headers show the Y breakpoints; column headers show the X breakpoints. Cells are colored as a heatmap so gradients are easy to read. Every cell is the same size: just wide enough for the widest value or X label of the map shown, and one line of text tall, so big maps need as little scrolling as possible."),
                    ManualBlock.Bullets(
                        "Click a cell, or drag / shift-click to select a range. Ctrl+A selects the whole map.",
                        "Type a value and press Enter to fill the whole selection.",
                        "Ctrl+C copies the selected region; Ctrl+V pastes anchored from the top-left selected cell. A whole table is checked against the map's grid first — copied with its axis labels, turned, upside down or a different size (section 28, Pasting tables from your ECU software).",
                        "Right-click the grid for Copy, Paste and Edit axes…. Double-clicking an axis label also opens Edit axes….",
                        "A map is only editable when its Editable flag is on; otherwise the grid is read-only.",
                        "Row and column order comes only from the axes (Rows and Columns in Edit axes…): clicking a header doesn't sort the map, and columns can't be dragged."),

                    ManualBlock.Head("More room for the map"),
                    ManualBlock.Bullets(
                        "Maximize map (above the map) folds away both side panels and the data plot so the map gets the whole window. Click Restore panels to bring them back.",
                        "Ctrl + mouse wheel over the map zooms it in or out; Ctrl+0 goes back to 100%. Every cell stays the same size, and FTT remembers the zoom.",
                        "The ◀ ▶ arrows at the panel edges fold each side panel on its own."),

                    ManualBlock.Head("The Tune Map target"),
                    ManualBlock.Para("The Map Tools group on the ribbon's Map tab has a Tune Map dropdown (\"Tune Map (tools write here)\"). It decides which map the tools write to:"),
                    ManualBlock.Bullets(
                        "View — apply the tool to the map currently displayed.",
                        "Another editable map — apply the operation there instead, even while viewing a different (e.g. log-derived) source map.",
                        "Every map of the workspace is in the list, on every grid. Maps the tools can't write to are greyed out; point at one to see why: a log map is binned again from the log, and a computed map is recalculated from its formula unless it's Editable with an Inverse Formula (like an edited-fuel map that writes back into Percent Change).",
                        "Picking a Tune Map on another grid (e.g. the speed-density table of an Alpha-N / speed-density hybrid while the Alpha-N one is shown) puts that map on screen, since the tools work on the cells you select there."),

                    ManualBlock.Head("Smooth"),
                    ManualBlock.Para("Smooth gently blends each selected cell with its surrounding neighbors to reduce " +
                        "cell-to-cell noise and ripple while keeping the map's overall shape intact. The strength of " +
                        "the smoothing is adjustable, and it can be set to ignore empty cells so gaps aren't dragged " +
                        "into good data. It works on your current selection and writes to the Tune Map. Hotkey: S."),

                    ManualBlock.Head("Interp H / Interp V"),
                    ManualBlock.Para("Interpolate fills a smooth ramp between the ends of your selection — Interp H " +
                        "across a row, Interp V down a column — to blend cleanly between two known values. " +
                        "Hotkeys: H and V."),

                    ManualBlock.Head("Smart Fill"),
                    ManualBlock.Para("Smart Fill fills the holes in a change map (e.g. % Change) from the trusted data around them and writes the result through the Tune Map's formula, overwriting the Tune Map in those cells. Display the change map, set the Tune Map to the map whose formula uses it (e.g. Edited fuel = (1 + [% Change] / 100) × [Base]), select a region (or nothing for the whole map) and click Smart Fill. Because it fills the change and not the fuel values, the Tune Map keeps its own shape — its peaks and valleys — and only the correction is spread smoothly. Settings: right-click the Smart Fill button, or Workspace → Smart Fill Settings (it also has a Smart Fill now button, so you can try a setting, Ctrl+Z and try another)."),
                    ManualBlock.Bullets(
                        "Confidence — each cell's confidence comes from the log-derived map behind the change map, found automatically by following formulas and Map Actions back (% Change ← action [Difference] ← formula [Actual Lambda]), or picked in the settings. A cell is only as confident as the weakest log map behind it, and cells the cell filters rejected count as holes.",
                        "Trusted cells (confidence at or above the trust level, default 50%) are data-driven and never changed. Cells with some data below it are blended: own value × (confidence ÷ trust) + fill × the rest. Cells with no accepted data are filled.",
                        "The fill is a Gaussian-weighted average of the cells around the hole, each weighted by its confidence, so solid data steers the fill and thin data barely does. Reach (default 2 cells) is the Gaussian width; data counts out to 3× it.",
                        "Follow the trend (on by default) fits the local slope (a weighted plane) instead of a flat average, so a correction that is rising or falling carries on through the hole instead of flattening — kept within the nearby data's range plus a quarter of its spread.",
                        "Fade toward no change (default 0.1) adds a small 'no change' vote to every fill: next to data it barely matters, far from data it wins, so cells a long way from any data are changed only a little. The no-change value is 0 for a % change map, 1 for a multiplier. 0 turns fading off.",
                        "With a confidence map, a 0 backed by data is a real 'no change needed' and is kept. Without one (Confidence from: None), any non-zero value counts as trusted and 0 means empty.",
                        "Classic (the original method, selectable in the settings) fills only empty or 0 cells with the plain Gaussian average of the non-zero cells within 3 cells — no confidence, trend or fade.",
                        "Filled cells are estimated from their surroundings, not measured, so treat them as provisional — these are the 'changed with no data' cells the AI flags. Confirm them with more logging when you can."),

                    ManualBlock.Note("Filled and smoothed values aren't backed by data, so apply them deliberately over the region you intend — after filtering — rather than blindly across the whole grid."),

                    ManualBlock.Head("Add / Subtract and Multiply (nudge a region by a step or a percentage)"),
                    ManualBlock.Para("Two quick ways to shift a highlighted block of cells on an editable map. Both write to the Tune Map target, skip empty cells, and are a single undo step each (Ctrl+Z)."),
                    ManualBlock.Bullets(
                        "Add / Subtract — on the ribbon's Map tab (Map Tools group), set the Step box to any value (decimals allowed, down to 0.001), then click + to add it to every selected cell or − to subtract it. Hotkeys: + and −.",
                        "Multiply — click Multiply (or press M) to open a small box and type a factor: 1.10 adds 10%, 0.95 takes away 5%, 1.00 leaves the value unchanged. Hotkey: M.",
                        "Both only change cells that already hold a value (blanks are skipped), and only work when the Tune Map target is an editable map.",
                        "Each action is one undo step — Ctrl+Z (or Edit → Undo) reverses it, Ctrl+Y redoes."),
                    ManualBlock.Note("Multiply is the natural way to apply a percentage change across a region (e.g. pull 5% out of a rich zone with 0.95); Add/Subtract applies a flat offset (e.g. +0.5 across a band). Select the cells first, then use the buttons or hotkeys."),

                    ManualBlock.Head("Map Actions"),
                    ManualBlock.Para("Map Actions are one-click buttons you define in Workspace Designer → Maps → Map Actions. Each has a Name, an icon, a Target Map, and a Formula, so you can build repeatable operations (e.g. \"apply correction\") tailored to your workflow. They appear in the Map Actions group on the ribbon's Map tab."),
                }},

                new() { Id = "data-graph", Number = "7", Title = "Data Graph", Blocks =
                {
                    ManualBlock.Para("The Data Graph tab plots any channels against time. The left column is a " +
                        "channel list that doubles as a live legend; the right is a multi-trace plot with one " +
                        "Y axis per unit/group. Time is always the X axis (the time channel itself is not " +
                        "listed as a plottable parameter)."),

                    ManualBlock.Head("Choosing channels"),
                    ManualBlock.Bullets(
                        "Tick a channel to graph it. Each enabled channel gets a distinct color; beyond ten channels " +
                        "the color repeats but the line style changes (dash, dash-dot, …) so no two traces ever look the same.",
                        "The colored line sample next to each name shows that channel's exact trace style.",
                        "Click a graphed channel's name to make its line bold and bring it to the front, so it's easy to pick out " +
                        "among the others. Click it again (or click another channel) to undo.",
                        "Opening the Data Graph tab folds away both side panels to give the graph the whole window. " +
                        "Click the ▶ arrow on the left edge to bring the left panel back, e.g. to change filters; " +
                        "it opens again by itself when you leave the Data Graph.",
                        "Math channels and delay-aligned channels are available too, and delay channels plot at their shifted time.",
                        "Matched columns are listed under their FTT signal name (LAMBDA, ECT…). Columns no signal uses are listed too, under the log's own name, so you can look at anything in the log.",
                        "Graphed channels are grouped by the Y axis they share, alphabetically within each. Below them, under NOT GRAPHED, everything else is grouped by kind — Engine, Mixture, Fuel, Ignition, Temperatures… then Math & delay channels, then Other log columns — alphabetically within each.",
                        "Hover a channel name to see which log column it comes from and any unit conversion (section 27)."),

                    ManualBlock.Head("The legend readouts"),
                    ManualBlock.Bullets(
                        "Value — the channel's value at the cursor line, shown for every channel (even ones not currently graphed).",
                        "Min / Max — the channel's minimum and maximum over the whole log. Click a Min or Max to jump the cursor to exactly where that extreme occurred and center the graph on it.",
                        "Cursor time — the \"Cursor:\" readout at the top of the list shows the time at the cursor line.",
                        "Units — when a channel's header carried a unit, a small dropdown lets you display it in another unit of the same family (°F/°C/K, psi/kPa/bar/inHg, s/ms/µs)."),

                    ManualBlock.Head("Smart axis grouping"),
                    ManualBlock.Para("Because many logs have no units, the \"Smart-group axes\" option (on by default) groups channels onto shared Y axes by name family — lambda/O2, temperature, pressure, injector time/dwell, duty, rpm, throttle, timing, volts, speed, load, percent — and puts anything unrecognized onto value-range axes. Within a family, channels whose magnitudes differ by 10× or more are split onto separate axes so one can't flatten another. Turn Smart-group off to give every channel its own axis."),

                    ManualBlock.Head("Custom grouping by drag-and-drop"),
                    ManualBlock.Para("Drag any channel row onto another group's label to move it onto that axis. " +
                        "Drop it on the \"New group\" zone at the bottom to give it its own axis, or on \"Not graphed\" " +
                        "to remove it. Your custom groupings are saved with the config."),

                    ManualBlock.Head("Zoom, pan, and the cursor"),
                    ManualBlock.Bullets(
                        "Mouse wheel over the plot zooms the time (X) axis around the pointer.",
                        "Mouse wheel over a specific Y axis zooms just that axis.",
                        "Right-drag pans; double-click resets both zoom and all axis scaling.",
                        "Click (or drag) on the plot to place the cursor; the legend values update live.",
                        "Clicking the shared timeline beneath the tabs moves the cursor and recenters the graph on it at the current zoom."),
                    ManualBlock.Note("The plot has detailed tick marks: each labeled tick is subdivided by ten minor ticks on every axis, so you can read values finely without clutter."),
                }},

                new() { Id = "scatter", Number = "8", Title = "Scatter Plots", Blocks =
                {
                    ManualBlock.Para("Scatter Plots reveal relationships between channels — for example lambda vs. RPM, or fuel vs. load. " +
                        "Each plot is saved in your config and appears as a tab in the browser-style strip."),

                    ManualBlock.Head("Building a plot"),
                    ManualBlock.Bullets(
                        "Use + Add Plot to create one, Duplicate to copy the current plot, and Remove to delete it.",
                        "Set the X and Y channels. Add an optional Z channel to color points by a third value.",
                        "Each axis can Auto-scale or use fixed Min/Max values you enter.",
                        "Point Size (1–10) controls dot size. Color Mode is Solid or Density (density shades where points pile up).",
                        "Show map bin grid overlays your workspace X/Y breakpoints so you can see which map cells the data lands in."),

                    ManualBlock.Head("Split view (two panes)"),
                    ManualBlock.Para("Tick \"Split view (2 panes)\" to show two plots side by side for comparison. The left pane follows the selected tab; " +
                        "the right pane has its own plot dropdown so you can compare any two saved plots. Drag the splitter to resize."),

                    ManualBlock.Head("Linked cursor"),
                    ManualBlock.Para("Scatter plots share the timeline cursor. Clicking a point moves the cursor to that moment " +
                        "in the log, and moving the timeline cursor highlights the corresponding point — so you can trace " +
                        "any point of interest back to its place in time."),

                    ManualBlock.Head("Display transforms (set by the AI)"),
                    ManualBlock.Para("Each scatter axis also has a presentation-only display transform: plotted position = value × scale + offset. It never changes the data or the tune — it only moves where points are drawn. The typical use is an on/off (0/1) channel on Y: placing \"true\" at e.g. 14.0 and \"false\" at 12.0 parks it next to a lambda or AFR cloud instead of squashing it at 0 and 1. These are set through a connected AI (guided_edit_scatter: xScale/xOffset, yScale/yOffset, zScale/zOffset, or trueValue/falseValue for a boolean on Y) and are saved with the plot in your config. Defaults are scale 1, offset 0 (no change)."),
                }},

                new() { Id = "scatter3d", Number = "9", Title = "3D Scatter Plots", Blocks =
                {
                    ManualBlock.Para("The 3D Scatter Plot tab plots three channels as spatial axes (X, Y, Z) with an " +
                        "optional fourth channel mapped to color. It's useful for seeing how three variables " +
                        "interact at once — for example RPM, load, and lambda, colored by a correction value."),
                    ManualBlock.Bullets(
                        "Add / Duplicate / Remove plots from the toolbar, just like 2D scatter plots.",
                        "Choose the X, Y, Z channels and a Color channel.",
                        "Each axis (and color) can auto-scale or use fixed Min/Max.",
                        "Point Size is 1–10.",
                        "Rotate the view with the mouse to inspect the cloud from any angle."),
                    ManualBlock.Note("The 3D Scatter Plot view starts collapsed alongside the scatter views to give the plot maximum room; the shared timeline cursor still applies."),
                }},

                new() { Id = "formulas", Number = "10", Title = "Formulas & the ƒx Editor", Blocks =
                {
                    ManualBlock.Para("Formulas power math channels, filters, computed maps, inverse formulas, and map actions. Everywhere a formula is used you'll see a formula box with a small ƒx button."),

                    ManualBlock.Head("Opening the editor"),
                    ManualBlock.Para("Click the ƒx button next to any formula box, or double-click the box itself, to open the shared Formula Editor. The editor gives you a token picker, an operator and function palette, and a live preview — so you never have to remember exact channel names or type brackets by hand."),
                    ManualBlock.Bullets(
                        "The right-hand list shows Signals & channels (in channel scope) or Maps (in map scope). Signals are listed as formula name — plain name (LAMBDA — Lambda), followed by your math and delay channels. Signals the loaded log doesn't have are dimmed but can still be used, so a formula also works with another ECU's logs. A search box filters the list; double-click to insert it wrapped in brackets, e.g. [ECT].",
                        "Hover a name in the list, or a [TOKEN] in the formula, to see which log column it comes from (section 27).",
                        "Double-click a function to insert its template.",
                        "The Preview box updates as you type: green when the formula is valid, red when not. For numeric formulas it shows an example value and range over sampled log rows; for boolean conditions it shows the true rate (e.g. \"true on 42 of 500 sampled rows\")."),

                    ManualBlock.Head("Scope: channels vs. maps"),
                    ManualBlock.Bullets(
                        "Channel scope — tokens are FTT signals ([RPM], [LAMBDA], [ECT]…), math channels and delay channels (used by math channels and filters). Reference them as [NAME]. Use signals, not the log's column names, so the formula works with any log.",
                        "Map scope — tokens are maps referenced by MapId (used by computed maps, inverse formulas, and map actions). Reference them as [MapId]."),

                    ManualBlock.Head("Operators"),
                    ManualBlock.Bullets(
                        "Arithmetic:  +  -  *  /",
                        "Comparisons:  >  <  >=  <=  ==  !=",
                        "Boolean:  &&  ||",
                        "Grouping:  ( )"),

                    ManualBlock.Head("Functions"),
                    ManualBlock.Bullets(
                        "IIF(condition, whenTrue, whenFalse) — inline conditional",
                        "abs(x) — absolute value",
                        "sqrt(x) — square root",
                        "round(x) or round(x, decimals) — round (away-from-zero at .5)",
                        "floor(x) — round down;  ceil(x) — round up",
                        "min(a, b) — smaller;  max(a, b) — larger",
                        "pow(base, exponent) — power",
                        "log(x) — natural log;  log(x, base) — log in a given base",
                        "sin(x), cos(x) — trigonometry in radians"),

                    ManualBlock.Head("Reserved map token: [SampleCount]"),
                    ManualBlock.Para("In a computed map's formula (map scope) you can use [SampleCount] — the number of log samples that fell into each cell (the same \"Samples: N\" you see when you hover a cell). It isn't a channel or a map; it's a per-cell statistic the app supplies while it computes the map, so it's the way to turn the hover count into a visible map. [Samples] and [Sample Count] work too."),
                    ManualBlock.Bullets(
                        "Make a new map, set its type to Computed, and enter the formula [SampleCount]. Color it as a heatmap to instantly see the most- and least-used cells (data coverage).",
                        "Scale or shape it like any formula, e.g. round([SampleCount], 0), or [SampleCount] / 250 * 100 to read it as a percentage of an expected max.",
                        "It reflects the current filters and log — it recomputes whenever the data or filters change. Cells with no samples read 0.",
                        "It's a coverage/among-cells count, not a per-channel accepted count; it counts every row binned into the cell before cell-filtering."),

                    ManualBlock.Head("Per-cell statistics of a log map: [MapId.StdErr] and friends"),
                    ManualBlock.Para("Every log-derived map keeps statistics for each cell — the same numbers you see when you hover a cell. Add a dot and the statistic name after a log map's MapId to use them in a computed map's formula, e.g. [ActualLambda.StdErr]. Make a Computed map with that formula to see the statistic for every cell, color it as a heatmap, or combine it with other maps."),
                    ManualBlock.Bullets(
                        "[MapId.N] — samples used for the cell's value (after outlier rejection); [MapId.RawN] — all samples of that map in the cell.",
                        "[MapId.Mean], [MapId.Min], [MapId.Max] — of the samples used (Mean is shown even for a rejected cell).",
                        "[MapId.StdDev] — spread of the samples; [MapId.StdErr] — standard error of the cell's average (std dev ÷ √n; empty with fewer than 2 samples).",
                        "[MapId.Confidence] — 0–100 (0 for a rejected cell); [MapId.Rejected] — 1 if a cell filter rejected the cell, else 0.",
                        "A cell with no samples of that map reads 0 for N, RawN, Confidence and Rejected and empty for the rest.",
                        "The formula editor's token list includes N, StdErr, StdDev and Confidence for each log map."),
                    ManualBlock.Code(
                        "Std error map (heatmap where the average is still uncertain):\n" +
                        "    [ActualLambda.StdErr]\n\n" +
                        "Samples used per cell for one map:\n" +
                        "    [ActualLambda.N]\n\n" +
                        "Only show the lambda error where it's trustworthy (std error under 0.01):\n" +
                        "    IIF([ActualLambda.StdErr] <= 0.01, [LambdaError], 0)"),

                    ManualBlock.Head("Examples"),
                    ManualBlock.Code(
                        "Math channel (corrected lambda):\n" +
                        "    [O2_General] + [O2_Correction]\n\n" +
                        "Filter (exclude fast throttle transitions):\n" +
                        "    abs([delta_tps]) > 5\n\n" +
                        "Computed map (total fuel):\n" +
                        "    [PrimaryFuel] + [SecondaryFuel]\n\n" +
                        "Computed map (cell usage / coverage):\n" +
                        "    [SampleCount]\n\n" +
                        "Conditional (ignore cold-engine data):\n" +
                        "    IIF([engine_temp] < 180, 0, [o2_general])\n\n" +
                        "Scaled/rounded value:\n" +
                        "    round(([NewMap0] - [NewMap1]) * 100, 1)"),

                    ManualBlock.Note("Numeric formulas treat a missing input as zero by default. Boolean filter conditions stay strict about missing values."),
                }},

                new() { Id = "math-channels", Number = "11", Title = "Math Channels", Blocks =
                {
                    ManualBlock.Para("A math channel is a new channel you compute from existing ones with a formula. " +
                        "Once defined and enabled, it can be used everywhere a real channel can — graphed, plotted, " +
                        "used in filters, or fed into other math channels."),
                    ManualBlock.Para("Edit them in Workspace → Math Channels. Each has:"),
                    ManualBlock.Bullets(
                        "Enabled — whether it's active.",
                        "Name — how you reference it, e.g. [CorrectedLambda].",
                        "Description — a note for yourself.",
                        "Expression — the per-row formula (channel scope)."),
                    ManualBlock.Code(
                        "Name:        CorrectedLambda\n" +
                        "Expression:  [O2_General] + [O2_Correction]\n\n" +
                        "Name:        LambdaError\n" +
                        "Expression:  [CorrectedLambda] - [TargetLambda]"),
                    ManualBlock.Note("If a math channel references a channel that isn't in the current log, it's marked unavailable (⚠) and can't be enabled until the channel exists — so setups fail loudly instead of silently producing wrong numbers."),
                    ManualBlock.Note("A math channel is stateless: it evaluates one row at a time with no memory of previous samples, so it CANNOT compute a rate, delta, derivative, or anything time-based. To use a rate (e.g. throttle %/second, rpm/s) in a math channel, first create it as a Rate of Change Time channel (section 13), then reference its output here like any other channel."),
                }},

                new() { Id = "filters", Number = "12", Title = "Filters", Blocks =
                {
                    ManualBlock.Para("FTT has two independent filtering systems: row filters (which whole samples to keep) and cell filters (statistical rejection within each map cell)."),

                    ManualBlock.Head("Custom (row) filters"),
                    ManualBlock.Para("Edit these in Workspace → Filters. A row filter is a boolean condition; by default a row is EXCLUDED when its condition is true. Enabled filters combine as an AND — a row is kept only if it passes all of them. Each filter has a Name, an optional Description, and a Condition (edited with the ƒx editor, boolean mode)."),
                    ManualBlock.Bullets(
                        "Enabled filters also appear as quick toggle checkboxes in the left panel, so you can turn them on and off while analyzing.",
                        "A filter that references a missing channel is marked unavailable (⚠) and can't be enabled."),
                    ManualBlock.Code(
                        "Exclude throttle transitions (tip-in/tip-out):\n" +
                        "    abs([delta_tps]) > 5\n\n" +
                        "Keep only wide-open throttle:\n" +
                        "    [tps] < 95        (excludes anything below 95%)\n\n" +
                        "Exclude cold engine:\n" +
                        "    [engine_temp] < 160"),

                    ManualBlock.Head("Cell filters"),
                    ManualBlock.Para("Cell filters decide which samples and cells of each log-derived map are trusted, after the samples are binned into cells. They are one list, run from top to bottom; every filter is shown in the left panel under Cell Filters, where you can switch it on or off and change its value (press Enter or click elsewhere to apply)."),
                    ManualBlock.Bullets(
                        "Minimum samples (default 5) — cells with too little data are treated as empty rather than trusted. It counts the samples left at that point in the list, so put it first to count every sample.",
                        "Sigma outlier rejection (K, default 2.0) — drops samples more than K standard deviations from the cell's mean; the cell keeps the rest.",
                        "New configs start with these two, switched off. Configs saved before this version keep their old Minimum Samples and Sigma settings — they become the first two filters, so the maps don't change."),

                    ManualBlock.Head("Cell Filter Editor — add, remove, reorder and edit filters"),
                    ManualBlock.Para("Open Workspace → Cell Filters… (or the ⚙ next to Cell Filters in the left panel). It lists every cell filter in run order. A rejected cell is left empty, and hovering it shows \"Rejected by: <filter name>\". The bottom of the window counts, for each log-derived map, how many cells with data were kept and how many each filter rejected, and updates as you edit."),
                    ManualBlock.Steps(
                        "Click + Add filter and pick a type (below). It's added after the selected filter; ▲ ▼ move it — put sample filters (sigma) above the ones that judge the whole cell.",
                        "Give it a name (shown as \"Rejected by\" and as its box in the left panel), set its value, and choose Applies to: all log-derived maps, or one map.",
                        "Press Enter or click elsewhere to apply a value or formula; the maps recompute straight away. Untick a filter to switch it off; Duplicate and Delete edit the list.",
                        "Save the config to keep your filters."),
                    ManualBlock.Bullets(
                        "Maximum standard error — rejects a cell whose average is still uncertain. Std error = std dev ÷ √n, so it shrinks as samples build up; a cell with fewer than 2 samples has no std error and is rejected. In the map's units (e.g. 0.005–0.01 lambda).",
                        "Maximum standard error, % of mean — the same, relative to the cell's value, so one filter suits maps in different units (e.g. 1%).",
                        "Maximum standard deviation — rejects a cell whose samples scatter too much however many there are (transients, an unstable sensor).",
                        "Minimum confidence — rejects a cell below a confidence % (the \"Confidence\" shown when you hover a cell: full at 10+ samples, lower when the data is noisy).",
                        "Minimum samples / Sigma outlier rejection — as above; add another for one map, e.g. a stricter minimum on the lambda map.",
                        "Custom condition — keeps the cell only when a formula is true, using this cell's statistics: [N] samples used, [RawN] all samples, [Mean], [StdDev], [StdErr], [Min], [Max], [Confidence] (0–100) and [SampleCount] (all log rows in the cell). E.g. [StdErr] <= 0.01 or [N] >= 30 keeps cells that are either precise or very well sampled."),
                    ManualBlock.Code(
                        "Standard error vs standard deviation (one map cell, n samples):\n" +
                        "Std dev   = spread of the samples           — doesn't shrink with more data\n" +
                        "Std error = s ÷ √n  (s = std dev with n − 1) — how far the cell's average may be from the\n" +
                        "            true value; shrinks as samples build up\n" +
                        "e.g. 12 lambda samples, std dev 0.0087: std error ≈ 0.0091 ÷ √12 ≈ 0.0026\n" +
                        "     the average is good to about ±0.005 lambda (2 × std error, ~95%)"),

                    ManualBlock.Note("To filter on a rate (e.g. exclude throttle transitions with a throttle %/second condition), first create the rate as a Rate of Change Time channel (section 13); filter and math expressions are per-row and cannot compute rates. Then reference its output in the condition, e.g. abs([TPS_Rate]) > 200."),
                }},

                new() { Id = "delay-channels", Number = "13", Title = "Time / Delay Channels & Delay Alignment (Rate of Change, TPS Rate, Throttle Rate, RPM Rate, Delta, Derivative, %/second)", Blocks =
                {
                    ManualBlock.Para("Time channels derive a new channel from an existing one using the log's time axis — things a per-row formula fundamentally cannot do. This is where you build a rate of change: a TPS rate (throttle rate, %/second), an RPM rate (rpm/s), a delta / derivative / change-per-second of any channel, a rolling average, or a time-shifted (delay-corrected) channel."),
                    ManualBlock.Note("A math channel CANNOT compute a rate. Math and filter expressions are stateless — they see one row at a time with no memory of previous samples — so a rate of change (delta per second, derivative) is impossible there. That is exactly why Rate of Change is a Time channel and not a math formula. If you tried to make a 'TPS delta %/s' as a math channel and got wrong or zero values, this is why: make it here instead."),
                    ManualBlock.Para("Time channels are edited in the Filters & Math Channels settings, on the \"Channel Time/Delays\" tab. Four kinds are available:"),
                    ManualBlock.Bullets(
                        "Time Delay — shifts a channel forward or backward in time. The classic use is aligning a wideband O2 reading back to the moment the fuel was actually delivered, correcting for exhaust transport delay.",
                        "Rate of Change — how fast a channel is changing per second (a delta / derivative, per second) over a time window. Use this for a TPS rate (%/second), RPM rate (rpm/s), or any change-per-second channel.",
                        "Rolling Average — a smoothed value over a time window.",
                        "Difference — the raw change in a channel over a time window (not divided by time)."),

                    ManualBlock.Head("Create a Time/Delay channel — step by step (worked example: a TPS rate in %/second)"),
                    ManualBlock.Para("This walkthrough builds a throttle rate of change (throttle delta, %/second). The same ten steps create any of the four kinds — just pick a different Calculation type at step 6."),
                    ManualBlock.Steps(
                        "Open the Filters & Math Channels settings — from the menu Workspace → Channel Time/Delays, or click the ⚙ \"Manage Filters and Math Channels\" button.",
                        "Select the \"Channel Time/Delays\" tab. (This is the current location; earlier manuals called it \"Workspace → Channel Time/Delays\" as a page — it is now a tab in this tabbed settings dialog.)",
                        "Click \"Add Time Channel.\" A new channel appears in the list, selected, with the editor on the right.",
                        "Set \"Output Channel Name = Source Channel Name\" per the decision rule below. For a Rate of Change you are making a NEW channel, so UNCHECK it.",
                        "Enter the Output channel Name (e.g. TPS_Rate) and a short Description (e.g. Throttle rate of change, %/second).",
                        "Choose the Calculation type (Kind): Time Delay | Rate of Change | Rolling Average | Difference. For this example choose Rate of Change.",
                        "Select the Source channel — your throttle position channel (e.g. TPS). Pick the correct one; the rate is computed on whatever source you choose (choosing RPM here would give you an rpm/s rate, not a throttle rate).",
                        "Set the Time window (ms) — see \"Choosing the Time window\" below. It is measured against the sample INTERVAL, not the sample rate. Example: a 25 Hz log has a 40 ms interval, so use ~120 ms.",
                        "Tick the channel's Enable checkbox.",
                        "Click OK to close the settings. The channel is applied on close and is now active everywhere — Data Graph, scatter plots, filters, and other math/time channels can all use [TPS_Rate]."),

                    ManualBlock.Note("Sanity-check the result: over a stretch where throttle is steady, the rate should read ~0 %/second; through a fast tip-in it should read a few hundred %/second. If a supposedly-steady stretch reads a large number, you almost certainly picked the wrong Source channel (a common slip is leaving it on RPM)."),

                    ManualBlock.Head("The checkbox decision: \"Output Channel Name = Source Channel Name\""),
                    ManualBlock.Para("This one checkbox decides whether you correct a channel in place or create a new one. State it to yourself explicitly before moving on:"),
                    ManualBlock.Bullets(
                        "LEAVE CHECKED — the result is written back in place under the source's own name (an in-place correction). Existing maps, filters, and math channels that read the source automatically use the corrected value. Use this for a Time Delay correction such as O2 transport-delay alignment.",
                        "UNCHECK — the result becomes a NEW, separate derived channel with the Name you type, leaving the source untouched. Use this for Rate of Change, Rolling Average, and Difference (you want the derived value alongside the original, not replacing it)."),

                    ManualBlock.Head("Choosing the Time window (ms) — compare to the sample INTERVAL, not the sample rate"),
                    ManualBlock.Para("The Time window is compared to your sample interval — the time BETWEEN samples in milliseconds — not to the sample rate in Hz. (Interval ms = 1000 / rate Hz: 25 Hz = 40 ms, 10 Hz = 100 ms.) The window must reach back across a few samples to produce a stable rate:"),
                    ManualBlock.Bullets(
                        "Floor — at least ~2x the sample interval. Below that the window can't even reach a different sample, so the result is noisy and mis-scaled.",
                        "Ideal — about 3x the sample interval.",
                        "Ceiling — at most ~5x the sample interval. Above that it smooths away real transients like a throttle blip."),
                    ManualBlock.Code(
                        "Logger rate   Sample interval   Suggested window (~3x)\n" +
                        "5 Hz          200 ms            500-600 ms\n" +
                        "6 Hz          167 ms            400-500 ms\n" +
                        "10 Hz         100 ms            250-350 ms\n" +
                        "20 Hz          50 ms            150-250 ms\n" +
                        "25 Hz          40 ms            ~120 ms\n" +
                        "50 Hz+        <=20 ms           100-150 ms"),

                    ManualBlock.Note("Match sample COUNT, not milliseconds, across logs at different rates. A 3-sample window is 120 ms at 25 Hz but 300 ms at 10 Hz — set each log to the same number of samples so a rate means the same thing on both. A slow logger physically can't resolve events faster than about half its sample rate, so a larger window there isn't losing detail you had — it's matching the data's real resolution. If a low-rate delta still looks steppy, widen the window or add a small Rolling Average time channel on the output."),

                    ManualBlock.Head("Common settings"),
                    ManualBlock.Bullets(
                        "Source channel — the input channel.",
                        "Output channel name — the result's name. \"Output Channel Name = Source Channel Name\" (on by default) writes the corrected values back in place under the original name, so existing math channels automatically use the corrected value. Uncheck it to create a new separate channel (see the decision rule above).",
                        "Time window (ms) — the window for Rate/Average/Difference (default 50 ms); size it from your sample interval as above."),

                    ManualBlock.Head("Delay mode (Time Delay only)"),
                    ManualBlock.Bullets(
                        "Fixed milliseconds — a constant delay you set.",
                        "RPM-based — the delay is derived from engine speed and geometry: an RPM channel, the sensor distance (default 34 in), and a velocity constant (default 34; preset buttons set Gas = 34, Methanol = 40). This models transport delay that shrinks as RPM and exhaust velocity rise."),

                    ManualBlock.Head("The Delay Alignment tuner"),
                    ManualBlock.Para("For a Time Delay channel, tick \"Show delay-alignment tuner in the left panel\" to get an inline tuner under the Filters section. It helps you dial in the delay by matching the residual ripple in your fuel map against the ripple in the logged lambda:"),
                    ManualBlock.Steps(
                        "Choose the fuel Map to compare against (your combined/total fuel map, or whichever map drove the tune).",
                        "Read the overlay: the map's wide-open-throttle fuel ripple is drawn in orange, the channel's binned lambda ripple in cyan.",
                        "Drag the Delay slider (0–600 ms). The readout shows the delay in ms and an approximate RPM offset.",
                        "Or click Auto-fit to let FTT search for the delay that best aligns the two ripples; the fit-quality readout shows the correlation.",
                        "Click Accept to apply. The channel is enabled and the correction flows into the prepared log — the corrected channel immediately shifts in the Data Graph and everywhere else."),
                    ManualBlock.Note("For meaningful alignment the fuel map you pick must be the tune that produced the log. On dirt-track 600cc data (mostly wide-open throttle with brief throttle blips), filtering out throttle transitions first gives the cleanest ripple match."),
                }},

                new() { Id = "timeline", Number = "14", Title = "Timeline & Cursor", Blocks =
                {
                    ManualBlock.Para("The timeline plot beneath the tabs is shared by every view. It uses the log's " +
                        "time axis and carries a single cursor that ties the whole program together — move it and " +
                        "the Map View trail, scatter highlights, Data Graph cursor, and legend readouts all follow."),
                    ManualBlock.Bullets(
                        "Click anywhere on the timeline to place the cursor; use the arrow keys to step it.",
                        "The floating readout shows the values of the timeline's channels at the cursor.",
                        "Clicking the timeline also recenters the Data Graph on the cursor at its current zoom, so you can jump to a moment while zoomed in.",
                        "Drag the splitter above the timeline to resize it against the view."),

                    ManualBlock.Head("Cursor path on the map"),
                    ManualBlock.Para("In the left panel under Data Plot, enable the Timeline Cursor to draw the cursor's path across the map grid as a trail, and set the Tail Length (in samples) to control how much history the trail shows. Both settings are saved in your config. The map scrolls by itself to keep the cursor's cell in view (only when it would be off screen), so wherever you click in the log you see where it is on the map."),
                }},

                new() { Id = "map3d", Number = "15", Title = "3D Map View", Blocks =
                {
                    ManualBlock.Para("The right panel — 3D Mapping — renders maps as 3D surfaces so you can see shape, " +
                        "ridges, and holes at a glance. You can display a Top map and a Bottom map at once from " +
                        "their dropdowns, and rotate each surface with the mouse."),
                    ManualBlock.Note("This panel is for visualization only; it does not change which map the Map Tools will tune. It's collapsed automatically beside the scatter and graph tabs to reclaim space — use the arrow toggle to show or hide it."),
                }},

                new() { Id = "theming", Number = "16", Title = "Light & Dark Theming", Blocks =
                {
                    ManualBlock.Para("FTT ships with a Light theme and a Dark theme, both built around the Tortarix " +
                        "black/grey/red identity with brushed-metal controls. Toggle between them with View → Dark Mode."),
                    ManualBlock.Bullets(
                        "The whole program re-themes instantly — grids, dialogs, menus, dropdowns, and plots.",
                        "Accent highlights are blue in Light mode and red in Dark mode.",
                        "Data plots (timeline, scatter, Data Graph) use a dark plotting surface in both themes so traces stay vivid.",
                        "Heatmap cells always use contrasting text — dark cells get white numbers, light cells get black."),
                    ManualBlock.Note("Your theme choice is remembered between sessions. It's stored per-user (not in the config file), so a shared config looks right for everyone regardless of their preference."),
                }},

                new() { Id = "saving", Number = "17", Title = "Saving Your Work & Config Reference", Blocks =
                {
                    ManualBlock.Para("File → Save Config (or Save Config As…) writes everything about your setup to a config XML. Load Config restores it. Here's exactly what is — and isn't — saved."),

                    ManualBlock.Head("Config files (.ftt) and opening them"),
                    ManualBlock.Bullets(
                        "Configs are saved as .ftt files (XML inside, so any text editor can read them). Plain .xml configs from older versions still load.",
                        "The Toolkit registers itself for .ftt files the first time it runs (per-user, no admin rights), so double-clicking a config in File Explorer opens it straight in the Toolkit.",
                        "Closing the Toolkit with unsaved config changes asks whether to Save first; Cancel keeps the program open.",
                        "Loading a different config replaces the whole workspace and unloads the current log — load the log again afterwards."),

                    ManualBlock.Head("Saved in the config XML"),
                    ManualBlock.Bullets(
                        "Workspace — name, grids (Grid0 and any others: axes with signals, labels, units and breakpoints, which way rows and columns run, description, Only bin rows where), time channel, all maps and their settings (including each map's grid), the unit of each signal it uses and any signals you made, notes, and the Map Tools target and 3D map selections.",
                        "Maps that persist contents — UserEntered maps with \"Save\" enabled, and ConfigStored tables, are written cell-for-cell (rounded to each map's decimal places).",
                        "Math channels — name, expression, description, enabled state.",
                        "Filters — custom row filters (name, condition, description, enabled) and cell-filter settings (sigma, minimum samples).",
                        "Time/Delay channels — every field including the accepted delay.",
                        "Map actions — the configured one-click buttons.",
                        "Scatter plots and 3D scatter plots — every saved plot's channels, scaling, and style.",
                        "Data Graph channel settings — which channels are graphed, their color/line style, chosen display unit, and any custom axis grouping.",
                        "Timeline settings — cursor enabled and tail length."),

                    ManualBlock.Head("Stored separately (not in the config XML)"),
                    ManualBlock.Bullets(
                        "Your signal library — the standard signals, signals you added, learned column spellings, log types and your preferred units (section 27, Your signal library).",
                        "Theme (Light/Dark) — remembered per-user on this machine.",
                        "Recently used folders — the last config and CSV locations, for convenience.",
                        "Your CSV logs — loaded fresh each session; never modified."),

                    ManualBlock.Note("Because the config is a single XML file, it's easy to back up, share, or version. A config captures your whole analysis environment; pair it with the matching logs to reproduce a session exactly."),
                }},

                new() { Id = "shortcuts", Number = "18", Title = "Keyboard & Mouse Reference", Blocks =
                {
                    ManualBlock.Head("Map grid"),
                    ManualBlock.Bullets(
                        "Ctrl+A — select every cell of the displayed map",
                        "Enter — fill the selected cells with the typed value",
                        "Ctrl+C / Ctrl+V — copy / paste the selected region",
                        "Right-click — Copy / Paste menu",
                        "Ctrl + mouse wheel — zoom the map; Ctrl+0 — back to 100%",
                        "S / H / V — Smooth / Interpolate Horizontal / Interpolate Vertical (Map Tools)",
                        "M — Multiply the selected cells by a factor (editable map)",
                        "+ / − — add / subtract the Map Tools Step to the selected cells (editable map)"),

                    ManualBlock.Head("Help"),
                    ManualBlock.Bullets(
                        "F1 — open the instructions for whatever is under the mouse (or has focus), in any window",
                        "? (round button next to a feature) — open the instructions at that feature"),

                    ManualBlock.Head("Undo / Redo (whole app)"),
                    ManualBlock.Bullets(
                        "Ctrl+Z — undo, Ctrl+Y (or Ctrl+Shift+Z) — redo, also on the Edit menu",
                        "One shared history covers cell edits, map tools (Smooth/Interp/Smart Fill/paste/±/×), map actions, and channel/filter/scatter changes — including ones an AI made"),

                    ManualBlock.Head("Timeline"),
                    ManualBlock.Bullets(
                        "Click — place the cursor (and recenter the Data Graph)",
                        "Left / Right arrows — step the cursor"),

                    ManualBlock.Head("Data Graph plot"),
                    ManualBlock.Bullets(
                        "Wheel over plot — zoom time (X)",
                        "Wheel over a Y axis — zoom that axis",
                        "Right-drag — pan",
                        "Double-click — reset zoom and axis scaling",
                        "Click / drag — move the cursor",
                        "Click a Min or Max in the legend — jump the cursor to that extreme"),

                    ManualBlock.Head("3D views"),
                    ManualBlock.Bullets(
                        "Left-drag — rotate the 3D map surface or 3D scatter cloud"),
                }},

                new() { Id = "power-torque", Number = "19", Title = "Power & Torque Estimate (and Rate Channels)", Blocks =
                {
                    ManualBlock.Para("Estimate horsepower and crankshaft torque from the fuel the injectors flow, and build " +
                        "throttle and rpm rate-of-change channels. They are estimates — calibrate them once against a known dyno " +
                        "figure and they become an excellent relative tool. The constants below are solid starting points; expect " +
                        "to fine-tune them against real dyno graphs for your engine and fuel."),

                    ManualBlock.Head("The Power / Torque window"),
                    ManualBlock.Para("Analysis → HP / Torque on the ribbon (or Workspace → Power / Torque…) opens a window that estimates horsepower and torque against RPM from " +
                        "the loaded log and plots them. It works from the fuel the injectors flow, so it needs the injector pulse " +
                        "width or injector duty in the log — and your injector sizes. Everything you enter is saved with the config."),
                    ManualBlock.Steps(
                        "Load a log with one or more wide-open-throttle pulls.",
                        "1  Signals from the log: check the list. ✓ = found (with the log column it reads), ✗ = needed but missing, – = optional and missing. Each line says what the signal is for. Open Log Setup… connects a missing one, e.g. drag your injection-time column onto Injector pulse width (primary). A log with injection time per cylinder (Inj Pri Cyl 1…4) is averaged.",
                        "2  Engine & fuel: the fuel (sets its density and typical BSFC), the induction, and how often each injector fires (once every 2 revs for sequential 4-stroke, every rev for batch fire or a 2-stroke). BSFC starts at the typical value for the fuel and induction; Use typical puts it back.",
                        "3  Injectors: the flow unit (cc/min or lb/hr), how many primary injectors and the flow of one. Tick Staged injection for secondaries and enter theirs. Dead time is the injector's opening time if your ECU logs it as part of the pulse width (0 when it logs the effective pulse width).",
                        "3  Fuel pressure: injectors are rated at a fuel pressure — usually 3 bar (43.5 psi), sometimes 4 bar (58 psi); enter it in Flow rated at (or click 3 bar / 4 bar). They flow more at higher pressure, so the rated flow is scaled by √(running pressure ÷ rated pressure). The running pressure comes from the log's fuel pressure (FUEL_PRESS), row by row, when it has one; otherwise enter it in Running pressure — the pressure across the injectors at full throttle. With boost (turbo or supercharged), the boost (MAP − BARO) is taken off the logged fuel pressure, because a boost-referenced regulator raises it by that much.",
                        "4  Mixture: fuel richer than best power makes no extra power, so power is multiplied by measured λ ÷ best-power λ (never more than 1). Best power is the log's λ target when it has one, otherwise the λ you enter (0.87 to start).",
                        "5  Weather correction (SAE): power is corrected to SAE J1349 standard conditions — 25 °C (77 °F) and 99 kPa of dry air (sea level) — so runs on different days and at different altitudes compare. It uses the log's barometric pressure (BARO) and intake air temperature (IAT), row by row, and the humidity you enter (60% to start; logs rarely have it): CF = 1.18 × (99 ÷ dry-air kPa) × √((°C + 273) ÷ 298) − 0.18, where dry-air kPa is the barometric pressure less the water vapour. When the log has no BARO or no IAT, enter the barometer (inHg, kPa or psi — the station pressure, not a weather report's sea-level figure) or the air temperature (°F or °C) for the day; they start at a standard day, 29.92 inHg and 77 °F, and are greyed out while the log has its own. J1349 is meant for naturally aspirated engines; a turbo with boost control makes up some of the thin air itself.",
                        "6  Which data: only rows at or above a throttle % (90 to start) and only while RPM is climbing, so shifts, lift-offs and the rev limiter are left out. Rows are averaged in RPM steps (250 rpm); a step needs a minimum number of rows (5) to be plotted.",
                        "Read the result: the peaks at the top, the chart (power red on the left axis, torque blue on the right; the faint dots are the rows behind each average), and a table per RPM step with the injector duty, λ and number of rows. Click (or drag along) the chart to put a vertical line at any RPM: it shows that RPM and the power and torque where the line crosses each curve; the peaks stay marked. kW and N·m switches units. Warnings appear under the peaks — e.g. injectors near 100% duty, where the estimate reads low.",
                        "7  Calibrate (optional): enter the peak power from a dyno run of the same setup and click Match — BSFC is set so the estimate peaks there (use the dyno's SAE-corrected figure while the correction is on). After that it tracks changes well.",
                        "Copy, Save .csv or Save .png to share it."),

                    ManualBlock.Bullets(
                        "Needs: RPM, and the primary injector pulse width (INJ_PRI) or duty (INJ_PRI_DUTY) — duty is used when the log has it. Staged: the secondary's too (INJ_SEC or INJ_SEC_DUTY).",
                        "Optional: TPS (wide-open throttle only), LAMBDA (mixture correction), LAMBDA_TARGET (best power), FUEL_PRESS (running fuel pressure; otherwise you enter it), BARO and IAT (SAE weather correction), MAP (boost taken off the fuel pressure when boosted).",
                        "No injector data in the log (e.g. a MorDefy log without injection time) means no estimate: add injection time to the ECU's logging.",
                        "The window follows the log: load another one, or change Log Setup, and it updates."),

                    ManualBlock.Para("The rest of this section shows the math behind it, the fuel and BSFC tables, and how to build rate-of-change channels"
                        + " (and, if you want power on the Data Graph, the same estimate as math channels)."),

                    ManualBlock.Head("A. RPM and TPS rate of change (deltas, %/second, rpm/s)"),
                    ManualBlock.Note("A math-channel formula is evaluated one row at a time and has NO memory of previous samples, so it cannot compute a rate over time on its own. A rate of change MUST be a "
                        + "Time channel. This is the exact mistake that produces a wrong first attempt — build the rate as a Rate of Change Time channel, then reference it."),
                    ManualBlock.Para("Create it on the \"Channel Time/Delays\" tab of the Filters & Math Channels settings (Kind = Rate of Change); see section 13 for the full click-by-click walkthrough, the checkbox decision rule, and the window guidance. It outputs the change per second over your chosen time window."),
                    ManualBlock.Steps(
                        "TPS rate (%/s): Kind = Rate of Change, uncheck \"Output Channel Name = Source Channel Name,\" Source = your throttle channel, Time window per the table below. Name it e.g. TPS_Rate.",
                        "RPM rate (rpm/s): Kind = Rate of Change, uncheck the same box, Source = RPM, same window. Name it e.g. RPM_Rate."),
                    ManualBlock.Para("Once created, [TPS_Rate] and [RPM_Rate] can be graphed and used in filters and other math channels."),

                    ManualBlock.Head("Choosing the time window from your sample INTERVAL (not the Hz rate)"),
                    ManualBlock.Para("The window is compared to the sample interval — the time between samples (interval ms = 1000 / rate Hz) — not to the rate in Hz. It must reach back across several samples to give a stable rate. A good rule is about 3x the sample interval (usable range 2x to 5x). Below ~2x the result is noisy and mis-scaled (the window can't even reach a different sample); above ~5x it starts smoothing away real transients like a throttle blip. Example: a 25 Hz log has a 40 ms interval, so use ~120 ms."),
                    ManualBlock.Code(
                        "Logger rate   Sample interval   Suggested window (~3x)\n" +
                        "5 Hz          200 ms            500-600 ms\n" +
                        "6 Hz          167 ms            400-500 ms\n" +
                        "10 Hz         100 ms            250-350 ms\n" +
                        "20 Hz          50 ms            150-250 ms\n" +
                        "25 Hz          40 ms            ~120 ms\n" +
                        "50 Hz+        <=20 ms           100-150 ms"),
                    ManualBlock.Note("A slow logger physically can't resolve events faster than about half its sample rate, so a larger window isn't losing detail you had — it's matching the data's real resolution. To compare cars logging at different rates on equal footing, set each to the same NUMBER of samples (e.g. 3 samples = 300 ms at 10 Hz, 600 ms at 5 Hz). If a low-rate delta still looks steppy, widen the window or add a small Rolling Average time channel on the output."),

                    ManualBlock.Head("B. Horsepower from injector fuel flow"),
                    ManualBlock.Para("The chain is: injector open time -> fuel mass flow -> power (via BSFC) -> torque. The Power / Torque window does it for you; to graph power over time on the Data Graph instead, build it as a few small math channels that reference each other, using your log's signals (e.g. [INJ_PRI], [RPM], [LAMBDA]). These assume a 4-stroke engine with sequential injection (one squirt per combustion cycle)."),

                    ManualBlock.Head("Step 1 — Injector duty cycle (fraction 0 to 1)"),
                    ManualBlock.Para("If your ECU logs injector duty %, use [INJ_PRI_DUTY]/100. If instead you log pulse width (ms) and RPM:"),
                    ManualBlock.Code("Duty = [INJ_PRI] * [RPM] / 120000"),
                    ManualBlock.Para("A 4-stroke injector fires RPM/2 times per minute, so duty = PW_ms * RPM / 120000. Use /60000 for a 2-stroke or an every-revolution batch-fire setup."),

                    ManualBlock.Head("Step 2 — Fuel mass flow (lb/hr)"),
                    ManualBlock.Code("FuelFlow = Duty * InjFlow_lbhr * N_inj"),
                    ManualBlock.Bullets(
                        "N_inj = number of injectors (a constant you type in).",
                        "InjFlow_lbhr = per-injector flow on YOUR fuel at your operating pressure. Injectors are usually rated by volume (cc/min), so convert with fuel density:  InjFlow_lbhr = cc_per_min * 60 * density_g_per_cc / 453.6",
                        "Example: a 1000 cc/min injector on methanol (density 0.792) = 1000 * 60 * 0.792 / 453.6 = 104.8 lb/hr.",
                        "Refinement if you run a different pressure than the injector's rating: multiply by sqrt(P_actual / P_rated)."),

                    ManualBlock.Head("Step 3 — Horsepower"),
                    ManualBlock.Para("Two equivalent forms — the simple BSFC form, or the physical fuel-energy form:"),
                    ManualBlock.Code("HP = FuelFlow / BSFC\nHP = FuelFlow * LHV_BTUlb * BTE / 2544.4      (1 hp = 2544.4 BTU/hr)"),
                    ManualBlock.Para("BTE is brake thermal efficiency (~0.28 to 0.33 for a well-tuned race SI engine). The two forms agree because BSFC = 2544.4 / (LHV * BTE)."),

                    ManualBlock.Head("Step 4 — Crankshaft torque (exact, no assumptions)"),
                    ManualBlock.Code("Torque_lbft = 5252 * [HP] / [RPM]"),
                    ManualBlock.Para("Metric equivalents: kW = HP * 0.7457, and Torque_Nm = 9549 * kW / [RPM]."),

                    ManualBlock.Head("Fuel property reference"),
                    ManualBlock.Code(
                        "Fuel             Stoich AFR   Density g/cc   LHV BTU/lb   LHV MJ/kg\n" +
                        "Gasoline (E0)      14.7          0.745         18,400        42.8\n" +
                        "E10                14.1          0.749         17,700        41.2\n" +
                        "E50                11.6          0.767         14,900        34.7\n" +
                        "E85                 9.8          0.783         13,000        30.2\n" +
                        "E100 (ethanol)      9.0          0.789         11,500        26.8\n" +
                        "Methanol            6.4          0.792          8,600        20.0"),
                    ManualBlock.Para("Alcohol fuels carry far less energy per pound and are run much richer, so they flow a lot more mass for the same power — which is exactly why their BSFC is so much higher than gasoline."),

                    ManualBlock.Head("BSFC starting values (lb/hp/hr) by fuel and induction"),
                    ManualBlock.Para("Boosted engines are run richer for knock and temperature control, which raises BSFC. Supercharged is usually a touch higher than turbo because the blower's drive is a parasitic brake loss. Treat these as calibration starting points, not exact figures:"),
                    ManualBlock.Code(
                        "Fuel             Naturally Asp.   Supercharged   Turbocharged\n" +
                        "Gasoline (E0)      0.45-0.50       0.55-0.65      0.55-0.62\n" +
                        "E10                0.46-0.52       0.57-0.67      0.57-0.64\n" +
                        "E50                0.52-0.60       0.63-0.75      0.63-0.72\n" +
                        "E85                0.58-0.66       0.70-0.85      0.68-0.80\n" +
                        "E100 (ethanol)     0.62-0.70       0.75-0.90      0.72-0.85\n" +
                        "Methanol           0.90-1.10       1.10-1.40      1.05-1.35"),

                    ManualBlock.Head("C. Correcting HP for mixture richness (lambda)"),
                    ManualBlock.Para("Power is made by air, not fuel — the fuel only needs to be enough to burn the air at the best-power ratio. Fuel richer than that makes no extra power, so a raw fuel-based HP number reads high whenever the mixture is rich. Because you log both actual lambda (wideband) and target lambda, you can correct for this per row: the air is fixed, so scale the fuel down to what it would be at target."),
                    ManualBlock.Code(
                        "LambdaCorr = min([LAMBDA] / [LAMBDA_TARGET], 1)\n" +
                        "HP = HP_raw * LambdaCorr"),
                    ManualBlock.Para("The min(..., 1) is the guardrail: it only ever trims HP when you're rich of target, and treats at-or-lean-of-target as best power — so a lean spike can't falsely inflate the number. (A simple linear factor can't model the power lost to running lean, so it's clamped rather than allowed to credit lean with more power.)"),
                    ManualBlock.Para("Worked example: a raw fuel estimate of 167 hp while running rich at lambda 0.75 against a 0.88 target gives LambdaCorr = 0.75/0.88 = 0.85, so corrected HP = 167 * 0.85 = ~142 hp. The over-fueling was inflating the estimate ~17%, and the correction removes it."),
                    ManualBlock.Bullets(
                        "A log in AFR works too: Log Setup converts it to λ, so [LAMBDA] and [LAMBDA_TARGET] are always lambda.",
                        "With no λ target in the log, use the best-power λ for your fuel instead (the Power / Torque window starts at 0.87).",
                        "It's most accurate at or rich of best power (the normal race case), and it decouples the power estimate from AFR tuning errors — it reports the power you'd make if the fuel were on target.",
                        "Keep the raw and lambda-corrected HP as two separate channels so you can compare both against a dyno and see which tracks reality best."),

                    ManualBlock.Head("Calibration and caveats"),
                    ManualBlock.Bullets(
                        "Calibrate once: adjust BSFC (or BTE) so your estimated peak HP matches a known dyno pull. After that the channel tracks power faithfully across the whole log.",
                        "These are steady-state estimates: they ignore accel-enrichment fuel, wall wetting, and injector nonlinearity below ~1.5 ms, so trust them most at sustained wide-open throttle (ideal for circle-track data).",
                        "Injector flow must be for the fuel actually in the car, at the actual fuel pressure.",
                        "Virtual-dyno cross-check: during a WOT pull, Torque_inertial ~= I_eff * (2*pi/60) * [RPM_Rate], where I_eff is the effective rotational inertia reflected to the crank. Comparing fuel-based torque against this inertia-based torque validates your BSFC assumption — where they diverge, a constant is off. I_eff is engine/vehicle specific and needs one calibration."),
                    ManualBlock.Note("These figures are a first pass, to be refined by comparing FTT's estimate against real dyno graphs. Expect to tweak BSFC per engine, fuel, and boost level."),
                }},

                new() { Id = "ai-assistant", Number = "20", Title = "AI Assistant (Connect an AI)", Blocks =
                {
                    ManualBlock.Para("You can connect your own AI to the Toolkit so it can read your setup and drive the program for you — creating channels, filters, and plots, editing maps, and evaluating a tune. It uses YOUR AI subscription through a standard called MCP (Model Context Protocol): there is no API key to buy, no per-message cost from us, and nothing is hosted on our servers. If you only tune a few times a year, the free tier of a supported AI is often enough."),

                    ManualBlock.Head("What you need"),
                    ManualBlock.Bullets(
                        "An AI app that runs on YOUR computer and supports MCP. Claude Desktop is the simplest — a chat window; a free plan works, the ~$20/mo plan gives more usage. This is the recommended path.",
                        "ChatGPT works too, but only through OpenAI's Codex CLI (a terminal tool that signs in with your ChatGPT plan). The ChatGPT chat app itself can't connect to a local tool without exposing it to the internet, so it isn't recommended — see \"Connect ChatGPT\" below.",
                        "No AI subscription? Claude Desktop's free plan works, with a daily allowance. Google's Gemini CLI also works with a free Gemini API key on the Flash models (best-effort limits) — see \"Connect Google Gemini\" below.",
                        "The Tortarix Tuner Toolkit installed (the AI connects to a small helper, FttMcp, that ships with it).",
                        "Keep the Toolkit open while the AI works — it drives the live app on your screen, so you watch each step happen."),

                    ManualBlock.Head("Easiest way — the Connect to AI button"),
                    ManualBlock.Para("Help → Connect to AI writes the configuration for you, so you never edit files. Install the AI app first (Claude Desktop, the Codex CLI and/or the Gemini CLI), then:"),
                    ManualBlock.Steps(
                        "Open Help → Connect to AI in the Toolkit.",
                        "Confirm the FttMcp helper path is filled in (it's found automatically; use Browse if not).",
                        "Tick the app(s) you use — Claude Desktop, Codex and/or Gemini CLI — and click Connect.",
                        "Restart that AI app (fully quit Claude Desktop from the tray and reopen; for Codex just run it; for Gemini click Start Gemini). Start a NEW session, keep the Toolkit open, and ask the AI to \"list your Tortarix Tuner tools\" to confirm."),
                    ManualBlock.Note("It only points a local AI app at the local FttMcp helper — nothing is hosted or exposed to the internet, and there's no API key. Existing config files are merged (other tools you've added are kept) and backed up first. IMPORTANT: whenever the Toolkit gains new AI abilities, start a FRESH AI session so it reloads the tool list."),

                    ManualBlock.Head("Connect Claude Desktop by hand"),
                    ManualBlock.Para("If you'd rather not use the button:"),
                    ManualBlock.Steps(
                        "Install Claude Desktop and sign in.",
                        "Open its config file: press Windows+R, type  %APPDATA%\\Claude  and open claude_desktop_config.json in Notepad (create it if it doesn't exist).",
                        "Add an mcpServers entry pointing at the FttMcp program that came with the Toolkit (see the snippet below), and save.",
                        "Fully quit Claude Desktop from the system tray (not just the window), then reopen it.",
                        "Start a NEW chat, then open the Toolkit. Ask the AI to \"list your Tortarix Tuner tools\" to confirm it connected."),
                    ManualBlock.Code(
                        "{\n" +
                        "  \"mcpServers\": {\n" +
                        "    \"tortarix-tuner\": {\n" +
                        "      \"command\": \"C:\\\\Path\\\\To\\\\FttMcp.exe\",\n" +
                        "      \"args\": []\n" +
                        "    }\n" +
                        "  }\n" +
                        "}"),
                    ManualBlock.Note("Use the real path to FttMcp.exe on your machine."),

                    ManualBlock.Head("Connect ChatGPT (via the Codex CLI)"),
                    ManualBlock.Para("ChatGPT can drive the Toolkit on your ChatGPT subscription — with no API key — but only through OpenAI's Codex CLI, which runs locally like Claude Desktop does. (The ChatGPT chat app connects only to servers reachable at a public web address, which would mean exposing your PC to the internet; that's why we don't recommend it.) Codex is a terminal tool — powerful, but less friendly for non-technical users than Claude Desktop."),
                    ManualBlock.Steps(
                        "Install Node.js 22+, then in PowerShell run:  npm install -g @openai/codex",
                        "Run  codex  and choose Sign in with ChatGPT (no API key).",
                        "Use Help → Connect to AI and tick Codex (or add the [mcp_servers.tortarix-tuner] block to  %USERPROFILE%\\.codex\\config.toml  by hand).",
                        "Keep the Toolkit open, run  codex  in a terminal, and ask it to list its Tortarix Tuner tools."),
                    ManualBlock.Note("You can dictate prompts to the terminal with Windows Voice Typing (press Win+H) if you prefer talking to typing."),

                    ManualBlock.Head("Connect Google Gemini (Gemini CLI + API key)"),
                    ManualBlock.Para("Gemini CLI is Google's terminal AI app. Since June 18, 2026 it no longer accepts \"Sign in with Google\" for personal accounts (it says to move to Google's Antigravity apps) — it now runs on a Gemini API key. A key from Google AI Studio is free to create, and free keys still work on the Flash models, but Google treats the free tier as best-effort: limits are shown only in your AI Studio dashboard and can be low (some accounts see a zero limit until billing is turned on). With billing on, you pay per use and the limits go up."),
                    ManualBlock.Steps(
                        "Install Node.js 20 or newer from nodejs.org (the LTS version), then in PowerShell run:  npm install -g @google/gemini-cli",
                        "Create a key at aistudio.google.com/apikey (sign in with your Google account, click Create API key, copy it). Treat it like a password.",
                        "In the Toolkit open Help → Connect to AI, tick \"Gemini CLI\" and click Connect.",
                        "Click Start Gemini. A terminal opens running Gemini in the Toolkit's own Gemini folder. The first time, choose \"Use Gemini API Key\" and paste the key. With a free key, type  /model  and pick a Flash model.",
                        "Type  /mcp  to check that tortarix-tuner is connected and its tools are listed.",
                        "Keep the Toolkit open and ask away, e.g. \"read my workspace notes, then run a health scan on this log\". Gemini asks before each tool call; choose to always allow the tortarix-tuner tools if you don't want to be asked every time."),
                    ManualBlock.Bullets(
                        "Connect adds the Toolkit to Gemini's settings (%USERPROFILE%\\.gemini\\settings.json), keeping any other settings and servers and making a .bak backup first. It starts FttMcp with --gemini, which serves the tool descriptions in the stricter form Gemini requires.",
                        "Start Gemini runs it in %LOCALAPPDATA%\\TortarixTunerToolkit\\gemini. That folder's GEMINI.md briefs Gemini on the Toolkit (read the instructions and Workspace Notes first), and its settings switch off Gemini's own file-editing and shell tools — tuning doesn't need them, they could change files on your PC, and it keeps the total tool count under Gemini's limit of 128. You can also run  gemini  from any other folder; the Toolkit's tools are available there too, without those safeguards.",
                        "Privacy: Google may use prompts sent on the free tier to improve its models. Don't use the free tier for logs or tunes you must keep private.",
                        "If you see \"limit: 0\" or quota errors with a free key, that account has no free quota for the model — pick a Flash model with /model, wait for the limit to reset, or turn on billing in AI Studio."),

                    ManualBlock.Head("Other AI apps"),
                    ManualBlock.Para("Any AI app that can start a local MCP server can use the Toolkit by pointing it at FttMcp.exe (Connect to AI doesn't set these up for you) — for example Cursor, Windsurf, LM Studio (which runs a model on your own PC, offline), and GitHub Copilot (set-up shown next). Free local models in LM Studio need a strong graphics card and are noticeably weaker at choosing among the Toolkit's 100+ tools. The ChatGPT chat app can't connect to a local server."),

                    ManualBlock.Head("Other MCP apps (GitHub Copilot in VS Code or Visual Studio)"),
                    ManualBlock.Para("Any AI app that can start a local MCP server can use the Toolkit. GitHub Copilot's Agent mode in VS Code and Visual Studio 2022 (17.14+) can — set it up by hand (the Connect to AI button doesn't write this one):"),
                    ManualBlock.Steps(
                        "VS Code: create .vscode\\mcp.json in a folder you open (or add the block to your user MCP settings). Visual Studio: create .mcp.json next to your solution or in %USERPROFILE%.",
                        "Paste the block below with the real path to FttMcp.exe, and save.",
                        "Open Copilot Chat, switch to Agent mode, open the tools list and make sure the tortarix-tuner tools are ticked.",
                        "Keep the Toolkit open and ask it to list its Tortarix Tuner tools."),
                    ManualBlock.Code(
                        "{\n" +
                        "  \"servers\": {\n" +
                        "    \"tortarix-tuner\": {\n" +
                        "      \"type\": \"stdio\",\n" +
                        "      \"command\": \"C:\\\\Path\\\\To\\\\FttMcp.exe\"\n" +
                        "    }\n" +
                        "  }\n" +
                        "}"),
                    ManualBlock.Note("The Microsoft Copilot app built into Windows can't use local MCP servers like this one today."),

                    ManualBlock.Head("What the AI can do"),
                    ManualBlock.Para("It both reads your setup and drives the real UI visibly — you see dialogs open, fields fill, and plots build."),
                    ManualBlock.Bullets(
                        "Read your Workspace Notes first: the AI is told to read this config's Workspace Notes at the start of every session and follow them before tuning — they OVERRIDE its generic defaults. Write the workflow, quirks and rules for THIS setup in Workspace → Notes.",
                        "Understand your setup: read the manual, the full capability list, your config, your CSV logs (including boolean/on-off channels), your maps, and a live snapshot of every map's values.",
                        "Build and edit, visibly: time/rate channels (e.g. a throttle-rate in %/second), math channels, row filters, and 2D & 3D scatter plots — assigning axes, colour, and even parking an on/off channel at a chosen level.",
                        "Edit and delete: change or remove any of those, with deletes confirmed first.",
                        "Full map control: read any map's live values, write cells, copy/paste data between maps, and run the tuning tools (smooth, interpolate, smart-fill, add/subtract, multiply) on a region you name either by cell or by an rpm/load range.",
                        "Manage maps & actions: add, edit, or delete maps and their formulas (including two-way computed maps), and run, add, or remove one-click map actions — deletes confirmed first.",
                        "Shape the workspace: change a map axis (its channel, breakpoints, or units) or flip the load axis, and add, edit, or remove CSV signal mappings — the grid rebuilds and re-bins live.",
                        "Retarget the whole grid to a different engine: set both axes at once (e.g. move to Throttle Position × Engine Speed with new breakpoints) and every map is re-gridded together — hand-built tables are resampled onto the new breakpoints, kept cell for cell, or cleared (your choice), computed maps recompute, and log-derived maps rebin.",
                        "Work with your loaded log directly: read the sample rate, row count, and per-channel ranges, and pull the raw data points for analysis WITHOUT you re-attaching the CSV — it can also load a log for you (e.g. a bike log before retargeting the axes to it).",
                        "Hand the save back to you: the AI never writes your config file. It can open the Save-As dialog with a suggested name, and YOU choose where and whether to save.",
                        "Drive the O2 delay-alignment tuner (§13): show the tuner, Auto-fit or set the delay slider against a fuel map, Accept to apply and enable it, and read back the effective applied delay to confirm it landed (not 0). It also handles the RPM-based delay mode (and refuses it without an RPM channel).",
                        "Evaluate: run the Tune Change Report against the maps you pick, flag problems, and check smoothness and coverage — data-driven, no opinion forced on you.",
                        "Run the app for you: switch views, choose Data Graph channels, set the cell filters and timeline cursor, change the theme, load a config or log, close the log, run Check My Setup and the Tune Quality Report, export the AI snapshot, and add the power/torque example channels — and, for anything without its own tool, find and click any menu, button or field it can see.",
                        "Find problems in a log: run the Log Health Scan (section 24), set its rules up for your channels, and investigate each event in the log data.",
                        "Do EFI math exactly: injector-size and fuel-pressure changes, duty cycle, injector and pump sizing, fuel/AFR switches, airflow, air density (IAT and baro comp), boost, gearing and unit conversions with the same formulas as Tools → EFI Calculator (section 21) — and apply a resulting factor to a map region.",
                        "Undo/redo: everything the AI does lands on the same history as your Ctrl+Z, so you can undo its work by hand (and it can undo yours).",
                        "Batch: run several steps as one action that a single undo reverses."),
                    ManualBlock.Note("Section 23 lists every AI tool by job."),

                    ManualBlock.Head("How it behaves (safety)"),
                    ManualBlock.Bullets(
                        "By default it PAUSES at the OK/Accept button so you review and confirm each change — you're always in control. Letting it commit on its own is opt-in.",
                        "Deletes and \"clear all\" require an explicit confirmation, even in hands-off mode.",
                        "Every change is undoable from the shared history (Ctrl+Z / Edit → Undo).",
                        "It edits the analysis workspace and maps inside the Toolkit — it never writes to your ECU. You export/flash the result yourself, as always.",
                        "It runs on your own AI subscription; your data goes to the AI you connected, not to us."),

                    ManualBlock.Head("Tuning procedures (playbooks)"),
                    ManualBlock.Para("For common jobs the AI can look up a built-in, step-by-step procedure and follow it — so the method is consistent instead of reinvented each time. Just ask, e.g. \"follow the acceleration-enrichment procedure.\" Available playbooks include:"),
                    ManualBlock.Bullets(
                        "Acceleration Enrichment Optimization (FuelTech) — find where tip-in goes lean and map it to the pump settings.",
                        "Accel Decay / Tip-Out — how added fuel decays and how throttle-lift is handled.",
                        "Pre-Tune Health Check — confirm the log and setup are trustworthy before changing anything.",
                        "Tune Quality Evaluation — read a change objectively from the data.",
                        "Round-2 Monitor — verify a change landed on the next log without collateral."),
                    ManualBlock.Note("A shop can add its own procedures too — drop markdown files in a 'procedures' folder next to FttMcp, or in %LOCALAPPDATA%\\TortarixTunerToolkit\\procedures."),
                }},

                new() { Id = "efi-calculator", Number = "21", Title = "EFI Calculator (Tools menu) — Formulas & Worked Examples", Blocks =
                {
                    ManualBlock.Para("Tools → EFI Calculator opens a window of everyday EFI math with ten tabs. Results update as you type; a red message tells you what's missing or out of range. The window stays open beside the map (you can select cells while it's up) and remembers what you typed until you close the program. Every tab has Copy results (inputs + results as text), and the three tabs that produce a fuel-map factor — Injector Size, Fuel Pressure, and Fuel & AFR — also have an Apply button."),
                    ManualBlock.Para("This section lists every formula the calculator uses, with a worked example, so you (or a connected AI) can check any number by hand. The AI's calc_* tools run the exact same code, so their answers always match the window."),
                    ManualBlock.Note("Typing tip: numbers can use a decimal point or your system's decimal separator. Fields marked optional can be left blank."),
                    ManualBlock.Note("Every result here — and every recommendation, warning and comp table — is a starting point from general formulas and rules of thumb, not a guaranteed-safe value for your engine. Evaluate and adjust it for your engine and fuel, and verify with a wideband and knock detection, before running the engine. Each tab repeats this at the bottom (see the terms of use in section 1)."),

                    ManualBlock.Head("Injector Size tab"),
                    ManualBlock.Para("Use it when you swap injectors. Enter the old and new rated flow — same unit (cc/min or lb/hr) and rated at the same test pressure. Optional: old and new fuel pressure if that's changing too, and a dead time + pulse width to translate one pulse width."),
                    ManualBlock.Code(
                        "Injector ratio        R_inj   = new flow ÷ old flow\n" +
                        "Pressure ratio        R_p     = √(ΔP_new ÷ ΔP_old)        (1 if no pressures entered)\n" +
                        "Total flow ratio      R       = R_inj × R_p\n" +
                        "Fuel flow change %          = (R − 1) × 100\n" +
                        "Fuel map multiplier   M       = 1 ÷ R\n" +
                        "Fuel map change %           = (M − 1) × 100\n" +
                        "New pulse width             = dead time + (old PW − dead time) × M"),
                    ManualBlock.Para("Why the map change isn't the same number as the flow change: the new injector delivers R times as much fuel per millisecond, so the same fuel needs 1 ÷ R as many milliseconds. +33% flow needs −25% time, not −33%. (Check: 0.75 × 1.333 = 1.00.)"),
                    ManualBlock.Code(
                        "Example 1 — 600 → 800 cc/min, same pressure:\n" +
                        "    R = 800 ÷ 600 = 1.3333   → fuel flow +33.3%\n" +
                        "    M = 1 ÷ 1.3333 = 0.75    → multiply the fuel map by 0.75 (−25%)\n\n" +
                        "Example 2 — 600 → 800 cc/min AND 3 → 4 bar:\n" +
                        "    R_p = √(4 ÷ 3) = 1.1547;  R = 1.3333 × 1.1547 = 1.5396  → +54.0%\n" +
                        "    M = 1 ÷ 1.5396 = 0.6495                                 → −35.0%\n\n" +
                        "Example 3 — translate a 5.0 ms pulse (dead time 1.0 ms) with M = 0.6495:\n" +
                        "    new PW = 1.0 + (5.0 − 1.0) × 0.6495 = 3.60 ms"),
                    ManualBlock.Bullets(
                        "Dead time (injector latency / offset) is the time the injector takes to open; it doesn't scale with flow, so only the part of the pulse after it is rescaled. The new injectors may have a different dead time — use their data sheet.",
                        "If your ECU has injector-flow, dead-time or fuel-pressure tables, enter the new injector data there instead of scaling the fuel map. Doing both double-counts the change."),

                    ManualBlock.Head("Fuel Pressure tab"),
                    ManualBlock.Para("Use it when you change base fuel pressure. Injector flow follows the orifice law: flow is proportional to the square root of the pressure difference ACROSS the injector (ΔP)."),
                    ManualBlock.Code(
                        "ΔP (1:1 manifold-referenced regulator)  = fuel pressure\n" +
                        "ΔP (returnless / static regulator)      = fuel pressure − manifold gauge pressure (vacuum < 0)\n" +
                        "Flow ratio            R  = √(ΔP_new ÷ ΔP_old)\n" +
                        "Fuel flow change %       = (R − 1) × 100\n" +
                        "Fuel map multiplier   M  = 1 ÷ R\n" +
                        "Injector flow at a pressure  Q = Q_rated × √(ΔP ÷ P_rated)"),
                    ManualBlock.Code(
                        "Example 1 — 43.5 → 58 psi (referenced regulator):\n" +
                        "    R = √(58 ÷ 43.5) = 1.1547 → +15.5% flow;  M = 0.866 → map −13.4%\n\n" +
                        "Example 2 — what does a 1000 cc/min @ 43.5 psi injector flow at 58 psi?\n" +
                        "    Q = 1000 × √(58 ÷ 43.5) = 1155 cc/min\n\n" +
                        "Example 3 — returnless 58 psi system, 43.5 → 58 psi change, at 10 psi of boost:\n" +
                        "    ΔP_old = 43.5 − 10 = 33.5;  ΔP_new = 58 − 10 = 48\n" +
                        "    R = √(48 ÷ 33.5) = 1.197 → +19.7% at that load (the change differs at every load)"),
                    ManualBlock.Note("Doubling pressure only gives √2 = +41% flow, not +100%. A manifold-referenced regulator keeps ΔP constant, so boost and vacuum don't change injector flow; a returnless system's ΔP falls as boost rises."),

                    ManualBlock.Head("Duty Cycle tab"),
                    ManualBlock.Para("Duty cycle is the share of the time between injections that the injector is held open. Enter RPM and pulse width — or leave pulse width blank and enter a target duty to get the pulse width for that duty."),
                    ManualBlock.Code(
                        "Revolutions per injection (n):  sequential 4-stroke = 2;  batch-fire or 2-stroke = 1\n" +
                        "Time per injection cycle (ms)  T  = 60000 ÷ RPM × n\n" +
                        "Duty %                           = pulse width ÷ T × 100\n" +
                        "    sequential 4-stroke:  Duty % = PW × RPM ÷ 1200\n" +
                        "    batch / 2-stroke:     Duty % = PW × RPM ÷ 600\n" +
                        "Pulse width for a target duty    = T × target % ÷ 100"),
                    ManualBlock.Code(
                        "Example — 8 ms at 7000 RPM, sequential:\n" +
                        "    T = 60000 ÷ 7000 × 2 = 17.14 ms;  duty = 8 ÷ 17.14 = 46.7%   (or 8 × 7000 ÷ 1200)\n" +
                        "    Longest pulse at 80% / 85% / 90% = 13.71 / 14.57 / 15.43 ms"),
                    ManualBlock.Bullets(
                        "Over 100% is impossible — the injector would have to stay open longer than the time available. Bigger injectors or more pressure are needed.",
                        "Above about 85% injectors get close to static and fueling becomes hard to control; most tuners keep the peak under 80–85%.",
                        "Section 19 writes the same formula as a fraction (0–1): Duty = PW × RPM ÷ 120000."),

                    ManualBlock.Head("Injector & Pump Sizing tab"),
                    ManualBlock.Para("Sizes injectors and a fuel pump from a crank-horsepower goal using BSFC (brake-specific fuel consumption: pounds of fuel per horsepower per hour). Picking a fuel fills in a typical naturally-aspirated BSFC (gasoline 0.50, E10 0.50, E85 0.62, E100 0.66, methanol 1.00, diesel 0.40) — raise it for boosted engines using the BSFC table in section 19. Enter an existing injector size to see the power it supports."),
                    ManualBlock.Code(
                        "Total fuel (lb/hr)                 = HP × BSFC\n" +
                        "Per injector (lb/hr)               = HP × BSFC ÷ (injectors × max duty fraction)\n" +
                        "lb/hr → cc/min                     = lb/hr × 453.59237 ÷ 60 ÷ density (g/cc)\n" +
                        "cc/min → lb/hr                     = cc/min × density × 60 ÷ 453.59237\n" +
                        "HP an injector supports            = its lb/hr × injectors × max duty fraction ÷ BSFC\n" +
                        "Pump: kg/h = lb/hr × 0.45359237;  L/h = kg/h ÷ density;  gal/h = L/h ÷ 3.785411784\n" +
                        "Pump with margin                   = L/h × (1 + margin % ÷ 100)"),
                    ManualBlock.Code(
                        "Example — 500 hp, gasoline, BSFC 0.50, 8 injectors, 80% max duty, 20% pump margin:\n" +
                        "    total fuel   = 500 × 0.50 = 250 lb/hr\n" +
                        "    per injector = 250 ÷ (8 × 0.80) = 39.06 lb/hr = 39.06 × 453.59 ÷ 60 ÷ 0.745 = 396 cc/min\n" +
                        "    pump         = 250 × 0.4536 ÷ 0.745 = 152 L/h (40.2 gal/h);  +20% = 183 L/h (48.3 gal/h)"),
                    ManualBlock.Bullets(
                        "Rule of thumb on gasoline: 1 lb/hr ≈ 10.15 cc/min (density 0.745). The conversion depends on the fuel, so the calculator always uses the chosen fuel's density.",
                        "Injector ratings are at their test pressure; running more pressure flows more (Fuel Pressure tab).",
                        "Pump flow falls as pressure rises: read the pump's chart at base pressure PLUS peak boost, at your real system voltage. A return-style system also has to cover the fuel the regulator returns."),

                    ManualBlock.Head("Fuel & AFR tab"),
                    ManualBlock.Para("Converts lambda ↔ AFR for any fuel and works out how much fuel a fuel change needs at the same lambda. Lambda (λ) is the same mixture on every fuel — λ 1.0 is stoichiometric, below 1 is rich. The AFR number for the same mixture is different on every fuel. Choose \"Ethanol blend (enter E%)\" for a measured ethanol content."),
                    ManualBlock.Code(
                        "λ = AFR ÷ stoich AFR            AFR = λ × stoich AFR\n\n" +
                        "Switching fuel A → B at the same λ:\n" +
                        "    fuel mass ratio       = stoich_A ÷ stoich_B\n" +
                        "    fuel volume ratio     = mass ratio × density_A ÷ density_B\n" +
                        "    fuel map multiplier   = mass ratio × √(density_A ÷ density_B)\n\n" +
                        "Ethanol blend from E% by volume (e = E ÷ 100):\n" +
                        "    ethanol mass fraction  w = e × 0.789 ÷ (e × 0.789 + (1 − e) × 0.745)\n" +
                        "    blend stoich             = 1 ÷ (w ÷ 9.0 + (1 − w) ÷ 14.7)\n" +
                        "    blend density            = e × 0.789 + (1 − e) × 0.745"),
                    ManualBlock.Para("Why the map multiplier uses √density: an injector is an orifice. At a fixed pressure its volume flow is proportional to √(ΔP ÷ density), so the MASS of fuel it delivers per millisecond is proportional to √density. A denser fuel delivers a little more mass per millisecond, so it needs slightly less extra pulse width than its extra mass alone suggests."),
                    ManualBlock.Code(
                        "Example — 12.5 AFR on gasoline, switching to E85:\n" +
                        "    λ = 12.5 ÷ 14.7 = 0.850;  same mixture on E85 = 0.850 × 9.8 = 8.33 AFR\n" +
                        "    mass ratio   = 14.7 ÷ 9.8 = 1.50                       → +50% fuel mass\n" +
                        "    volume ratio = 1.50 × 0.745 ÷ 0.783 = 1.427            → +42.7% fuel volume\n" +
                        "    map          = 1.50 × √(0.745 ÷ 0.783) = 1.463          → fuel map × 1.46\n\n" +
                        "Example — a measured E70 blend:\n" +
                        "    w = 0.7×0.789 ÷ (0.7×0.789 + 0.3×0.745) = 0.712\n" +
                        "    stoich = 1 ÷ (0.712÷9.0 + 0.288÷14.7) = 10.13"),
                    ManualBlock.Code(
                        "Fuel values the calculator uses (same as the section 19 table):\n" +
                        "Fuel               Stoich AFR   Density g/cc   Typical N/A BSFC\n" +
                        "Gasoline (E0)        14.7          0.745           0.50\n" +
                        "Pump gas (E10)       14.1          0.749           0.50\n" +
                        "E85                   9.8          0.783           0.62\n" +
                        "Ethanol (E100)        9.0          0.789           0.66\n" +
                        "Methanol (M100)       6.4          0.792           1.00\n" +
                        "Diesel               14.5          0.832           0.40"),
                    ManualBlock.Note("Pump E85 is often 51–83% ethanol — measure it (flex-fuel sensor or test kit) and use the blend option. Cold start, accel enrichment and ignition timing also change with the fuel; this only covers the main fuel map."),

                    ManualBlock.Head("Airflow & VE tab"),
                    ManualBlock.Para("Estimates the air mass an engine moves — and the fuel and power that air supports — from displacement, RPM, volumetric efficiency (VE), manifold ABSOLUTE pressure and intake air temperature. Use it to sanity-check a VE table or a power goal. Picking a fuel fills in λ 0.85 (stoich × 0.85) as the AFR and that fuel's typical BSFC."),
                    ManualBlock.Code(
                        "Air density (kg/m³)     ρ = MAP(kPa) × 1000 ÷ (287.05 × (IAT °C + 273.15))\n" +
                        "Air volume (m³/s)       V = displacement(L) ÷ 1000 × RPM ÷ 60 ÷ n × VE ÷ 100\n" +
                        "                        (n = 2 for a 4-stroke, 1 for a 2-stroke)\n" +
                        "Air mass flow           g/s = V × ρ × 1000;   lb/min = g/s × 60 ÷ 453.59237\n" +
                        "CFM (at manifold conditions)  = V × 2118.88\n" +
                        "Fuel (lb/hr)            = air lb/min × 60 ÷ AFR\n" +
                        "Estimated crank HP      = fuel lb/hr ÷ BSFC\n" +
                        "Injector size each      = fuel cc/min ÷ injectors ÷ max duty fraction"),
                    ManualBlock.Code(
                        "Example — 350 ci (5.735 L), 6000 RPM, 90% VE, 100 kPa, 30 °C, gasoline at 12.5 AFR, BSFC 0.50:\n" +
                        "    ρ = 100000 ÷ (287.05 × 303.15) = 1.149 kg/m³\n" +
                        "    V = 5.735 ÷ 1000 × 6000 ÷ 60 ÷ 2 × 0.90 = 0.2581 m³/s  (547 CFM)\n" +
                        "    air = 0.2581 × 1.149 × 1000 = 296.6 g/s = 39.2 lb/min\n" +
                        "    fuel = 39.2 × 60 ÷ 12.5 = 188.4 lb/hr;   HP ≈ 188.4 ÷ 0.50 = 377 hp"),
                    ManualBlock.Note("Rule of thumb on gasoline: about 10 hp per lb/min of air. 287.05 J/(kg·K) is the gas constant for dry air. At wide-open throttle on a naturally-aspirated engine MAP is roughly the barometric pressure."),

                    ManualBlock.Head("Air Density tab"),
                    ManualBlock.Para("How much fueling has to change when the air is hotter, colder, higher up (lower barometer) or more humid than the day the base tune was made on — the \"reference day\", 20 °C (68 °F) and 100 kPa (about sea level), dry, unless you change it. The engine needs fuel for the oxygen it gets, and that follows the density of the dry part of the air. Use it to fill in IAT and baro compensation tables in the ECU, or to see whether a lean or rich problem is just the weather."),
                    ManualBlock.Steps(
                        "Set the reference day (the conditions the base map is right for). Changing the °C/°F or pressure unit converts the typed values.",
                        "Type the actual air temperature (IAT) and barometer — or leave the barometer blank and give an altitude. Humidity is optional on both.",
                        "Read the fuel multiplier and % change, how far lean or rich the engine runs if the ECU makes NO correction, and the warnings below the results.",
                        "Optional: set \"% of the theoretical correction\" (IAT comp is often 60–90%, see below), type a reference mixture (AFR or lambda) to see what it becomes uncorrected, and type your ECU's IAT and baro table bins to get a comp table that matches them.",
                        "Apply multiplies the selected map cells by the (%-of-theory) multiplier — one undo."),
                    ManualBlock.Code(
                        "Vapour pressure (kPa)   Pv = RH% ÷ 100 × 0.61121 × e^((18.678 − T÷234.5) × T ÷ (257.14 + T))\n" +
                        "Dry-air pressure        Pd = baro − Pv                    (T in °C)\n" +
                        "Fuel multiplier         = (Pd ÷ Pd,ref) × (T_ref + 273.15) ÷ (T + 273.15)\n" +
                        "  from temperature      = (T_ref + 273.15) ÷ (T + 273.15)\n" +
                        "  from barometer        = baro ÷ baro_ref\n" +
                        "  from humidity         = (Pd ÷ baro) ÷ (Pd,ref ÷ baro_ref)\n" +
                        "% of theory             multiplier used = 1 + (multiplier − 1) × % ÷ 100\n" +
                        "Uncorrected mixture     AFR (or λ) on the day = reference AFR × multiplier\n" +
                        "Air density (kg/m³)     ρ = Pd×1000 ÷ (287.05 × T_K) + Pv×1000 ÷ (461.495 × T_K)\n" +
                        "Density altitude (m)    = (1 − (ρ ÷ 1.225)^(1 ÷ 4.25588)) ÷ 2.25577×10⁻⁵\n" +
                        "N/A power change        SAE J1349: CF = 1.18 × (99 ÷ Pd) × √(T_K ÷ 298) − 0.18;\n" +
                        "                        power change = CF_ref ÷ CF − 1"),
                    ManualBlock.Code(
                        "Example — reference 20 °C, 100 kPa; actual 40 °C, same barometer:\n" +
                        "    multiplier = 293.15 ÷ 313.15 = 0.936  → 6.4% less fuel\n" +
                        "    uncorrected, a 12.5 AFR tune reads 12.5 × 0.936 = 11.7 (rich)\n\n" +
                        "Example — reference 20 °C, 100 kPa; actual 5 °C at 5000 ft (84.3 kPa):\n" +
                        "    temperature 293.15 ÷ 278.15 = 1.054;  barometer 84.3 ÷ 100 = 0.843\n" +
                        "    multiplier = 1.054 × 0.843 = 0.889  → 11.1% less fuel"),
                    ManualBlock.Code(
                        "IAT comp at 100 kPa (100% of theory)      Baro comp at 20 °C\n" +
                        "  −20 °C  ×1.158  +15.8%                    70 kPa  ×0.700  −30.0%\n" +
                        "    0 °C  ×1.073   +7.3%                    80 kPa  ×0.800  −20.0%\n" +
                        "   20 °C  ×1.000                            90 kPa  ×0.900  −10.0%\n" +
                        "   40 °C  ×0.936   −6.4%                   100 kPa  ×1.000\n" +
                        "   60 °C  ×0.880  −12.0%                   105 kPa  ×1.050   +5.0%"),
                    ManualBlock.Para("Rule of thumb near 20 °C: about 1% less fuel for every 3 °C (5.4 °F) warmer, and 1% less for every 1 kPa (0.3 inHg) lower barometer."),
                    ManualBlock.Bullets(
                        "Check your ECU first. Speed-density (MAP-based) ECUs read manifold pressure already, and most also correct for IAT with this same ideal-gas math in the fuel equation. The base map is then already normalized — a comp table there is only a trim for what the math misses (a few %). Don't correct twice.",
                        "Alpha-N / TPS-based fuel can't see air density at all: it needs both an IAT and a baro comp table — baro at about 100% of theory, IAT at about 70–100%.",
                        "MAF ECUs measure air mass directly, so no density correction should be needed. If fueling drifts with air temperature, suspect the MAF calibration or heat soak.",
                        "Charge heating: at low airflow the intake heats the air, so the real charge temperature is between IAT and coolant temperature. That's why many tunes use 60–80% of theory on IAT comp at idle and cruise and closer to 100% at wide-open throttle — use the \"% of theory\" box.",
                        "Use station (actual) pressure. A weather report's barometer is corrected to sea level, so at altitude it reads far too high. The ECU's baro sensor, or MAP with the engine off, is the real value.",
                        "Denser air than the reference (colder, higher barometer) needs MORE fuel — uncorrected it runs lean, the dangerous direction. Thinner air (hotter, higher up) runs rich: safe, but it loses power."),
                    ManualBlock.Note("Warnings appear for: a 10%+ change, hot intake air (50 °C / 122 °F or more — knock risk, consider an IAT timing trim, check heat soak), cold air at 0 °C / 32 °F or below, a low barometer (altitude), a barometer that looks like the wrong unit or a boost reading, and hot humid air. The power change is for a naturally-aspirated engine; a turbo with boost control partly makes up for thin air."),

                    ManualBlock.Head("Boost & Altitude tab"),
                    ManualBlock.Para("A MAP sensor reads ABSOLUTE pressure; a boost gauge reads GAUGE pressure — pressure above the local barometer. This tab converts between them and gives the compressor pressure ratio. Barometric pressure comes from your altitude (standard atmosphere) unless you type a measured barometer reading."),
                    ManualBlock.Code(
                        "Barometric pressure (kPa) = 101.325 × (1 − 2.25577×10⁻⁵ × altitude in metres)^5.25588\n" +
                        "Absolute = gauge + barometric          Gauge = absolute − barometric\n" +
                        "Pressure ratio = absolute ÷ barometric"),
                    ManualBlock.Code(
                        "Example — 15 psi of boost at sea level:\n" +
                        "    baro 14.70 psi;  absolute 29.70 psi (204.7 kPa);  PR 2.02\n\n" +
                        "Example — 15 psi of boost at 5000 ft (1524 m):\n" +
                        "    baro = 101.325 × (1 − 2.25577e-5 × 1524)^5.25588 = 84.3 kPa (12.23 psi)\n" +
                        "    absolute = 15 + 12.23 = 27.23 psi;  PR = 27.23 ÷ 12.23 = 2.23"),
                    ManualBlock.Note("The same boost at altitude needs a higher pressure ratio, so the turbo works harder. The pressure ratio ignores intake and intercooler losses, so the compressor's real ratio is a little higher."),

                    ManualBlock.Head("Speed & Gearing tab"),
                    ManualBlock.Para("Road speed from RPM and gearing, for cars (gear × final drive) or chain-drive bikes (primary × gear × rear ÷ front sprocket). Tire size can be a diameter in inches or a metric size such as 245/40R18 or 190/55ZR17. Optionally gives the RPM at a target speed."),
                    ManualBlock.Code(
                        "Overall ratio      = primary ratio × gear ratio × final drive\n" +
                        "                     (chain drive: final drive = rear teeth ÷ front teeth)\n" +
                        "Tire diameter (in) = rim diameter + 2 × width(mm) × aspect% ÷ 100 ÷ 25.4\n" +
                        "Speed (mph)        = RPM ÷ overall × π × tire diameter(in) × 60 ÷ 63360\n" +
                        "Speed (km/h)       = mph × 1.609344\n" +
                        "RPM at a speed     = mph × 63360 ÷ 60 ÷ (π × tire diameter) × overall"),
                    ManualBlock.Code(
                        "Example — car: 6000 RPM, 1.00 gear, 3.73 final, 26 in tire:\n" +
                        "    6000 ÷ 3.73 × π × 26 × 60 ÷ 63360 = 124.4 mph;  60 mph needs 2893 RPM\n\n" +
                        "Example — bike: 10000 RPM, primary 1.6, gear 1.2, 16/42 sprockets, 190/55ZR17:\n" +
                        "    tire = 17 + 2 × 190 × 0.55 ÷ 25.4 = 25.23 in;  overall = 1.6 × 1.2 × (42 ÷ 16) = 5.04\n" +
                        "    speed = 10000 ÷ 5.04 × π × 25.23 × 60 ÷ 63360 = 148.9 mph"),
                    ManualBlock.Note("63360 is inches per mile. Real speed ignores tire growth (drag tires grow at speed) and wheelspin."),

                    ManualBlock.Head("Ignition & Electrical tab"),
                    ManualBlock.Para("How much current, power and battery the ignition coils use at each RPM — plus injectors, the cooling fan and any other loads, a battery budget for a run, and the real total over a recorded log — using values straight from your log wherever it has them. Essential for total-loss (no alternator) race vehicles, and for checking that a coil can still fully charge at high RPM."),
                    ManualBlock.Para("A coil draws current only while it charges (the dwell). Between sparks it draws nothing. So its average current is the charging current times the share of time it spends charging (the dwell duty)."),
                    ManualBlock.Code(
                        "Sparks per coil per revolution:  coil-on-plug 4-stroke 0.5 · wasted spark 1 · 2-stroke 1\n" +
                        "                                 single coil + distributor = cylinders ÷ 2\n" +
                        "Coils:  coil-on-plug / 2-stroke = cylinders · wasted spark = cylinders ÷ 2 · distributor = 1\n" +
                        "Time between sparks, one coil (ms)  T = 60000 ÷ RPM ÷ sparks per coil per rev\n" +
                        "Dwell duty                          = dwell ÷ T              (must be below 100%)\n" +
                        "Average charging current   I_c = coil amps            (constant, worst case)\n" +
                        "                                 = peak amps ÷ 2        (linear ramp to a peak)\n" +
                        "Average current per coil          = I_c × dwell duty\n" +
                        "All coils                         = per coil × number of coils\n" +
                        "Energy drawn per spark (J)        = volts × I_c × dwell (s)\n" +
                        "Power (W)                         = total amps × volts"),
                    ManualBlock.Code(
                        "Example — 1.2 ms dwell, 8 A, 4-cylinder coil-on-plug, 13.5 V:\n" +
                        "    RPM      T (ms)   dwell duty   A per coil   4 coils   watts\n" +
                        "    3,000    40.0       3.0%         0.24       0.96 A    13 W\n" +
                        "    6,000    20.0       6.0%         0.48       1.92 A    26 W\n" +
                        "    10,000   12.0      10.0%         0.80       3.20 A    43 W\n" +
                        "    14,000    8.57     14.0%         1.12       4.48 A    60 W\n" +
                        "    17,000    7.06     17.0%         1.36       5.44 A    73 W\n" +
                        "    energy per spark = 13.5 × 8 × 0.0012 = 0.130 J (130 mJ)\n" +
                        "    If 8 A is the PEAK at the end of a ramping charge, every current and watt figure halves.\n\n" +
                        "Example — V8, one coil + distributor, 3 ms dwell at 6,000 RPM:\n" +
                        "    T = 60000 ÷ 6000 ÷ 4 = 2.5 ms — shorter than the 3 ms dwell, so the coil can't\n" +
                        "    fully charge (flagged ⚠). Shorten dwell, or use coil-on-plug."),
                    ManualBlock.Para("Injectors (optional): an injector draws current only while it's open. Give a pulse width (or a duty), the injection mode, and how it's driven."),
                    ManualBlock.Code(
                        "Time per injection (ms)  P = 60000 ÷ RPM × n     (n = 2 sequential; 1 batch or 2-stroke)\n" +
                        "Saturated (high-impedance):  current while open = volts ÷ resistance\n" +
                        "                             average per injector = (volts ÷ ohms) × pulse width ÷ P\n" +
                        "Peak & hold (low-impedance): charge per injection =\n" +
                        "                             peak A × peak time + hold A × (pulse width − peak time)\n" +
                        "                             average per injector = charge ÷ P"),
                    ManualBlock.Code(
                        "Example — four 12 Ω injectors, 5 ms at 10,000 RPM sequential, 13.5 V:\n" +
                        "    P = 60000 ÷ 10000 × 2 = 12 ms;  13.5 ÷ 12 = 1.125 A while open\n" +
                        "    1.125 × 5 ÷ 12 = 0.469 A each;  × 4 = 1.88 A\n\n" +
                        "Example — four peak & hold injectors (4 A for 1 ms, then 1 A), 6 ms at 6,000 RPM:\n" +
                        "    P = 20 ms;  charge = 4 × 1 + 1 × 5 = 9 A·ms;  9 ÷ 20 = 0.45 A each;  × 4 = 1.8 A"),
                    ManualBlock.Para("Fan and other loads (optional): enter the cooling fan's current while it's on (all fans together) and the share of the run it's on, plus an \"Other current draw\" for anything not already covered — fuel pump, ECU, data logger, lights, radio, water pump and so on. Both are added to every RPM row and to the battery budget."),
                    ManualBlock.Code(
                        "Fan average (A)    = fan current while on × on-time % ÷ 100\n" +
                        "Total current (A)  = coils + injectors + fan average + other\n\n" +
                        "Example — 8 A fan on 40% of the time, plus 6 A of other loads (pump + ECU + logger):\n" +
                        "    fan 8 × 0.40 = 3.2 A;  with the 4 coils at 17,000 RPM: 5.44 + 3.2 + 6 = 14.64 A (198 W)"),
                    ManualBlock.Note("A fan pulls several times its running current for a moment when it switches on; that inrush is too short to change the amp-hours noticeably, but size fuses and relays for it."),
                    ManualBlock.Para("Battery budget: enter the run length and the average RPM over the run, and optionally the battery's capacity and the share you can safely use (about 50% for lead-acid, about 80% for lithium). With a log in use, leave run length blank to use the log's engine-running time and average RPM blank to use the log's real average current; without a log, a blank average RPM uses the highest RPM listed."),
                    ManualBlock.Code(
                        "Amp-hours used        = average amps × minutes ÷ 60\n" +
                        "Watt-hours            = amp-hours × volts\n" +
                        "Share of the battery  = amp-hours ÷ (capacity × usable %) × 100\n" +
                        "Battery would last    = capacity × usable % ÷ average amps × 60   (minutes)\n\n" +
                        "Example — the 4 coils above at 17,000 RPM (5.44 A) for 15 minutes, 7 Ah battery, 50% usable:\n" +
                        "    5.44 × 15 ÷ 60 = 1.36 Ah;  1.36 ÷ 3.5 = 39% of the usable battery\n" +
                        "    the battery would last 3.5 ÷ 5.44 × 60 = 39 minutes"),

                    ManualBlock.Head("Using values from the loaded log"),
                    ManualBlock.Para("Anything your log records can come straight from it. Under the RPM list, pick the log's RPM channel; then, under each value you'd otherwise type, the \"↳ or from log channel\" box can pick the matching channel: coil dwell, battery voltage, injector pulse width (on-time) or injector duty, and the fan's on/off. Typed values are still used for anything you don't pick (coil current, injector resistance, fan and other amps…) and whenever no log is loaded."),
                    ManualBlock.Bullets(
                        "Per-RPM rows: the log's running samples are grouped by the NEAREST listed RPM (no further than halfway to the next listed RPM, or 10% beyond the lowest/highest), and each picked channel is averaged in that group — so the 10,000 RPM row uses the dwell, voltage and pulse width the engine actually had around 10,000 RPM. The row says how many samples it used and which values came from the log. A row with no samples nearby uses the typed values.",
                        "Fan from the log: the row's fan on-time becomes the share of those samples where the fan channel was on.",
                        "Whole log: every sample's own values (RPM, dwell, pulse width or duty, voltage, fan) are used and multiplied by the time to the next sample. You get the amp-hours split into coils / injectors / fan / other, watt-hours, engine-running time and average RPM, how long the fan was on, average and peak current, and the lowest battery voltage.",
                        "Units: dwell and pulse width are taken as milliseconds; if the CSV header names a time unit — e.g. \"Dwell(us)\" or \"Injection time(s)\" — they're converted to ms automatically. Injector duty is 0–100 %. The fan is on when its channel is above 0."),
                    ManualBlock.Code(
                        "Example — 4 coils at 8 A, four 12 Ω injectors, 10 A fan, 5 A other. The log has:\n" +
                        "    30 s at 6,000 RPM:  dwell 2.0 ms, PW 4 ms, 14.0 V, fan off\n" +
                        "    30 s at 10,000 RPM: dwell 1.0 ms, PW 6 ms, 13.0 V, fan on\n" +
                        "6,000 row:   coils 2 ÷ 20 = 10% → 3.20 A;  injectors 14/12 × 4/20 × 4 = 0.93 A\n" +
                        "             + 5 A other = 9.13 A\n" +
                        "10,000 row:  coils 1 ÷ 12 = 8.3% → 2.67 A;  injectors 13/12 × 6/12 × 4 = 2.17 A\n" +
                        "             + 10 A fan + 5 A other = 19.83 A\n" +
                        "Whole log:   (9.13 A × 30 s + 19.83 A × 30 s) ÷ 3600 = 0.241 Ah"),
                    ManualBlock.Bullets(
                        "Coils, injectors and other loads count only while RPM is at or above 300 (engine running).",
                        "With a fan channel, the fan counts whenever that channel is above 0 — including after the engine stops (after-run cooling). Without one, the fan's on-time % is applied while the engine runs.",
                        "Time steps longer than 1 s (dropped samples) or going backwards are skipped and reported.",
                        "Real ECUs shorten dwell as battery voltage rises (a dwell-vs-voltage table), so real current at high voltage is usually a little lower. The coil maker's data sheet gives the true charging current and dwell."),

                    ManualBlock.Head("Unit Converter tab"),
                    ManualBlock.Para("Pick a kind of unit, type a value, and pick its unit: every other unit of that kind is listed. Each unit converts through a base unit: base = value × factor (+ offset for temperature)."),
                    ManualBlock.Code(
                        "Temperature (base °C):  °C = (°F − 32) × 5/9;   °C = K − 273.15;   °C = (°R − 491.67) × 5/9\n" +
                        "Pressure (base kPa):    psi 6.894757 · bar 100 · mbar 0.1 · inHg 3.386389 · mmHg 0.133322\n" +
                        "                        inH₂O 0.249089 · atm 101.325 · kg/cm² 98.0665 · MPa 1000 · Pa 0.001\n" +
                        "Time (base s):          ms 0.001 · µs 0.000001 · ns 1e-9 · min 60 · h 3600\n" +
                        "Fuel flow (base cc/min): L/h 16.667 · gal/h 63.090 · mL/s 60\n" +
                        "                        mass units go through density: cc/min = g/min ÷ density;\n" +
                        "                        lb/hr = 7.5599 g/min · g/s = 60 g/min · kg/h = 16.667 g/min\n" +
                        "Air mass flow (base g/s): lb/min 7.5599 · kg/h 0.27778 · lb/hr 0.12600\n" +
                        "Volume (base cc):       L 1000 · ci 16.387064 · US gal 3785.41 · US qt 946.35 · US fl oz 29.5735\n" +
                        "Power (base kW):        hp 0.745700 · PS 0.735499 · W 0.001\n" +
                        "Torque (base N·m):      lb·ft 1.355818 · lb·in 0.112985 · kgf·m 9.80665\n" +
                        "Speed (base m/s):       mph 0.44704 · km/h 0.277778 · ft/s 0.3048\n" +
                        "Mass (base g):          kg 1000 · lb 453.59237 · oz 28.3495\n" +
                        "Length (base m):        mm 0.001 · cm 0.01 · km 1000 · in 0.0254 · ft 0.3048 · mi 1609.344"),
                    ManualBlock.Code(
                        "Examples:  100 °F = 37.8 °C   ·   30 inHg = 101.6 kPa = 14.73 psi\n" +
                        "           60 lb/hr of gasoline = 609 cc/min   ·   350 ci = 5.735 L\n" +
                        "           500 hp = 372.8 kW   ·   400 lb·ft = 542.3 N·m"),
                    ManualBlock.Note("Fuel-flow mass ↔ volume uses the density of the fuel you pick. Gauge vs absolute pressure isn't converted here — use the Boost & Altitude tab."),

                    ManualBlock.Head("Apply a result to the map"),
                    ManualBlock.Steps(
                        "On the Map View, select the cells to rescale on the editable fuel map (Ctrl+A selects the whole map).",
                        "In the calculator, click \"Apply ×factor to selected map cells\" and confirm.",
                        "The selected cells are multiplied exactly as the Multiply tool (M) would; empty cells are skipped and one Edit → Undo reverses it. The result shows in the calculator's status line."),
                    ManualBlock.Note("Apply writes to the Tune Map target (section 6) and only to cells you've selected. If your ECU has injector-flow / dead-time / fuel-pressure tables, update those instead of scaling the fuel map — doing both double-counts the change."),

                    ManualBlock.Head("With the AI"),
                    ManualBlock.Para("A connected AI uses the same math through its calc_* tools, so its answers match this window — and it's told never to estimate EFI math in its head. It can also open the calculator and fill it in so you see the working, and rescale a map region with the multiply map tool. Ask things like \"I swapped from 600 to 800 cc injectors — rescale my fuel map\", \"what duty am I at with 9 ms at 7500 rpm?\", or \"what injectors do I need for 650 hp on E85?\". See section 23 for the tool list."),
                }},

                new() { Id = "checks-reports", Number = "22", Title = "Check My Setup, Tune Quality Report & Export Snapshot", Blocks =
                {
                    ManualBlock.Para("Three Workspace-menu tools check your setup and measure a tune objectively. None of them changes your config or maps."),

                    ManualBlock.Head("Check My Setup (Workspace → Check My Setup)"),
                    ManualBlock.Para("Scans the workspace — and the loaded log, if one is open — and lists findings by severity: Problem (something won't work), Warning (something is missing or suspicious), Info (a hint), or \"Configuration looks good\". It checks:"),
                    ManualBlock.Bullets(
                        "Maps — duplicate MapIds (problem) or names (warning); formulas or inverse formulas that reference a map that doesn't exist; log-derived maps reading a channel that isn't in the log; and a hint when a lambda-correction map uses the linear form instead of the exact ratio form ([Actual]/[Target] − 1) × 100.",
                        "Map actions — formulas that reference a missing map.",
                        "Math channels and row filters — references to channels that don't exist, and items marked unavailable (⚠).",
                        "Time/delay channels — a missing source channel, or one that's enabled with no source.",
                        "Axes — X/Y axis with no channel, a channel missing from the log (data can't be binned), no breakpoints, or breakpoints not in ascending order; and a workspace time channel that isn't in the log.",
                        "With no log loaded it says so — load a log to also check every channel your maps, filters and math use."),
                    ManualBlock.Note("Run it after loading a new config or a log from a different logger: it finds a renamed column in seconds. A connected AI can run it too (check_setup)."),

                    ManualBlock.Head("Tune Quality Report (Workspace → Tune Quality Report)"),
                    ManualBlock.Para("Compares how much fuel you actually changed against how much the log data asked for, over the part of the map the engine actually ran in. It reports numbers only — no grade — so you decide whether the tune is where you want it."),
                    ManualBlock.Steps(
                        "Have three maps: a Base map (the tune before edits), an Edited map (after edits), and optionally a Data map (the percent change the log asks for per cell, e.g. a lambda-error map). A workspace with several grids (e.g. an Alpha-N / speed-density hybrid) has these on each grid.",
                        "Open Workspace → Tune Quality Report. The first time, a setup box asks which map is Base, Edited and Data (Data can be \"(none)\") — one set per grid when there are several; leave a grid's Base and Edited as \"(none)\" to leave that grid out. Your choice is saved on the maps as their Report role (section 5) and used automatically next time. Hold Ctrl while opening the report to pick again.",
                        "Read the report window: a per-load-row table, a chart of applied vs asked by load (blue = added, orange = data asked), the full text report, and \"What these terms mean\". With several grids there's a table and chart for each, under the grid's name, and \"All grids together\" on top: the net fuel added, the data asked and the bias over every grid's in-band cells, fuel-weighted.",
                        "Optionally type in \"Tuner notes for the customer\" at the top: what you changed, the fuel and conditions, recommendations, follow-up, anything special. Line breaks are kept.",
                        "Copy it, or save it as .txt, .csv or .pdf. The notes become part of the file: in the PDF they're a \"Tuner notes\" box near the top, under the title (so they print with it); in .txt and Copy they're at the top; in .csv they're a \"Tuner notes\" line. If you close the report with notes you haven't saved in a file yet, it asks first. With several grids, every format has each grid's section under its name plus the All grids together line (the PDF has a chart for each grid)."),
                    ManualBlock.Head("How the report numbers are calculated"),
                    ManualBlock.Para("A cell is \"in band\" when the base value isn't empty or zero, the data map has a value, the edited map has a value, and the cell has at least the minimum samples (2). Every total below is over in-band cells only, and \"fuel-weighted\" means each cell counts in proportion to its base fuel value, so big-fuel cells matter more than idle cells."),
                    ManualBlock.Code(
                        "Applied % in a cell        = (edited ÷ base − 1) × 100\n" +
                        "Net fuel added %           = (Σ edited − Σ base) ÷ Σ base × 100                (fuel-weighted)\n" +
                        "Data asked % (fuel-wtd)    = Σ (base × asked) ÷ Σ base\n" +
                        "Data asked % (simple)      = average of asked over the in-band cells\n" +
                        "Tracking bias (pts)        = net added % − data asked % (fuel-weighted)\n" +
                        "Per-cell scatter (pts)     = √( Σ base × (applied − asked)² ÷ Σ base )       (fuel-weighted RMS)\n" +
                        "Cell-level tracking r      = Pearson correlation of applied % vs asked % across the in-band cells\n" +
                        "Per load row               = the same added / asked sums over that row; gap = added − asked\n" +
                        "Flag                       = a load row whose |gap| is more than 2.0 percentage points\n" +
                        "Coverage                   = well-sampled (≥ min samples), sparse (1 to min−1), empty (0)\n" +
                        "% solid                    = well-sampled cells ÷ total cells × 100"),
                    ManualBlock.Bullets(
                        "Bias near 0 means that, overall, you added about what the data asked. A positive bias = more fuel than asked (left richer); negative = less (the data still wanted more).",
                        "High scatter with low bias is normal when changes were smoothed through O2-sensor delay — the cells vary but average out.",
                        "r near +1 means cells that asked for more got more. Near 0 means the cell-by-cell pattern doesn't follow the data.",
                        "When three or more flags cluster at one end of the load axis with the same sign, a note calls it one systematic bias (e.g. low-load richness) rather than separate faults.",
                        "The RPM and load axes come from your signal mappings (it never assumes RPM is the X axis), so bikes with Engine Speed on Y work."),

                    ManualBlock.Head("Export Snapshot for AI (Workspace → Export Snapshot for AI)"),
                    ManualBlock.Para("Saves the current maps (including computed maps that aren't stored in the config), grid by grid with each grid's axes and per-cell sample counts, plus the Tune Report for your report maps, to a snapshot file a connected AI reads to evaluate the tune (get_tune_snapshot, compare_maps, tune_change_report). The default location is %LOCALAPPDATA%\\TortarixTunerToolkit\\ai-snapshot.json, so the AI finds it without a path. Export again after you change the maps — the snapshot is a moment-in-time copy. (Newer AI tools such as read_map and tune_quality_report read the live app directly and don't need a snapshot.)"),
                }},

                new() { Id = "ai-tools", Number = "23", Title = "AI Tool Reference (every MCP tool)", Blocks =
                {
                    ManualBlock.Para("This is every tool a connected AI gets from FttMcp, grouped by job. You don't call these yourself — you ask in plain words and the AI picks the tool — but knowing what exists helps you ask for it, and helps the AI if it's unsure. Tools that drive the live app need the Toolkit open; reading files, the manual and the calc_* tools work without it."),
                    ManualBlock.Note("After the Toolkit is updated, start a NEW AI chat/session so the AI loads the new tool list. Ask \"list your Tortarix Tuner tools\" to check."),

                    ManualBlock.Head("Start here"),
                    ManualBlock.Bullets(
                        "ftt_instructions — the rules the AI reads first (safety, pacing, which tools to prefer).",
                        "get_workspace_notes / set_workspace_notes — read this config's AI Steps and Workspace Notes at the start of every session (they override generic habits; AI Steps are followed exactly, in order); change the notes only when you ask (needs confirm).",
                        "ai_steps — draft AI Steps from the config (shown to you, not applied), or replace them when you ask (needs confirm).",
                        "macro — list your recorded macros, or run one in a single call (section 25).",
                        "get_capabilities — the machine-readable list of every setting, field, range and option, used to validate before configuring.",
                        "list_procedures / get_procedure — the built-in tuning playbooks (section 20); the AI follows the matching one before improvising.",
                        "list_manual_sections, search_manual, get_manual_section, how_do_i — read this manual."),

                    ManualBlock.Head("Session, files and the log"),
                    ManualBlock.Bullets(
                        "new_config — start a new configuration from a fuel-system template (section 4); like load_config it refuses over unsaved changes unless you OK discarding them.",
                        "load_config — open a config in the app (refuses if you have unsaved changes unless you OK discarding them). read_config / get_config_path — summarize a config file / report its path.",
                        "prompt_user_save — opens Save-As for YOU to finish; the AI never writes your config file.",
                        "load_csv / close_csv — load (or append) logs / unload the log.",
                        "get_log_info, get_log_path, analyze_log — log metadata, sample rate and per-channel statistics.",
                        "read_log_series (small inline pulls) and provide_log_to_ai (exports the whole loaded log to a file the AI reads) — raw time-series data, no re-attaching needed.",
                        "analyze_data_map — bin a log channel into the map grid with coverage and smoothness."),

                    ManualBlock.Head("Seeing and steering the app"),
                    ManualBlock.Bullets(
                        "ui_get_state — what the app is showing (view, open windows, theme, filters, timeline, graphed channels, math channels…).",
                        "ui_show_view — switch between Map View, Data Graph, Scatter Plots and 3D Scatter.",
                        "graph_channels — list, show, hide or \"only\" the Data Graph channels.",
                        "set_cell_filters, set_timeline, set_theme — cell filters (the built-ins and your custom ones: std error, std dev, confidence, condition), timeline cursor/trail, dark/light mode.",
                        "set_ui_mode (auto-commit and delete-confirmation behavior) and set_ui_pacing (how slowly and visibly it drives the UI).",
                        "ui_open, ui_commit, ui_cancel — open the Filters & Math Channels dialog, click OK, or back out."),

                    ManualBlock.Head("Building channels, filters and plots (visible, paused at OK)"),
                    ManualBlock.Bullets(
                        "guided_create_math_channel / guided_edit_math_channel / guided_delete_math_channel.",
                        "guided_create_row_filter / guided_edit_row_filter / guided_delete_row_filter.",
                        "guided_create_time_channel / guided_edit_time_channel / guided_delete_time_channel — delays, rates (%/s, rpm/s), rolling averages, differences; fixed or RPM-based delay.",
                        "guided_add_scatter / guided_edit_scatter / guided_delete_scatter and the 3D versions (guided_add_scatter3d, guided_edit_scatter3d, guided_delete_scatter3d) — including display transforms (section 8).",
                        "guided_clear — remove all of one type (always needs confirm).",
                        "guided_batch — several of the above as one visible step that a single undo reverses.",
                        "power_torque — the Power / Torque estimate (section 19): the signal check, the peaks and the curve; it can also set the fuel, BSFC and injectors."),

                    ManualBlock.Head("Maps, axes and signal mappings"),
                    ManualBlock.Bullets(
                        "read_map / map_read — any map's live cell grid and axes. get_map — a stored map straight from a config file. Cell indices count rows as shown, and columns in breakpoint order (lowest first) even on a grid shown highest at the left.",
                        "map_set_cells — write or paste a block of values. map_tool — smooth, interp_h, interp_v, smart_fill, add, subtract, multiply on a region given by cell indices or by RPM/load ranges.",
                        "map_add / map_edit / map_delete — maps and their formulas. map_action_add / map_action_run / map_action_delete — one-click map actions.",
                        "set_axes (retarget a grid; every map on it is re-gridded together — Grid0 unless you name another; xReverse / yReverse set which way columns and rows run). set_axis and set_reverse_y change the main grid (Grid0) only.",
                        "grid_list, grid_add, grid_edit, grid_delete — grids (section 28): add one, give it a description or row filter, delete it (its maps move to Grid0). map_add and map_edit take a grid, so the AI can put maps on a grid or move them.",
                        "log_setup_read, log_setup_suggest — help with Log Setup: the AI reads the log's columns and puts its suggestions in Log Setup for you to check (section 3, Ask AI to help).",
                        "signals_match_report, signals_list, signal_match_set, signal_set_unit, signals_convert_workspace — matching the log's columns to FTT signals directly (section 27)."),

                    ManualBlock.Head("Delay alignment (section 13)"),
                    ManualBlock.Bullets(
                        "delay_align_show, delay_align_get, delay_align_set_compare_map, delay_align_set, delay_align_autofit, delay_align_accept — show the tuner, pick the fuel map, move or auto-fit the slider, and apply. delay_align_get reports the delay actually in force."),

                    ManualBlock.Head("Checking and evaluating (section 22)"),
                    ManualBlock.Bullets(
                        "check_setup — Check My Setup, returns every finding.",
                        "tune_quality_report — the Tune Quality Report on the live maps.",
                        "export_ai_snapshot, get_tune_snapshot, compare_maps, tune_change_report — the snapshot-based evaluation."),

                    ManualBlock.Head("Log Health Scan (section 24)"),
                    ManualBlock.Bullets(
                        "health_scan — run every enabled rule (plus the dropped-sample check) and return the problems with times, durations, worst values and advice; opens the scan window for you by default.",
                        "health_rules_list, health_rule_add, health_rule_edit, health_rule_delete (needs confirm), health_add_standard — manage the rules, e.g. set a limit to suit your engine or put back a deleted standard rule.",
                        "ui_show_health_scan — open the scan window on Results or Rules."),

                    ManualBlock.Head("EFI calculator (section 21)"),
                    ManualBlock.Bullets(
                        "calc_fuel_flow_change — injector-size and/or fuel-pressure change → flow % and fuel-map multiplier (with dead time / pulse-width translation and returnless ΔP).",
                        "calc_duty_cycle — duty from RPM + pulse width, or the pulse width for a target duty.",
                        "calc_injector_and_pump_size — injector size and pump flow for an HP goal, or the HP existing injectors support.",
                        "calc_fuel_afr — lambda ↔ AFR on any fuel (or a blend like e70) and the fuel-switch multiplier.",
                        "calc_airflow — airflow, fuel and estimated HP from displacement, RPM, VE, MAP and IAT.",
                        "calc_air_density_correction — fuel multiplier for different air temperature, barometer (or altitude) and humidity vs a reference day (20 °C, 100 kPa), split by cause, uncorrected lean/rich, density altitude, warnings, and IAT and baro comp tables (default or your ECU's bins).",
                        "calc_boost — gauge ↔ absolute pressure, pressure ratio, barometric pressure from altitude.",
                        "calc_speed — speed from RPM and gearing (cars or chain drive), or RPM at a speed.",
                        "calc_ignition_electrical — coil dwell duty, amps and watts at a list of RPMs (plus injectors, fan and other loads), energy per spark, and a battery budget.",
                        "log_electrical_usage — the same model driven by the loaded log (logged dwell, pulse width or duty, voltage and fan on/off where given): whole-log amp-hours, peak current, lowest voltage, and an optional per-RPM table from the log's averages.",
                        "convert_units — any conversion from the Unit Converter tab.",
                        "ui_show_efi_calculator — open the calculator on a tab and fill it in so you see the working."),

                    ManualBlock.Head("Undo, history and fallbacks"),
                    ManualBlock.Bullets(
                        "ui_undo / ui_redo / ui_history — the same history as Ctrl+Z / Ctrl+Y.",
                        "Fallbacks for any control without a dedicated tool: ui_list_targets (what can be driven in each open window), ui_set_field, ui_click, ui_click_menu (e.g. 'Tools/EFI Calculator...'; Exit is blocked), ui_close_window. The AI uses these only when no dedicated tool fits."),
                }},

                new() { Id = "health-scan", Number = "24", Title = "Log Health Scan (find problems in a log automatically)", Blocks =
                {
                    ManualBlock.Para("Workspace → Log Health Scan checks the whole loaded log against a list of health rules and lists every " +
                        "stretch where something went wrong — lean or rich under load and at cruise, fuel pressure too low or high, injectors near " +
                        "their limit, knock, high temperatures, low oil pressure, battery voltage, a wideband dropping out — plus dropped samples in the log itself. Click " +
                        "any event and the timeline cursor jumps to that moment, so the Data Graph, Map View trail and scatter plots all show what was happening."),
                    ManualBlock.Para("The rules are saved in the config, and you can change, untick or delete any of them. A configuration with no rules " +
                        "gets the standard ones by itself (below), so a scan works from the start."),

                    ManualBlock.Head("The standard rules"),
                    ManualBlock.Para("The standard rules cover what most engines need: lean and rich under load and at cruise, leaner than the ECU's target, fuel pressure too low or too high, injector duty over 80%, knock retard, coolant and EGT too hot, low oil pressure under load and at idle, and battery voltage too low or too high. They're written with FTT's signals " +
                        "([LAMBDA], [TPS], [RPM], [FUEL_PRESS]…, section 27), so they work with any log those signals are connected in. Their limits are in each signal's FTT unit: with coolant in °C, \"Coolant too hot\" reads [ECT] > 110 instead of [ECT] > 230."),
                    ManualBlock.Steps(
                        "Load a log, then open Workspace → Log Health Scan and click ▶ Run Scan.",
                        "A rule marked ⚠ needs a signal this log doesn't have (e.g. no oil pressure sensor). It's skipped. Connect the column in Log Setup (section 3) if the log has it.",
                        "Check the limits suit your engine and fuel on the Rules tab, e.g. the fuel-pressure limits for your base pressure, or the cruise lean limit if you cruise lean on purpose. Untick rules you don't need, add your own with Add Rule.",
                        "Save the config (File → Save Config) to keep your changes. Add Standard Rules puts back any standard rule the config doesn't have."),

                    ManualBlock.Head("Running a scan"),
                    ManualBlock.Steps(
                        "Click ▶ Run Scan. The top line summarizes: how many critical, warning and info findings, how many rules were skipped, and how much log was scanned.",
                        "The Results table lists every rule, problems first (most severe, then most time): ⛔ critical, ▲ warning, ℹ info, ✓ never triggered, ⚠ skipped (a channel is missing — the Result column says which).",
                        "Select a rule to see its events (log time, duration, worst value) and its advice. Click an event to move the timeline cursor there; Go to worst moment jumps to the single worst value.",
                        "Edit this rule takes you to its settings; Copy report puts the whole scan on the clipboard as text."),
                    ManualBlock.Note("The window stays open beside the main window, so you can click through events while watching the Data Graph or Map View. Rerun the scan after loading another log or changing a rule."),

                    ManualBlock.Head("What a rule is"),
                    ManualBlock.Bullets(
                        "Name, Category (Fueling, Ignition, Engine, Electrical, Data, or your own) and Severity (Critical, Warning, Info).",
                        "Condition — a true/false ƒx formula that is TRUE while there's a problem, e.g. [Lambda] > 0.92 && [TPS] > 70. " +
                        "Same formula language as row filters (section 10).",
                        "Must last at least (ms) — the condition has to stay true this long to count, so single-sample spikes are ignored. " +
                        "0 counts any single sample (good for knock).",
                        "Report this value (optional) — a number to show for each event, e.g. [Lambda]; \"Worst value is the\" Max or Min of it during the event.",
                        "Advice — what to check or do, shown with the results."),

                    ManualBlock.Head("How events are found"),
                    ManualBlock.Code(
                        "For each enabled rule, row by row through the log:\n" +
                        "    the condition is evaluated; a row with a missing value counts as NOT a problem\n" +
                        "    TRUE rows less than 0.25 s apart join into one event\n" +
                        "    event duration = time of last TRUE row − time of first TRUE row + one sample interval\n" +
                        "    the event counts only if duration ≥ the rule's minimum duration\n" +
                        "    worst = the Max (or Min) of the 'report' value over the event's TRUE rows\n" +
                        "Totals per rule: number of events, total time, and the worst value of all events.\n\n" +
                        "Built-in check (always runs): log time gaps / dropped samples\n" +
                        "    sample interval = the median time between rows\n" +
                        "    a gap = a step longer than max(5 × interval, 0.5 s), or time going backwards"),
                    ManualBlock.Bullets(
                        "The scan uses the full prepared log — signal mappings, math channels and time/delay channels are available to rules — but row filters are NOT applied, so a filtered-out stretch can still be flagged.",
                        "A rule that references a channel the log doesn't have is skipped (⚠) rather than guessed at; the result names the missing channel.",
                        "Rules, enable state and edits are saved with the config, and adding, deleting or editing a rule is undoable (Edit → Undo)."),

                    ManualBlock.Head("The standard rules in full"),
                    ManualBlock.Code(
                        "Rule (severity)                         Condition (FTT units: λ, %, rpm, psi, °F, V)                       Lasts    Worst\n" +
                        "Lean under load (critical)              [LAMBDA] > 0.92 && [LAMBDA] < 1.6 && [TPS] > 70 && [RPM] > 2000   200 ms   max\n" +
                        "Rich under load (warning)               [LAMBDA] < 0.72 && [TPS] > 70                                     300 ms   min\n" +
                        "Leaner than target under load (warning) [LAMBDA] > [LAMBDA_TARGET] + 0.05 && [LAMBDA] < 1.6 && [TPS] > 70 300 ms   max\n" +
                        "Lean at cruise (warning)                [LAMBDA] > 1.1 && [LAMBDA] < 1.6 && cruise                        1000 ms  max\n" +
                        "Rich at cruise (warning)                [LAMBDA] < 0.88 && cruise && [ECT] > 160                          1000 ms  min\n" +
                        "Wideband out of range (info)            [LAMBDA] < 0.55 || [LAMBDA] > 1.6                                 300 ms   max\n" +
                        "Fuel pressure low (critical)            [FUEL_PRESS] < 35 && [RPM] > 500                                  500 ms   min\n" +
                        "Fuel pressure high (warning)            [FUEL_PRESS] > 75 && [RPM] > 500                                  500 ms   max\n" +
                        "Injector duty over 80% (warning)        [INJ_PRI_DUTY] > 80                                               200 ms   max\n" +
                        "Knock retard (critical)                 [KNOCK_RETARD] > 0                                                0 ms     max\n" +
                        "Coolant too hot (warning)               [ECT] > 230                                                       2000 ms  max\n" +
                        "EGT too high (critical)                 [EGT] > 1650                                                      500 ms   max\n" +
                        "Oil pressure low under load (critical)  [OIL_PRESS] < 20 && [RPM] > 3000                                  300 ms   min\n" +
                        "Oil pressure low at idle (warning)      [OIL_PRESS] < 7 && [RPM] > 500                                    2000 ms  min\n" +
                        "Battery low while running (warning)     [VBATT] < 12 && [RPM] > 1500                                      1000 ms  min\n" +
                        "Battery voltage high (warning)          [VBATT] > 15.2                                                    1000 ms  max\n\n" +
                        "cruise = [TPS] > 5 && [TPS] < 40 && [RPM] > 1200   (part throttle, off idle, not decel fuel cut)"),
                    ManualBlock.Note("Fuel pressure: 35 and 75 psi suit 43.5 and 58 psi systems. Set them a few psi either side of your base pressure, and add your peak boost to the high limit with a boost-referenced regulator. Lambda limits are for gasoline-type fuels; lambda itself is the same for every fuel, so they hold for E85 too."),

                    ManualBlock.Head("Ideas for your own rules"),
                    ManualBlock.Bullets(
                        "Over-rev: [RPM] > your safe limit.",
                        "Lean on tip-in: [LAMBDA] > 1.0 && [TPS_ROC] > 200 (needs a TPS rate time channel, section 13).",
                        "Fuel pump falling behind under boost: ([FUEL_PRESS] - [MAP] * 0.145 + [BARO] * 0.145) < your base pressure - 3.",
                        "Clutch or tire slip: a math channel for wheel speed ÷ RPM ratio, flagged when it jumps."),

                    ManualBlock.Head("With the AI"),
                    ManualBlock.Para("A connected AI can run the scan (health_scan), read every finding, adjust the rules for your engine " +
                        "(health_rule_add / edit / delete, health_add_standard), and then pull the log data around an event to explain it — e.g. " +
                        "\"run a health scan on this log and tell me what's wrong\" or \"set the fuel pressure limits for my 58 psi system\"."),
                }},

                new() { Id = "macros", Number = "25", Title = "Macros (record a routine, replay it in one click)", Blocks =
                {
                    ManualBlock.Para("A macro records what you do — running map actions, using the map tools on selected cells, typing and pasting values, changing filters, delay/time channels, math channels and cell filters, and running reports — and replays all of it in one click. A routine tuning round that's the same every time becomes one button: load your logs, paste your maps from the ECU software, click the macro, done. No AI involved, so save the AI for the jobs that need judgment."),

                    ManualBlock.Head("Record a macro"),
                    ManualBlock.Steps(
                        "Get the app ready the way you normally start the routine (config open, logs loaded, starting maps pasted in).",
                        "Click ● Record on the ribbon's Macros tab (or Tools → Record / Stop Macro). The button turns into Stop and counts the steps as you go, and a \"● Recording — Stop\" button appears at the right of the ribbon tabs so you can stop from any tab.",
                        "Do your routine exactly as usual: e.g. set the o2_general delay to 200 ms in Channel Time/Delays and click OK, click your \"Copy Diff to % Change\" map action, select the cells with data on the Percent Change map and Smooth them, run the Tune Quality Report.",
                        "Click Stop. The Macros window opens with the recorded steps: give the macro a name (e.g. \"Tuning round\"), untick or delete any step you didn't mean to record, and leave \"Show as a button\" ticked.",
                        "Save the config (File → Save Config). The macro is stored with the config."),
                    ManualBlock.Head("What gets recorded"),
                    ManualBlock.Bullets(
                        "Map actions — by name.",
                        "Map tools — Smooth, Interpolate H/V, Smart Fill, + / − (Step), Multiply — with the map that was displayed, the Tune Map target and the exact cells that were selected.",
                        "Typing values — a bulk fill (type a number and press Enter on a selection) or single-cell edits, with the exact cells and values.",
                        "Copy and paste between maps — replayed with the live values at the time the macro runs. A paste with no recorded copy before it pastes whatever is on the clipboard when the macro runs (useful only if you copy from the ECU software first).",
                        "Settings of existing time/delay channels, row filters, math channels and the cell filters — e.g. a delay value, a filter's enable box or condition. Typing is merged into one step per setting (typing 2, 20, 200 records \"= 200\").",
                        "Report buttons — Check My Setup, Tune Quality Report, Log Health Scan.",
                        "Not recorded: creating or deleting channels, filters or maps (set those up once in the config), switching views, loading files, and saving."),

                    ManualBlock.Head("Pauses: let yourself adjust before the macro continues"),
                    ManualBlock.Para("Some parts of a tuning round change from log to log — which filters give the cleanest Actual Lambda map, for example. Put a pause there: the macro stops, shows your note, and waits while you use the app normally. Click Continue and it recomputes the maps with whatever you changed, then runs the rest; click Stop macro to end it there."),
                    ManualBlock.Bullets(
                        "While recording: click ⏸ Add pause on the ribbon's Macros tab (it appears next to Stop while recording) or Tools → Add Pause to Recording…, and type the note, e.g. \"Check the Actual Lambda map and adjust the filters, then click Continue.\"",
                        "Later: in Tools → Macros…, select a step and click Insert pause to add one after it. Edit a pause's note in Step details.",
                        "A pause can be the first step — e.g. \"Load your logs, paste the starting fuel maps from FT Manager, set the filters, then click Continue\" — so one button walks you through the whole round.",
                        "Changes you make while paused are part of that run: Edit → Undo after the macro also undoes them, along with everything the macro did.",
                        "Closing the pause window counts as Stop."),
                    ManualBlock.Code(
                        "Example macro — \"Tuning round\":\n" +
                        "1. ⏸ Pause — Check the Actual Lambda map and adjust the filters, then click Continue.\n" +
                        "2. Time channel \"o2_general\": FixedDelayMs = 200\n" +
                        "3. Run map action \"Copy Diff to % Change\"\n" +
                        "4. Smooth Percent Change — rpm 8000–16000, tps 100–20\n" +
                        "5. ⏸ Pause — Review the Percent Change map; fix any cell by hand, then click Continue.\n" +
                        "6. Run Tune Quality Report"),

                    ManualBlock.Head("Run a macro"),
                    ManualBlock.Bullets(
                        "Click its button on the ribbon's Macros tab (My Macros group) (or Tools → Macros…, select it, and click ▶ Run macro).",
                        "Steps run in order, quickly. After every step the maps are fully recomputed, so the next step always sees up-to-date maps (e.g. the delay change reaches the lambda and difference maps before the copy runs).",
                        "The whole run is ONE undo step: Edit → Undo puts every map and setting back as it was before the macro.",
                        "If a step can't run — a map action or map was renamed or deleted, or the recorded cells don't fit the grid because the axes changed — the macro stops there and tells you which step and why. Steps already done are still one undo step."),
                    ManualBlock.Note("Replaying a setting change gives exactly the same maps as making that change in its dialog and clicking OK — verified cell-for-cell on a 45,000-row log."),

                    ManualBlock.Head("Edit a macro (Macros…)"),
                    ManualBlock.Bullets(
                        "Rename it, give it a ribbon icon (any character, e.g. ▶ ⚡ ★) and a description (shown as the button's tooltip), and choose whether it shows as a button on the ribbon's Macros tab.",
                        "Untick a step to skip it without deleting it; ▲ ▼ reorder steps; Delete step removes one.",
                        "● Record steps here adds steps to the selected macro instead of making a new one: select the step the new ones should follow (or none, to add at the end), click it, do the extra steps in the app, then click Stop. The Macros window opens again with the new steps in place.",
                        "Insert pause adds a pause after the selected step; Duplicate step copies the selected step right after it (e.g. to replay it on different cells — then edit its cell indices in Step details).",
                        "Step details shows the values a step replays (map ids, cell indices, values) — edit with care.",
                        "+ New empty macro starts a macro with no steps; build it with ● Record steps here and Insert pause.",
                        "Duplicate macro copies the selected macro with all its steps as \"Name copy\" — rename it and change it to make a second version without touching the original.",
                        "● Record a new macro, Delete macro (undoable), ▶ Run macro."),
                    ManualBlock.Note("Macros replay exact cells. If a later log covers different cells (e.g. you want to smooth a different block), record that step again or adjust its cell indices in Step details. For jobs that need judgment, use the AI with AI Steps (section 4) — it can also run your macros (the macro tool) and then handle the rest."),

                    ManualBlock.Head("With the AI"),
                    ManualBlock.Para("A connected AI can list your macros and run one in a single call (macro action:\"run\"), getting back a step-by-step log. It's told to prefer an existing macro over re-doing the steps one tool at a time — far faster and far cheaper on a free tier."),
                }},

                new() { Id = "remote-tuning", Number = "26", Title = "Internet Remote Tuning (let your tuner help you over the internet)", Blocks =
                {
                    ManualBlock.Para("Your tuner can see your screen and work in the Toolkit for you over the internet — look at your logs, change your maps, show you what to do. " +
                        "Nothing extra to install or set up: everything is built into the Toolkit. " +
                        "You stay in control: your tuner can only connect after you click Allow and then Accept, and you can disconnect them at any time."),

                    ManualBlock.Head("For the customer"),
                    ManualBlock.Steps(
                        "Call or text your tuner.",
                        "Click the Internet Remote Tuning tab at the top of the Toolkit (or Help → Internet Remote Tuning).",
                        "Click Allow, then Yes. After a moment a code appears in large red numbers, e.g. 123 456 789.",
                        "Read the code to your tuner (or click Copy and text or email it).",
                        "When your tuner connects, a small RustDesk box appears on your screen. Click Accept.",
                        "Your tuner can now see and use your computer. The Allow button now says Disconnect, and a \"● Remote tuner connected — Disconnect\" button shows at the top right of the Toolkit on every tab.",
                        "When you're finished, click Disconnect."),
                    ManualBlock.Note("Before your tuner connects, the button says Stop — click it if you change your mind. When a session ends (you or your tuner disconnect), the Toolkit stops allowing connections; click Allow again if your tuner needs to reconnect. Closing the Toolkit also ends everything."),

                    ManualBlock.Head("For the tuner"),
                    ManualBlock.Steps(
                        "Ask your customer to click Allow on their Internet Remote Tuning tab and read you their code.",
                        "On your own Internet Remote Tuning tab, type the code in the Customer's code box (spaces don't matter).",
                        "Click Connect (or press Enter). A RustDesk window opens and connects to your customer.",
                        "If RustDesk asks for a password, just wait: your customer clicks Accept on their screen and the session starts.",
                        "When you're finished, close the RustDesk window or click End Session."),
                    ManualBlock.Note("If you already have RustDesk installed on your computer, Connect uses it — make sure it's set to Settings → Network → ID server remote.example, Key YOUR_SERVER_KEY (leave API server blank). Otherwise the Toolkit uses its own built-in copy and nothing needs setting."),

                    ManualBlock.Head("Safety"),
                    ManualBlock.Bullets(
                        "Only allow a tuner you know and trust. Nobody can connect unless you click Allow, and then Accept for that tuner — never accept a connection you weren't expecting.",
                        "Scammers sometimes call pretending to be tech support and ask you to allow remote access. A real tuner will only ask when you've arranged a session together.",
                        "While connected, your tuner can do anything you could do on the computer. You can watch everything they do, and click Disconnect at any time.",
                        "The connection is end-to-end encrypted. It goes through the Garrera Motors server only to find your computer; the server can't see your screen.",
                        "The code is your computer's ID. It doesn't let anyone in by itself — it only lets your tuner ask, and you still have to click Accept.",
                        "A connected AI can't use this feature: only a person at the computer can click Allow."),

                    ManualBlock.Head("Good to know"),
                    ManualBlock.Bullets(
                        "If RustDesk is already installed and running on the customer's computer, the Toolkit can't start its own copy — it tells you how to quit RustDesk first.",
                        "Windows \"Do you want to allow this app to make changes\" boxes can't be clicked by your tuner; you click those yourself (the Toolkit doesn't need them).",
                        "The session works on any normal internet connection, at home or the shop — no router or firewall settings needed.",
                        "The remote connection uses RustDesk, free open-source software (AGPL-3.0, source at github.com/rustdesk/rustdesk), included unmodified in the Toolkit's RemoteTuning folder."),
                }},

                new() { Id = "signals", Number = "27", Title = "Signals (one workspace for any ECU's logs)", Blocks =
                {
                    ManualBlock.Para("Every ECU names its log columns differently — throttle can be TPS, TP, Throttle_Position or Throttle Position; lambda can be O2_General, O2 Left Bank or Wideband O2 — and records them in different units (°F or °C, lambda or AFR, psi gauge or kPa absolute, seconds or milliseconds). FTT has its own standard names, called signals: [RPM], [TPS], [MAP], [LAMBDA], [ECT], [IAT], [STFT], [VE], [AN_BLEND] and more (the full list is at the end of this section). Your maps, formulas, filters and plots use the signals; each log only needs to say which of its columns is which. Then one workspace works with FuelTech FTManager, FuelTech Vision, MorDefy or any other log."),

                    ManualBlock.Head("How signals are named"),
                    ManualBlock.Bullets(
                        "The short name in formulas follows the industry (SAE / OBD-II) names tuners already use: RPM, TPS, MAP, ECT, IAT, EGT, STFT, LTFT. Capitals are the standard, but case doesn't matter — [ect] is the same as [ECT].",
                        "More than one of something gets a number: LAMBDA is the general (or only) wideband, LAMBDA_1 and LAMBDA_2 are bank (or cylinder) 1 and 2; EGT_3 is cylinder 3; INJ_PRI_4 is cylinder 4's primary injector.",
                        "Primary and secondary injectors are INJ_PRI and INJ_SEC (so the number is free for the cylinder); their duty cycles are INJ_PRI_DUTY and INJ_SEC_DUTY.",
                        "Corners are left/right first: WHEEL_SPEED_LF, SUSP_RR.",
                        "TIME is the log's clock — always in seconds in FTT, whatever the log records (s, ms, µs; the unit is read from the column name, the units row or the spacing of the samples). It's the X axis of the Data Graph and the clock for delays, rates and rolling averages, and [TIME] can be used in formulas.",
                        "There's no separate boost signal: boost is MAP shown in a gauge unit — set MAP's unit to psi (gauge). DOME_PRESS is the wastegate dome (CO2) pressure the boost controller regulates.",
                        "When a log only has numbered columns (FuelTech Vision's \"O2 Left Bank\" is LAMBDA_1), the general name uses the first one, so a workspace written for [LAMBDA] still works. If there are several (8 EGTs), FTT asks you to confirm."),

                    ManualBlock.Head("What happens when you load a log"),
                    ManualBlock.Bullets(
                        "FTT reads the file (quoted fields, semicolons, decimal commas, a units row and \"no data\" values like nan or None are all handled) and works out the time unit.",
                        "It recognises a log type it has seen before — in any workspace (\"Recognised as FuelTech Vision\") — and uses the same matches, so a known log type opens with no questions.",
                        "For a new log type it matches columns to signals by name and by the data itself: values 0.6–1.5 are lambda, 9–20 are AFR; a coolant reading of 188 is °F, 80 is °C; negative manifold pressure is gauge. It converts each column into the signal's unit, and tells you in the status bar what it found, e.g. \"Looks like FuelTech Vision (VE): 29 signals matched, converted: Lambda AFR→λ\".",
                        "Anything it isn't sure about is NOT used until you confirm it (Check My Setup lists it, and Log Setup shows it as a dashed amber guess).",
                        "If the workspace still refers to the log's own column names, FTT offers to convert it right away (once per workspace; Workspace → Convert to FTT Signals any time later)."),

                    ManualBlock.Head("Signals everywhere"),
                    ManualBlock.Para("Hover over any channel name to see where it comes from: in a formula, filter, math channel or map action, point at a [TOKEN] — e.g. [LAMBDA] shows \"From log column: O2_General\", [MAP] shows the log's unit and the conversion, a math channel lists where each of its inputs comes from. The same works in channel pickers, the formula editor's list and the Data Graph's channel list. The formula editor lists signals by formula name and plain name (LAMBDA — Lambda); signals this log doesn't have are shown dimmed, so you can still write a formula for another ECU's logs."),
                    ManualBlock.Para("Channel pickers (axes, map log values, filters, math and delay channels, plots) and formula suggestions list signals — RPM, LAMBDA, ECT — not the log's column names, so whatever you build works with every log. The Data Graph shows matched columns under their signal name, and still lists every column no signal uses, so you can look at anything in the log. To use one of those columns in a formula, give it a signal in Log Setup (section 3): drag it onto its signal, or right-click it to make a new signal for something FTT doesn't have."),

                    ManualBlock.Head("Connecting columns to signals"),
                    ManualBlock.Para("Which column feeds each signal is set in Log Setup (Workspace → Log Setup…, section 3). FTT remembers the spellings you connect, so every later log with that column name matches by itself."),

                    ManualBlock.Head("FTT unit and Unit in log"),
                    ManualBlock.Bullets(
                        "Unit in log — the unit the log records the column in. In Log Setup, click the connection's line (or use the List view) to fix it — e.g. the log records boost in bar, not psi, or battery in mV. FTT converts the log into the FTT unit, so your formulas, maps and the numbers you're used to seeing don't change.",
                        "FTT unit — the standard unit this signal is shown AND calculated in everywhere. It only changes on purpose: in Log Setup, click the unit next to the signal's name to pick °C instead of °F, psi instead of kPa — whatever you like to work in; each signal has its own. That converts the numbers in your formulas (you see the list first) and becomes your default for new workspaces. A log recorded in another unit never needs this.",
                        "Fuel flow can be in lb/hr or cc/min. cc/min converts through the fuel's density, so pick the one for your fuel: cc/min (gasoline, lb/hr × 10.5), cc/min (E85) or cc/min (methanol)."),

                    ManualBlock.Head("Log columns with no signal"),
                    ManualBlock.Para("In Log Setup's Connect signals, every column of the log is on the left; a grey dot means no signal uses it yet. To use one in formulas, axes, maps or filters, drag it onto its signal, or right-click it → Choose its signal, or make a new one…:"),
                    ManualBlock.Bullets(
                        "It's one of FTT's signals — pick it from the list (type to search). For numbered signals like EGT or LAMBDA, give the cylinder or bank number (EGT 3 → EGT_3); 0 means the general (or only) one.",
                        "Make a new signal for it — give it a name, what it measures and its unit.",
                        "Either way, say which unit the log records it in; FTT converts it into the signal's unit, and remembers the column's spelling for later logs."),

                    ManualBlock.Head("Your own signals"),
                    ManualBlock.Para("+ New signal… in Log Setup adds your own (suspension travel, line pressure, anything); connect a log column to it. Its formula name is made from what you type: \"Front shock\" becomes [FRONT_SHOCK]. It's saved in your signal library, so every workspace on this PC can use it."),

                    ManualBlock.Head("Your signal library"),
                    ManualBlock.Para("The signal list lives in its own file on this PC, not in the workspace, so nothing you add disappears when you open or start another workspace. It holds the standard signals, the ones you added, the column spellings you matched, the log types FTT has learned, and your preferred unit for each signal. New FTT versions add their new signals to it without touching yours."),
                    ManualBlock.Bullets(
                        "Workspace → Signal Library → Export My Signal Library… saves it to a file — to move it to another PC or give it to a customer. Import a Signal Library… adds another library's signals, spellings and log types to yours (your units and existing signals are kept). Open Library Folder shows where signals.xml and its backup are kept.",
                        "A workspace still records the unit of each signal it uses (its numbers depend on it) and carries the signals you made, so it works on another PC; opening it there adds them to that PC's library.",
                        "If a workspace uses a different unit than your default (e.g. a customer's in °C), the status bar says so; Log Setup can switch it (click the signal's unit), converting the numbers.",
                        "The file is backed up before every save. If it's ever damaged, FTT tells you, keeps the damaged copy, and carries on with the standard list."),

                    ManualBlock.Head("Let the AI do the matching"),
                    ManualBlock.Para("The AI assistant can help: Ask AI to help… in Log Setup (section 3) has it read the log's columns and values and put its suggestions in Log Setup for you to check. It can also confirm or fix a match directly (signal_match_set — learned like your own picks), create signals for anything non-standard, change units with the number conversion (signal_set_unit), and convert a workspace (signals_convert_workspace, after showing you the changes). Every change is one Edit → Undo step."),

                    ManualBlock.Head("Units and the numbers in your formulas"),
                    ManualBlock.Para("A number typed next to a signal is in that signal's unit: [ECT] > 180 means 180 in whatever unit Coolant temperature uses. If you change a signal's unit, FTT lists every number compared with it — e.g. Engine Cold: [ECT] < 180 → [ECT] < 82.2 when °F becomes °C — and converts the ones you leave ticked. Numbers used any other way, like ÷ 2 or × 100, are never changed."),

                    ManualBlock.Head("Convert a workspace"),
                    ManualBlock.Para("Workspaces made before signals refer to one log's column names ([o2_general], [engine_temp]…), so they break with another ECU's logs. Load one of your logs, then Workspace → Convert to FTT Signals… shows every change (math channels, filters, health rules, delay channels, plots, graph channels, macro steps) before making it — e.g. [o2_general] + ([o2_correction] / 100) → [LAMBDA] + ([CL_CORR] / 100). Your maps come out exactly the same. If the log's units differ from the signal's, the numbers involved are listed for you to confirm. Edit → Undo reverts the whole conversion."),
                    ManualBlock.Note("Check My Setup reports the log type, anything FTT wasn't sure about, and how many references still use column names — and, with a log loaded, it checks every axis, map, filter, math and delay channel and plot against what the log really provides."),

                    ManualBlock.Head("The standard signals"),
                    ManualBlock.Bullets(StandardSignalList()),
                }},

                new() { Id = "grids", Number = "28", Title = "Grids: maps with their own axes and size", Blocks =
                {
                    ManualBlock.Para("Every map lives on a grid: an X axis and a Y axis, each a signal plus its breakpoints. Grids are numbered like maps: " +
                        "Grid0 is the main grid, then Grid1, Grid2… (a grid number has nothing to do with a map number). " +
                        "The Maps tab's Grid column shows which grid each map lives on. Most workspaces need just Grid0, and every map shares it. Add another grid when some maps need different axes or a different size — typically when you paste tables straight out of the ECU, or tune a system with two fuel maps on different load axes."),

                    ManualBlock.Head("Grid numbers and descriptions"),
                    ManualBlock.Bullets(
                        "A grid's number (Grid0, Grid1…) is its name — what the Maps tab's Grid column shows and what's saved in the workspace, like a map's MapId. So you can look at a setup and see which grid every map uses.",
                        "Description is an optional note on what the grid is for (\"Alpha-N\", \"Speed density, ECU size\"). Pickers show it next to the number with the axes and size, e.g. Grid1 (Alpha-N): RPM × TPS (13×8). Nothing links to it, so you can change it any time.",
                        "Grid0 can't be deleted; a deleted grid's number is reused by the next + New grid."),

                    ManualBlock.Head("Editing a grid's axes"),
                    ManualBlock.Para("Open the axis editor from the map you're looking at: Edit axes… next to the map picker, double-click an axis label on the map, or right-click the map → Edit axes…. It edits the grid of the map on screen (the Workspace Designer's Grids & Axes tab opens the same editor for the grid picked there). Set the axes to match the table in your ECU software, so tables paste in and back out cell for cell."),
                    ManualBlock.Bullets(
                        "Across the top — X axis (columns) and Down the side — Y axis (rows): each has a Signal (what the log is binned by, e.g. RPM, TPS, MAP), Units, Decimals for the labels, Load axis (tick the one that measures load; More load at the low end is for vacuum-style axes) and Breakpoints.",
                        "Breakpoints come only from you: type them, or copy the row or column of breakpoints in your ECU software and click Paste from ECU. Commas, tabs, spaces or one per line all work. They must go steadily up or steadily down, with no repeats — FTT says exactly which number is out of place rather than quietly sorting or dropping anything. FTT never takes breakpoints from a log: a log only shows the values the engine happened to visit, and they change with every log and ECU software version.",
                        "Rows: Lowest at the top or Highest at the top. Many ECU tables show full load at the top; pick Highest at the top to match.",
                        "Columns: Lowest at the left or Highest at the left. Some ECU tables run MAP or RPM highest first across the top; pick Highest at the left to match.",
                        "Typing or pasting breakpoints that run highest first sets Rows or Columns to match for you; the editor lists them the way the map shows them. Only the display turns: each value stays with its breakpoint, and copy and paste work the way the map looks.",
                        "⇄ swaps X and Y (signals, units and breakpoints). Hand-entered maps on the grid are turned with them.",
                        "The preview shows the grid as it will look, and the line at the bottom says the new size (e.g. Grid1 will be 25 columns × 26 rows (now 20 × 16)).",
                        "Hand-entered maps on the grid: when the breakpoints change, choose Keep each value in its cell (row and column number, like ECU software — use this when you're correcting the breakpoints to match the ECU) or Re-fit the values to the new breakpoints (interpolated — use this when re-gridding a table onto different breakpoints; only when both axes keep their signals). Log maps re-bin and formula maps recompute on the new axes either way.",
                        "OK applies it in one step; Undo (Ctrl+Z) puts the axes and the maps back."),

                    ManualBlock.Head("Pasting tables from your ECU software"),
                    ManualBlock.Para("Copy a table in your ECU software and paste it into a map (Ctrl+V, or Paste). Before writing anything, FTT checks the table against the map's grid. A table that fits as copied pastes straight in. Otherwise FTT shows what it found and lets you choose. A paste never changes the axes."),
                    ManualBlock.Bullets(
                        "Copied with its axis labels (the RPM row along the top and/or the load column down the side): FTT leaves the labels out and uses them to put each column and row in this map's order — for example an ECU table with full load at the top pasted into a map that shows load lowest first.",
                        "Labels that aren't this grid's breakpoints: FTT tells you, side by side, and offers Paste the values by position or Edit axes…. If the ECU table is right, set the grid's breakpoints to match it in Edit axes (type or paste them), then paste again.",
                        "Turned (X and Y swapped) — e.g. 26 rows × 25 columns into a 25 × 26 map: FTT turns it back.",
                        "Upside down or reversed compared with what's in the map now (no labels to go by): FTT notices when the table matches the current map far better flipped, and offers to flip it. Choose Paste as copied if the map held something unrelated.",
                        "A different size: FTT says both sizes and offers Paste what fits (from the selected or top-left cell) or Edit axes…. A smaller block pasted into a selection that it fits pastes straight in, as before.",
                        "Paste like this uses FTT's fix; Paste as copied pastes the numbers exactly as they are on the clipboard. Undo (Ctrl+Z) puts the map back either way."),

                    ManualBlock.Head("Only bin rows where (a log filter for one grid)"),
                    ManualBlock.Para("Optional. A condition a log row must meet to count in this grid's log maps, on top of the workspace filters — e.g. [AN_BLEND] >= 50 on the Alpha-N grid and [AN_BLEND] < 50 on the speed-density grid. Blank lets every row through. Build it with the ƒx editor like any filter formula."),

                    ManualBlock.Head("Splitting a hybrid: how your ECU chooses its table"),
                    ManualBlock.Para("Nothing about the split is built in: each grid's Only bin rows where decides which log rows it's tuned from, so write whatever matches how your ECU picks between its Alpha-N and speed-density tables. The hybrid template starts with a blend % where 100 means all Alpha-N; change both grids' formulas if yours works differently."),
                    ManualBlock.Code(
                        "Blend %, 100 = all Alpha-N (the template):\n" +
                        "    Alpha-N grid:        [AN_BLEND] >= 50\n" +
                        "    Speed-density grid:  [AN_BLEND] < 50\n\n" +
                        "Blend inverted, 100 = all speed density:\n" +
                        "    Alpha-N grid:        [AN_BLEND] < 50\n" +
                        "    Speed-density grid:  [AN_BLEND] >= 50\n\n" +
                        "A 1/0 switch (1 = Alpha-N):\n" +
                        "    Alpha-N grid:        [AN_BLEND] == 1\n" +
                        "    Speed-density grid:  [AN_BLEND] == 0\n\n" +
                        "No blend channel — the ECU switches by throttle and RPM:\n" +
                        "    Alpha-N grid:        [TPS] > 20 || [RPM] > 6000\n" +
                        "    Speed-density grid:  [TPS] <= 20 && [RPM] <= 6000"),
                    ManualBlock.Bullets(
                        "AN_BLEND is an ordinary signal: Log Setup matches it to the log column your ECU records the blend in, whatever it's called.",
                        "No blend column in the log? Write the split straight into the two formulas (last example), or make a math channel that works the blend out (e.g. IIF([TPS] > 20, 100, 0)) and use it in both, so the rule lives in one place.",
                        "Keep the two formulas exact opposites: a row that meets neither is tuned on no grid, and one that meets both counts on both.",
                        "If a formula uses a signal the loaded log doesn't have, Diagnostics warns that no rows are binned into that grid."),

                    ManualBlock.Head("Example: an Alpha-N / speed-density hybrid"),
                    ManualBlock.Bullets(
                        "Grid0 (description \"Alpha-N\"): RPM × TPS sized like the ECU's Alpha-N tables, with Only bin rows where [AN_BLEND] >= 50 — Target AN, Actual AN (lambda), Difference AN, % Change AN and the edited AN fuel map live here.",
                        "Grid1 (description \"Speed density\"): RPM × MAP sized like the ECU's speed-density tables, with [AN_BLEND] < 50 — the SD chain lives here.",
                        "Each actual-lambda map only counts the log rows its grid's filter lets through, so each map is tuned from the data the ECU used it for."),

                    ManualBlock.Head("Add a grid and put maps on it"),
                    ManualBlock.Bullets(
                        "Workspace Designer → Grids & Axes → + New grid. The new grid gets the next number (Grid1, Grid2…) and starts as a copy of the grid shown; " +
                        "optionally give it a description, then Edit axes… to pick its X and Y signals and type or paste the breakpoints.",
                        "Only bin rows where — optional: log rows must meet this to count in this grid's log maps (on top of the workspace filters).",
                        "Maps tab → Grid column: pick each map's grid. A hand-entered or stored map takes its values along: read at the new grid's breakpoints when both grids use the same two signals, otherwise cell for cell.",
                        "Delete grid moves its maps back to Grid0, values and all."),

                    ManualBlock.Head("Formulas across grids"),
                    ManualBlock.Para("A map can read a map on another grid when both grids use the same two signals (either way round), even at different sizes and breakpoints: FTT reads the other map at this cell's RPM and TPS (or whatever the signals are) by interpolating between its cells. Where the other map has no value around that point (no log data there), the result is blank — it never borrows a neighbour. If the grids use different signals — an RPM × TPS map reading an RPM × MAP map — there's no way to look one up in the other, so FTT computes nothing for it and Check My Setup explains why."),

                    ManualBlock.Head("Viewing and editing"),
                    ManualBlock.Bullets(
                        "The map view and the 3D view always show a map on its own grid — picking a map on another grid switches the grid on screen.",
                        "Tools, paste, typing and Undo work on the map on screen. A map action writes its target map on the target's grid.",
                        "The Tune Report covers each grid that has a Base and an Edited map (report roles are per grid), plus all of them together. The snapshot for the AI carries every grid with its own axes and maps."),
                }},
            };
        }

        /// <summary>The standard signal list, grouped by category, for the manual.</summary>
        private static string[] StandardSignalList() =>
            FuelMapTuner.Services.SignalCatalog.Defaults
                .GroupBy(d => d.Category)
                .Select(g => g.Key + " — " + string.Join(", ", g.Select(d =>
                    $"[{d.Id}{(d.Numbered ? "_n" : "")}] {d.Name}" +
                    (string.IsNullOrEmpty(d.Unit) ? "" : $" ({(d.Unit == "F" || d.Unit == "C" ? "°" + d.Unit : d.Unit)})"))))
                .ToArray();
    }
}
