using System.IO;

namespace FuelMapTuner.Models;

/// <summary>
/// Loads an ECU logger export into named numeric channels. Delimiter, decimal separator and
/// sentinel conventions are detected rather than assumed, because log exporters disagree on all
/// three and mis-parsing them produces plausible-looking but wrong correction maps.
/// </summary>
public sealed class CsvLog
{
    /// <summary>Values at or beyond this magnitude are treated as sensor error flags, not data.</summary>
    private const double SentinelMagnitude = 1e30;

    /// <summary>Column headers in original file order.</summary>
    private readonly List<string> _headers = new();

    /// <summary>Original file order.</summary>
    public IReadOnlyList<string> Headers => _headers;

    public CsvFormatInfo Format { get; private set; } = new();
    private bool _formatSet;

    /// <summary>
    /// Parsed rows, keyed by channel name. A value is null where the cell was empty, unreadable,
    /// a no-data marker, or beyond the sentinel magnitude.
    /// </summary>
    public List<Dictionary<string, double?>> Rows { get; } = new();

    /// <summary>Per-channel classification, keyed by header.</summary>
    public Dictionary<string, ChannelMeta> Channels { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Units read from a units row, by column index, until the channels exist.</summary>
    private readonly Dictionary<int, string> _pendingUnits = new();

    /// <summary>
    /// Loads a log file, sniffing its format and keeping every channel. Reports loading
    /// progress in 0..1. A BOM, leading blank lines and blank lines between data blocks
    /// are skipped rather than ending the parse early.
    /// </summary>
    public static CsvLog Load(string path, Action<double>? progress = null)
    {
        var log = new CsvLog();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        using var reader = new StreamReader(fs);
        double size = Math.Max(1, fs.Length);

        // The header is the first non-blank line, so export padding never masquerades as data.
        string? headerLine;
        do { headerLine = reader.ReadLine(); } while (headerLine != null && string.IsNullOrWhiteSpace(headerLine));
        if (headerLine == null) throw new InvalidDataException("Empty CSV file.");
        var format = log.Format;
        format.Delimiter = DetectDelimiter(headerLine);

        // Exporters disagree about duplicate channel names — some rename, some keep them, some drop
        // the row. We rename, so that every channel stays addressable.
        var header = SplitLine(headerLine, format.Delimiter).Select(h => h.Trim()).ToList();
        log._headers.AddRange(MakeUnique(header, format.RenamedDuplicates));
        int cols = log._headers.Count;

        // The first binary-looking line after the data starts a trailer: it and every line below
        // it are counted, not parsed.
        var stored = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // The binary check is applied only once at least one data line is stored, so debris
            // directly under the header is still read as data rather than ending the parse.
            if (stored.Count > 0 && LooksBinary(line))
            {
                // The binary line itself counts as the first trailer line, and every remaining
                // line adds one more, whatever it contains.
                format.TrailerLines = 1;
                while (reader.ReadLine() != null) format.TrailerLines++;
                break;
            }
            // Blank lines are skipped without being stored, so a gap between data blocks never
            // becomes an all-null row.
            if (string.IsNullOrWhiteSpace(line)) continue;
            stored.Add(line);
            // Progress is reported every 4096 stored lines, scaled by byte position into the first
            // 30% of the bar.
            if (progress != null && (stored.Count & 0xFFF) == 0)
                progress(0.30 * fs.Position / size);
        }
        progress?.Invoke(0.30);

        var raw = new RawRows(stored, format.Delimiter);
        // Releasing the list reference drops this method's hold on the line list; RawRows keeps
        // its own array copy, so the list can be collected while the columns are decoded.
        stored = null!;
        // Counted before the units row is detected, so a ragged units row is included here and
        // taken back out below when it is skipped.
        format.RaggedRows = raw.CountRagged(cols);
        progress?.Invoke(0.45);

        // A ';' delimiter with a comma decimal is unambiguous; a bare ',' decimal is ambiguous with
        // the field separator, so it is only considered for ';'-delimited files.
        format.DecimalComma = format.Delimiter == ';' && LooksDecimalComma(raw);

        // Round-trippers (Excel, OLV) emit a second row of unit strings under the header.
        // Skipping it keeps units from being counted as junk rows; stashing the values
        // keeps them as each channel's Unit without anyone hard-coding a unit list.
        if (raw.Count >= 2 && IsUnitsRow(raw.Fields(0), raw.Fields(1), format.DecimalComma))
        {
            format.HasUnitsRow = true;
            var unitCells = raw.Fields(0);
            // The units row was counted as ragged when its field count differs from the header's,
            // so the count is reduced once it stops being data.
            if (unitCells.Length != cols) format.RaggedRows--;
            // Start must move past the units row before columns are read, or every unit string
            // would reach ReadColumn and turn a numeric channel into a categorical one.
            raw.Start = 1;
            for (int c = 0; c < cols; c++)
                log._pendingUnits[c] = c < unitCells.Length ? unitCells[c].Trim() : "";
        }

        // Channel columns are independent, so they are classified and decoded a column at a time
        // across the cores. Each job writes only its own slot, and channels are inserted into the
        // dictionaries afterwards: the job runs in parallel, the dictionaries do not.
        var meta = new ChannelMeta[cols];
        var values = new double[cols][];
        bool decimalComma = format.DecimalComma;
        int noData = 0, colsDone = 0;
        Parallel.For(0, cols, c =>
        {
            var (m, col, nd) = ReadColumn(log._headers[c], raw, c, decimalComma);
            meta[c] = m;
            values[c] = col;
            Interlocked.Add(ref noData, nd);
            if (progress != null) progress(0.45 + 0.35 * Interlocked.Increment(ref colsDone) / cols);
        });
        for (int c = 0; c < cols; c++)
        {
            // The units row sits above the data, so classification never sees it.
            if (log._pendingUnits.TryGetValue(c, out var unit)) meta[c].Unit = unit;
            log.Channels[log._headers[c]] = meta[c];
        }
        format.NoDataValues += noData;
        progress?.Invoke(0.80);

        // Row dictionaries are independent too, and dominate load time on long logs.
        string[] names = log._headers.ToArray();
        var rows = new Dictionary<string, double?>[raw.Count];
        int done = 0;
        Parallel.For(0, raw.Count, i =>
        {
            var row = new Dictionary<string, double?>(cols, StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < cols; c++)
            {
                // NaN is the column arrays' marker for a missing cell, and it becomes null here,
                // so a real NaN can never appear in a row.
                double v = values[c][i];
                row[names[c]] = double.IsNaN(v) ? null : v;
            }
            rows[i] = row;
            // Only every 4096th row reports progress, which keeps the delegate off the hot path.
            // `done` is read again after the increment, so the reported value may lag slightly; it
            // stays within 0.80..1.0.
            if (progress != null && (Interlocked.Increment(ref done) & 0xFFF) == 0)
                progress(0.80 + 0.20 * done / raw.Count);
        });
        log.Rows.AddRange(rows);
        progress?.Invoke(1.0);
        return log;
    }

