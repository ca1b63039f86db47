namespace VUEventsFaultsParsingUtilities
{
    /// <summary>
    /// Represents the complete VUEventsFaults data structure as defined in DDP_031 specification
    /// </summary>
    public class VUEventsFaultsData
    {
        /// <summary>
        /// VU faults data
        /// </summary>
        public VUFaultData VUFaultData { get; set; } = new VUFaultData();

        /// <summary>
        /// VU events data
        /// </summary>
        public VUEventData VUEventData { get; set; } = new VUEventData();

        /// <summary>
        /// VU overspeeding control data
        /// </summary>
        public VUOverSpeedingControlData VUOverSpeedingControlData { get; set; } = new VUOverSpeedingControlData();

        /// <summary>
        /// VU overspeeding events data
        /// </summary>
        public VUOverSpeedingEventData VUOverSpeedingEventData { get; set; } = new VUOverSpeedingEventData();

        /// <summary>
        /// VU time adjustment data
        /// </summary>
        public VUTimeAdjustmentData VUTimeAdjustmentData { get; set; } = new VUTimeAdjustmentData();

        /// <summary>
        /// Signature (128 bytes for DDD version)
        /// </summary>
        public byte[] Signature { get; set; } = new byte[128]; // DDD version has 128 bytes
    }

    /// <summary>
    /// Represents VU fault data
    /// </summary>
    public class VUFaultData
    {
        /// <summary>
        /// Number of VU faults (1 byte)
        /// </summary>
        public byte NoOfVUFaults { get; set; }

        /// <summary>
        /// List of VU fault records (size depends on NoOfVUFaults)
        /// </summary>
        public System.Collections.Generic.List<VUFaultRecord> VUFaultRecords { get; set; } = new System.Collections.Generic.List<VUFaultRecord>();
    }
}
