/*
 * A flat bindable bag of calculator inputs in which every property routes through Set. Set raises
 * PropertyChanged only when Equals reports a change. Nothing is range-checked or converted:
 * numbers are stored as given. The unit, fuel and other string settings fall back to their
 * defaults on null instead of becoming "". Set returns nothing, and no property notifies any
 * other.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// Settings backing the Power &amp; Torque calculator — fuel/induction assumptions,
    /// injector config/units/dead-time, mixture and air-correction assumptions, and
    /// pull-detection thresholds.
    /// </summary>
    public sealed class PowerTorqueSettings : INotifyPropertyChanged
    {
        private string _fuel = "gasoline";
        /// <summary>
        /// Null falls back to "gasoline" rather than "", so the fuel string is never null.
        /// </summary>
        public string Fuel { get => _fuel; set => Set(ref _fuel, value ?? "gasoline"); }

        /// <summary>
        /// With no initializer this starts at the enum's zero value.
        /// </summary>
        private Induction _induction;
        public Induction Induction { get => _induction; set => Set(ref _induction, value); }

        private bool _firesEveryRev = false;
        public bool FiresEveryRev { get => _firesEveryRev; set => Set(ref _firesEveryRev, value); }

        private double _bsfc = 0.475; // lb/hp/hr
        public double Bsfc { get => _bsfc; set => Set(ref _bsfc, value); }

        /// <summary>"cc/min" (default) or "lb/hr".</summary>
        private string _flowUnit = "cc/min";
        /// <summary>
        /// Null restores "cc/min", but other strings are not checked against the two documented
        /// units and are stored as given.
        /// </summary>
        public string FlowUnit { get => _flowUnit; set => Set(ref _flowUnit, value ?? "cc/min"); }

        /// <summary>Number of injectors on the primary circuit.</summary>
        private int _primaryCount = 4;
        /// <summary>
        /// There is no range check, so zero or negative injector counts are stored as given.
        /// </summary>
        public int PrimaryCount { get => _primaryCount; set => Set(ref _primaryCount, value); }

        /// <summary>Rated flow per primary injector, in <see cref="FlowUnit"/>.</summary>
        private double _primaryFlow = 0;
        /// <summary>
        /// Flow starts at 0, as do both dead times, until a value is entered.
        /// </summary>
        public double PrimaryFlow { get => _primaryFlow; set => Set(ref _primaryFlow, value); }

        private double _primaryDeadTimeMs = 0;
        public double PrimaryDeadTimeMs { get => _primaryDeadTimeMs; set => Set(ref _primaryDeadTimeMs, value); }

        /// <summary>When true, <see cref="SecondaryCount"/>/<see cref="SecondaryFlow"/>/<see cref="SecondaryDeadTimeMs"/> describe a secondary injector set.</summary>
        private bool _staged = false;
        /// <summary>
        /// The secondary fields keep their values (count 4, flow 0 by default) whether Staged is
        /// true or false.
        /// </summary>
        public bool Staged { get => _staged; set => Set(ref _staged, value); }

        private int _secondaryCount = 4;
        public int SecondaryCount { get => _secondaryCount; set => Set(ref _secondaryCount, value); }

        private double _secondaryFlow = 0;
        public double SecondaryFlow { get => _secondaryFlow; set => Set(ref _secondaryFlow, value); }

        private double _secondaryDeadTimeMs = 0;
        public double SecondaryDeadTimeMs { get => _secondaryDeadTimeMs; set => Set(ref _secondaryDeadTimeMs, value); }

        private double _ratedPressurePsi = 43.5; // stock ~3 bar
        /// <summary>
        /// Rated and running pressure both start at 43.5 psi, so with the defaults there is no
        /// difference between them.
        /// </summary>
        public double RatedPressurePsi { get => _ratedPressurePsi; set => Set(ref _ratedPressurePsi, value); }

        private double _runningPressurePsi = 43.5;
        public double RunningPressurePsi { get => _runningPressurePsi; set => Set(ref _runningPressurePsi, value); }

        private bool _mixtureCorrection = true;
        public bool MixtureCorrection { get => _mixtureCorrection; set => Set(ref _mixtureCorrection, value); }

        private bool _useLogTarget = true;
        public bool UseLogTarget { get => _useLogTarget; set => Set(ref _useLogTarget, value); }

        /// <summary>Custom best-power λ target used when <see cref="UseLogTarget"/> is false.</summary>
        private double _bestPowerLambda = 0.87;
        public double BestPowerLambda { get => _bestPowerLambda; set => Set(ref _bestPowerLambda, value); }

        private bool _saeCorrection = true;
        public bool SaeCorrection { get => _saeCorrection; set => Set(ref _saeCorrection, value); }

        private double _humidityPct = 60;
        public double HumidityPct { get => _humidityPct; set => Set(ref _humidityPct, value); }

        private double _airTemp = 77;
        /// <summary>
        /// AirTemp and AirTempUnit are independent properties: switching the unit from "F" does not
        /// convert the number, so 77 stays 77. Baro and BaroUnit behave the same way.
        /// </summary>
        public double AirTemp { get => _airTemp; set => Set(ref _airTemp, value); }

        private string _airTempUnit = "F";
        public string AirTempUnit { get => _airTempUnit; set => Set(ref _airTempUnit, value ?? "F"); }

        private double _baro = 29.92;
        public double Baro { get => _baro; set => Set(ref _baro, value); }

        private string _baroUnit = "inHg";
        public string BaroUnit { get => _baroUnit; set => Set(ref _baroUnit, value ?? "inHg"); }

        // ---- Pull detection ---------------------------------------------------------

        private double _minThrottlePct = 90;
        /// <summary>
        /// Stored as a percentage with a default of 90, and not clamped to 0–100.
        /// </summary>
        public double MinThrottlePct { get => _minThrottlePct; set => Set(ref _minThrottlePct, value); }

        private bool _rpmRisingOnly = true;
        public bool RpmRisingOnly { get => _rpmRisingOnly; set => Set(ref _rpmRisingOnly, value); }

        private double _rpmStep = 250;
        public double RpmStep { get => _rpmStep; set => Set(ref _rpmStep, value); }

        private int _minSamples = 5;
        public int MinSamples { get => _minSamples; set => Set(ref _minSamples, value); }

        /// <summary>Whether metric units are used.</summary>
        private bool _metric = false;
        /// <summary>
        /// Metric is independent of FlowUnit, AirTempUnit and BaroUnit, so toggling it changes none
        /// of those strings.
        /// </summary>
        public bool Metric { get => _metric; set => Set(ref _metric, value); }

        #region INPC plumbing
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name. The static Equals boxes value types before
        /// comparing, so equal doubles or enums raise nothing.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
