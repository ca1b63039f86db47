namespace SmartCard.Core.Drivers
{
    /// <summary>
    /// Helpers shared by the smart card drivers
    /// </summary>
    public abstract class BaseSmartCardDriver
    {
        /// <summary>
        /// Formats an APDU command for the log as hex bytes, for example "00 A4 00 0C 02 3F 00"
        /// </summary>
        /// <param name="apdu">APDU command bytes</param>
        /// <returns>The command bytes as space-separated uppercase hex</returns>
        public static string FormatApduForLog(byte[] apdu)
        {
            return BitConverter.ToString(apdu).Replace("-", " ");
        }
    }
}
