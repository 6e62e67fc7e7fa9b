/*
 * Code-behind for a tabbed window that edits the custom filters, math channels and time channels
 * held by the MainViewModel in its DataContext. When the window loads it opens a channel edit
 * session on the view model and selects the first item of any list that has no selection. Closing
 * the window ends that session. Add and delete buttons forward to view model methods. Every
 * time-channel action also re-runs UpdateTimeChannelEditorState, which shows the delay or window
 * panels for the selected channel and refreshes its preview text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FuelMapTuner.Models;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

public partial class FilterManagerWindow : Window
{
    /// <summary>
    /// Casts DataContext on every access, so the owner must set it to a MainViewModel before the
    /// window loads; the handlers dereference the result without checking it.
    /// </summary>
    private MainViewModel VM => (MainViewModel)DataContext;

    public FilterManagerWindow()
    {
        InitializeComponent();
        // This runs on Loaded rather than in the constructor, because the constructor never sets
        // DataContext and VM would not yet be usable there.
        Loaded += (_, _) =>
        {
            VM.BeginChannelEditSession();
            if (VM.SelectedCustomFilter is null && VM.CustomFilters.Count > 0)
            {
                VM.SelectedCustomFilter = VM.CustomFilters[0];
            }
            if (VM.SelectedMathChannel is null && VM.MathChannels.Count > 0)
            {
                VM.SelectedMathChannel = VM.MathChannels[0];
            }
            if (VM.SelectedTimeChannel is null && VM.TimeChannels.Count > 0)
            {
                VM.SelectedTimeChannel = VM.TimeChannels[0];
            }
            // Runs after the default selections so the panels match the channel that was just
            // auto-selected.
            UpdateTimeChannelEditorState();
        };
        Closed += (_, _) => VM.EndChannelEditSession();
    }

    /// <summary>Header text of the active tab.</summary>
    public string? ActiveTabHeader => ManagerTabs.SelectedItem is TabItem tab ? tab.Header?.ToString() : null;

    /// <summary>
    /// These let the caller open the window on a chosen tab; ActiveTabHeader reports which tab is
    /// current.
    /// </summary>
    public void ShowFiltersTab() => ManagerTabs.SelectedItem = FiltersTab;
    public void ShowMathChannelsTab() => ManagerTabs.SelectedItem = MathChannelsTab;
    public void ShowTimeChannelsTab() => ManagerTabs.SelectedItem = TimeChannelsTab;

    private void AddFilter_Click(object sender, RoutedEventArgs e) => VM.AddNewFilter();

    private void DeleteFilter_Click(object sender, RoutedEventArgs e) => VM.RemoveSelectedFilter();

    private void AddChannel_Click(object sender, RoutedEventArgs e) => VM.AddNewMathChannel();

    private void DeleteChannel_Click(object sender, RoutedEventArgs e) => VM.RemoveSelectedMathChannel();

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    private void AddTimeChannel_Click(object sender, RoutedEventArgs e)
    {
        VM.AddNewTimeChannel();
        UpdateTimeChannelEditorState();
    }

    /// <summary>
    /// Unlike filters and math channels, deletion edits the TimeChannels collection directly
    /// instead of calling a view model remove method.
    /// </summary>
    private void DeleteTimeChannel_Click(object sender, RoutedEventArgs e)
    {
        if (VM.SelectedTimeChannel is null)
        {
            return;
        }

        VM.TimeChannels.Remove(VM.SelectedTimeChannel);
        // The selection is cleared explicitly, so the editor falls back to its "Select or add"
        // state.
        VM.SelectedTimeChannel = null;
        UpdateTimeChannelEditorState();
    }

    private void TimeChannel_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateTimeChannelEditorState();

    /// <summary>
    /// Editing a field such as Kind or DelayMode can change which panels apply, so the layout and
    /// preview are recomputed on each change.
    /// </summary>
    private void TimeChannelField_Changed(object sender, RoutedEventArgs e) => UpdateTimeChannelEditorState();

    private void VelocityPreset_Click(object sender, RoutedEventArgs e)
    {
        if (VM.SelectedTimeChannel is null)
        {
            return;
        }

        // The preset value comes from the button's string Tag, parsed with the invariant culture
        // so that "1.5" means 1.5 in every locale; a missing or non-numeric tag leaves the channel
        // unchanged.
        if (sender is Button { Tag: string tag } &&
            double.TryParse(tag, CultureInfo.InvariantCulture, out var value))
        {
            VM.SelectedTimeChannel.VelocityConstant = value;
            UpdateTimeChannelEditorState();
        }
    }

    private void UpdateTimeChannelEditorState()
    {
        // The editor panels can be null while the window is still constructing its controls.
        if (DelayPanel is null || WindowPanel is null || TimeChannelPreviewText is null)
        {
            // Returning early here also skips the preview, which is refreshed on the next call
            // once the controls exist.
            return;
        }

        var vm = VM;
        // The null-conditional handles a DataContext that is not set yet; VM's cast yields null in
        // that case rather than throwing.
        var channel = vm?.SelectedTimeChannel;
        if (vm is null || channel is null)
        {
            DelayPanel.Visibility = Visibility.Collapsed;
            WindowPanel.Visibility = Visibility.Collapsed;
            TimeChannelPreviewText.Text = "Select or add a time channel.";
            return;
        }

        // Only TimeDelay shows the delay panel; every other Kind shows the window panel.
        var lag = channel.Kind == TimeChannelKind.TimeDelay;
        DelayPanel.Visibility = lag ? Visibility.Visible : Visibility.Collapsed;
        WindowPanel.Visibility = lag ? Visibility.Collapsed : Visibility.Visible;

        if (lag)
        {
            // Only FixedMilliseconds shows the fixed panel; any other DelayMode shows the
            // RPM-based panel.
            var fixedMode = channel.DelayMode == TimeDelayMode.FixedMilliseconds;
            if (FixedDelayPanel is not null)
            {
                FixedDelayPanel.Visibility = fixedMode ? Visibility.Visible : Visibility.Collapsed;
            }
            if (RpmDelayPanel is not null)
            {
                RpmDelayPanel.Visibility = fixedMode ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        TimeChannelPreviewText.Text = vm.GetTimeChannelPreview(channel);
    }
}
