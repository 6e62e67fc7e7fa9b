namespace FuelMapTuner.Models
{
    /// <summary>Engine induction for the power/torque estimate; boosted engines reference the rail to boost.</summary>
    public enum Induction { NaturallyAspirated, Turbocharged, Supercharged }
}
