namespace FuelMapTuner.Help;

/// <summary>What a <see cref="ManualBlock"/> is: a heading, code, a paragraph, bullets, numbered steps or a note.</summary>
public enum BlockKind { Head, Code, Para, Bullets, Steps, Note }
