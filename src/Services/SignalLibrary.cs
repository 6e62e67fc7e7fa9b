using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

/// <summary>
/// The machine-local user signal registry: the built-in list
/// plus anything the tuner added (<c>signals.xml</c>), with
/// <c>signals.xml.bak</c> one save back. Best-effort I/O,
/// write-file-then-copy-to-bak-then-move, and an unreadable file is
/// backed up and replaced with a fresh library so first run still
/// works.
///
/// Merge (run on every load): the shipped list
/// (<see cref="SignalCatalog.Defaults"/>) adds missing entries by id,
/// resets shipped rows that drifted from their default, prunes built-in
/// rows it no longer knows, snaps units outside their quantity's set and
/// re-orders the shipped prefix. Rows the catalog does not know keep
/// their relative order.
/// </summary>
public static class SignalLibrary
{
    private static SignalLibraryFile? _current;

    /// <summary>Test/diagnostic override.</summary>
    public static string? PathOverride { get; set; }

    /// <summary>
    /// Non-empty when the last load found the file unreadable and started
    /// a fresh library (the surface shows this). Cleared on every load.
    /// </summary>
    public static string LoadNote { get; private set; } = "";

    /// <summary>
    /// Raised after every save and every reload, so views re-read the
    /// library.
    /// </summary>
    public static event Action? Changed;

    public static string FilePath
        => PathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TortarixTunerToolkit", "signals.xml");

    public static SignalLibraryFile Current => _current ??= Load();

    /// <summary>The one list — every consumer reads and writes this.</summary>
    public static List<SignalDefinition> Signals => Current.Signals;

    /// <summary>
    /// The named signal look-ups — shipped entries plus the tuner's own
    /// (which can replace a shipped pack / bring their own logger's).
    /// </summary>
    public static List<LogProfile> LogProfiles => Current.LogProfiles;

