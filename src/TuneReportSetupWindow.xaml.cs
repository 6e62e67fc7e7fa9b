/*
 * Builds a picker dialog with one block per grid passed in. Each block has Base, Edited and Data
 * combo boxes, which list "(none)" followed by that grid's maps and start on the saved roles whose
 * GridId matches. Ok_Click checks that every grid has both a Base and an Edited map or neither,
 * and that at least one grid has a Base. It then rebuilds Roles with one entry per grid and sets
 * DialogResult. Roles is filled only on a successful OK, so callers read it after ShowDialog
 * returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner
{
    // One picker block per grid: a grid may carry its own Base, Edited and Data maps (e.g. an
    // Alpha-N table and a speed-density table) and may be left out by choosing "(none)". Picks are
    // returned as per-grid role assignments.
    public partial class TuneReportSetupWindow : Window
    {
        /// <summary>
        /// A null Id marks the "(none)" entry; ToString returns Name so the item still displays by
        /// name outside the DisplayMemberPath binding.
        /// </summary>
        public sealed record MapChoice(string? Id, string Name)
        {
            public override string ToString() => Name;
        }

        private readonly List<GridPick> _picks = new();
        public List<MainViewModel.ReportRoles> Roles { get; } = new();

        public TuneReportSetupWindow(IReadOnlyList<(Models.Workspace.GridDefinition Grid, IReadOnlyList<(string Id, string Name)> Maps)> grids,
                                     IReadOnlyList<MainViewModel.ReportRoles> saved)
        {
            InitializeComponent();
            if (grids.Count > 1)
                IntroText.Text = "Each grid has its own Base, Edited and Data maps (e.g. an Alpha-N table and a speed-density table). The report covers every grid with a Base and an Edited map; leave a grid's Base as “(none)” to leave it out. Your choice is saved to the workspace and used automatically next time.";

            foreach (var (grid, maps) in grids)
            {
                // With no saved entry for this grid, s is null and every picker below starts on
                // "(none)".
                var s = saved.FirstOrDefault(r => r.GridId == grid.Id);
                var choices = new List<MapChoice> { new(null, "(none)") };
                choices.AddRange(maps.Select(m => new MapChoice(m.Id, m.Name)));

                var panel = new StackPanel();
                // Local function captures this iteration's panel and choices, so all three pickers
                // of a grid share one item list and land in the same block.
                ComboBox Pick(string title, string? note, string? selected)
                {
                    panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                    var combo = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(MapChoice.Name), SelectedValuePath = nameof(MapChoice.Id), Margin = new Thickness(0, 4, 0, note == null ? 10 : 2) };
                    combo.SelectedValue = selected;
                    // When the saved id matches no current map, nothing is selected, so the picker
                    // falls back to index 0, "(none)".
                    if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
                    panel.Children.Add(combo);
                    if (note != null) panel.Children.Add(new TextBlock { Text = note, FontSize = 11, Foreground = (Brush)FindResource("App.TextDim"), Margin = new Thickness(0, 0, 0, 4) });
                    return combo;
                }

                var baseCb = Pick("Base map (the tune before edits)", null, s?.BaseId);
                var editedCb = Pick("Edited map (the tune after edits)", null, s?.EditedId);
                var dataCb = Pick("Data / error map (optional — what the log asked for, e.g. a lambda-difference map)", "Leave as “(none)” to report the applied change only.", s?.DataId);
                _picks.Add(new GridPick(grid.Id, grid.Label, baseCb, editedCb, dataCb));

                // With a single grid, its block is added without a titled GroupBox.
                if (grids.Count > 1)
                    GridsPanel.Children.Add(new GroupBox
                    {
                        Header = grid.Label,
                        Content = panel,
                        Padding = new Thickness(8, 6, 8, 2),
                        Margin = new Thickness(0, 0, 0, 10)
                    });
                else
                    GridsPanel.Children.Add(panel);
            }
        }

        /// <summary>
        /// Yields null for "(none)" because that choice's Id is null.
        /// </summary>
        private static string? IdOf(ComboBox cb) => cb.SelectedValue as string;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Flags a grid where exactly one of Base and Edited is set; e.g. Base chosen with
            // Edited "(none)" gives false != true, so the first such grid is named.
            var mismatched = _picks.FirstOrDefault(p => (IdOf(p.Base) == null) != (IdOf(p.Edited) == null));
            if (mismatched != null)
            {
                MessageBox.Show(this, $"{mismatched.Label}: choose both a Base map and an Edited map, or leave both as “(none)” to leave this grid out.", "Tune Report", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // After the check above, an all-null Base means every grid was left out.
            if (_picks.All(p => IdOf(p.Base) == null))
            {
                MessageBox.Show(this, _picks.Count > 1 ? "Choose a Base map and an Edited map on at least one grid." : "Choose a Base map and an Edited map.", "Tune Report", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Roles.Clear();
            // Left-out grids still get an entry, with null Base and Edited ids, in the order the
            // grids were passed in.
            Roles.AddRange(_picks.Select(p => new MainViewModel.ReportRoles(p.GridId, IdOf(p.Base), IdOf(p.Edited), IdOf(p.Data))));
            DialogResult = true;
        }

        private sealed record GridPick(string GridId, string Label, ComboBox Base, ComboBox Edited, ComboBox Data);
    }
}
