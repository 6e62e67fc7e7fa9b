using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using FuelMapTuner.Services;

namespace FuelMapTuner;

public partial class TuneReportWindow : Window
{
    /// <summary>One grid's chart + table in the report window.</summary>
    public sealed class Section
    {
        public required TuneChangeReport.Result Result { get; init; }
        /// <summary>Whether the grid name shows on its own heading — implied away when there's only one.</summary>
        public bool ShowHeading { get; init; }

        public string Heading => $"{Result.Grid}   •   {Result.BaseMap} → {Result.EditedMap}";
        public List<TuneChangeReport.LoadRow> PerLoad => Result.PerLoad;
        public string TableHeader => "Per load row  (load = " + Result.LoadAxis.Name + ")";

        public string Error => Result.Error ?? "";
        public bool HasError => Result.Error != null;
    }

    private readonly IReadOnlyList<TuneChangeReport.Result> _results;
    private readonly string _text;
    private bool _closing;

    // Chart colours: applied and asked bars, the zero baseline, and the load labels.
    private static readonly Brush AppliedBrush = Frozen(Color.FromRgb(0x4F, 0xC3, 0xF7));
    private static readonly Brush AskedBrush   = Frozen(Color.FromRgb(0xFF, 0xA0, 0x20));
    private static readonly Brush ZeroBrush    = Frozen(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
    private static readonly Brush LabelBrush   = Frozen(Color.FromRgb(0xB8, 0xB8, 0xBE));

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>The tuner's own notes for this change.</summary>
    private string Notes => NotesBox.Text.Trim();

    /// <summary>The report as shown on screen with the tuner's notes placed first;
    /// what Copy and Save .txt write out.</summary>
    private string TextWithNotes => Notes.Length == 0 ? _text
        : "TUNER NOTES" + Environment.NewLine + new string('-', 11) + Environment.NewLine
          + Notes.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine + Environment.NewLine + _text;

    /// <summary>True once the notes exist in a written report file (the .txt, .csv or .pdf) — or there are none to save.</summary>
    private bool _notesSaved = true;

    /// <summary>
    /// The report for one loaded file. The combined change across all grids is the
    /// headline; each grid gets its own chart and table below it.
    /// </summary>
    public TuneReportWindow(IReadOnlyList<TuneChangeReport.Result> results, string reportText)
    {
        InitializeComponent();
        _results = results;
        _text = reportText;

        // With one grid the per-section heading is hidden and the sub-header carries the base →
        // edited pair instead.
        var several = results.Count > 1;
        var first = results.FirstOrDefault();
        SubHeader.Text = first == null ? ""
            : !several ? $"{first.Workspace}   •   {first.BaseMap} → {first.EditedMap}   •   {first.Orientation}"
            : $"{first.Workspace}   •   {results.Count} tables: {string.Join(", ", results.Select(r => r.Grid))}";

        GridSections.ItemsSource = results.Select(r => new Section { Result = r, ShowHeading = several }).ToList();

        // The combined change across every grid is the headline figure.
        if (TuneChangeReport.Combined(results) is (var applFw, var askFw, var bias, var inBand))
        {
            CombinedBox.Visibility = Visibility.Visible;
            CombinedText.Text =
                $"Fuel actually added (net, fuel-weighted): {Pct(applFw)}%     Data asked for: {Pct(askFw)}%     " +
                $"Tracking bias: {Pct(bias)} pts     ({inBand} in-band cells)";
        }

        ReportText.Text = reportText;
    }

    private static string Pct(double v) => TuneChangeReport.Signed(v);

    // ---- chart ---------------------------------------------------------

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Each template instance has its own canvas, and its DataContext Section tells it which
        // grid to draw.
        if (sender is Canvas chart && chart.DataContext is Section s)
            RenderChart(chart, s.Result);
    }