    /// <summary>
    /// True when a line could not be part of any export a tuner is likely to load — embedded
    /// C0 control characters or NULs. Below 0x20 the only accepted character is TAB;
    /// anything else is debris, not data.
    /// </summary>
    private static bool LooksBinary(string line)
    {
        foreach (char ch in line)
            if (ch < ' ' && ch != '\t' || ch == '\uFFFD') // also a sign the stream decoded wrong
                return true;
        return false;
    }

    /// <summary>
    /// Frequency of common separators in the header line. Excel-saved UTF-8 CSV uses ',';
    /// some EU locales use ';' with ',' as decimal mark; some Innovate/Megasquirt
    /// dumps emit tab. Separators inside quotes are not counted.
    /// </summary>
    private static char DetectDelimiter(string headerLine)
    {
        int comma = 0, semi = 0, tab = 0;
        bool inQuote = false;
        foreach (char ch in headerLine)
        {
            if (ch == '"') { inQuote = !inQuote; continue; }
            if (inQuote) continue;
            if (ch == ',') comma++;
            else if (ch == ';') semi++;
            else if (ch == '\t') tab++;
        }
        // Tab wins only when it strictly outnumbers both others. On a tie, ';' beats ',' only with
        // a strict majority, and ',' is the fallback, including for a single-column header.
        if (tab > comma && tab > semi) return '\t';
        if (semi > comma) return ';';
        return ',';
    }

