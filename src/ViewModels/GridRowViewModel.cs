/*
 * One bindable table row: a header label and the observable collection of cells shown across it.
 */
using System.Collections.ObjectModel;

namespace FuelMapTuner.ViewModels {

    public sealed class GridRowViewModel : NotifyBase {
        private string _rowHeader = "";

        public string RowHeader { get => _rowHeader; set => Set(ref _rowHeader, value); }

        public ObservableCollection<CellViewModel> Cells { get; } = [];
    }
}
