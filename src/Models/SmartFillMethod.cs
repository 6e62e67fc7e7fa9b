namespace FuelMapTuner.Models
{
    /// <summary>Smart fill: confidence-weighted, or the classic plain average of non-zero cells.</summary>
    public enum SmartFillMethod { Confidence, Classic }
}
