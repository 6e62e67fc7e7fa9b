namespace FuelMapTuner;

/// <summary>What the unsaved-changes prompt was answered with. Cancel is the default, so a prompt closed without a choice keeps the work open.</summary>
public enum UnsavedChangesChoice { Cancel, Save, No }