    /// <summary>Split on the configured field separator, leaving double-quoted runs untouched.</summary>
    internal static string[] SplitLine(string line, char delimiter)
    {
        // string.Split does no quote handling, so this path is only taken when the line contains
        // no quote at all.
        if (line.IndexOf('"') < 0) return line.Split(delimiter);   // common path, no copy

        // MegaSquirt writes headers like "Fuel Trim Offset #1","A/F STAB DATA"
        // Anything inside the quotes — including the field separator — is content, not structure.
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (quoted)
            {
                if (ch != '"') { current.Append(ch); continue; }
                // A doubled quote inside a quoted run is an escaped literal quote, as in RFC 4180.
                if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == delimiter) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        fields.Add(current.ToString());
        return fields.ToArray();
    }

    /// <summary>Rename repeats as "Name #2" so every column stays addressable by a UI that keys channels by name.</summary>
    private static List<string> MakeUnique(List<string> headers, List<string> renamed)
    {
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>(headers.Count);
        foreach (var h in headers)
        {
            if (!seen.TryGetValue(h, out int n)) { seen[h] = 1; result.Add(h); continue; }
            string name;
            // The loop skips any candidate already taken, including one that appears literally in
            // the file. For example, "RPM","RPM #2","RPM" yields "RPM","RPM #2","RPM #3".
            do { n++; name = $"{h} #{n}"; } while (seen.ContainsKey(name));
            // The per-name counter is saved so a later repeat continues from the last suffix used
            // instead of probing from #2 again.
            seen[h] = n;
            seen[name] = 1;
            result.Add(name);
            renamed.Add(name);
        }
        return result;
    }

