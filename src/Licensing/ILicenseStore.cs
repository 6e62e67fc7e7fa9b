namespace FuelMapTuner.Licensing;

/// <summary>
/// Where this machine's licence is kept between runs. <see cref="Load"/> returns null when no
/// usable licence is stored; <see cref="Save"/> reports success as a bool.
/// </summary>
public interface ILicenseStore
{
    StoredLicense? Load();

    bool Save(StoredLicense license);

    void Clear();
}
