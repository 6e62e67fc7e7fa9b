using System.Windows;
using System.Windows.Controls;
using FuelMapTuner.Services;

namespace FuelMapTuner;

/// <summary>
/// The Tortarix Tuner Toolkit terms.
///
/// Normally (readOnly false) the Understand button is only enabled once the
/// read box is ticked, and that press is what's recorded. Read-only it's the
/// same words, scrollable, with the agreement controls hidden.
/// </summary>
public partial class DisclaimerWindow : Window
{
    private readonly bool _readOnly;

    public bool Agreed { get; private set; }

    public DisclaimerWindow(bool readOnly = false)
    {
        InitializeComponent();
        _readOnly = readOnly;
        TitleText.Text = "Read before use — results are a starting point only";

        foreach (var paragraph in Disclaimer.Paragraphs)
            TermsPanel.Children.Add(new TextBlock
            {
                Text = paragraph,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 12),
            });

        // Read-only hides the agreement controls, so acceptance can't be recorded from this view.
        if (readOnly)
        {
            ReadCheck.Visibility = Visibility.Collapsed;
            AgreeButton.Visibility = Visibility.Collapsed;
            Title = "Tortarix Tuner Toolkit — Terms of use";
        }

        // Bring to the front once shown, so it doesn't land behind another window.
        ContentRendered += (_, _) => Activate();
    }

    private void ReadCheck_Changed(object sender, RoutedEventArgs e)
    {
        AgreeButton.IsEnabled = ReadCheck.IsChecked == true;
    }

    private void Agree_Click(object sender, RoutedEventArgs e)
    {
        // The enabled state alone isn't relied on; the box must be ticked at the moment of the
        // click.
        if (ReadCheck.IsChecked != true) return;
        Agreed = true;
        // Acceptance is recorded before the dialog closes, and only from this button.
        Disclaimer.RecordAcceptance();
        DialogResult = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // A read-only window may not be shown as a dialog, so it just closes; the normal case
        // returns false so the caller sees the terms weren't accepted.
        if (_readOnly) Close();
        else DialogResult = false;
    }
}
