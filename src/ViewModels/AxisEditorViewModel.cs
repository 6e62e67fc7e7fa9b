/*
 * Holds an editable draft of one grid's two axes and compares it with the axes the grid had when
 * the editor opened. The constructor loads both AxisDraftViewModel instances from the grid and
 * keeps a copy of the original axes from MainViewModel.AxesOf. Every later edit on either axis,
 * every direction change and every swap ends in OnChanged. OnChanged re-raises CanApply, Summary
 * and HasChanges and fires PreviewChanged. Result packs the two axis specs and the two directions
 * into a GridAxes value, and Mode picks how existing cells are carried over.
 */
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.ViewModels {
    /// <summary>
    ///     Draft of one workspace grid's axes, edited before it is applied.
    /// </summary>
    public sealed class AxisEditorViewModel : NotifyBase {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Taken once in the constructor and never replaced, so HasChanges and Summary measure
        /// against the grid as it was when the editor opened.
        /// </summary>
        private readonly MainViewModel.GridAxes _original;

        private bool _rowsHighestAtTop;
        private bool _columnsHighestAtLeft;
        /// <summary>
        /// Starts false, so Mode starts as KeepCells.
        /// </summary>
        private bool _interpolate;

        public AxisDraftViewModel X { get; } = new(isY: false);
        public AxisDraftViewModel Y { get; } = new(isY: true);

        public IReadOnlyList<int> DecimalChoices { get; } = [0, 1, 2, 3];

        public AxisEditorViewModel(MainViewModel vm, GridDefinition grid) {
            _vm = vm;
            Grid = grid;
            _original = MainViewModel.AxesOf(grid);

            X.Load(grid.AxisX, grid.ReverseX);
            Y.Load(grid.AxisY, grid.ReverseY);
            _rowsHighestAtTop = grid.ReverseY;
            _columnsHighestAtLeft = grid.ReverseX;
            // Read once here; the list is not refreshed while the editor is open.
            MapsWithValues = vm.MapsWithValuesOn(grid);

            // Both axes share one Changed handler. The LoadChanged handler switches the other axis
            // off whenever one axis is switched to load.
            foreach (var axis in new[] { X, Y }) {
                axis.Changed += OnChanged;
                axis.LoadChanged += changedAxis => {
                    // Only switching load on needs action. If the change below raises LoadChanged
                    // on the other axis, that call arrives with IsLoad false and stops here.
                    if (!changedAxis.IsLoad)
                        return;

                    var other = changedAxis == X ? Y : X;
                    other.IsLoad = false;
                };
            }

            // Entering a direction on the Y axis decides whether the first row is the highest
            // or the lowest breakpoint. The same goes for the X axis and the leftmost column.
            Y.DirectionEntered += highestFirst => RowsHighestAtTop = highestFirst;
            // Going through the property setters means a direction entered on an axis also raises
            // the mirror property and runs OnChanged.
            X.DirectionEntered += highestFirst => ColumnsHighestAtLeft = highestFirst;

            SwapCommand = new RelayCommand(Swap);
        }

        public GridDefinition Grid { get; }

        public IReadOnlyList<string> SignalChoices => _vm.AxisSignalChoices;

        public string Heading => "Axes of " + Grid.Label;

        /// <summary>
        /// Recomputed on every read and not raised by OnChanged. It lists every workspace map whose
        /// grid compares equal to this one with ==.
        /// </summary>
        public string MapsOnGrid {
            get {
                var names = _vm.WorkspaceMaps
                    .Where(map => _vm.Workspace.GridOf(map) == Grid)
                    .Select(map => map.Name)
                    .ToList();

                return names.Count == 0
                    ? "No maps use this grid yet."
                    : "Maps on this grid: " + string.Join(", ", names);
            }
        }

        public bool RowsHighestAtTop {
            get => _rowsHighestAtTop;
            set {
                // Set returns false when the value is unchanged, which skips both the mirror
                // notification and OnChanged.
                if (!Set(ref _rowsHighestAtTop, value))
                    return;

                Raise(nameof(RowsLowestAtTop));
                OnChanged();
            }
        }

        /// <summary>
        /// Has no field of its own. It is the inverse of RowsHighestAtTop so that two options can
        /// each bind one, and writing it goes through the other setter.
        /// </summary>
        public bool RowsLowestAtTop {
            get => !_rowsHighestAtTop;
            set => RowsHighestAtTop = !value;
        }

        public bool ColumnsHighestAtLeft {
            get => _columnsHighestAtLeft;
            set {
                if (!Set(ref _columnsHighestAtLeft, value))
                    return;

                Raise(nameof(ColumnsLowestAtLeft));
                OnChanged();
            }
        }

        public bool ColumnsLowestAtLeft {
            get => !_columnsHighestAtLeft;
            set => ColumnsHighestAtLeft = !value;
        }

        /// <summary>True while the axes are swapped. The swapped shape is part of the result.</summary>
        public bool Swapped { get; private set; }

        /// <summary>Names of hand-entered maps on this grid.</summary>
        public List<string> MapsWithValues { get; }

        public bool HasMapsWithValues => MapsWithValues.Count > 0;

        public string MapsWithValuesText =>
            "Hand-entered maps on this grid ("
            + string.Join(", ", MapsWithValues)
            + ") when the breakpoints change:";

        /// <summary>
        /// Only raises KeepCells. The choice feeds neither HasChanges nor Summary, so it is not a
        /// change by itself.
        /// </summary>
        public bool Interpolate {
            get => _interpolate;
            set {
                if (!Set(ref _interpolate, value))
                    return;

                Raise(nameof(KeepCells));
            }
        }

        public bool KeepCells {
            get => !_interpolate;
            set => Interpolate = !value;
        }

        public MainViewModel.RegridMode Mode =>
              _interpolate
            ? MainViewModel.RegridMode.Interpolate
            : MainViewModel.RegridMode.KeepCells;

        public RelayCommand SwapCommand { get; }

        /// <summary>
        /// Both axes must have breakpoint lists before a result can be built; HasChanges checks
        /// this before calling Result.
        /// </summary>
        public bool CanApply => X.Breakpoints is not null && Y.Breakpoints is not null;

        public event Action? PreviewChanged;

        // --- The axes as they will become -------------------------------------

        public MainViewModel.GridAxes Result() =>
            new(X.Spec(), Y.Spec(), RowsHighestAtTop, ColumnsHighestAtLeft);

        public bool HasChanges {
            get {
                if (!CanApply)
                    return false;

                var result = Result();
                // A swap alone counts as a change even if the breakpoints match. Swapping twice
                // clears Swapped, and then only the field comparisons decide.
                return Swapped
                    || !SameAxis(result.X, _original.X)
                    || !SameAxis(result.Y, _original.Y)
                    || result.ReverseY != _original.ReverseY
                    || result.ReverseX != _original.ReverseX;

                // Breakpoints must match element by element, in the same order and count, with
                // exact double equality.
                static bool SameAxis(MainViewModel.AxisSpec a, MainViewModel.AxisSpec b) =>
                       a.Channel == b.Channel
                    && a.Units == b.Units
                    && a.Decimals == b.Decimals
                    && a.IsLoad == b.IsLoad
                    && a.HighLoadAtLowEnd == b.HighLoadAtLowEnd
                    && a.Breakpoints.SequenceEqual(b.Breakpoints);
            }
        }

        public string Summary {
            get {
                if (X.HasError || Y.HasError)
                    return "Fix the breakpoints marked in red.";

                // The null-forgiving reads rely on the error check above: when neither axis
                // reports an error, both lists are taken as present.
                var xCount = X.Breakpoints!.Count;
                var yCount = Y.Breakpoints!.Count;
                var xBefore = _original.X.Breakpoints.Count;
                var yBefore = _original.Y.Breakpoints.Count;

                // For example, a grid that is now 16 × 12 and gets 20 column breakpoints yields
                // "will be 20 columns × 12 rows (now 16 × 12)."
                var size = xCount == xBefore && yCount == yBefore
                    ? $"{Grid.Id} stays {xCount} columns × {yCount} rows."
                    : $"{Grid.Id} will be {xCount} columns × {yCount} rows (now {xBefore} × {yBefore}).";

                if (Swapped)
                    size += " X and Y are swapped: maps on this grid are turned with them.";

                // The size text is discarded when nothing differs from the original, so an
                // untouched editor reads "No changes yet."
                return HasChanges ? size : "No changes yet.";
            }
        }

        /// <summary>
        ///     Column and row headers exactly as the table will show them, left to right and
        ///     top to bottom, rounded to each axis's decimals. Lets the user check that what
        ///     they typed is what they meant, before anything is changed.
        /// </summary>
        public (List<string> Columns, List<string> Rows) Preview() {
            // A missing list gives no headers rather than failing, so the preview can still be
            // built while an axis has an error.
            var columns = (X.Breakpoints ?? []).Select(v => Label(v, X.Decimals)).ToList();
            var rows = (Y.Breakpoints ?? []).Select(v => Label(v, Y.Decimals)).ToList();

            // The directions above are reflected here.
            if (RowsHighestAtTop)
                rows.Reverse();

            // Labels follow breakpoint order unless that direction is highest first. With
            // breakpoints 500, 1000, 2000 and ColumnsHighestAtLeft, the columns read 2000, 1000,
            // 500.
            if (ColumnsHighestAtLeft)
                columns.Reverse();

            return (columns, rows);
        }

        private void OnChanged() {
            Raise(nameof(CanApply));
            Raise(nameof(Summary));
            Raise(nameof(HasChanges));
            PreviewChanged?.Invoke();
        }

        private void Swap() {
            // A separate copy is needed because X.CopyFrom(Y) overwrites X before Y can take its
            // old contents.
            var oldX = new AxisDraftViewModel(isY: false);
            oldX.CopyFrom(X);

            X.CopyFrom(Y);
            Y.CopyFrom(oldX);

            // The axes trade ends, so the directions travel with the number lists.
            (_rowsHighestAtTop, _columnsHighestAtLeft) = (_columnsHighestAtLeft, _rowsHighestAtTop);
            foreach (var property in new[] { nameof(RowsHighestAtTop), nameof(RowsLowestAtTop), nameof(ColumnsHighestAtLeft), nameof(ColumnsLowestAtLeft) })
                Raise(property);

            // Toggles, so swapping back returns Swapped to false.
            Swapped = !Swapped;
            OnChanged();
        }

        /// <summary>
        /// Rounds to at most d decimals, drops trailing zeros and always uses a dot. With d = 2,
        /// 1.256 gives "1.26" and 1.5 gives "1.5"; a d of 0 or less gives a whole number.
        /// </summary>
        internal static string Label(double v, int d) =>
              v.ToString(d <= 0 ? "0" : "0." + new string('#', d),
                         System.Globalization.CultureInfo.InvariantCulture);
    }
}
