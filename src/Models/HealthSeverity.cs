namespace FuelMapTuner.Models
{
    /// <summary>How serious a log-health rule's finding is.</summary>
    public enum HealthSeverity { Info, Warning, Critical }

    /// <summary>Which extreme of a rule's measured value is the worst: the highest or the lowest.</summary>
    public enum HealthWorst { Max, Min }
}
