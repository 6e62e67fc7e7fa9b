using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// XML-friendly serialized 2D grid of a map. Cell values are stored as culture-invariant
    /// strings so XmlSerializer can handle a null entry (empty / unfilled cell) — XML has no
    /// built-in null for primitives.
    /// </summary>
    public sealed class NamedMapTable
    {
        public string MapId { get; set; } = "";
        public MapTable Table { get; set; } = new();
    }

    public sealed class MapTable
    {
        public int Width { get; set; }
        public int Height { get; set; }

        [XmlArray]
        public List<string> Rows { get; set; } = new();  // Each row is "v1,v2,v3,..." with empty string for null cells.

        /// <summary>
        /// Width and Height set the shape, not Rows. A missing row, a short row or text that fails
        /// to parse gives null cells, and surplus rows or values are ignored. E.g. Width 3, Height
        /// 2, Rows ["1,,2.5"] gives {1, null, 2.5} plus a row of nulls.
        /// </summary>
        public double?[,] ToArray()
        {
            var arr = new double?[Height, Width];
            for (var y = 0; y < Height; y++)
            {
                var parts = (y < Rows.Count ? Rows[y] : "").Split(',');
                for (var x = 0; x < Width; x++)
                {
                    // Invariant parsing keeps "." as the decimal point under any culture, because
                    // a comma is always the cell separator.
                    if (x < parts.Length && double.TryParse(parts[x], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        arr[y, x] = v;
                    else arr[y, x] = null;
                }
            }
            return arr;
        }

        public static MapTable FromArray(double?[,] a) => FromArray(a, null);

        /// <summary>Serializes a live grid back to the XML-friendly row form. With
        /// <paramref name="decimalPlaces"/> each value is rounded to that many decimals — storing
        /// a 16-digit binary double as its full repr bloats the config file while carrying no
        /// meaningful extra precision.</summary>
        public static MapTable FromArray(double?[,] a, int? decimalPlaces)
        {
            // Dimension 0 is rows (Height) and dimension 1 is columns (Width), matching ToArray.
            var h = a.GetLength(0); var w = a.GetLength(1);
            var t = new MapTable { Width = w, Height = h };
            // A negative place count is treated as 0, and null keeps full precision.
            var places = decimalPlaces.HasValue ? Math.Max(0, decimalPlaces.Value) : (int?)null;
            for (var y = 0; y < h; y++)
            {
                var row = new string[w];
                for (var x = 0; x < w; x++)
                {
                    var v = a[y, x];
                    if (!v.HasValue) { row[x] = ""; continue; }

                    // For example, at 2 places 14.2349 gives "14.23", 0.125 gives "0.13" and 14.2
                    // gives "14.20". On .NET 8, "G" writes the shortest text that parses back to
                    // the same double.
                    row[x] = places.HasValue
                        ? Math.Round(v.Value, places.Value, MidpointRounding.AwayFromZero)
                            .ToString("F" + places.Value, CultureInfo.InvariantCulture)
                        : v.Value.ToString("G", CultureInfo.InvariantCulture);
                }
                t.Rows.Add(string.Join(",", row));
            }
            return t;
        }
    }
}
