namespace FuelMapTuner.ViewModels;

/// <summary>A "Check My Setup" finding: all good, for information, a warning, or a problem.</summary>
public enum DiagnosticSeverity { Ok, Info, Warning, Problem }
