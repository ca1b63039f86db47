/*
 * Calibration purpose codes; members after Reserved count up 1 through 4.
 */
namespace VUTechnicalDataParsingUtilities
{
    public enum CalibrationPurpose : byte
    {
        Reserved = 0,
        Activation,
        FirstInstallation,
        Installation,
        PeriodicInspection
    }

}
