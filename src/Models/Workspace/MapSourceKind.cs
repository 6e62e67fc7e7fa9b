namespace FuelMapTuner.Models.Workspace;

// Where a map's values come from: typed by the user, averaged from a log channel, computed by its
// Formula, or kept in the config (ConfigMapId) — stored, loaded, built in or workspace-held.
public enum MapSourceKind { UserEntered, LogDerived, Computed, ConfigStored, Loaded, BuiltIn, Workspace }
