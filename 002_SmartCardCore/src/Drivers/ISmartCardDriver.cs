using SmartCard.Core.Models;

namespace SmartCard.Core.Drivers
{
    /// <summary>
    /// Interface for smart card driver operations
    /// </summary>
    public interface ISmartCardDriver
    {
        /// <summary>
        /// Initializes the driver and sets up APDU operations
        /// </summary>
        /// <returns>True if initialization successful</returns>
        bool Initialize();

        /// <summary>
        /// Connects to the smart card
        /// </summary>
        /// <param name="returnCode">Returns the return code of the connection attempt</param>
        /// <returns>True if connection successful</returns>
        bool Connect(out int returnCode);

        /// <summary>
        /// Disconnects from the smart card
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Sends an APDU command to the card
        /// </summary>
        /// <param name="command">APDU command bytes</param>
        /// <param name="response">Card response</param>
        /// <param name="statusWords">Card status words</param>
        /// <returns>True if command successful</returns>
        bool SendApdu(byte[] command, out string response, out string statusWords);

        /// <summary>
        /// Checks if a smart card is present and can be accessed
        /// </summary>
        /// <returns>Tuple with (success, card type read from EF 0501, ErrorResponse)</returns>
        (bool success, string? cardType, ErrorResponse? error) CheckCardStatus();

        /// <summary>
        /// Reads a specific file from the card
        /// </summary>
        /// <param name="fileIdHigh">Higher byte of file ID</param>
        /// <param name="fileIdLow">Lower byte of file ID</param>
        /// <param name="verifySignature">If true, reads the digital signature file after the main file</param>
        /// <returns>Tuple with (success, data, digitalSignature (if verifySignature=true), ErrorResponse)</returns>
        (bool success, string? data, string? digitalSignature, ErrorResponse? error) ReadFile(byte fileIdHigh, byte fileIdLow, bool verifySignature = true);

        /// <summary>
        /// Performs VERIFY PIN operation on the card
        /// </summary>
        /// <param name="pinCode">PIN code as string (will be converted to byte array)</param>
        /// <returns>Tuple with (Success, SW, ErrorResponse)</returns>
        (bool Success, string? Sw, ErrorResponse? Error) VerifyPin(string pinCode);

        /// <summary>
        /// Gets the configured path for DDD files
        /// </summary>
        /// <returns>The configured DDD files path, or empty string if not configured</returns>
        string GetDddFilesPath();
    }
}
