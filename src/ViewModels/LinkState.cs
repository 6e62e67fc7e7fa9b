namespace FuelMapTuner.ViewModels;

/// <summary>A signal's link to a log column in Log Setup: none, a guess still to confirm, or set.</summary>
public enum LinkState { None, Guess, Sure }
