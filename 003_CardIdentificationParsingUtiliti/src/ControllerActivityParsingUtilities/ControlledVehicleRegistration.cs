/*
 * Holds a vehicle's registration nation byte and registration number text, which defaults to
 * empty.
 */
namespace ControllerActivityParsingUtilities
{
    public class ControlledVehicleRegistration
    {
        public byte VehicleRegistrationNation { get; set; }
        public string VehicleRegistrationNumber { get; set; } = string.Empty;
    }
}
