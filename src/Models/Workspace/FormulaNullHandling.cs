namespace FuelMapTuner.Models.Workspace;

// How a formula treats missing (null) operand values: count them as 0, or leave the cell/row
// without a result.
public enum FormulaNullHandling { TreatAsZero, IgnoreCell }
