using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FuelMapTuner.Services;

/// <summary>
/// Reflection-based snapshots of an object's owned properties (simple types
/// only). Used where a dialog mutates a live config in place and OK must be
/// able to decline — restore the snapshot then.
/// </summary>
public static class StateSnapshot
{
    /// <summary>All public read/write simple-typed properties, cached per type.</summary>
    private static PropertyInfo[] Props(Type t)
    {
        // The cache is a plain Dictionary with no locking, so it assumes single-threaded use.
        if (_cache.TryGetValue(t, out var cached)) return cached;
        var p = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .ToArray();
        _cache[t] = p;
        return p;
    }
    private static bool IsSimple(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t == typeof(string) || t == typeof(bool) || t == typeof(double)
            || t == typeof(int) || t == typeof(float) || t == typeof(long) || t.IsEnum;
    }

    public static Dictionary<string, object?> Capture(object o)
    {
        var d = new Dictionary<string, object?>();
        // Values are stored by reference; only simple types are captured, so strings and value
        // types cannot be changed later through the snapshot.
        foreach (var p in Props(o.GetType())) d[p.Name] = p.GetValue(o);
        return d;
    }

    public static void Restore(object o, Dictionary<string, object?> snap)
    {
        var props = Props(o.GetType()).ToDictionary(p => p.Name);
        foreach (var kv in snap)
            if (props.TryGetValue(kv.Key, out var p) && !Equals(p.GetValue(o), kv.Value))
                p.SetValue(o, kv.Value);
    }

    /// <summary>Properties whose value differs between the snapshots — used
    /// after an upstream-signal migration remaps references.</summary>
    public static List<string> ChangedNames(
        Dictionary<string, object?> before, Dictionary<string, object?> after)
        => after.Where(kv => !before.TryGetValue(kv.Key, out var b) || !Equals(b, kv.Value))
                .Select(kv => kv.Key).ToList();

    /// <summary>Whether this object owns a (simple, read/write) property by
    /// this name — how the migration dialog patches a caller's back-ref
    /// property generically.</summary>
    public static bool Tracks(object o, string prop)
        => Props(o.GetType()).Any(p => p.Name == prop);

    /// <summary>
    /// An unknown or non-simple property name gives null here and is a silent no-op in Set, so it
    /// never throws.
    /// </summary>
    public static object? Get(object o, string prop)
        => Props(o.GetType()).FirstOrDefault(p => p.Name == prop)?.GetValue(o);

    public static void Set(object o, string prop, object? value)
        => Props(o.GetType()).FirstOrDefault(p => p.Name == prop)?.SetValue(o, value);

    private static readonly Dictionary<Type, PropertyInfo[]> _cache = new();
}
