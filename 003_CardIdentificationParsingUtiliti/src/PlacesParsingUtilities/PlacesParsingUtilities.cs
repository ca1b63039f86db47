namespace PlacesParsingUtilities
{
    /// <summary>
    /// Represents the complete cardPlaceDailyWorkPeriod data structure as defined in Annex 1C
    /// </summary>
    public class CardPlaceDailyWorkPeriod
    {
        /// <summary>
        /// Pointer to the newest record in the array containing 'n' records
        /// </summary>
        public ushort PlacePointerNewestRecord { get; set; }

        /// <summary>
        /// Collection of place records
        /// </summary>
        public List<PlaceRecord> PlaceRecords { get; set; } = new List<PlaceRecord>();
    }

    /// <summary>
    /// Represents a single place record containing all parameters
    /// </summary>
    public class PlaceRecord
    {
        /// <summary>
        /// The entry time of the activity change (defined in CardPlaceDailyWorkPeriod)
        /// </summary>
        public DateTime EntryTime { get; set; }
        /// <summary>
        /// Entry Type (See Annex 1C, sub-section 3.5.8.3.3. Number of country)
        /// </summary>
        public EntryTypeDailyWorkPeriod EntryTypeDailyWorkPeriod { get; set; }
        /// <summary>
        /// The value of a datum #Country defined in the regional appendix
        /// </summary>
        public byte DailyWorkPeriodCountry { get; set; }
        /// <summary>
        /// Numeric identification of a datum #Region corresponding to a entry #Country>, where it is specified in the regional appendix as numeric
        /// </summary>
        public byte[] RegionNumeric { get; set; }
        /// <summary>
        /// Vehicle odometer at the time of the entry
        /// </summary>
        public int VehicleOdometerValue { get; set; }
    }
}