    /// <summary>
    /// Redraws from scratch every time; Clear stops resizes from piling up old shapes.
    /// </summary>
    private void RenderChart(Canvas canvas, TuneChangeReport.Result r)
    {
        canvas.Children.Clear();
        var rows = r.PerLoad;
        double w = canvas.ActualWidth, h = canvas.ActualHeight;
        // Below these sizes the layout arithmetic gives zero or negative room. The first
        // SizeChanged redraws once the canvas is laid out.
        if (rows.Count == 0 || w < 40 || h < 20) return;

        // The largest magnitude across both series sets the scale, so applied and asked bars share
        // one axis. Example: values 4 and -8 give maxAbs 8, so 4 fills half the half-width.
        double maxAbs = rows.SelectMany(p => new[] { Math.Abs(p.AppliedPct), Math.Abs(p.AskedFwPct) }).DefaultIfEmpty(1).Max();
        // An all-zero table would divide by zero; 1 keeps every bar at its minimum width.
        if (maxAbs <= 0) maxAbs = 1;

        // Layout: a narrow load-label column, then the zero line, then two bars growing out
        // of it — right for a positive change, left for a negative one, asked directly beneath applied.
        double labelW = 52, plotW = w - labelW - 8;
        // Example: width 500 gives plotW 440 and cx 272, leaving 220 px on each side of zero.
        double cx = labelW + plotW / 2;            // the zero line sits dead centre
        // Rows never go shorter than 10 px, so many rows can overflow the 220 px canvas;
        // ClipToBounds hides the excess.
        double rowH = Math.Max(10, (h - 16) / rows.Count);
        // Two bars plus gaps must fit in a row. Example: rowH 10 gives barH 4.
        double barH = Math.Min(7, rowH / 2 - 1);

        var zero = new System.Windows.Shapes.Line { X1 = cx, X2 = cx, Y1 = 8, Y2 = h - 8, Stroke = ZeroBrush, StrokeThickness = 1 };
        canvas.Children.Add(zero);

        for (int i = 0; i < rows.Count; i++)
        {
            var p = rows[i];
            double y = 8 + i * rowH;

            var label = new TextBlock { Text = p.Load.ToString("0.#", CultureInfo.InvariantCulture), Foreground = LabelBrush, FontSize = 10 };
            Canvas.SetLeft(label, 2); Canvas.SetTop(label, y + rowH / 2 - 8);
            canvas.Children.Add(label);

            AddBar(canvas, p.AppliedPct, maxAbs, cx, plotW, y + 1, barH, AppliedBrush);
            AddBar(canvas, p.AskedFwPct, maxAbs, cx, plotW, y + 1 + barH + 1, barH, AskedBrush);
        }
    }

    private static void AddBar(Canvas canvas, double value, double maxAbs, double cx, double plotW, double y, double barH, Brush brush)
    {
        double half = plotW / 2;
        // Clamped to the half-width, so a bar never crosses the label column or the right edge.
        double len = Math.Min(half, Math.Abs(value) / maxAbs * half);
        // A zero value still draws a 0.5 px sliver, so the row shows there was a value.
        var rect = new System.Windows.Shapes.Rectangle { Height = barH, Width = Math.Max(0.5, len), Fill = brush };
        // Negative bars end at the zero line: they start len to the left of it.
        Canvas.SetLeft(rect, value >= 0 ? cx : cx - len);
        Canvas.SetTop(rect, y);
        canvas.Children.Add(rect);
    }

    // ---- notes + copy --------------------------------------------------

