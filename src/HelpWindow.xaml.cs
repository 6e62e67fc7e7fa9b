/*
 * Presents the manual from ManualContent as a single shared window: ShowTopic creates or reuses it
 * and turns a topic string into a section and optional heading through ResolveTopic. GoTo clears
 * the search, selects the section, and scrolls to the heading once layout has run. Selecting a
 * list entry triggers RenderSection, which rebuilds the right-hand panel block by block and
 * records each heading's TextBlock in _headings. Typing in the search box refilters the list and
 * stores _query, which MakeText reads while rendering to highlight matches. The PDF button
 * launches a PDF, or falls back to a temporary HTML file.
 */
using FuelMapTuner.Help;

namespace FuelMapTuner;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>
/// The in-app manual: a section list on the left, the selected section's content on the right,
/// with a search box that filters sections. "Open as PDF" opens the manual as a PDF, or as HTML
/// in the browser when no PDF is available.
///
/// Section content is built in code-behind using the same resources as the rest of the app
/// (App.Text, App.TextDim, App.Surface2, App.Border, App.Accent).
/// </summary>
public partial class HelpWindow : Window
{
    /// <summary>
    /// The one live window; the Closed handler resets it to null, so the next ShowTopic builds a
    /// fresh one.
    /// </summary>
    private static HelpWindow? _open;

    /// <summary>
    /// A frozen brush is immutable and can be shared by any number of elements.
    /// </summary>
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// One frozen brush shared by every highlighted search run, with alpha 0x99 (about 60%
    /// opacity).
    /// </summary>
    private static readonly Brush HighlightBrush = Frozen(Color.FromArgb(0x99, 0xFF, 0xD5, 0x4F));

    /// <summary>
    /// Trimmed search text, read by AddInlines whenever a block is rendered, so it must be set
    /// before a render is triggered.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Maps heading blocks of the section on screen to their rendered TextBlocks; RenderSection
    /// clears and refills it, and GoTo looks headings up here.
    /// </summary>
    private readonly Dictionary<ManualBlock, TextBlock> _headings = new();

    /// <summary>Show the help window (creating it once), go to <paramref name="topic"/>, bring it forward.</summary>
    public static void ShowTopic(Window? owner, string? topic)
    {
        if (_open is null)
        {
            _open = new HelpWindow();
            // WPF refuses an Owner that has never been shown, so an invisible owner is simply
            // skipped.
            if (owner is not null && owner.IsVisible) _open.Owner = owner;
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        else
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
        }

        // A topic that doesn't resolve leaves the window on whatever it already shows.
        if (ResolveTopic(topic) is var (section, heading)) _open.GoTo(section, heading);
    }

    public HelpWindow()
    {
        InitializeComponent();
        // The search handler later swaps this for a filtered list.
        TocList.ItemsSource = ManualContent.Sections;
        // Setting the index fires SelectionChanged, which renders the first section.
        if (ManualContent.Sections.Count > 0) TocList.SelectedIndex = 0; // "Welcome"
    }

    /// <summary>Resolve a topic of the form "section-id" or "section-id#Heading start" to the
    /// section and, if given and found, the heading block that starts with that text.</summary>
    public static (ManualSection Section, ManualBlock? Heading)? ResolveTopic(string? topic)
    {
        if (string.IsNullOrWhiteSpace(topic)) return null;

        // Example: "tuning#Idle " gives id "tuning" and head "Idle"; "tuning" or "tuning#" give an
        // empty head and no heading lookup.
        var hash = topic.IndexOf('#');
        var id = (hash < 0 ? topic : topic[..hash]).Trim();
        var head = hash >= 0 ? topic[(hash + 1)..].Trim() : "";

        // Ids match case-insensitively, and the first match wins.
        var section = ManualContent.Sections.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        if (section is null) return null;

        // The heading must be a Head block whose text starts with head, ignoring case; if none
        // does, the section is still returned with a null heading.
        var heading = head.Length == 0
            ? null
            : section.Blocks.FirstOrDefault(b => b.Kind == BlockKind.Head && b.Text.StartsWith(head, StringComparison.OrdinalIgnoreCase));
        return (section, heading);
    }

    /// <summary>A readable title for <paramref name="topic"/> ("Section › Heading"), or null if it doesn't resolve.</summary>
    public static string? TopicTitle(string? topic)
    {
        var resolved = ResolveTopic(topic);
        if (resolved is null) return null;

        var (section, heading) = resolved.Value;
        // One Replace pass turns each pair of spaces into one, so four spaces become two rather
        // than one.
        return section.DisplayTitle.Replace("  ", " ") + (heading is null ? "" : " › " + heading.Text);
    }

