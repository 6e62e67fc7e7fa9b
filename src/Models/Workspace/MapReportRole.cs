namespace FuelMapTuner.Models.Workspace;

// A map's part in the tune-change report: none, the base tune, the edited tune or the logged data.
public enum MapReportRole { None, Base, Edited, Data }
