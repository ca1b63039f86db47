using System.Text.Json.Serialization;
using GeneralParsing;

namespace VUEventsFaultsParsingUtilities
{
    /// <summary>
    /// VU Fault Record (DDP_047)
    /// Organized in chronological order (oldest first)
    /// </summary>
    public class VUFaultRecord
    {
        /// <summary>
        /// Event and Fault Type (1 byte)
        /// Bits b8-b5: similar faults number (0-15)
        /// Bits b4-b1: fault type (0-15)
        /// </summary>
        public EventFaultType FaultType { get; set; }
        
        /// <summary>
        /// Event and Fault Record Purpose (1 byte)
        /// Bits b8-b7: last similar faults record purpose (0-3)
        /// Bits b6-b1: event and fault record purpose (0-63)
        /// </summary>
        public EventFaultRecordPurpose FaultRecordPurpose { get; set; }
        
        /// <summary>
        /// Card number and card generation of first card in driver slot when fault begins (19 bytes)
        /// Bytes 1-16: Card number (16 bytes)
        /// Bytes 17-18: Card type + Card issuing Member State (2 bytes)
        /// Byte 19: Card generation (1 byte)
        /// </summary>
        public FullCardNumber CardNumberDriverSlotBegin { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Card number and card generation of first card in codriver slot when fault begins (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberCodriverSlotBegin { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Date and time of fault's begin (TimeReal, 4 bytes)
        /// Time Reference: UTC
        /// </summary>
        public DateTime FaultBeginTime { get; set; }
        
        /// <summary>
        /// Date and time of fault's end (TimeReal, 4 bytes)
        /// Time Reference: UTC + Time qualifier (if 0xFF then event/fault is ongoing)
        /// </summary>
        public DateTime FaultEndTime { get; set; }
        
        /// <summary>
        /// Card number and card generation of first card in driver slot when fault ends (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberDriverSlotEnd { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Card number and card generation of first card in codriver slot when fault ends (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberCodriverSlotEnd { get; set; } = new FullCardNumber();
    }
    
    /// <summary>
    /// VU Event Data (DDP_037)
    /// Organized in chronological order (oldest first)
    /// </summary>
    public class VUEventData
    {
        /// <summary>
        /// Number of VU event records present (N * 24 Bytes, 1 byte)
        /// </summary>
        public byte NoOfVUEvents { get; set; }
        
        /// <summary>
        /// VU event records sorted in chronological order (oldest first)
        /// </summary>
        public List<VUEventRecord> VUEventRecords { get; set; } = new List<VUEventRecord>();
    }
    
    /// <summary>
    /// VU Event Record
    /// </summary>
    public class VUEventRecord
    {
        /// <summary>
        /// Event and Fault Type (1 byte)
        /// </summary>
        public EventFaultType EventType { get; set; }
        
        /// <summary>
        /// Event and Fault Record Purpose (1 byte)
        /// </summary>
        public EventFaultRecordPurpose EventRecordPurpose { get; set; }
        
        /// <summary>
        /// Card number and card generation of first card in driver slot when event begins (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberDriverSlotBegin { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Card number and card generation of first card in codriver slot when event begins (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberCodriverSlotBegin { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Date and time of event's begin (TimeReal, 4 bytes)
        /// Time Reference: UTC
        /// </summary>
        public DateTime EventBeginTime { get; set; }
        
        /// <summary>
        /// Date and time of event's end (TimeReal, 4 bytes)
        /// Time Reference: UTC + Time qualifier
        /// </summary>
        public DateTime EventEndTime { get; set; }
        
        /// <summary>
        /// Card number and card generation of first card in driver slot when event ends (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberDriverSlotEnd { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Card number and card generation of first card in codriver slot when event ends (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberCodriverSlotEnd { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Similar events number (1 byte)
        /// </summary>
        public byte SimilarEventsNumber { get; set; }
    }
    
    /// <summary>
    /// VU Over Speeding Control Data (DDP_051)
    /// </summary>
    public class VUOverSpeedingControlData
    {
        /// <summary>
        /// Last related event identification (TimeReal, 4 bytes)
        /// </summary>
        public DateTime LastOverspeedControlTime { get; set; }
        
        /// <summary>
        /// First overspeeding event since last overspeed control date and time (TimeReal, 4 bytes)
        /// </summary>
        public DateTime FirstOverspeedSince { get; set; }
        
        /// <summary>
        /// Number of overspeeding events since last overspeed control (1 byte)
        /// </summary>
        public byte NumberOfOverspeedSince { get; set; }
    }
    
    /// <summary>
    /// VU Over Speeding Event Data (DDP_052)
    /// Organized in chronological order (oldest first)
    /// </summary>
    public class VUOverSpeedingEventData
    {
        /// <summary>
        /// Number of VU over speeding event records present (N * 35 Bytes, 1 byte)
        /// </summary>
        public byte NoOfVUOverSpeedingEvents { get; set; }
        
        /// <summary>
        /// VU over speeding event records sorted in chronological order (oldest first)
        /// </summary>
        public List<VUOverSpeedingEventRecord> VUOverSpeedingEventRecords { get; set; } = new List<VUOverSpeedingEventRecord>();
    }
    
    /// <summary>
    /// VU Over Speeding Event Record
    /// </summary>
    public class VUOverSpeedingEventRecord
    {
        /// <summary>
        /// Event and Fault Type (1 byte)
        /// </summary>
        public EventFaultType EventType { get; set; }
        
        /// <summary>
        /// Event and Fault Record Purpose (1 byte)
        /// </summary>
        public EventFaultRecordPurpose EventRecordPurpose { get; set; }
        
        /// <summary>
        /// Card number and card generation of first card in driver slot when event begins (19 bytes)
        /// </summary>
        public FullCardNumber CardNumberDriverSlotBegin { get; set; } = new FullCardNumber();
        
        /// <summary>
        /// Date and time of event's begin (TimeReal, 4 bytes)
        /// Time Reference: UTC
        /// </summary>
        public DateTime EventBeginTime { get; set; }
        
        /// <summary>
        /// Date and time of event's end (TimeReal, 4 bytes)
        /// Time Reference: UTC + Time qualifier
        /// </summary>
        public DateTime EventEndTime { get; set; }
        
        /// <summary>
        /// Maximum reached speed value (1 byte)
        /// </summary>
        public byte MaxSpeedValue { get; set; }
        
        /// <summary>
        /// Average speed value (1 byte)
        /// </summary>
        public byte AverageSpeedValue { get; set; }
        
        /// <summary>
        /// Similar events number (1 byte)
        /// </summary>
        public byte SimilarEventsNumber { get; set; }
    }
    
    /// <summary>
    /// VU Time Adjustment Data (DDP_038)
    /// </summary>
    public class VUTimeAdjustmentData
    {
        /// <summary>
        /// Number of VU Time Adjustment records present (N * 56 Bytes, 1 byte)
        /// </summary>
        public byte NoOfVUTimeAdjRecords { get; set; }
        
        /// <summary>
        /// VU Time Adjustment records sorted in chronological order (oldest first)
        /// </summary>
        public List<VUTimeAdjustmentRecord> VUTimeAdjustmentRecords { get; set; } = new List<VUTimeAdjustmentRecord>();
    }
    
    /// <summary>
    /// VU Time Adjustment Record (DDP_054)
    /// </summary>
    public class VUTimeAdjustmentRecord
    {
        /// <summary>
        /// Old date and time (TimeReal, 4 bytes) - Local time
        /// </summary>
        public DateTime OldTimeValue { get; set; }
        
        /// <summary>
        /// New date and time (TimeReal, 4 bytes) - Local time
        /// </summary>
        public DateTime NewTimeValue { get; set; }
        
        /// <summary>
        /// Name of workshop responsible for the calibration (36 bytes)
        /// Struct NationNumeric + Name (1 byte code page + 35 bytes name)
        /// </summary>
        public Name WorkshopName { get; set; } = new Name();
        
        /// <summary>
        /// Address of workshop responsible for the calibration (36 bytes)
        /// Struct NationNumeric + Address (1 byte code page + 35 bytes address)
        /// </summary>
        public Address WorkshopAddress { get; set; } = new Address();
        
        /// <summary>
        /// Card number and generation of the workshop card used for this time adjustment (19 bytes)
        /// </summary>
        public FullCardNumber WorkshopCardNumber { get; set; } = new FullCardNumber();
    }
    
    /// <summary>
    /// Full Card Number structure (19 bytes)
    /// </summary>
    public class FullCardNumber
    {
        /// <summary>
        /// Card type (1 byte)
        /// </summary>
        public byte CardType { get; set; }
        
        /// <summary>
        /// Card issuing Member State (1 byte)
        /// </summary>
        public byte CardIssuingMemberState { get; set; }
        
        /// <summary>
        /// Card number (16 chars)
        /// </summary>
        public string CardNumber { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Name structure (36 bytes)
    /// </summary>
    public class Name
    {
        /// <summary>
        /// Code page (1 byte)
        /// </summary>
        public byte CodePage { get; set; }
        
        /// <summary>
        /// Name value (35 bytes)
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Address structure (36 bytes)
    /// </summary>
    public class Address
    {
        /// <summary>
        /// Code page (1 byte)
        /// </summary>
        public byte CodePage { get; set; }
        
        /// <summary>
        /// Address value (35 bytes)
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
}
