/*
 * Shown when a pasted table doesn't fit a map's grid: it lists the check's findings and offers the
 * buttons that suit the outcome. Choice starts as Cancel, and each button stores its PasteChoice
 * and closes the dialog, so closing any other way returns Cancel from Ask.
 */
using System.Windows;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

public partial class PasteCheckWindow : Window
{
    public MainViewModel.PasteChoice Choice { get; private set; } = MainViewModel.PasteChoice.Cancel;

    public PasteCheckWindow(Services.PasteCheck.Result r, string mapName)
    {
        InitializeComponent();
        FindingsList.ItemsSource = r.Findings;
        if (r.Outcome == Services.PasteCheck.Outcome.Fixed)
        {
            // The table was adjusted to fit: offer to paste it like this or as copied.
            HeadingText.Text = "FTT adjusted the table to fit " + mapName;
            ProposedButton.Content = "Paste like this";
            EditAxesButton.Visibility = Visibility.Collapsed;
            HintText.Text = "Check the result after pasting. Undo (Ctrl+Z) puts the map back.";
        }
        else
        {
            // The grids differ: paste by position or what fits, or edit the axes first.
            HeadingText.Text = "This table doesn't match the grid of " + mapName;
            // The label follows FillsMap: "by position" when the values fill the map, otherwise
            // "what fits".
            ProposedButton.Content = r.FillsMap ? "Paste the values by position" : "Paste what fits";
            AsCopiedButton.Visibility = Visibility.Collapsed;
            HintText.Text = "A paste never changes the axes. If the ECU table is right, click Edit axes… to set this grid's size and breakpoints to match it (type or paste them there), then paste again.";
        }
    }

    public static MainViewModel.PasteChoice Ask(Window? owner, Services.PasteCheck.Result r, string mapName)
    {
        var w = new PasteCheckWindow(r, mapName);
        if (owner is not null && owner.IsLoaded) w.Owner = owner;
        // The result of ShowDialog is not needed, because Choice already holds the pick and stays
        // Cancel when no button was clicked.
        w.ShowDialog();
        return w.Choice;
    }

    private void Choose(MainViewModel.PasteChoice c)
    {
        Choice = c;
        DialogResult = true;
    }

    private void Proposed_Click(object sender, RoutedEventArgs e) => Choose(MainViewModel.PasteChoice.Proposed);
    private void AsCopied_Click(object sender, RoutedEventArgs e) => Choose(MainViewModel.PasteChoice.AsCopied);
    private void EditAxes_Click(object sender, RoutedEventArgs e) => Choose(MainViewModel.PasteChoice.EditAxes);
}
