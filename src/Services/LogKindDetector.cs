using System;
using System.Collections.Generic;
using System.Linq;

namespace FuelMapTuner.Services
{
    /// <summary>
    /// Works out which ECU wrote a log from its column names alone, and what fuel model it
    /// shows.
    ///
    /// The wrong mapping does not fail loudly, it maps the *wrong columns* and builds a
    /// confidently wrong map — so the format is detected from the log itself.
    ///
    /// Fuel model
    /// ----------
    /// Reported from the matched signals: an Alpha-N / speed density blend, VE, or mass air.
    /// </summary>
    public static class LogKindDetector
    {
        // Listed as a table so the distinguishing channels per ECU are easy to add to.
        // Used here only to **detect** a log's format so it can be mapped.
        private static readonly (string Kind, string[] Markers)[] Kinds =
        {
            ("FuelTech Vision (FT470/FT700)",
                new[] { "enginerpm", "highresenginerpm", "o2leftbank", "veclosedloopstft",
                        "lambdaerroro2sensorvstarget", "vcutime", "veefficiency" }),
            ("FuelTech FTManager (FT450/FT550/FT600)",
                new[] { "o2general", "o2closedloop", "o2correction", "primaryinjectiontime",
                        "dutycycleprimary", "rpmsyncvalid", "fuelflowprimary" }),
            ("MorDefy",
                new[] { "iap", "sap", "alphanfuel", "inlairtemp", "inletairtemp",
                        "injpricyl1", "ignadvcyl1", "fuelsystemvoltage" }),
            ("Performance Electronics PE3",
                new[] { "fuelopentime", "fueldutycycle", "measuredafr1", "lambdaafrstf1",
                        "lambdaafrltf", "accelcompensationfuel", "injectorovercurrent1",
                        "coilovercurrent1", "chargetimeclip" }),
        };

        /// <summary>
        /// Which ECU wrote this log, from its column names alone — "" when the columns do not
        /// say.
        ///
        /// Each ECU is recognised by channels it writes and the others do not. Two distinct
        /// channels are required: a single name two vendors happen to share is not evidence.
        /// </summary>
        public static string DetectKind(IEnumerable<string> headers)
        {
            // One pass, not one per supported ECU — this runs over every column of every import.
            var cols = new HashSet<string>(headers.Select(SignalMatcher.NormalizeName));
            // Ties go to the earliest entry in Kinds, since OrderByDescending keeps the original
            // order among equal counts.
            var best = Kinds
                .Select(k => (k.Kind, Hits: k.Markers.Count(cols.Contains)))
                .OrderByDescending(x => x.Hits).First();
            // Below two hits the log is not claimed by anyone, e.g. a log that only has "iap"
            // scores 1 for MorDefy and returns "".
            return best.Hits < 2 ? "" : best.Kind;
        }

        /// <summary>
        /// Checked in priority order: a blend match wins over VE, and VE wins over MAF, when
        /// several are present. Returns "" when none match.
        /// </summary>
        public static string DetectFuelModel(IEnumerable<string> matchedSignalIds)
        {
            // Ignoring case means signal ids match no matter how the matcher capitalised them.
            var matched = new HashSet<string>(matchedSignalIds, StringComparer.OrdinalIgnoreCase);
            if (matched.Contains("AN_BLEND")) return "Alpha-N / speed density blend";
            if (matched.Contains("VE")) return "VE (volumetric efficiency)";
            if (matched.Contains("MAF")) return "Mass air";
            return "";
        }
    }
}