    private void NotesBox_TextChanged(object sender, TextChangedEventArgs e) => _notesSaved = Notes.Length == 0;

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copy doesn't count as saving the notes, and a clipboard failure is dropped silently.
        try { Clipboard.SetText(TextWithNotes); } catch { /* clipboard can be transiently locked */ }
    }

    private void SaveTxt_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "Text (*.txt)|*.txt", FileName = "TuneReport.txt" };
        if (!Automation.SaveAs.Ask(dlg)) return;
        try { File.WriteAllText(dlg.FileName, TextWithNotes); _notesSaved = true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Couldn't save the text file: " + ex.Message,
                            "Text export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveCsv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "TuneReport.csv" };
        if (!Automation.SaveAs.Ask(dlg)) return;

        var sb = new StringBuilder();
        // The timestamp uses the current culture's date separators. Numbers below use the invariant
        // culture, so a dot stays the decimal mark and columns stay aligned.
        sb.AppendLine($"Tune Change Report,{Csv(_results.FirstOrDefault()?.Workspace ?? "")},{DateTime.Now:yyyy-MM-dd HH:mm}");
        if (Notes.Length > 0) sb.AppendLine($"Tuner notes,{Csv(Notes)}");
        if (TuneChangeReport.Combined(_results) is (var applFw, var askFw, var bias, _))
            sb.AppendLine(FormattableString.Invariant($"All grids together,Net added %,{applFw:0.00},Asked %,{askFw:0.00},Bias pts,{bias:0.00}"));

        foreach (var r in _results)
        {
            sb.AppendLine();
            if (r.Grid.Length > 0) sb.AppendLine($"Grid,{Csv(r.Grid)}");
            sb.AppendLine($"Base,{Csv(r.BaseMap)},Edited,{Csv(r.EditedMap)},Data,{Csv(r.DataMap)}");
            sb.AppendLine(FormattableString.Invariant($"Net added %,{r.NetAppliedPct:0.00},Asked %,{r.AskedFwPct:0.00},Bias pts,{r.BiasPts:0.00},Scatter pts,{r.ScatterPts:0.00},Pearson r,{r.PearsonR:0.000}"));
            sb.AppendLine("load,n,rpm_lo,rpm_hi,applied_pct,asked_pct,gap_pts,flagged");
            foreach (var p in r.PerLoad)
                sb.AppendLine(FormattableString.Invariant($"{p.Load},{p.N},{p.RpmLo:0},{p.RpmHi:0},{p.AppliedPct:0.00},{p.AskedFwPct:0.00},{p.GapPts:0.00},{p.Flagged}"));
        }
        try
        {
            File.WriteAllText(dlg.FileName, sb.ToString());
            _notesSaved = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Couldn't save the CSV file: " + ex.Message,
                            "CSV export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Save the report as a PDF. The report is written as HTML — tuner notes first, then
    /// the charts and the report text — and rendered to the chosen path by the manual's
    /// PDF helper.
    /// </summary>
    private void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "TuneReport.pdf" };
        if (!Automation.SaveAs.Ask(dlg)) return;

        bool several = _results.Count > 1;
        var chartHtml = string.Concat(_results.Select(r => RenderChartHtml(r, several)));

        // A single grid shows its base-to-edited pair; several show the grid names.
        var first = _results.FirstOrDefault();
        var title = first == null ? ""
            : several ? Esc(first.Workspace) + " &middot; " + Esc(string.Join(", ", _results.Select(r => r.Grid)))
                      : $"{Esc(first.Workspace)} &middot; {Esc(first.BaseMap)} &rarr; {Esc(first.EditedMap)}";

        var html = "<!doctype html><html><head><meta charset=\"utf-8\"><style>"
            + "body{font:13px/1.5 -apple-system,Segoe UI,Arial,sans-serif;margin:32px;color:#111}"
            + "h1{font-size:20px;border-bottom:2px solid #c00;padding-bottom:6px}"
            + "h2{font-size:15px;margin:20px 0 6px}"
            + "pre{font:12px/1.45 Consolas,monospace;white-space:pre-wrap}"
            + ".chart{background:#0B0B0D;border:1px solid #333;border-radius:4px;padding:8px;display:inline-block;max-width:100%}"
            + ".chart img{max-width:100%;height:auto;display:block}"
            + ".notes{border:1px solid #bbb;border-left:4px solid #c00;border-radius:4px;padding:8px 12px;margin:0 0 16px;white-space:pre-wrap;font-size:13px;break-inside:avoid}"
            + ".meta{color:#555;font-size:12px;margin-bottom:12px}"
            + "</style></head><body><h1>Fuel Tune Change Report</h1>"
            + $"<div class=\"meta\">{title} &middot; {DateTime.Now:yyyy-MM-dd HH:mm}</div>"
            + (Notes.Length > 0 ? "<h2>Tuner notes</h2><div class=\"notes\">" + Esc(Notes) + "</div>" : "")
            + chartHtml + "<pre>" + Esc(_text) + "</pre></body></html>";

        // The wait cursor is cleared only after the helper returns. If HtmlToPdf throws, the
        // override stays set.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        var produced = Help.ManualPdf.HtmlToPdf(html, dlg.FileName);
        System.Windows.Input.Mouse.OverrideCursor = null;

        // A null result means no PDF was written, so the notes stay unsaved and closing still
        // asks.
        if (produced == null)
            MessageBox.Show(this, "Couldn't create the PDF (Microsoft Edge is needed to render it). The .txt and .csv exports still work.",
                            "PDF export", MessageBoxButton.OK, MessageBoxImage.Information);
        else _notesSaved = true;
    }

    /// <summary>
    /// The applied / data chart as SVG bars — the same proportional pattern
    /// <see cref="AddBar"/> draws on screen, so the PDF shows the same per-load picture.
    /// Kept self-contained (no external resources).
    /// </summary>
    private static string RenderChartHtml(TuneChangeReport.Result r, bool titled)
    {
        var rows = r.PerLoad;
        if (rows == null || rows.Count == 0) return "";

        // Fixed layout in SVG user units: 56 label + 628 plot + 16 spare = 700. The viewBox scales
        // it to the page width.
        const double width = 700, labelW = 56, plotW = 628;
        double half = plotW / 2, cx = labelW + half;                        // zero line centred in the plot
        const double barH = 8, rowH = 24;
        // 20 for top and bottom padding, 26 for the legend strip under the rows. Example: 5 rows
        // give 166.
        double height = 20 + rows.Count * rowH + 26;                         // + legend
        double maxAbs = rows.SelectMany(p => new[] { Math.Abs(p.AppliedPct), Math.Abs(p.AskedFwPct) }).DefaultIfEmpty(1).Max();
        if (maxAbs <= 0) maxAbs = 1;
        var ci = CultureInfo.InvariantCulture;
        // Invariant culture keeps a dot as the decimal mark; a comma would break SVG attribute
        // numbers.
        static string F(double v, CultureInfo c) => v.ToString("0.##", c);

        var sb = new StringBuilder();
        sb.Append($"<h2>Applied vs asked, by load{(titled ? " — " + Esc(r.Grid) : "")}</h2><div class=\"chart\">");
        sb.Append($"<svg width=\"100%\" viewBox=\"0 0 {F(width,ci)} {F(height,ci)}\" xmlns=\"http://www.w3.org/2000/svg\" font-family=\"Segoe UI,Arial,sans-serif\">");
        sb.Append($"<rect x=\"0\" y=\"0\" width=\"{F(width,ci)}\" height=\"{F(height,ci)}\" fill=\"#0B0B0D\"/>");
        sb.Append($"<line x1=\"{F(cx,ci)}\" y1=\"{F(10,ci)}\" x2=\"{F(cx,ci)}\" y2=\"{F(10 + rows.Count * rowH,ci)}\" stroke=\"#FFFFFF\" stroke-opacity=\"0.35\" stroke-width=\"1\"/>");

        void Bar(double value, double y, string fill)
        {
            // Same clamp and 0.5 minimum as AddBar, so the PDF matches the screen chart.
            double len = Math.Min(half, Math.Abs(value) / maxAbs * half); if (len < 0.5) len = 0.5;
            double x = value >= 0 ? cx : cx - len;
            sb.Append($"<rect x=\"{F(x, ci)}\" y=\"{F(y, ci)}\" width=\"{F(len, ci)}\" height=\"{F(barH, ci)}\" fill=\"{fill}\"/>");
        }
        for (int i = 0; i < rows.Count; i++)
        {
            var p = rows[i];
            double rowTop = 10 + i * rowH, mid = rowTop + rowH / 2;
            sb.Append($"<text x=\"4\" y=\"{F(mid + 3, ci)}\" fill=\"#B8B8BE\" font-size=\"10\">{F(p.Load, ci)}</text>");
            Bar(p.AppliedPct, rowTop + 2, "#4FC3F7");
            Bar(p.AskedFwPct, rowTop + 2 + barH + 2, "#FFA020");
        }
        double ly = height - 12;
        sb.Append($"<rect x=\"{F(labelW,ci)}\" y=\"{F(ly - 8,ci)}\" width=\"11\" height=\"8\" fill=\"#4FC3F7\"/><text x=\"{F(labelW + 15,ci)}\" y=\"{F(ly,ci)}\" fill=\"#B8B8BE\" font-size=\"10\">added %</text>");
        sb.Append($"<rect x=\"{F(labelW + 90,ci)}\" y=\"{F(ly - 8,ci)}\" width=\"11\" height=\"8\" fill=\"#FFA020\"/><text x=\"{F(labelW + 105,ci)}\" y=\"{F(ly,ci)}\" fill=\"#B8B8BE\" font-size=\"10\">data asked %</text>");
        sb.Append("</svg></div>");
        return sb.ToString();
    }

    /// <summary>
    /// RFC 4180 quoting: fields holding a comma, quote or line break are wrapped in quotes, with
    /// inner quotes doubled.
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Escapes only text content. Quotes are not escaped, so the result must not go into an
    /// attribute value.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    private void Close_Click(object sender, RoutedEventArgs e) { if (!_closing) Close(); }

    /// <summary>
    /// A window closed with notes typed and no report file written asks first rather
    /// than losing them silently.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Re-entry guard: a Close() issued while the confirmation box is still open is cancelled
        // rather than stacking a second prompt.
        if (_closing) { e.Cancel = true; return; }
        _closing = true;
        try
        {
            // The default button is No, so pressing Enter keeps the window open and the notes
            // kept.
            if (!_notesSaved &&
                MessageBox.Show(this,
                    "Your tuner notes haven't been saved in a report file yet (Save .pdf, .txt or .csv).\n\n" +
                    "Close anyway and discard them?",
                    "Tuner notes", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes)
                e.Cancel = true;
            base.OnClosing(e);
        }
        finally { _closing = !e.Cancel && _closing; }
    }
}
