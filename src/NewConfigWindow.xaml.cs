/*
 * Lists each system and correction template as a radio button, preselects the suggested choice,
 * and rebuilds a text preview of the resulting configuration whenever an option changes. Current
 * reads the controls back into a TemplateChoice, Create stores it as Result, and Ask returns it
 * only when the dialog closed with true.
 */
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace FuelMapTuner;

/// <summary>
/// Asks which fuel system and correction a new configuration is built for. When the log
/// tells us which engine this is, the suggestion arrives already picked and marked as
/// coming from the log; the choice is still here to change.
/// </summary>
public partial class NewConfigWindow : Window
{
    private readonly TemplateChoice _suggested;
    private readonly bool _fromLog;
    /// <summary>
    /// Keeps Option_Changed from running Refresh while the constructor is still setting controls;
    /// the constructor calls Refresh itself once at the end.
    /// </summary>
    private bool _ready;

    public NewConfigWindow(TemplateChoice suggested, bool fromLog)
    {
        InitializeComponent();
        _suggested = suggested;
        _fromLog = fromLog;

        foreach (var (id, title, desc) in WorkspaceTemplates.Systems)
        {
            // The template id goes into Tag so Picked can read it back. The log note is added only
            // when fromLog is set and this is the suggested id.
            SystemList.Children.Add(Option("System", $"{title}{(fromLog && id == suggested.System ? "   (suggested from your log)" : "")}", desc, id, id == suggested.System));
        }
        foreach (var (id, title, desc) in WorkspaceTemplates.Corrections)
        {
            CorrectionList.Children.Add(Option("Correction", $"{title}{(fromLog && id == suggested.Correction ? "   (suggested from your log)" : "")}", desc, id, id == suggested.Correction));
        }
        SecondaryCheck.IsChecked = suggested.SecondaryInjectors;
        (suggested.TargetFromLog ? TargetLogRadio : TargetTypedRadio).IsChecked = true;
        NameBox.Text = suggested.Name;
        if (fromLog)
        {
            IntroText.Text += " The choices below are what FTT read from your log; change anything that's wrong.";
        }
        _ready = true;
        Refresh();
    }

    /// <summary>The choice the file is to be made from, or null when the dialog was cancelled.</summary>
    public TemplateChoice? Result { get; private set; }

    public static TemplateChoice? Ask(Window? owner, TemplateChoice suggested, bool fromLog)
    {
        var w = new NewConfigWindow(suggested, fromLog);
        // The owner is set only when it is loaded, because WPF refuses an owner window that has
        // not been shown.
        if (owner is not null && owner.IsLoaded) w.Owner = owner;
        return w.ShowDialog() == true ? w.Result : null;
    }

    private RadioButton Option(string group, string title, string description, object tag, bool on)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock
        {
            Text = description,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = (Brush)FindResource("App.TextDim"),
        });
        var radio = new RadioButton { GroupName = group, Content = content, Tag = tag, IsChecked = on, Margin = new Thickness(0, 3, 0, 3), VerticalContentAlignment = VerticalAlignment.Top };
        // Only Checked is hooked: checking one option in a group unchecks the others, so one event
        // per change is enough.
        radio.Checked += Option_Changed;
        return radio;
    }

    /// <summary>
    /// Returns the Tag of the first checked radio button when it is a T; with nothing checked, the
    /// fallback is used.
    /// </summary>
    private static T Picked<T>(Panel list, T fallback)
        => list.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag is T t ? t : fallback;

    /// <summary>
    /// Secondary injectors count only when the box is ticked and the chosen system allows them, so
    /// a tick left from an earlier system is dropped.
    /// </summary>
    private TemplateChoice Current()
    {
        var system = Picked(SystemList, _suggested.System);
        return new TemplateChoice(
            system,
            Picked(CorrectionList, _suggested.Correction),
            SecondaryCheck.IsChecked == true && WorkspaceTemplates.AllowsSecondary(system),
            TargetLogRadio.IsChecked == true,
            NameBox.Text.Trim());
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready) Refresh();
    }

    private void Refresh()
    {
        var choice = Current();
        SecondaryCheck.IsEnabled = WorkspaceTemplates.AllowsSecondary(choice.System);

        // Build the config from the current choice only to preview it: the grids and maps
        // by name, the math channels, filters and actions it declares. Nothing is written here.
        var config = WorkspaceTemplates.Build(choice, id => id == "ECT" ? "F" : "");
        var ws = config.Workspace;
        var lines = new System.Text.StringBuilder();
        foreach (var g in ws.AllGrids)
        {
            // Each grid gets a heading line, its row filter if it has one, one bullet per map and
            // a blank line.
            lines.AppendLine($"{g.Label}: {g.AxisX.ChannelId} × {g.AxisY.ChannelId}");
            if (g.RowFilter.Length > 0) lines.AppendLine($"  only rows where {g.RowFilter}");
            foreach (var m in ws.Maps.Where(m => ws.GridOf(m) == g))
                lines.AppendLine($"  • {m.Name}{(m.SourceKind == MapSourceKind.UserEntered ? "  — you paste/type" : m.SourceKind == MapSourceKind.LogDerived ? "  — from the log" : "")}");
            lines.AppendLine();
        }
        // The math channel line is left out when there are none. The filter and action lines
        // always appear, even when empty.
        if (config.MathChannels.Count > 0)
            lines.AppendLine("Math channel: " + string.Join(", ", config.MathChannels.Select(m => $"{m.Name} = {m.Expression}")));
        lines.AppendLine("Filters: " + string.Join(", ", config.CustomFilters.Select(f => f.Name)));
        lines.AppendLine("Map action: " + string.Join(", ", config.MapActions.Select(a => a.Name)));
        lines.AppendLine();
        lines.AppendLine("Next you enter (or paste) your ECU's axes, then paste in its fuel table.");
        PreviewText.Text = lines.ToString().TrimEnd();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Result is read from the controls at click time, so a name typed after the last Refresh
        // is still included.
        Result = Current();
        DialogResult = true;
    }
}
