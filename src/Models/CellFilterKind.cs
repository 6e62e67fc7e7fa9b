namespace FuelMapTuner.Models
{
    /// <summary>
    /// The kind of a cell filter rule, in menu order (see CellFilterRule.KindHelp). Condition is
    /// the only kind without a numeric Value; it uses the rule's Formula.
    /// </summary>
    public enum CellFilterKind { MaxStdError, MaxStdErrorPct, MaxStdDev, MinConfidence, MinSamples, SigmaOutlier, Condition }
}
