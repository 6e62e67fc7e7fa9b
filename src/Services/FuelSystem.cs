namespace FuelMapTuner.Services;

/// <summary>The ECU's fuel model a workspace template is built for (menu order, see <see cref="WorkspaceTemplates.Systems"/>).</summary>
public enum FuelSystem { AlphaN, SpeedDensity, VE, MassAir, Blend }

/// <summary>How the ECU corrects the fuel in closed loop (see <see cref="WorkspaceTemplates.Corrections"/>).</summary>
public enum FuelCorrection { None, ClosedLoop, Trims }
