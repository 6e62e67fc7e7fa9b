namespace FuelMapTuner;

/// <summary>What a formula's tokens name: log channels and signals (the default), or workspace maps by MapId.</summary>
public enum FormulaScope { Channels, Maps }
