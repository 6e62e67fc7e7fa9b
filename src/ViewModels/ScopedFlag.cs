namespace FuelMapTuner.ViewModels;

/// <summary>A re-entrant flag: <see cref="IsActive"/> while any scope from <see cref="Enter"/> is open.</summary>
public sealed class ScopedFlag
{
    private int _depth;

    public bool IsActive => _depth > 0;

    public IDisposable Enter()
    {
        _depth++;
        return new Scope(this);
    }

    private sealed class Scope : IDisposable
    {
        private ScopedFlag? _owner;
        public Scope(ScopedFlag owner) => _owner = owner;
        public void Dispose()
        {
            if (_owner == null) return;
            _owner._depth--;
            _owner = null;
        }
    }
}
