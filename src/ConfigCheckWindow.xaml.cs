using System.Windows;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>
/// The "Check configuration" report.
///
/// It writes nothing — you decide what to do about each finding.
/// </summary>
public partial class ConfigCheckWindow : Window
{
    /// <summary>
    /// Findings are shown in the order given; the summary counts only Problem and Warning
    /// severities, so other severities appear in the list but never in the headline.
    /// </summary>
    public ConfigCheckWindow(IReadOnlyList<DiagnosticFinding> findings)
    {
        InitializeComponent();
        FindingsList.ItemsSource = findings;

        // Plain English as well as detail: a count makes the report scannable.
        int problems  = findings.Count(f => f.Severity == DiagnosticSeverity.Problem);
        int warnings  = findings.Count(f => f.Severity == DiagnosticSeverity.Warning);
        SummaryText.Text = (problems, warnings) switch
        {
            (0, 0) => "No problems found.",
            (_, 0) => $"{Count(problems, "problem")} to review.",
            (0, _) => $"{Count(warnings, "warning")} to review.",
            _      => $"{Count(problems, "problem")} and {Count(warnings, "warning")} to review.",
        };
    }

    /// <summary>
    /// Plain English plurals: 1 gives "1 problem", 0 or 3 give "0 problems" or "3 problems".
    /// </summary>
    private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
