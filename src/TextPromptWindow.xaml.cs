using System.Windows;
using System.Windows.Controls;

namespace FuelMapTuner;

/// <summary>
/// Single-line input dialog. Returns null if cancelled.
/// </summary>
public partial class TextPromptWindow : Window
{
    /// <summary>
    /// Stays null unless OK was pressed.
    /// </summary>
    public string Result { get; private set; }

    public TextPromptWindow(string title, string prompt, string initial = "", string hint = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initial;
        HintText.Text = hint;
        // An empty hint is collapsed so it takes up no space.
        HintText.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
        // Focus and selection wait for Loaded, so typing straight away replaces the initial text.
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    /// <summary>
    /// Convenience: shows a modal prompt and returns the entered (trimmed) text, or null if the user
    /// cancels. Presentation-side (ShowDialog), so it lives on the view.
    /// </summary>
    public static string Ask(Window owner, string title, string prompt, string initial = "", string hint = "")
    {
        var dlg = new TextPromptWindow(title, prompt, initial, hint) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = InputBox.Text.Trim();
        // Setting DialogResult closes the dialog, and ShowDialog then returns true.
        DialogResult = true;
    }
}
