using System;
using System.Collections.Generic;
using System.Linq;

namespace FuelMapTuner.Models
{
    public enum ChannelDataType { Numeric, Enumeration, Boolean }

    /// <summary>
    /// This holds one log column's metadata: its header, whether its values are numbers or named
    /// states, and its unit.
    /// </summary>
    public sealed class ChannelMeta
    {
        public string Header { get; init; } = "";
        public ChannelDataType DataType { get; set; } = ChannelDataType.Numeric;
        public List<string> Labels { get; } = new();        // enumeration state names, in order
        /// <summary>State name → numeric code, read from the <c>ValueMap=</c> block (e.g.
        /// "Closed-Loop=1, OFF=0"). Lookups ignore case.</summary>
        public Dictionary<string, double> ValueMap { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool IsNumeric => DataType == ChannelDataType.Numeric;
        public string Unit { get; set; } = "";              // from the csv/ini "Units" row
    }

    /// <summary>
    /// Report of how a CSV's <i>format</i> deviates from the logger's standard layout.
    /// </summary>
    public sealed class CsvFormatInfo
    {
        /// <summary>
        /// The defaults describe the standard layout, with comma delimiters, point decimals, no
        /// units row and zero counts. Each deviation found in a file is recorded here.
        /// </summary>
        public char Delimiter { get; set; } = ',';
        public bool DecimalComma { get; set; }
        public bool HasUnitsRow { get; set; }
        /// <summary>Data lines whose parsed count differs from the header.</summary>
        public int RaggedRows { get; set; }
        /// <summary>Blank / placeholder cells across the whole file (e.g. GMDash "NO DATA").</summary>
        public int NoDataValues { get; set; }
        /// <summary>Vendor trailer junk dropped from the tail (e.g. MoTeC i2's "End Of Log" line).</summary>
        public int TrailerLines { get; set; }
        /// <summary>Duplicate header names that were de-duplicated on load.</summary>
        public List<string> RenamedDuplicates { get; } = new();
    }

}
