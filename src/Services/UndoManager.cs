using System.ComponentModel;

namespace FuelMapTuner.Services;

/// <summary>Workspace-wide undo/redo (bounded stacks).
///
/// Protocol: a mutating operation pushes an Entry holding an undo action and a redo action
/// for whatever slice of state it changed. Multi-step operations that must read as one user
/// action use a GROUP: pushes are captured where they happen, and Undo/Redo apply the
/// captured entries in reverse/forward order. Pushes are ignored while an undo/redo is
/// being applied.</summary>
public sealed class UndoManager : INotifyPropertyChanged
{
    public sealed class Entry
    {
        public required string Label { get; init; }
        public required Action Undo { get; init; }
        public required Action Redo { get; init; }
    }

    /// <summary>
    /// Undo count plus redo count never exceeds this: Push trims undo and clears redo, and
    /// Undo/Redo only move entries between the two.
    /// </summary>
    private readonly int _capacity;
    private readonly List<Entry> _undo = new();
    private readonly List<Entry> _redo = new();
    private List<Entry>? _group;
    private string? _groupLabel;
    private int _groupDepth;

    /// <summary>
    /// Capacity is forced to at least 1, so a zero or negative argument still keeps one step.
    /// </summary>
    public UndoManager(int capacity = 20) { _capacity = Math.Max(1, capacity); }

    public bool IsApplying { get; private set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Drop both stacks (new workspace / new log) — undo must not reach into a
    /// different file's data.</summary>
    public void Clear()
    {
        _undo.Clear(); _redo.Clear(); _group = null; _groupLabel = null; _groupDepth = 0;
        RaiseChanged();
    }

    /// <summary>Record a completed change. Calls are ignored while applying an undo/redo.
    /// Inside a group the entry is captured for the group's combined entry instead of
    /// becoming its own step.</summary>
    public void Push(string label, Action undo, Action redo)
    {
        // Undo/redo actions that call mutators which Push would otherwise record themselves and
        // wipe the redo stack.
        if (IsApplying) return;
        var entry = new Entry { Label = label, Undo = undo, Redo = redo };
        // Captured entries do not trim, clear redo or raise change events until the outermost
        // group ends.
        if (_group != null) { _group.Add(entry); return; }
        _undo.Add(entry);
        while (_undo.Count > _capacity) _undo.RemoveAt(0);
        // A new change makes the redo history unreachable.
        _redo.Clear();
        RaiseChanged();
    }

    /// <summary>Group everything pushed between this call and the returned scope's Dispose
    /// into ONE undo entry. Nestable: only the outermost scope creates the combined entry,
    /// labelled by the first label it is given (later labels from nested scopes don't
    /// overwrite). Undo replays the captured entries in reverse order; redo replays them
    /// forward, exactly like separate steps. A scope whose body pushes nothing produces
    /// no entry.</summary>
    public IDisposable BeginGroup(string label)
    {
        _groupDepth++;
        // Nested scopes share the outer list, so their pushes join one entry.
        _group ??= new List<Entry>();
        _groupLabel ??= label;
        return new GroupScope(this);
    }

    private void EndGroup()
    {
        // Inner scopes only decrement the depth; the combined entry is built once the count
        // reaches zero.
        if (--_groupDepth > 0) return;
        var items = _group;
        var label = _groupLabel;
        // Cleared before Push, otherwise Push would capture the combined entry into the group it
        // closes.
        _group = null; _groupLabel = null;
        if (items == null || items.Count == 0) return;
        Push(label ?? $"{items.Count} changes",
             () => { for (int i = items.Count - 1; i >= 0; i--) items[i].Undo(); },
             () => { foreach (var e in items) e.Redo(); });
    }

    private sealed class GroupScope : IDisposable
    {
        private readonly UndoManager _m;
        private bool _done;
        public GroupScope(UndoManager m) { _m = m; }
        public void Dispose()
        {
            // Repeat Dispose calls must not decrement the shared depth again, or an enclosing
            // group would close early.
            if (_done) return;
            _done = true;
            _m.EndGroup();
        }
    }

    /// <summary>Undo the last <paramref name="steps"/> entries; returns a status message
    /// (which label(s) were reverted, plus whether more history exists).</summary>
    public string Undo(int steps = 1)
    {
        if (!CanUndo) return "Nothing to undo.";
        var applied = new List<string>();
        // The try/finally resets the flag even when an action throws; otherwise every later Push
        // would be ignored.
        IsApplying = true;
        try
        {
            for (int i = 0; i < steps && _undo.Count > 0; i++)
            {
                var e = _undo[^1];
                _undo.RemoveAt(_undo.Count - 1);
                e.Undo();
                _redo.Add(e);
                applied.Add(e.Label);
            }
        }
        finally { IsApplying = false; RaiseChanged(); }
        var msg = "Undid: " + string.Join("; ", applied);
        // Fewer steps than asked means the stack ran out, including entries trimmed by capacity.
        if (applied.Count < steps) msg += "  (history limit reached)";
        return msg;
    }

    public string Redo(int steps = 1)
    {
        if (!CanRedo) return "Nothing to redo.";
        var applied = new List<string>();
        IsApplying = true;
        try
        {
            for (int i = 0; i < steps && _redo.Count > 0; i++)
            {
                var e = _redo[^1];
                _redo.RemoveAt(_redo.Count - 1);
                e.Redo();
                _undo.Add(e);
                applied.Add(e.Label);
            }
        }
        finally { IsApplying = false; RaiseChanged(); }
        var msg = "Redid: " + string.Join("; ", applied);
        if (applied.Count < steps) msg += "  (nothing more to redo)";
        return msg;
    }

    /// <summary>Newest-first labels for the History dialog (bounded by capacity).</summary>
    public IReadOnlyList<string> UndoLabels
        => _undo.Select(e => e.Label).Reverse().ToList();

    /// <summary>
    /// The end of the redo list is the next step to redo, so it is listed first.
    /// </summary>
    public IReadOnlyList<string> RedoLabels
        => _redo.Select(e => e.Label).Reverse().ToList();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// All four are raised together because any stack change can affect every one of them.
    /// </summary>
    private void RaiseChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRedo)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UndoLabels)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RedoLabels)));
    }
}
