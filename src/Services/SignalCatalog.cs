/*
 * Builds a fixed, ordered list of built-in signal definitions once, during type initialization,
 * and exposes it as Defaults. It also exposes Version, a twelve-character hex fingerprint taken
 * from those definitions' ids and aliases. Every entry is made by one of two factory helpers: S
 * fills every field and marks the entry as built in, and N does the same and also flags it as
 * Numbered. Because Version reads Defaults, the two static initializers must run in their declared
 * order. SignalLibraryFile is a separate, plain XML-serializable container holding a format
 * number, a list of signal definitions and a list of log profiles.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

/// <summary>The built-in <see cref="SignalDefinition"/> catalogue: every quantity an ECU
/// log might carry, in a nominated unit and with the column headers it is recognised by.
/// This is what a fresh library starts from.</summary>
public static class SignalCatalog
{
    /// <summary>
    /// Reads Defaults, so it works only because Version is declared after Defaults. Static
    /// initializers run in source order, and if Version came first, Defaults would still be null
    /// here and type initialization would fail. It runs once, so the result is fixed for the life
    /// of the process.
    /// </summary>
    private static string ComputeVersion()
    {
        // Each definition contributes one line of the form Id:alias1,alias2,..., and the lines are
        // joined with newlines in list order. For example, an entry TIME with aliases time and
        // timestamp would give TIME:time,timestamp. Only ids and alias lists go in, so changing a
        // name, unit, range, category, description or the Numbered flag leaves the result
        // unchanged. Adding, removing or reordering definitions or aliases changes it.
        var basis = string.Join("\n", Defaults.Select(d => d.Id + ":" + string.Join(",", d.Aliases)));
        // Hashes the UTF-8 bytes of that text with SHA-256 and keeps only the first 6 of the 32
        // hash bytes. The result is always exactly 12 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)), 0, 6);
    }

    /// <summary>
    /// Shared factory for every catalogue entry. It copies each argument into the matching property
    /// and sets BuiltIn to true. It turns the params aliases into a fresh list, so later edits to
    /// Aliases never touch the caller's array, and the list is empty rather than null when no
    /// aliases are passed. A null min or max leaves that side of the typical range open, as TIME
    /// does with its null maximum.
    /// </summary>
    private static SignalDefinition S(string id, string name, string category, string quantity,
        string? unit, double? min, double? max, string description, params string[] aliases) =>
        new()
        {
            Id          = id,
            Name        = name,
            Category    = category,
            Quantity    = quantity,
            Unit        = unit,
            TypicalMin  = min,
            TypicalMax  = max,
            Description = description,
            Aliases     = aliases.ToList(),
            BuiltIn     = true,
        };

    // A Numbered family accepts a per-cylinder or per-bank number suffix ("_1", "_2", ...).
    private static SignalDefinition N(string id, string name, string category, string quantity,
        string? unit, double? min, double? max, string description, params string[] aliases)
    {
        // Delegates to S so numbered entries get exactly the same fields and BuiltIn flag as plain
        // ones; the flag set next is the only difference.
        var definition = S(id, name, category, quantity, unit, min, max, description, aliases);
        // Set after S returns because S has no parameter for it. Entries such as LAMBDA, STFT,
        // INJ_PRI and EGT go through N and carry this flag, while LAMBDA_TARGET and INJ_PRI_DUTY
        // go through S and do not.
        definition.Numbered = true;
        return definition;
    }

    /// <summary>
    /// Called once, by the Defaults initializer, and returns a new List in the order written here.
    /// That order becomes the order of Defaults and of the Version hash basis, so moving an entry
    /// changes Version. The dashed headings are only comments; each entry's own Category string is
    /// what gets stored, so ECT through OIL_PRESS sit under the Boost heading yet carry Category
    /// Temperatures. Unitless entries such as KNOCK and GEAR pass an empty string as unit, not
    /// null. Aliases are lower-case with no spaces, a few ending in @ and a digit.
    /// </summary>
    private static List<SignalDefinition> Build() =>
    [
        // --- Time (the X axis of the Data Graph and the clock for delays/rolling averages) ---
        S("TIME", "Time", "Log", "Time", "s", 0, null,
            "Time since the log started — the X axis of the Data Graph and the clock for delays, rates and rolling averages. Always in seconds in FTT, whatever the log records (s, ms, µs).",
            "time", "timestamp", "elapsed", "elapsedtime", "logtime", "timesec",
            "seconds", "sessiontime", "timeelapsed", "timestampsec"),

        // --- Engine ---
        S("RPM", "Engine speed", "Engine", "Speed (rotation)", "rpm", 0, 22000,
            "Engine RPM.",
            "rpm", "enginerpm", "enginespeed", "engspeed", "rpmengine", "revs", "tach"),
        S("TPS", "Throttle position", "Engine", "Percent", "%", 0, 105,
            "How far the throttle is open.",
            "tps", "tp", "throttle", "throttleposition", "throttlepos", "throttlepct", "thr"),
        S("APP", "Accelerator pedal position", "Engine", "Percent", "%", 0, 105,
            "Accelerator pedal position (drive-by-wire).",
            "app", "pedal", "pedalposition", "pedalpos", "accelpedal", "acceleratorpedal"),
        S("MAP", "Manifold absolute pressure", "Engine", "Pressure", "kPa", 0, 400,
            "Intake manifold pressure. Choose a gauge unit (psi (gauge)) to see it as boost/vacuum.",
            "map", "manifoldpressure", "iap", "intakeairpressure", "manifoldabsolutepressure",
            "manifoldabspres", "internalmapsensor", "boost", "mapkpa"),
        S("BARO", "Barometric pressure", "Engine", "Pressure", "kPa", 50, 110,
            "Ambient (barometric) pressure.",
            "baro", "barometricpressure", "barometer", "sap", "ambientpressure", "atmosphericpressure"),
        S("LOAD", "Engine load (ECU calculated)", "Engine", "Percent", "%", 0, 400,
            "ECU-calculated engine load.",
            "load", "engineload", "calcload", "calculatedload"),
        S("MAF", "Mass airflow", "Engine", "Mass flow", "g/s", 0, 1000,
            "Mass airflow sensor reading.",
            "maf", "massairflow", "mafflow", "airflow", "mafgs"),
        S("VE", "Volumetric efficiency", "Engine", "Percent", "%", 0, 200,
            "VE value the ECU used (VE-based systems).",
            "ve", "veefficiency", "veefficiencypct", "volumetricefficiency", "veeffectiveefficiency"),
        S("AN_BLEND", "Alpha-N blend", "Engine", "Percent", "%", 0, 100,
            "How much of the fuel came from the throttle (Alpha-N) map vs the pressure (speed density) map.",
            "alphanfuel", "alphanblend", "pctalphanfuel", "alphanpct", "anblend"),
        S("TPS_RATE", "Throttle rate", "Engine", "Other", "%/s", null, null,
            "How fast the throttle is moving.",
            "deltatps", "tpsrate", "throttlerate", "tpsdot"),
        N("CAM_IN", "Intake cam angle", "Engine", "Angle", "°", -60, 60,
            "Intake cam position (variable cam timing). CAM_IN_1/_2 per bank.",
            "intakecam", "intakecamangle", "camintake", "intakecamposition", "vvtintake"),
        N("CAM_EX", "Exhaust cam angle", "Engine", "Angle", "°", -60, 60,
            "Exhaust cam position (variable cam timing). CAM_EX_1/_2 per bank.",
            "exhaustcam", "exhaustcamangle", "camexhaust", "exhaustcamposition", "vvtexhaust"),

        N("LAMBDA", "Lambda", "Mixture", "Mixture", "λ", 0.5, 1.6,
            "Measured air/fuel mixture (wideband). LAMBDA_1 / LAMBDA_2 for bank (or cylinder) 1 and 2.",
            "lambda", "o2general", "o2", "wideband", "widebando2", "wbo2", "o2sensor", "ego",
            "afr", "measuredlambda", "lambdasensor", "closedloopveprobe", "o2bank", "o2cyl",
            "lambdacyl", "measuredafr", "o2leftbank@1", "o2rightbank@2"),
        S("LAMBDA_TARGET", "Lambda target", "Mixture", "Mixture", "λ", 0.6, 1.3,
            "Target mixture the ECU aims for.",
            "lambdatarget", "targetlambda", "o2target", "afrtarget", "targetafr",
            "veo2closedlooptarget", "lambdaaim"),
        S("CL_CORR", "Closed-loop correction", "Mixture", "Percent", "%", -50, 50,
            "Real-time closed-loop fuel correction.",
            "o2correction", "closedloopcorrection", "clcorrection", "o2corr", "egocorrection", "lambdacorrection"),
        N("STFT", "Short-term fuel trim", "Mixture", "Percent", "%", -50, 50,
            "Short-term closed-loop trim. STFT_1/_2 per bank.",
            "stft", "shorttermfueltrim", "veclosedloopstft", "shorttermtrim"),
        N("LTFT", "Long-term fuel trim", "Mixture", "Percent", "%", -50, 50,
            "Long-term (learned) trim. LTFT_1/_2 per bank.",
            "ltft", "longtermfueltrim", "veclosedloopactiveltft", "longtermtrim"),
        S("ETHANOL", "Ethanol content", "Mixture", "Percent", "%", 0, 100,
            "Flex-fuel sensor ethanol content.",
            "ethanol", "ethanolcontent", "ethanolpct", "flexfuel", "ffs", "e85content", "fuelethanol"),

        // --- Fuel ---
        N("INJ_PRI", "Injector pulse width (primary)", "Fuel", "Time", "ms", 0, 40,
            "Primary injector pulse width. INJ_PRI_1, INJ_PRI_2… per cylinder.",
            "injectiontime", "primaryinjectiontime", "injectiontimea", "injpw", "injectorpulsewidth",
            "pulsewidth", "pw1", "injpricyl", "injprimarycyl", "fuelopentime"),
        N("INJ_SEC", "Injector pulse width (secondary)", "Fuel", "Time", "ms", 0, 40,
            "Secondary injector pulse width. INJ_SEC_1, INJ_SEC_2… per cylinder.",
            "secondaryinjectiontime", "injectiontimeb", "pw2", "injseccyl", "injsecondarycyl"),
        S("INJ_PRI_DUTY", "Injector duty (primary)", "Fuel", "Percent", "%", 0, 100,
            "Primary injector duty cycle.",
            "injectorduty", "dutycycleprimary", "injectiondutya", "injduty", "dutycycle", "fueldutycycle"),
        S("INJ_SEC_DUTY", "Injector duty (secondary)", "Fuel", "Percent", "%", 0, 100,
            "Secondary injector duty cycle.",
            "dutycyclesecondary", "injectiondutyb"),
        S("FUEL_PRESS", "Fuel pressure", "Fuel", "Pressure", "psi (gauge)", 0, 150,
            "Measured fuel pressure.",
            "fuelpressure", "fuelpress", "fuelpres", "fp"),
        S("FUEL_TEMP", "Fuel temperature", "Fuel", "Temperature", "F", -40, 200,
            "Fuel temperature.",
            "fueltemp", "fueltemperature"),
        S("FUEL_FLOW", "Fuel flow", "Fuel", "Mass flow", "lb/hr", 0, null,
            "Total fuel flow.",
            "fuelflowtotal", "fuelflow", "vetotalflow"),
        S("ACCEL_ENRICH", "Acceleration enrichment", "Fuel", "Other", "", null, null,
            "Acceleration fuel enrichment active/amount.",
            "accelerationfuelenrichment", "accelenrich", "ae"),

        // --- Ignition ---
        N("IGN_ADV", "Ignition advance", "Ignition", "Angle", "°", -20, 70,
            "Ignition advance (° BTDC). IGN_ADV_1, IGN_ADV_2… per cylinder.",
            "ignitiontiming", "ignadv", "ignadvcyl", "timing", "sparkadvance", "ignitionadvance", "advance"),
        N("KNOCK", "Knock level", "Ignition", "Other", "", 0, null,
            "Knock level / count. KNOCK_1, KNOCK_2… per cylinder.",
            "knock", "knocklevel", "knockcount", "knockcyl"),
        N("KNOCK_RETARD", "Knock retard", "Ignition", "Angle", "°", 0, 30,
            "Timing pulled for knock. KNOCK_RETARD_1… per cylinder.",
            "knockretard", "knockretardcyl", "knockcorrection"),
        S("DWELL", "Coil dwell", "Ignition", "Time", "ms", 0, 10,
            "Coil dwell time.",
            "ignitiondwell", "dwell"),

        // --- Boost ---
        S("BOOST_TARGET", "Boost target", "Boost", "Pressure", "kPa", 0, 400,
            "Manifold pressure the boost control aims for.",
            "boosttarget", "targetboost", "boostsetpoint", "maptarget"),
        S("DOME_PRESS", "Wastegate dome pressure", "Boost", "Pressure", "psi (gauge)", 0, 100,
            "Pressure (usually CO2) the boost controller puts on the wastegate dome — what most ECUs regulate to control boost.",
            "domepressure", "domepress", "wastegatedome", "wgdome", "dome", "co2pressure", "boostcontrolpressure"),
        S("DOME_TARGET", "Wastegate dome target", "Boost", "Pressure", "psi (gauge)", 0, 100,
            "Dome pressure the boost controller aims for.",
            "dometarget", "targetdome", "domepressuretarget", "targetdomepressure"),
        S("WGDC", "Wastegate duty", "Boost", "Percent", "%", 0, 100,
            "Boost-control solenoid duty cycle.",
            "wgdc", "wastegateduty", "boostduty", "boostcontrolduty", "wgduty"),
        S("ECT", "Coolant temperature", "Temperatures", "Temperature", "F", -40, 300,
            "Engine coolant temperature.",
            "enginetemp", "enginetemperature", "coolanttemp", "coolanttemperature", "ect", "clt", "watertemp", "engtemp"),
        S("IAT", "Intake air temperature", "Temperatures", "Temperature", "F", -40, 300,
            "Intake air temperature.",
            "airtemperature", "airtemperatureintake", "inletairtemp", "iat", "mat",
            "intakeairtemp", "intaketemp", "airtemp", "chargetemp"),
        S("AMBIENT_TEMP", "Ambient temperature", "Temperatures", "Temperature", "F", -40, 140,
            "Outside air temperature.",
            "ambienttemp", "ambienttemperature", "outsidetemp", "outsideairtemp", "aat"),
        N("EGT", "Exhaust gas temperature", "Temperatures", "Temperature", "F", 0, 2000,
            "Exhaust gas temperature. EGT_1, EGT_2… per cylinder.",
            "egt", "exhaustgastemp", "exhaustgastemperature", "egtcyltemperature", "egtcyl"),
        S("OIL_TEMP", "Oil temperature", "Temperatures", "Temperature", "F", -40, 350,
            "Engine oil temperature.",
            "oiltemp", "oiltemperature"),
        S("OIL_PRESS", "Oil pressure", "Temperatures", "Pressure", "psi (gauge)", 0, 150,
            "Engine oil pressure.",
            "oilpressure", "oilpress", "oilpres", "op"),

        // --- Electrical ---
        S("VBATT", "Battery voltage", "Electrical", "Voltage", "V", 6, 18,
            "System / battery voltage.",
            "batteryvoltage", "battery", "vbatt", "fuelsystemvoltage", "batvolts", "systemvoltage", "batteryvolt", "batteryvolts"),

        // --- Vehicle ---
        S("VSS", "Vehicle speed", "Vehicle", "Speed", "mph", 0, 300,
            "Vehicle speed.",
            "vss", "speed", "vehiclespeed", "groundspeed"),
        S("GPS_SPEED", "GPS speed", "Vehicle", "Speed", "mph", 0, 300,
            "Speed from GPS.",
            "gpsspeed", "speedgps"),
        S("GEAR", "Gear", "Vehicle", "Other", "", 0, 10,
            "Selected gear.",
            "gear", "gearposition", "currentgear"),
        S("WHEEL_SPEED_LF", "Wheel speed, left front", "Vehicle", "Speed", "mph", 0, 300,
            "Left front wheel speed.",
            "wheelspeedlf", "lfwheelspeed", "wheelspeedfl", "flwheelspeed", "wheelspeedleftfront"),
        S("WHEEL_SPEED_RF", "Wheel speed, right front", "Vehicle", "Speed", "mph", 0, 300,
            "Right front wheel speed.",
            "wheelspeedrf", "rfwheelspeed", "wheelspeedfr", "frwheelspeed", "wheelspeedrightfront"),
        S("WHEEL_SPEED_LR", "Wheel speed, left rear", "Vehicle", "Speed", "mph", 0, 300,
            "Left rear wheel speed.",
            "wheelspeedlr", "lrwheelspeed", "wheelspeedrl", "rlwheelspeed", "wheelspeedleftrear"),
        S("WHEEL_SPEED_RR", "Wheel speed, right rear", "Vehicle", "Speed", "mph", 0, 300,
            "Right rear wheel speed.",
            "wheelspeedrr", "rrwheelspeed", "wheelspeedrightrear"),
        S("ACCEL_LAT", "Lateral acceleration", "Vehicle", "Acceleration", "g", -5, 5,
            "Sideways g-force.",
            "accellat", "lateralaccel", "lateralacceleration", "latg", "gforcelat", "lateralg"),
        S("ACCEL_LONG", "Longitudinal acceleration", "Vehicle", "Acceleration", "g", -5, 5,
            "Forward/braking g-force.",
            "accellong", "longitudinalaccel", "longitudinalacceleration", "longg", "gforcelong", "longitudinalg"),
        S("STEER_ANGLE", "Steering angle", "Vehicle", "Angle", "°", -720, 720,
            "Steering wheel angle.",
            "steerangle", "steeringangle", "steering"),
        S("BRAKE_PRESS", "Brake pressure", "Vehicle", "Pressure", "psi (gauge)", 0, 3000,
            "Brake line pressure.",
            "brakepress", "brakepressure", "brakepres", "brakeline"),
        S("SUSP_LF", "Suspension travel, left front", "Vehicle", "Distance", "mm", 0, 400,
            "Left front shock/suspension travel.",
            "susplf", "suspensionlf", "lfshock", "shocklf", "suspfl", "lfsuspension", "suspensionleftfront"),
        S("SUSP_RF", "Suspension travel, right front", "Vehicle", "Distance", "mm", 0, 400,
            "Right front shock/suspension travel.",
            "susprf", "suspensionrf", "rfshock", "shockrf", "suspfr", "rfsuspension", "suspensionrightfront"),
        S("SUSP_LR", "Suspension travel, left rear", "Vehicle", "Distance", "mm", 0, 400,
            "Left rear shock/suspension travel.",
            "susplr", "suspensionlr", "lrshock", "shocklr", "susprl", "lrsuspension", "suspensionleftrear"),
        S("SUSP_RR", "Suspension travel, right rear", "Vehicle", "Distance", "mm", 0, 400,
            "Right rear shock/suspension travel.",
            "susprr", "suspensionrr", "rrshock", "shockrr", "rrsuspension", "suspensionrightrear"),
        S("DISTANCE", "Distance", "Vehicle", "Distance", "ft", 0, null,
            "Distance travelled (e.g. down the track).",
            "distance", "dist", "tripdistance", "lapdistance"),
    ];

    /// <summary>The shipped signal definitions (shared, read-only).</summary>
    public static IReadOnlyList<SignalDefinition> Defaults { get; } = Build();

    /// <summary>A short content hash of the defaults' ids and aliases, which changes
    /// whenever the shipped definitions do.</summary>
    public static string Version { get; } = ComputeVersion();
}

/// <summary>The on-disk shape of the user's signal library: his signal definitions plus his
/// saved log profiles.</summary>
[XmlRoot("SignalLibrary")]
public sealed class SignalLibraryFile
{
    /// <summary>
    /// Defaults to 1 on construction. XmlSerializer creates the object through the parameterless
    /// constructor before reading elements, so a file with no FormatVersion element loads as 1, and
    /// a newly created library is written out with 1.
    /// </summary>
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// With no name given, XmlArray uses the property name, so the definitions are written as items
    /// inside a Signals element. Starting from an empty list means a new library serializes an
    /// empty Signals element. A file lacking that element loads with an empty list rather than
    /// null, so callers can enumerate it without a null check.
    /// </summary>
    [XmlArray]
    public List<SignalDefinition> Signals { get; set; } = [];

    /// <summary>
    /// Follows the same rules as Signals: profiles are written as items inside a LogProfiles
    /// element, and the empty initial list keeps the property non-null when a loaded file has no
    /// profiles.
    /// </summary>
    [XmlArray]
    public List<LogProfile> LogProfiles { get; set; } = [];
}
