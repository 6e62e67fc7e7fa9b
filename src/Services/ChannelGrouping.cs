using System;
using System.Collections.Generic;
using System.Linq;

namespace FuelMapTuner.Services;

/// <summary>
/// Classifies a datalog channel into an auto category. Pure (no UI).
/// </summary>
public static class ChannelGrouping
{
    // Keyword families. Short all-alphanumeric keywords (e.g. "ve", "pw") match
    // whole tokens only so they don't grab "vent"; longer keywords match
    // as substrings (catches "pulsewidth"-style joined names).
    private static readonly (string Id, string Label, string[] Keys)[] Categories = new[]
    {
        ("lambda", "λ / O2",        new[] { "lambda", "afr", "o2", "wideband", "wbo2", "ego", "air fuel", "air/fuel" }),
        ("temp",   "temp",          new[] { "temp", "clt", "iat", "cht", "egt", "coolant", "water", "degc", "degf" }),
        ("press",  "press",         new[] { "press", "psi", "kpa", "bar", "mbar", "boost", "map", "baro", "manifold", "vacuum" }),
        ("injpw",  "inj/dwell",     new[] { "inj", "injector", "pulse", "pw", "pulsewidth", "dwell", "open time" }),
        ("dutycyc","duty %",        new[] { "duty", "dc" }),
        ("rpm",    "rpm",           new[] { "rpm", "engine speed", "revs", "revlimit" }),
        ("throttle","throttle %",   new[] { "tps", "throttle", "pedal", "app" }),
        ("timing", "timing deg",    new[] { "advance", "timing", "ign", "spark", "btdc", "ignition" }),
        ("volt",   "volts",         new[] { "volt", "vbat", "battery" }),
        ("speed",  "speed",         new[] { "speed", "mph", "kph", "kmh", "wheel" }),
        ("load",   "load %",        new[] { "load", "ve", "volumetric" }),
        ("percent","%",             new[] { "percent", "correction", "trim", "enrich" }),
    };

    private static bool Matches(string nameLower, HashSet<string> tokens, string keyword)
    {
        // "ve", "pw" and "map" are short keys and match only whole tokens; "temp" is four
        // characters but "air fuel" contains a space, so that one matches as a substring.
        bool shortKey = keyword.Length <= 4 && keyword.All(char.IsLetterOrDigit);
        return shortKey ? tokens.Contains(keyword) : nameLower.Contains(keyword);
    }

    /// <summary>Category id + label for a channel display name; ("misc","") when unmatched.</summary>
    public static (string Id, string Label) Classify(string? displayName)
    {
        var lower = (displayName ?? "").ToLowerInvariant();
        var tokens = new HashSet<string>(
            lower.Split(new[] { ' ', '_', '-', '/', '(', ')', '.', ',', ':', '\t' }, StringSplitOptions.RemoveEmptyEntries));

        // The first match wins, in table order. "map boost" falls under press, and an "o2 temp"
        // channel falls under lambda, never temp.
        foreach (var (id, label, keys) in Categories)
            foreach (var k in keys)
                if (Matches(lower, tokens, k))
                    return ("cat:" + id, label);

        // An unmatched channel gets "misc", which has no "cat:" prefix, unlike the matched ids.
        return ("misc", "");
    }

    /// <summary>Display label for a category id; "" when unknown.</summary>
    public static string LabelForCategory(string categoryId)
    {
        // This compares the bare id, so a "cat:"-prefixed id from Classify finds no label here.
        foreach (var (id, label, _) in Categories)
            if (id == categoryId) return label;
        return "";
    }
}
