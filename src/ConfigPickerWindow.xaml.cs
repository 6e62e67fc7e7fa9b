using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FuelMapTuner.ViewModels;
using Microsoft.Win32;

namespace FuelMapTuner;

/// <summary>
/// Asking which <c>.ftt</c> a log should open with.
///
/// The grouping keeps the everyday case to one click without hiding the
/// choice — the configurations used with this kind of log first, everything
/// else below under its own heading.
/// </summary>
public partial class ConfigPickerWindow : Window
{
    private readonly ConfigPickRequest _request;
    private readonly List<Row> _rows;

    public string? Result { get; private set; }

    /// <summary>One list entry — a configuration and the group it's shown under.</summary>
    public sealed class Row
    {
        public required ConfigChoice Choice { get; init; }

        /// <summary>The heading shown above this configuration's group.</summary>
        public required string Group { get; init; }

        /// <summary>Whether this entry offers a remove action.</summary>
        public bool CanForget { get; init; }

        public string Name => Choice.Name;

        public string Detail =>
            string.Join(" · ", new[]
            {
                Choice.Folder,
                Choice.LastUsed is { } t ? "last used " + Ago(t) : "",
            }.Where(s => s.Length > 0));

        public Visibility CurrentVisibility =>
            Choice.IsCurrent ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ForgetVisibility =>
            CanForget ? Visibility.Visible : Visibility.Collapsed;
    }

    public ConfigPickerWindow(ConfigPickRequest request)
    {
        InitializeComponent();
        _request = request;

        // Tell the user what kind of log this is.
        var file = Path.GetFileName(request.LogFile);
        LogText.Text = request.KnownLogType && request.LogKind.Length > 0
            ? $"{file} is a {request.LogKind} log."
            : request.LogKind.Length > 0
                ? $"{file} looks like a {request.LogKind} log. FTT hasn't opened this kind of log with a configuration yet."
                : $"FTT hasn't seen this kind of log before ({file}).";

        // With nothing matched to this log, the lower heading reads as the whole list rather than
        // "Other", since there's no first group.
        var others   = request.ForThisLog.Count > 0 ? "Other configurations" : "Configurations you've used";
        // Only configurations used with this kind of log offer Remove, and only when the request
        // supplies a Forget callback; the rest never do.
        var forThis  = request.ForThisLog.Select(c => new Row { Choice = c, Group = "Used with this kind of log", CanForget = request.Forget != null });
        var rest     = request.Others.Select(c => new Row { Choice = c, Group = others });
        _rows        = forThis.Concat(rest).ToList();

        // Rows are sorted by group already, so a group description renders the
        // headings without any per-render sorting.
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        // Grouping follows list order, so the "Used with this kind of log" rows must stay ahead of
        // the rest in _rows for that heading to come first.
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(Row.Group)));
        ChoiceList.ItemsSource = view;

        // Land on the configuration that fits best — the one offered for this
        // very log when there is one — so it's a single click away even from
        // the bottom of a long list.
        ChoiceList.SelectedItem = _rows.FirstOrDefault(r => ReferenceEquals(r.Choice, request.Suggested)) ?? _rows.FirstOrDefault();

        // Containers don't exist until the window has loaded, so focus moves to the selected row
        // only then.
        Loaded += (_, _) =>
            (ChoiceList.ItemContainerGenerator.ContainerFromItem(ChoiceList.SelectedItem) as UIElement)?.Focus();
    }

    /// <summary>Shows the picker. Returns the chosen path, or null on cancel.
    /// The suggested configuration is preselected, so re-opening a log is
    /// usually one click.</summary>
    public static string? Ask(Window? owner, ConfigPickRequest request)
    {
        var win = new ConfigPickerWindow(request);
        // An owner that isn't loaded yet can't own a dialog, so the picker is shown unowned
        // instead.
        if (owner is { IsLoaded: true }) win.Owner = owner;
        return win.ShowDialog() == true ? win.Result : null;
    }

    /// <summary>
    /// Examples: 90 seconds gives "just now", 3 hours gives "3 hours ago", 30 hours gives
    /// "yesterday", 10 days gives "10 days ago"; 45 days or more shows the date.
    /// </summary>
    private static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        if (d.TotalMinutes < 2)  return "just now";
        if (d.TotalHours   < 1)  return $"{(int)d.TotalMinutes} minutes ago";
        if (d.TotalDays    < 1)  return $"{(int)d.TotalHours} hour{((int)d.TotalHours == 1 ? "" : "s")} ago";
        if (d.TotalDays    < 2)  return "yesterday";
        if (d.TotalDays    < 45) return $"{(int)d.TotalDays} days ago";
        return t.ToString("d MMM yyyy");
    }

    /// <summary>Offer a choice as this log's result and close.</summary>
    private void Choose(Row? row)
    {
        // A double-click or Open with nothing selected leaves the dialog open.
        if (row is null) return;
        Result = row.Choice.Path;
        DialogResult = true;
    }

    private void Open_Click(object sender, RoutedEventArgs e) => Choose(ChoiceList.SelectedItem as Row);

    private void ChoiceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only clicks that land on a row's content choose it; clicks on headers or empty space
        // have no Row data context.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is Row r) Choose(r);
    }

    private void NewConfig_Click(object sender, RoutedEventArgs e)
    {
        // A control character starts this marker, so it can't be confused with a file path chosen
        // from the list.
        Result = "\u0001new";            // the "create new" route
        DialogResult = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open the log with this configuration",
            Filter = AppFile.OpenFilter,
            InitialDirectory = _request.BrowseDirectory,
        };
        if (dlg.ShowDialog(this) != true) return;

        // A file picked through the filter is still rejected unless it's a configuration path, and
        // the picker stays open for another choice.
        if (!AppFile.IsConfigPath(dlg.FileName))
        {
            MessageBox.Show(this, "That isn't a configuration file (.ftt).", "Open log",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Result = dlg.FileName;
        DialogResult = true;
    }

    /// <summary>Remove a configuration from this list only — the file is not deleted.</summary>
    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Row row) return;

        // The callback runs before the row goes, so the stored list and this view stay in step.
        _request.Forget?.Invoke(row.Choice.Path);
        _rows.Remove(row);

        System.Windows.Data.CollectionViewSource.GetDefaultView(_rows).Refresh();
        if (ChoiceList.SelectedItem is null) ChoiceList.SelectedItem = _rows.FirstOrDefault();
        // Open stays disabled once every row has been removed, since there's nothing left to
        // choose.
        OpenButton.IsEnabled = _rows.Count > 0;
    }
}
