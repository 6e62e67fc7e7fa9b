using FuelMapTuner.Controls;

namespace FuelMapTuner.ViewModels {

    /// <summary>
    ///     One channel offered in the formula gallery and the symbol menu: its identifier in the
    ///     formula, its name as the user sees it, and the InLog flag.
    /// </summary>
    public sealed record FormulaChannelChoice(string Token, string Display, bool InLog) : IChannelItem {
        /// <summary>
        /// Menus and galleries that show the item as text display the user-facing name.
        /// </summary>
        public override string ToString() => Display;
    }
}