    private void GoTo(ManualSection section, ManualBlock? heading)
    {
        // Make sure nothing's hiding it: drop the filter first (that re-renders the first match),
        // then select the wanted section if that wasn't it, then scroll.
        if (!string.IsNullOrEmpty(SearchBox.Text)) SearchBox.Text = "";
        // Setting a different SelectedItem renders through SelectionChanged; when it is already
        // selected no event fires, so the section is rendered directly to make sure _headings
        // holds this section.
        if (!ReferenceEquals(TocList.SelectedItem, section)) TocList.SelectedItem = section;
        else RenderSection(section);

        TocList.ScrollIntoView(section);

        // _headings is filled synchronously by the render above, but positions only exist after
        // layout, so the scroll is queued at Background priority.
        if (heading is not null && _headings.TryGetValue(heading, out var tb))
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Scroll so the heading is a few px below the top edge.
                var pos = tb.TransformToAncestor(ContentHost).Transform(new Point(0, 0));
                ContentScroller.ScrollToVerticalOffset(Math.Max(0, pos.Y - 6));

                // Flash it once so "this is the bit you asked about" is obvious.
                var flash = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xD5, 0x4F));
                tb.Background = flash;
                // The flash holds for 0.6 s, then fades opacity from 1 to 0 over 2.5 s; the
                // transparent brush stays as the Background.
                flash.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(2.5)) { BeginTime = TimeSpan.FromSeconds(0.6) });
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // --- search --------------------------------------------------------

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _query = (SearchBox.Text ?? "").Trim();
        // The placeholder checks the untrimmed text, so typing only spaces still hides it, while
        // the status line uses the trimmed query.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;

        var matches = ManualContent.Sections.Where(s => s.Matches(_query)).ToList();
        // Replacing ItemsSource drops the selection, and setting SelectedIndex below re-renders
        // with the new highlights.
        TocList.ItemsSource = matches;

        SearchStatus.Visibility = string.IsNullOrEmpty(_query) ? Visibility.Collapsed : Visibility.Visible;
        // Example: one match reads "1 section matches", three read "3 sections match".
        SearchStatus.Text = matches.Count == 1 ? "1 section matches" : $"{matches.Count} sections match";

        if (matches.Count > 0) TocList.SelectedIndex = 0;
        else RenderNoMatches();
    }

    // --- section navigation --------------------------------------------

    private void TocList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The pattern skips the null selection that occurs when the list source is swapped.
        if (TocList.SelectedItem is ManualSection section) RenderSection(section);
    }

    private void RenderNoMatches()
    {
        ContentHost.Children.Clear();
        // Built through MakeText, so the message also gets search highlighting.
        ContentHost.Children.Add(MakeText("No sections match your search.", 15, bold: false));
    }

    private void RenderSection(ManualSection section)
    {
        ContentHost.Children.Clear();
        // Clearing keeps heading lookups limited to the section now on screen.
        _headings.Clear();

        // Section title.
        var title = MakeText(section.DisplayTitle, 25, bold: true);
        title.Margin = new Thickness(0, 0, 0, 16);
        ContentHost.Children.Add(title);

        foreach (var block in section.Blocks)
        {
            var el = RenderBlock(block);
            // Only Head blocks rendered as TextBlocks are recorded, which is what Head produces in
            // RenderBlock.
            if (block.Kind == BlockKind.Head && el is TextBlock tb) _headings[block] = tb;
            ContentHost.Children.Add(el);
        }

        // Each new section starts at the top; GoTo scrolls to a heading afterwards.
        ContentScroller.ScrollToTop();
    }

    private FrameworkElement RenderBlock(ManualBlock block)
    {
        switch (block.Kind)
        {
            case BlockKind.Head:
            {
                var tb = MakeText(block.Text, 17, bold: true);
                tb.Margin = new Thickness(0, 18, 0, 6);
                return tb;
            }
            case BlockKind.Para:
            {
                var tb = MakeText(block.Text, 13.5, bold: false);
                tb.Margin = new Thickness(0, 0, 0, 11);
                return tb;
            }
            case BlockKind.Bullets:
                return MakeList(block.Items, ordered: false);
            case BlockKind.Steps:
                return MakeList(block.Items, ordered: true);
            case BlockKind.Code:
                return MakeCode(block.Text);
            case BlockKind.Note:
                return MakeNote(block.Text);
            default:
                // Unrecognised kinds render like a paragraph.
                return MakeText(block.Text, 13.5, bold: false);
        }
    }

    private FrameworkElement MakeList(IReadOnlyList<string> items, bool ordered)
    {
        var panel = new StackPanel { Margin = new Thickness(2, 0, 0, 11) };
        for (var i = 0; i < items.Count; i++)
        {
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 3) };
            // Numbered markers get a wider column to fit "10." and up.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ordered ? 26 : 16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Numbering restarts at 1 for each list.
            var marker = MakeText(ordered ? $"{i + 1}." : "•", 13.5, bold: false);
            // A resource reference keeps the colour in step if the resource changes later.
            marker.SetResourceReference(TextBlock.ForegroundProperty, "App.TextDim");
            Grid.SetColumn(marker, 0);

            var body = MakeText(items[i], 13.5, bold: false);
            Grid.SetColumn(body, 1);

            grid.Children.Add(marker);
            grid.Children.Add(body);
            panel.Children.Add(grid);
        }
        return panel;
    }

    private FrameworkElement MakeCode(string text)
    {
        // Code text is set directly rather than through AddInlines, so search matches are not
        // highlighted here.
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "App.Text");

        var border = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(4),
            Child = tb,
        };
        border.SetResourceReference(Border.BackgroundProperty, "App.Surface2");
        border.SetResourceReference(Border.BorderBrushProperty, "App.Border");
        border.BorderThickness = new Thickness(1);
        return border;
    }

    private FrameworkElement MakeNote(string text)
    {
        var tb = MakeText(text, 13, bold: false);
        var border = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 2, 0, 12),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Child = tb,
        };
        border.SetResourceReference(Border.BackgroundProperty, "App.Surface2");
        border.SetResourceReference(Border.BorderBrushProperty, "App.Accent");
        return border;
    }

    /// <summary>A wrapping TextBlock in the app's text colour, semi-bold when <paramref name="bold"/>,
    /// with any matches of the current search highlighted.</summary>
    private TextBlock MakeText(string text, double size, bool bold)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = size,
            LineHeight = size * 1.5,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "App.Text");
        AddInlines(tb, text);
        return tb;
    }

    // Appends text to a TextBlock, optionally highlighting case-insensitive matches of `_query`.
    private void AddInlines(TextBlock tb, string text)
    {
        tb.Inlines.Clear();
        if (string.IsNullOrWhiteSpace(_query))
        {
            tb.Inlines.Add(new Run(text));
            return;
        }
        int i = 0;
        while (i < text.Length)
        {
            // Example: query "map" in "Map and map" produces a highlighted "Map", a plain " and ",
            // and a highlighted "map"; Substring keeps the text's own casing.
            int idx = text.IndexOf(_query, i, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) { tb.Inlines.Add(new Run(text[i..])); return; }
            if (idx > i) tb.Inlines.Add(new Run(text[i..idx]));
            tb.Inlines.Add(new Run(text.Substring(idx, _query.Length)) { Background = HighlightBrush });
            // A match at the very end stops the loop without adding an empty run, and empty text
            // adds no inlines.
            i = idx + _query.Length;
        }
    }

    // --- open-as-PDF ---------------------------------------------------

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // EnsurePdf runs on the UI thread, so a wait cursor shows and is reset before anything
            // is launched.
            Mouse.OverrideCursor = Cursors.Wait;
            var pdfPath = ManualPdf.EnsurePdf();
            Mouse.OverrideCursor = null;

            if (pdfPath is not null)
            {
                // UseShellExecute hands the file to the default associated application.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
                return;
            }

            // No PDF available — fall back to HTML and tell the user how to get a real PDF.
            var html = ManualExport.BuildHtml();
            // A fixed file name, so each export overwrites the previous one.
            var htmlPath = Path.Combine(Path.GetTempPath(), "ftt-manual.html");
            // UTF-8 is written without a byte-order mark.
            File.WriteAllText(htmlPath, html, new System.Text.UTF8Encoding(false));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(htmlPath) { UseShellExecute = true });
            MessageBox.Show(this,
                "Opened the manual in your browser. To save it as a PDF, use your browser's Print command and choose \"Save as PDF\".",
                "Manual", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The cursor is reset here too, in case EnsurePdf threw before its own reset.
            Mouse.OverrideCursor = null;
            MessageBox.Show(this, ex.Message, "Couldn't open the manual", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