    /// <summary>Whether numeric fields follow the de-DE/fr-FR "1.234,56" convention rather than the en-US "1,234.56".</summary>
    private static bool LooksDecimalComma(RawRows raw)
    {
        int decimalComma = 0, decimalPoint = 0;
        for (int i = 0, n = Math.Min(50, raw.Count); i < n; i++)
            foreach (var f in raw.Fields(i))
            {
                var t = f.Trim();
                // Tokens shorter than three characters, such as "0" or "1,", are too short to
                // separate the two conventions, so they are not counted.
                if (t.Length < 3) continue;
                // The comma test runs first. "1.234" has no comma, so it falls to the point test
                // and counts toward the invariant convention.
                if (t.Contains(',') && double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out _)) decimalComma++;
                else if (t.Contains('.') && double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _)) decimalPoint++;
            }
        // A tie, including a sample with no decisive tokens, leaves the invariant point convention
        // in force.
        return decimalComma > decimalPoint;
    }

    /// <summary>Round-trippers (Excel, OpenOffice) emit a row of unit strings under the header ("rpm, kPa, °C, bar").</summary>
    private static bool IsUnitsRow(string[] first, string[] second, bool decimalComma)
    {
        int n = Math.Min(first.Length, second.Length);
        if (n == 0) return false;
        int words = 0, numbers = 0;
        for (int i = 0; i < n; i++)
        {
            var a = first[i].Trim();
            var b = second[i].Trim();
            // A header cell only counts as a word when it is not a number, a no-data marker or an
            // on/off token, so a first data row made of flags is not mistaken for units.
            if (a.Length > 0 && !IsNumericToken(a, decimalComma) && !NoData.Contains(a) && Polarity(a) is null) words++;
            if (IsNumericToken(b, decimalComma)) numbers++;
        }
        // With n = 10, at least 6 word cells and 5 numeric cells in the next row are needed. Only
        // columns present in both rows are compared.
        return words >= n * 0.6 && numbers >= n * 0.5;
    }

    /// <summary>Parses (when the whole column is numeric) or code-maps (otherwise) one channel's cells, guarding against sentinel magnitudes.</summary>
    private static (ChannelMeta Meta, double[] Values, int NoData) ReadColumn(
        string header, RawRows raw, int c, bool decimalComma)
    {
        var col = new double[raw.Count];
        int noData = 0;

        var numeric = true;
        for (int i = 0; i < raw.Count; i++)
        {
            var t = raw.Field(i, c).Trim();
            // An empty cell is a gap, not a no-data marker, so it is not counted in noData and
            // does not stop the column from being numeric.
            if (t.Length == 0) { col[i] = double.NaN; continue; }
            if (TryParseNumber(t, decimalComma, out double v))
            {
                // Values at or beyond the sentinel are still numeric in type; they are counted as
                // no-data and stored as NaN so they can never reach a fuel map.
                if (Math.Abs(v) >= SentinelMagnitude) { noData++; v = double.NaN; }
                col[i] = v;
                continue;
            }
            // Every NoData entry is at most nine characters, so longer tokens skip the set lookup.
            if (t.Length <= 9 && NoData.Contains(t.ToString())) { noData++; col[i] = double.NaN; continue; }
            // A single unparseable, non-marker cell makes the whole column non-numeric, and the
            // partial results in col are overwritten by the second pass.
            numeric = false;
            break;
        }
        if (numeric) return (new ChannelMeta { Header = header, DataType = ChannelDataType.Numeric }, col, noData);

        // Not numeric — this is either a boolean flag, a named enum, or just text
        // we can't interpret. Walk the column once more now that we know the
        // shape we're guessing at.
        var meta = ClassifyColumn(header, raw, c, decimalComma);
        // The count restarts because the second pass rescans every cell from the top.
        noData = 0;
        for (int i = 0; i < raw.Count; i++)
        {
            string t = raw.Field(i, c).Trim().ToString();
            // A no-data marker becomes an empty token, so Code returns null for it instead of
            // looking it up as a label.
            if (t.Length > 0 && NoData.Contains(t)) { noData++; t = ""; }
            double? codeValued = Code(meta, t, decimalComma);
            if (codeValued is { } code && Math.Abs(code) >= SentinelMagnitude) { noData++; codeValued = null; }
            col[i] = codeValued ?? double.NaN;
        }
        return (meta, col, noData);
    }

    /// <summary>
    /// Decides what shape a categorical column is — Boolean when the distinct values
    /// fit on/off polarity, Enumeration otherwise — and lays out the value→code map
    /// in a stable order.
    /// </summary>
    private static ChannelMeta ClassifyColumn(string header, RawRows raw, int c, bool decimalComma)
    {
        var meta = new ChannelMeta { Header = header };
        var numeric = true;
        var distinct = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < raw.Count; i++)
        {
            var t = raw.Field(i, c).Trim().ToString();
            if (t.Length == 0 || NoData.Contains(t)) continue;
            // Every non-marker cell parses as a number here only in an edge case, so the column
            // stays Numeric and its cells are decoded again as numbers by Code.
            if (!IsNumericToken(t, decimalComma)) numeric = false;
            if (seen.Add(t)) distinct.Add(t);
        }

        if (numeric) { meta.DataType = ChannelDataType.Numeric; return meta; }

        // One on/off token, or two of opposite polarity, make a boolean flag:
        // the off spelling gets 0 and the on spelling gets 1.
        if (distinct.Count is 1 or 2 && distinct.All(d => Polarity(d) is not null)
            && (distinct.Count == 1 || Polarity(distinct[0]) != Polarity(distinct[1])))
        {
            meta.DataType = ChannelDataType.Boolean;
            var neg = distinct.FirstOrDefault(d => Polarity(d) == 0);
            var pos = distinct.FirstOrDefault(d => Polarity(d) == 1);
            // The off label, or an empty placeholder when the column has none, is added first,
            // so Labels[code] gives the spelling for each code.
            if (neg != null) { meta.Labels.Add(neg); meta.ValueMap[neg] = 0; }
            else meta.Labels.Add("");
            if (pos != null) { meta.Labels.Add(pos); meta.ValueMap[pos] = 1; }
            return meta;
        }

        meta.DataType = ChannelDataType.Enumeration;
        // Stable alphabetical ordering — the same label always gets the same
        // code regardless of which row trips the scanner first.
        foreach (var label in distinct.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            // Codes are assigned densely from 0 in sorted order, so a code is also the label's
            // index in Labels.
            meta.ValueMap[label] = meta.Labels.Count;
            meta.Labels.Add(label);
        }
        return meta;
    }

    private static double? Code(ChannelMeta m, string token, bool decimalComma)
    {
        if (token.Length == 0) return null;
        if (m.DataType == ChannelDataType.Numeric)
            return TryParseNumber(token, decimalComma, out double v) ? v : (double?)null;
        return m.ValueMap.TryGetValue(token, out double c) ? c : (double?)null;
    }

    private static bool IsNumericToken(string token, bool decimalComma)
        => TryParseNumber(token, decimalComma, out _);

    /// <summary>Parses with the file's decimal convention, falling back to the current culture; only finite values count.</summary>
    private static bool TryParseNumber(string token, bool decimalComma, out double v)
        => TryParseNumber(token.AsSpan(), decimalComma, out v);

    /// <summary>Span-first so the per-character tokenizing path doesn't allocate per cell.</summary>
    private static bool TryParseNumber(ReadOnlySpan<char> token, bool decimalComma, out double v)
    {
        // NumberStyles.Float allows no thousands separator, so "1,5" in a millisecond column
        // is never silently read as 15.
        if (decimalComma)
        {
            // If the file's own convention fails, the parse falls through to the current culture
            // instead of returning false immediately.
            if (double.TryParse(token, System.Globalization.NumberStyles.Float, CommaCulture, out v)) return double.IsFinite(v);
        }
        else
        {
            if (double.TryParse(token, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return double.IsFinite(v);
        }
        // NumberStyles.Float accepts "Infinity" and "NaN" symbols, and the IsFinite checks keep
        // them out of numeric data.
        return double.TryParse(token, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out v) && double.IsFinite(v); // files like "4,36"
    }

    /// <summary>Maps the common on/off spellings to a polarity, and anything else to null.</summary>
    private static int? Polarity(string token)
    {
        if (Truthy.Contains(token)) return 1;
        if (Falsey.Contains(token)) return 0;
        return null;
    }

    /// <summary>
    /// Load and concatenate multiple log files. Order is preserved. Throws on a bad
    /// file; code that wants to surface errors in a dialog instead of crashing
    /// should use <see cref="TryLoadMany"/> instead.
    /// </summary>
    public static CsvLog LoadMany(IEnumerable<string> paths)
    {
        var combined = new CsvLog();
        foreach (var p in paths) combined.Append(Load(p));
        return combined;
    }

    /// <summary>
    /// Non-throwing multi-file load for UI call sites. Returns true and sets
    /// <paramref name="combined"/> on success; false and sets <paramref name="error"/>
    /// on any unreadable file or header incompatibility, so the caller can
    /// show a single user-friendly message instead.
    /// </summary>
    public static bool TryLoadMany(
        IEnumerable<string> paths,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out CsvLog? combined,
        out string? error,
        Action<double>? progress = null)
    {
        combined = new CsvLog();
        error = null;
        var files = paths.ToList();

        // Weight progress by file size so one large file dominates the bar, not every
        // file equally; report the combined ratio against total bytes.
        var sizes = files.Select(p => { try { return Math.Max(1L, new FileInfo(p).Length); } catch { return 1L; } }).ToList();
        double total = sizes.Sum();
        double done = 0;
        for (int i = 0; i < files.Count; i++)
        {
            // start and share are captured per file so the nested progress callback maps that
            // file's 0..1 onto its byte-weighted slice of the total bar.
            string path = files[i]; double start = done / total, share = sizes[i] / total;
            done += sizes[i];
            CsvLog log;
            try { log = Load(path, progress == null ? null : f => progress(start + share * f)); }
            catch (Exception ex) { combined = null; error = ex.Message; return false; }
            if (!combined.TryAppend(log, out error)) { combined = null; return false; }
        }
        return true;
    }

    /// <summary>Appends rows from <paramref name="other"/> using its normalized headers.</summary>
    public void Append(CsvLog other)
    {
        if (other is null) throw new ArgumentNullException(nameof(other));
        if (other._headers.Count == 0)
            return;

        MergeFormat(other.Format);

        if (_headers.Count == 0)
        {
            _headers.AddRange(other._headers);
            MergeChannelMeta(other);
            // Rows are copied here, while TryAppend shares the other log's dictionaries; later
            // time offsets applied in the shared path mutate those objects.
            foreach (var row in other.Rows)
                Rows.Add(new Dictionary<string, double?>(row, StringComparer.OrdinalIgnoreCase));
            return;
        }

        if (!TryBuildHeaderMap(other._headers, out var map, out var error))
            throw new InvalidDataException(error);

        MergeChannelMeta(other);
        AppendRows(other, map);
    }

    /// <summary>
    /// Non-throwing variant of <see cref="Append"/> for contexts that should surface
    /// incompatibility as a dialog, not crash the app.
    /// </summary>
    public bool TryAppend(CsvLog other, out string? error)
    {
        if (other is null) throw new ArgumentNullException(nameof(other));
        error = null;
        if (other._headers.Count == 0) return true;

        MergeFormat(other.Format);
        if (_headers.Count == 0)
        {
            _headers.AddRange(other._headers);
            MergeChannelMeta(other);
            // The incoming row dictionaries are shared rather than copied, so changes through
            // either log are seen by both.
            Rows.AddRange(other.Rows);
            return true;
        }
        if (!TryBuildHeaderMap(other._headers, out var map, out error)) return false;
        MergeChannelMeta(other);
        AppendRows(other, map);
        return true;
    }

    /// <summary>Folds another file's import report into this accumulator. First file wins the structural flags; every issue is summed.</summary>
    private void MergeFormat(CsvFormatInfo f)
    {
        // The first file's report object is adopted by reference, so later merges also change the
        // counters seen through that file's own log.
        if (!_formatSet) { Format = f; _formatSet = true; return; }
        if (ReferenceEquals(Format, f)) return; // Append(this) would otherwise add the counters to themselves
        Format.RaggedRows += f.RaggedRows;
        Format.TrailerLines += f.TrailerLines;
        Format.NoDataValues += f.NoDataValues;
        Format.RenamedDuplicates.AddRange(f.RenamedDuplicates);
        Format.HasUnitsRow |= f.HasUnitsRow;
    }

    private void MergeChannelMeta(CsvLog other)
    {
        foreach (var kv in other.Channels)
        {
            // Don't overwrite existing channels — first file's classification wins
            if (Channels.ContainsKey(kv.Key)) continue;
            Channels[kv.Key] = kv.Value;
        }
    }

    private void AppendRows(CsvLog other, Dictionary<string, string> headerMap)
    {
        // The offset is the last non-null time value already held, so the appended file's time
        // continues from it rather than restarting. For example, last time 120.5 and incoming 0.0
        // gives 120.5.
        double timeOffset = GetAppendTimeOffset();
        // Resolve the time column once rather than per-row.
        string? timeHeader = FindTimeHeader(_headers);

        // Common merge path: when every header maps to itself, row dictionaries are reusable.
        if (headerMap.All(kv => string.Equals(kv.Key, kv.Value, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var row in other.Rows)
            {
                // The incoming row is mutated in place, so the appended log's own rows also carry
                // the shifted time.
                if (timeHeader != null && row.TryGetValue(timeHeader, out var t) && t != null)
                    row[timeHeader] = t + timeOffset;
                Rows.Add(row);
            }
            return;
        }

        foreach (var row in other.Rows)
        {
            // Every canonical header gets a key, with null where the incoming file has no matching
            // channel, so all rows share one key set.
            var normalized = new Dictionary<string, double?>(_headers.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var canonical in _headers)
            {
                double? value = null;
                if (headerMap.TryGetValue(canonical, out var sourceName) &&
                    row.TryGetValue(sourceName, out var v))
                    value = v;

                if (timeHeader != null && string.Equals(canonical, timeHeader, StringComparison.OrdinalIgnoreCase) && value != null)
                    value += timeOffset;

                normalized[canonical] = value;
            }
            Rows.Add(normalized);
        }
    }

    private bool TryBuildHeaderMap(IReadOnlyList<string> incomingHeaders, out Dictionary<string, string> map, out string? error)
    {
        map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Headers that normalize alike, such as "Engine Speed" and "engine_speed", collapse to the
        // first one seen.
        var currentByNormalized = _headers
            .GroupBy(NormalizeHeader, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var incomingByNormalized = incomingHeaders
            .GroupBy(NormalizeHeader, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var h in _headers)
        {
            var normalized = NormalizeHeader(h);
            if (incomingByNormalized.TryGetValue(normalized, out var source))
                map[h] = source;
        }

        // Add any new incoming headers to the canonical list.
        foreach (var h in incomingHeaders)
        {
            var norm = NormalizeHeader(h);
            // A header made only of punctuation normalizes to empty and is never added as a new
            // channel.
            if (string.IsNullOrWhiteSpace(norm)) continue;
            if (currentByNormalized.ContainsKey(norm)) continue;
            _headers.Add(h);
            currentByNormalized[norm] = h;
            map[h] = h;
        }

        error = null;
        return true;
    }

    private double GetAppendTimeOffset()
    {
        var timeHeader = FindTimeHeader(_headers);
        if (timeHeader is null) return 0.0;

        // The scan runs backwards so trailing rows with a null time do not reset the offset to
        // zero.
        for (int i = Rows.Count - 1; i >= 0; i--)
        {
            var row = Rows[i];
            if (!row.TryGetValue(timeHeader, out var t) || t is null) continue;
            return t.Value;
        }

        return 0.0;
    }

    private static string? FindTimeHeader(IReadOnlyList<string> headers)
        => headers.FirstOrDefault(h =>
            string.Equals(NormalizeHeader(h), "time", StringComparison.OrdinalIgnoreCase));

    /// <summary>Keeps only letters and digits, lower-cased, so "Engine Speed" and "engine_speed" compare equal when keying channels from different files.</summary>
    private static string NormalizeHeader(string header)
        => new string(header.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Tokens that mean "true" in an exported on/off flag. They are English-only;
    /// other columns still surface as text categoricals.
    /// </summary>
    private static readonly HashSet<string> Truthy = new(StringComparer.OrdinalIgnoreCase)
        { "on", "true", "yes", "enabled", "active", "high", "open", "y", "t" };
    private static readonly HashSet<string> Falsey = new(StringComparer.OrdinalIgnoreCase)
        { "off", "false", "no", "disabled", "inactive", "low", "closed", "n", "f" };

    /// <summary>Cell values treated as "no data" rather than parsed as numbers, since exporters emit these instead of leaving a cell blank when a channel isn't available.</summary>
    private static readonly HashSet<string> NoData = new(StringComparer.OrdinalIgnoreCase)
        { "nan", "-nan", "none", "null", "n/a", "na", "#n/a", "inf", "-inf", "infinity", "-infinity", "--", "---" };

    /// <summary>Culture used to parse files that use ',' as the decimal mark.</summary>
    private static readonly System.Globalization.CultureInfo CommaCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>All data lines of the file, with their field boundaries located eagerly and in parallel. Cells are sliced on demand, which keeps memory at the file's line count rather than file times channel count.</summary>
    private sealed class RawRows
    {
        private readonly string[] _lines;
        private readonly int[][] _cuts;
        /// <summary>First row that counts as data. Mutable so a units row can be excluded without re-parsing.</summary>
        public int Start { get; set; }
        public int Count => _lines.Length - Start;

        public RawRows(List<string> lines, char delimiter)
        {
            _lines = lines.ToArray();
            _cuts = new int[_lines.Length][];
            Parallel.For(0, _lines.Length, i =>
            {
                var line = _lines[i];
                var span = line.AsSpan();
                int[] cuts;
                // The common case is a line with no quotes: the delimiters are findable with SIMD
                // and the field count is known up front, so there is no list and no copy at all.
                if (span.IndexOf('"') < 0)
                {
                    // The array has one slot per delimiter plus two sentinels, -1 before the first
                    // field and the line length after the last, so field c lies strictly between
                    // cuts[c] and cuts[c+1].
                    cuts = new int[span.Count(delimiter) + 2];
                    int n = 1, from = 0;
                    // n starts at 1 because slot 0 is the leading sentinel, which is written after
                    // the branch.
                    for (int j; (j = span[from..].IndexOf(delimiter)) >= 0; n++)
                    {
                        cuts[n] = from + j;
                        from += j + 1;
                    }
                }
                else
                {
                    var list = new List<int>(span.Count(delimiter) + 2) { -1 };
                    bool quoted = false;
                    for (int j = 0; j < span.Length; j++)
                    {
                        char ch = span[j];
                        // Any quote toggles state, so an escaped "" toggles twice and leaves the
                        // state unchanged, which keeps delimiter detection correct.
                        if (ch == '"') quoted = !quoted;
                        else if (ch == delimiter && !quoted) list.Add(j);
                    }
                    list.Add(line.Length);
                    cuts = list.ToArray();
                }
                cuts[0] = -1;
                cuts[^1] = line.Length;
                _cuts[i] = cuts;
            });
        }

        /// <summary>
        /// The field count is the cut count minus one because the cuts include both sentinels.
        /// </summary>
        public int FieldCount(int i) { return _cuts[i + Start].Length - 1; }

        /// <summary>Raw field text with its quotes removed. AsSpan of a string is zero-cost and the guards keep a short or quoted row from throwing.</summary>
        public ReadOnlySpan<char> Field(int i, int c)
        {
            i += Start;
            var cuts = _cuts[i];
            // A column beyond this row's fields reads as empty, so short rows give nulls instead
            // of throwing.
            if (c >= cuts.Length - 1) return default;
            var span = _lines[i].AsSpan(cuts[c] + 1, cuts[c + 1] - cuts[c] - 1);
            if (span.IndexOf('"') < 0) return span;
            // A fully wrapped field with no inner quotes is returned as a slice without
            // allocating.
            if (span.Length >= 2 && span[0] == '"' && span[^1] == '"' && span[1..^1].IndexOf('"') < 0)
                return span[1..^1];
            return Unquote(span).AsSpan();
        }

        /// <summary>Cold path — rare enough that its one string copy is not worth avoiding.</summary>
        private static string Unquote(ReadOnlySpan<char> f)
        {
            var sb = new System.Text.StringBuilder(f.Length);
            bool quoted = false;
            for (int i = 0; i < f.Length; i++)
            {
                char ch = f[i];
                if (quoted && ch == '"' && i + 1 < f.Length && f[i + 1] == '"') { sb.Append('"'); i++; }
                else if (ch == '"') quoted = !quoted;
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        public string[] Fields(int i)
        {
            var result = new string[FieldCount(i)];
            for (int c = 0; c < result.Length; c++) result[c] = Field(i, c).ToString();
            return result;
        }

        public int CountRagged(int cols)
        {
            int ragged = 0;
            for (int i = 0; i < Count; i++) if (FieldCount(i) != cols) ragged++;
            return ragged;
        }
    }
}