    public static void Reload()
    {
        // The next read of Current loads from disk again; unsaved in-memory edits are dropped.
        _current = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// A signal by id — normalised match first, then the <c>Base_N</c>
    /// instance spelling (N in 1..99) synthesised from a numbered base:
    /// <c>Inj_Duty_5</c> gives limits and axis-unit pairing exactly like
    /// any shipped row. This is what every id-keyed consumer
    /// (limits/ceilings/units) must use so instances are not inert.
    /// </summary>
    public static SignalDefinition? Find(string id)
        => Resolve(Signals, id);

    /// <summary>
    /// <see cref="Find"/> against an explicit list — catalog consumers
    /// that hold a snapshot resolve through the same spelling logic.
    /// </summary>
    public static SignalDefinition? Resolve(
        IReadOnlyList<SignalDefinition> list, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var key = ChannelKey.Normalize(id);
        var hit = list.FirstOrDefault(s => ChannelKey.Normalize(s.Id) == key);
        if (hit != null) return hit;
        // Only one or two trailing digits count as an instance number, so Inj_Duty_5 and
        // Inj_Duty_12 match but Inj_Duty_123 does not; a key that already matched a row exactly
        // never gets here.
        var m = InstancePattern.Match(key);   // \d{1,2}: _001 is no instance, _0/_00 fail n >= 1
        if (!m.Success) return null;
        var baseKey = m.Groups[1].Value;
        var n = int.Parse(m.Groups[2].Value);
        var baseSig = list.FirstOrDefault(
            s => s.Numbered && ChannelKey.Normalize(s.Id) == baseKey);
        // A zero suffix is rejected here because the regex accepts _0 and _00; only rows flagged
        // Numbered can produce instances.
        return baseSig != null && n >= 1 ? baseSig.MakeInstance(n) : null;
    }

    /// <summary>Read + merge + heal the defaults, once.</summary>
    private static SignalLibraryFile Load()
    {
        LoadNote = "";
        SignalLibraryFile? f = null;
        var path = FilePath;
        if (File.Exists(path))
        {
            try
            {
                using var fs = File.OpenRead(path);
                f = (SignalLibraryFile?)new XmlSerializer(
                        typeof(SignalLibraryFile))
                    .Deserialize(fs);
            }
            catch (Exception ex)
            {
                // Never out-of-the-box broken — keep the unreadable
                // file (a tuner's edits), start from defaults, say so.
                var backup = Path.Combine(Path.GetDirectoryName(path)!,
                    $"signals.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}.xml");
                // The unreadable file is moved aside before the fresh library is saved, so the
                // save cannot overwrite the tuner's edits; if the move fails the later save
                // replaces it.
                try { File.Move(path, backup, overwrite: true); }
                catch { /* best effort */ }
                LoadNote = $"Your signal library couldn't be read ({ex.Message}). "
                         + $"FTT started a fresh one from the built-in list; the old file was kept as {Path.GetFileName(backup)}"
                         + (File.Exists(path + ".bak") ? " (signals.xml.bak holds the previous good copy)." : ".");
            }
        }
        var firstRun = f is null;
        f ??= new SignalLibraryFile();
        // Persist when the library was started fresh or the merge
        // changed something.
        if (firstRun | MergeDefaults(f)) TrySave(f);
        return f;
    }

    /// <summary>
    /// The merge against the shipped list: built-in rows it no longer
    /// knows are pruned, missing shipped ids are added, a shipped row
    /// that drifted from its default is reset to it (its unit and learned
    /// spellings stay), a unit outside its quantity's set snaps to the
    /// shipped default, and the shipped prefix re-orders to the current
    /// order. Returns true when anything changed.
    /// </summary>
    public static bool MergeDefaults(SignalLibraryFile f)
    {
        bool changed = false;
        var shipped = SignalCatalog.Defaults;
        var shippedKeys = shipped.Select(d => ChannelKey.Normalize(d.Id)).ToHashSet();
        // An older build's built-in rows the shipped list no longer
        // knows are pruned; the tuner's own rows stay.
        changed |= f.Signals.RemoveAll(
            s => s.BuiltIn && !shippedKeys.Contains(ChannelKey.Normalize(s.Id))) > 0;
        foreach (var d in shipped)
        {
            var have = f.Signals.FirstOrDefault(
                s => ChannelKey.Normalize(s.Id) == ChannelKey.Normalize(d.Id));
            if (have is null)
            {
                f.Signals.Add(d.Clone());
                changed = true;
                continue;
            }
            // Any difference in a shipped field, or a missing BuiltIn flag, counts as drift; Unit
            // and LearnedAliases are left out so the tuner's choices survive the reset.
            if (have.Id != d.Id || have.Name != d.Name
                || have.Description != d.Description || have.Category != d.Category
                || have.Quantity != d.Quantity || have.TypicalMin != d.TypicalMin
                || have.TypicalMax != d.TypicalMax || have.Numbered != d.Numbered
                || !have.BuiltIn
                || !have.Aliases.SequenceEqual(d.Aliases))
            {
                have.Id = d.Id;
                have.Name = d.Name;
                have.Description = d.Description;
                have.Category = d.Category;
                have.Quantity = d.Quantity;
                have.TypicalMin = d.TypicalMin;
                have.TypicalMax = d.TypicalMax;
                have.Numbered = d.Numbered;
                have.BuiltIn = true;
                have.Aliases = d.Aliases.ToList();
                changed = true;
            }
            // A stored unit from another quantity's set is never the
            // right pairing — snap it to the shipped default.
            var units = UnitConversion.UnitsOf(have.Quantity);
            // An empty unit set means the quantity has no known units, so any stored unit is kept.
            if (units.Count > 0
                && !units.Contains(UnitConversion.Canonical(have.Unit)))
            {
                have.Unit = d.Unit;
                changed = true;
            }
        }
        // Re-order the shipped prefix only: unknown ids keep their
        // relative position after the shipped rows.
        var order = shipped.Select((d, i) => (Key: ChannelKey.Normalize(d.Id), Index: i))
                           .ToDictionary(x => x.Key, x => x.Index);
        var reordered = f.Signals
            .Select((s, i) => (Signal: s, Index: i))
            .OrderBy(x => order.TryGetValue(ChannelKey.Normalize(x.Signal.Id),
                                            out var o) ? o : shipped.Count + x.Index)
            .Select(x => x.Signal)
            .ToList();
        // Compares references in order, so a list that was already in place does not count as a
        // change.
        if (!reordered.SequenceEqual(f.Signals))
        {
            f.Signals = reordered;
            changed = true;
        }
        return changed;
    }

    /// <summary>True when the file was written (or at least moved into place).</summary>
    public static bool Save()
    {
        var ok = TrySave(Current);
        // Changed fires even when the write failed, so views re-read the in-memory list either
        // way.
        Changed?.Invoke();
        return ok;
    }

    private static bool TrySave(SignalLibraryFile file)
    {
        try
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // Writing to .tmp first means a failed serialise leaves the live file untouched.
            using (var fs = File.Create(tmp))
                new XmlSerializer(typeof(SignalLibraryFile)).Serialize(fs, file);
            // One save back: the previous registry.
            if (File.Exists(path))
                File.Copy(path, path + ".bak", overwrite: true);
            // If the move fails after the copy, .bak and the live file hold the same content.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replace an existing entry with the same id, else add. The entry
    /// is stored as a bare root definition (<c>Instance</c> forced 0,
    /// <c>BaseId</c> cleared): a resolved instance
    /// from the editor must not silently flatten in the library.
    /// </summary>
    public static void AddOrReplace(SignalDefinition signal)
    {
        var key = ChannelKey.Normalize(signal.Id);
        var i = Signals.FindIndex(s => ChannelKey.Normalize(s.Id) == key);
        // A clone, so later edits to the caller's object do not reach the library.
        var home = signal.Clone();
        home.BaseId = "";
        home.Instance = 0;
        if (i >= 0)
            Signals[i] = home;
        else
            Signals.Add(home);
    }

    /// <summary>
    /// A tuner fixed a unit on the grid: it becomes that signal's
    /// default.
    /// </summary>
    public static void SetDefaultUnit(string signalId, string unit)
    {
        var s = Find(signalId);
        // Find may return a synthesised instance, so the unit goes on the root row named by its
        // BaseId, never on the transient instance.
        var def = s is null ? null : Signals.FirstOrDefault(
            x => ChannelKey.Normalize(x.Id) == ChannelKey.Normalize(s.BaseId));
        if (def != null) def.Unit = unit ?? "";
    }

    /// <summary>
    /// "That column IS that signal": learn the spelling under the exact
    /// signal INSTANCE, into that instance's row —
    /// a numbered column bound to Base_5 must not leak the bare
    /// normalised spelling onto Base_2. Exact-instance entries
    /// (<c>spec@N</c>) beat bare spellings, so Base_2's own column is
    /// never captured by a Base_5 binding. The spelling is removed from
    /// every OTHER row first: learned spellings must stay unambiguous
    /// library-wide. Returns true when the library changed.
    /// </summary>
    public static bool LearnSpelling(string signalId, string column)
    {
        var norm = SignalMatcher.NormalizeName(column);
        var sig = Find(signalId);
        if (norm.Length == 0 || sig == null) return false;
        var s = Signals.FirstOrDefault(
            x => ChannelKey.Normalize(x.Id) == ChannelKey.Normalize(sig.BaseId));
        if (s is null) return false;
        // For example, binding a column to Inj_Duty_5 stores "spelling@5" on the Inj_Duty row.
        var entry = sig.Instance > 0 ? $"{norm}@{sig.Instance}" : norm;

        bool changed = false;
        foreach (var other in Signals)
        {
            if (ReferenceEquals(other, s)) continue;
            // Removal compares only the spelling part, so an @N-qualified entry elsewhere is
            // removed too.
            changed |= other.LearnedAliases.RemoveAll(a => SpellingOf(a) == norm) > 0;
        }
        var rowDeclares = s.Aliases.Concat(s.LearnedAliases).Any(
            a => string.Equals(a, entry, StringComparison.OrdinalIgnoreCase)
                 || (sig.Instance == 0 && SignalMatcher.NormalizeName(a) == norm));
        if (!rowDeclares)
        {
            // Drops an older entry for the same spelling, such as a different @N, so one row holds
            // at most one entry per spelling.
            s.LearnedAliases.RemoveAll(a => SpellingOf(a) == norm);
            s.LearnedAliases.Add(entry);
            changed = true;
        }
        return changed;
    }

    /// <summary>Spelling part of a (possibly @instance-qualified) alias.</summary>
    private static string SpellingOf(string alias)
    {
        var at = alias.LastIndexOf('@');
        // at > 0 keeps a leading '@' as part of the spelling rather than an empty spelling.
        return SignalMatcher.NormalizeName(at > 0 ? alias[..at] : alias);
    }

    public static void ExportTo(string path)
    {
        using var fs = File.Create(path);
        new XmlSerializer(typeof(SignalLibraryFile)).Serialize(fs, Current);
    }

    /// <summary>
    /// Merge another machine's exported library: new user ids are added;
    /// existing ids keep THIS machine's definition and donate their
    /// learned spellings; log types replace by name. Returns a one-line
    /// summary. Throws on an unreadable file — the caller shows it.
    /// </summary>
    public static string ImportFrom(string path)
    {
        SignalLibraryFile f;
        using (var fs = File.OpenRead(path))
            f = (SignalLibraryFile?)new XmlSerializer(typeof(SignalLibraryFile))
                    .Deserialize(fs)
                ?? throw new InvalidDataException("Empty signal library.");
        int added = 0;
        int aliasesAdded = 0;
        foreach (var s in f.Signals)
        {
            // A shared signal whose id resolves here, including through an instance spelling,
            // never replaces this machine's definition; an unknown built-in row only donates
            // spellings.
            if (Find(s.Id) is null && !s.BuiltIn)
            {
                AddOrReplace(s);          // new user signal, no built-in base
                added++;
                continue;
            }
            // Known id (built-in base or shared signal): donate the spellings.
            foreach (var a in s.LearnedAliases)
            {
                var at = a.LastIndexOf('@');
                string targetId;
                if (at > 0
                    && int.TryParse(a[(at + 1)..], out var n))
                    targetId = $"{s.Id}_{n}";   // an instance's spelling → that instance
                else
                    targetId = s.Id;
                // If the target id does not resolve, LearnSpelling returns false and the spelling
                // is quietly dropped.
                if (LearnSpelling(targetId, at > 0 ? a[..at] : a))
                    aliasesAdded++;
            }
        }
        // Log profiles (shipped + tuner-added entries) ride along:
        // replace by name (a tuner's export wins over this machine's
        // version), append the rest.
        int profilesAdded = 0;
        foreach (var p in f.LogProfiles)
        {
            LogProfiles.RemoveAll(x => string.Equals(x.Name, p.Name,
                StringComparison.OrdinalIgnoreCase));
            // Every incoming profile counts, including ones that replaced an existing entry of the
            // same name.
            LogProfiles.Add(p);
            profilesAdded++;
        }
        // Save also raises Changed, so views pick up the imported rows.
        Save();
        return $"Imported {added} signal{(added == 1 ? "" : "s")}, "
             + $"{aliasesAdded} learned spelling{(aliasesAdded == 1 ? "" : "s")} "
             + $"and {profilesAdded} log type{(profilesAdded == 1 ? "" : "s")}.";
    }

    private static readonly Regex InstancePattern = new(
        @"^(.+)_(\d{1,2})$",
        RegexOptions.CultureInvariant);
}
