namespace FuelMapTuner.Models.Workspace;

// Point colouring of a 2-D scatter plot: solid (or by Z when a Z channel is set), or shaded by
// point density.
public enum ScatterColorMode { Solid, Density }
