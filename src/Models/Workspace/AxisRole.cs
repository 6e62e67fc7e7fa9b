namespace FuelMapTuner.Models.Workspace;

// Which of its grid's two axes an axis definition is: X across the top, Y down the side.
public enum AxisRole { X, Y }
