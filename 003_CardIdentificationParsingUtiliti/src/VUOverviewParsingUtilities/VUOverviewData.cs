/*
 * Plain data holders shared with other parsers: control activity records, full card numbers, names
 * and addresses with a code page, and a control-type byte with flag properties. Reference and
 * string properties start as new objects or empty strings, so a freshly created instance can be
 * written or displayed without null checks on those members.
 */
using System;

namespace VUOverviewParsingUtilities
{
    /// <summary>
    /// Represents VU control activity data
    /// </summary>
    public class VUControlActivityData
    {
        /// <summary>
        /// Number of controls (1 byte)
        /// </summary>
        public byte NoOfControls { get; set; }

        /// <summary>
        /// List of VU control activity records
        /// </summary>
        public System.Collections.Generic.List<VUControlActivityRecord> VUControlActivityRecords { get; set; } = new System.Collections.Generic.List<VUControlActivityRecord>();
    }

    /// <summary>
    /// Represents a single VU control activity record
    /// </summary>
    public class VUControlActivityRecord
    {
        public DateTime ControlTime { get; set; }

        public DateTime DownloadPeriodBeginTime { get; set; }

        public DateTime DownloadPeriodEndTime { get; set; }

        public ControlType ControlType { get; set; } = new ControlType();

        public FullCardNumber ControlCardNumber { get; set; } = new FullCardNumber();
    }

    /// <summary>
    /// Represents a full card number (card type, issuing member state and card number)
    /// </summary>
    public class FullCardNumber
    {
        public byte CardType { get; set; }

        public byte CardIssuingMemberState { get; set; }

        /// <summary>
        /// The events-and-faults reader stores this with padding trimmed, and its writer truncates
        /// or zero-pads it to 16 ASCII bytes.
        /// </summary>
        public string CardNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents a name with its code page
    /// </summary>
    public class Name
    {
        /// <summary>
        /// Carried through reading and writing unchanged; Value is always read and written as
        /// ASCII.
        /// </summary>
        public byte CodePage { get; set; }

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents an address with its code page
    /// </summary>
    public class Address
    {
        public byte CodePage { get; set; }

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents the type of a control
    /// </summary>
    public class ControlType
    {
        /// <summary>
        /// Holds the byte alongside the four flags, which are separate properties set independently
        /// of it.
        /// </summary>
        public byte RawValue { get; set; }

        public bool CardDownloading { get; set; }

        public bool VUDownloading { get; set; }

        public bool Printing { get; set; }

        public bool Display { get; set; }
    }
}
