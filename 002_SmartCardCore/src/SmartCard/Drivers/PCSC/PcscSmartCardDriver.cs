/*
 * Wraps one PC/SC session on the workstation: Initialize establishes a system-scope context,
 * Connect lists readers through GetReadersList and keeps the first one that reports connected,
 * SendApdu transmits a command and splits the reply into hex data and a status word, and
 * Disconnect or Dispose release the reader and then the context. The context and reader fields are
 * shared state, so calls must follow that order; each method checks the field set by the step
 * before it and returns false if it is missing. A stale session is handled by disposing and
 * re-establishing the context whenever listing readers throws or finds none. Failures come back as
 * booleans, an out code and log entries rather than as exceptions.
 */
using PCSC;
using PCSC.Exceptions;
using Microsoft.Extensions.Logging;
using SmartCard.Core.Drivers;

namespace SmartCard.Drivers.PCSC;

public class PcscSmartCardDriver : IDisposable
{
    /// <summary>
    /// Library singleton, used for the first Establish and for every later re-establishment.
    /// </summary>
    private readonly IContextFactory _contextFactory;
    /// <summary>
    /// Null until Initialize succeeds and again after Disconnect or a failed re-establishment;
    /// IsInitialized is derived only from this field.
    /// </summary>
    private ISCardContext? _context;
    /// <summary>
    /// Overwritten for each reader Connect tries, once a connected one is released, and cleared by
    /// Disconnect.
    /// </summary>
    private ICardReader? _reader;
    private readonly ILogger _logger;
    /// <summary>
    /// Makes repeated Dispose calls no-ops.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set only once a reader reports connected, so it names the reader SendApdu will talk to.
    /// </summary>
    private string? _connectedReaderName;

    public bool IsInitialized => _context != null;
    /// <summary>
    /// False when no reader has been opened yet.
    /// </summary>
    public bool IsConnected => _reader?.IsConnected ?? false;
    public string? ConnectedReaderName => _connectedReaderName;
    public SCardProtocol? ActiveProtocol => _reader?.Protocol;

    public PcscSmartCardDriver(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextFactory = ContextFactory.Instance;
        _disposed = false;
    }

    /// <summary>
    /// Returns true if an existing context still answers GetReaders, and otherwise establishes a
    /// new one; it returns false only when Establish throws a PCSCException.
    /// </summary>
    public bool Initialize()
    {
        try
        {
            if (IsInitialized)
            {
                _logger.LogWarning("PcscSmartCardDriver.Initialize: Already initialized, validating context...");

                // Validate existing context to see if it's still alive
                try
                {
                    // GetReaders serves as a cheap liveness probe, and its result is discarded.
                    if (_context != null)
                    {
                        // Try a simple reader call to validate context
                        _ = _context.GetReaders();
                        _logger.LogInformation("PcscSmartCardDriver.Initialize: Context validation successful");
                        return true;
                    }
                }
                catch (PCSCException validationEx)
                {
                    _logger.LogWarning(validationEx, "PcscSmartCardDriver.Initialize: Existing context is stale, reinitializing...");

                    // Dispose the stale context
                    _context?.Dispose();
                    // Clearing the field keeps IsInitialized false if the following Establish
                    // throws, so the next call starts fresh.
                    _context = null;

                    // Continue to create new context below
                }
            }

            // Create new context (either first time or after disposal due to stale context)
            _context = _contextFactory.Establish(SCardScope.System);

            _logger.LogInformation("PcscSmartCardDriver.Initialize: Context established successfully");
            return true;
        }
        catch (PCSCException e)
        {
            _logger.LogError(e, "PcscSmartCardDriver.Initialize: Failed to establish context");
            return false;
        }
    }

    /// <summary>
    /// Returns an empty array, never null, on every failure path, which lets Connect read Length
    /// without a null check.
    /// </summary>
    public string[] GetReadersList()
    {
        try
        {
            if (!IsInitialized || _context == null)
            {
                _logger.LogError("PcscSmartCardDriver.GetReadersList: Context not initialized");
                return [];
            }

            // An empty list may mean the context has gone stale, so the context is re-established
            // once and the listing retried before giving up.
            string[] readers = _context.GetReaders();

            // If no readers found, try to reinitialize context in case it's stale
            if (readers == null || readers.Length == 0)
            {
                _logger.LogWarning("PcscSmartCardDriver.GetReadersList: No readers found, reinitializing context...");
                ReinitializeContext();
                
                // Try again with new context; none when it could not be established
                readers = _context?.GetReaders() ?? [];
                if (readers == null || readers.Length == 0)
                {
                    _logger.LogWarning("PcscSmartCardDriver.GetReadersList: Still no readers after reinitialization");
                    return [];
                }
            }

            _logger.LogInformation("PcscSmartCardDriver.GetReadersList: Found {count} readers", readers.Length);
            return readers;
        }
        catch (PCSCException e)
        {
            // The context is rebuilt here so that the next call has a chance to succeed, even
            // though this call reports no readers.
            _logger.LogError(e, "PcscSmartCardDriver.GetReadersList: Failed to get readers list");
            // Attempt to recover by reinitializing context for next call
            ReinitializeContext();
            return [];
        }
    }

    /// <summary>
    /// Catches and logs every exception, so callers carry on whether or not the new context was
    /// established.
    /// </summary>
    private void ReinitializeContext()
    {
        try
        {
            _context?.Dispose();
            // Clearing the field keeps IsInitialized false if the following Establish throws, so
            // the next call starts fresh instead of using the released context.
            _context = null;
            _context = _contextFactory.Establish(SCardScope.System);
            _logger.LogInformation("PcscSmartCardDriver: Context reinitialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PcscSmartCardDriver: Failed to reinitialize context");
        }
    }

    /// <summary>
    /// Out codes: 0 on success, -1 with no context, -3 when no readers are found after the retry,
    /// -4 when no reader connects, and -6 for an error outside the reader loop.
    /// </summary>
    public bool Connect(out int rcVal)
    {
        rcVal = 0;
        
        try
        {
            if (!IsInitialized || _context == null)
            {
                _logger.LogError("PcscSmartCardDriver.Connect: Context not initialized");
                rcVal = -1;
                return false;
            }

            // GetReadersList already retries once internally, so one Connect call can re-establish
            // the context up to three times before returning -3.
            string[] readers = GetReadersList();
            if (readers.Length == 0)
            {
                _logger.LogWarning("PcscSmartCardDriver.Connect: No smart card readers found, attempting to reinitialize context...");
                ReinitializeContext();
                
                // Retry after reinitialization
                readers = GetReadersList();
                if (readers.Length == 0)
                {
                    _logger.LogError("PcscSmartCardDriver.Connect: No smart card readers found even after reinitialization");
                    rcVal = -3;
                    return false;
                }
                
                _logger.LogInformation("PcscSmartCardDriver.Connect: Successfully found {count} readers after reinitialization", readers.Length);
            }

            // Try to connect to the first available reader
            try
            {
                // A reader still open from an earlier Connect is released before the loop
                // overwrites the field, so its card handle is not left open.
                if (_reader != null && _reader.IsConnected)
                {
                    _reader.Disconnect(SCardReaderDisposition.Reset);
                }

                // Readers are tried in the order they are listed; a PCSCException on one reader is
                // logged and the loop moves on, and the first connected reader wins.
                for (int i = 0; i < readers.Length; i++)
                {
                    try
                    {
                        // Shared mode leaves the reader usable by other applications, and Any lets
                        // the protocol be negotiated; the result is exposed through
                        // ActiveProtocol.
                        _reader = _context.ConnectReader(readers[i], SCardShareMode.Shared, SCardProtocol.Any);
                        
                        if (_reader.IsConnected)
                        {
                            _connectedReaderName = readers[i];
                            
                            // Get ATR
                            byte[] atr = _reader.GetAttrib(SCardAttribute.AtrString);
                            
                            _logger.LogInformation("PcscSmartCardDriver.Connect: Successfully connected to {readerName} using protocol {protocol}", 
                                _connectedReaderName, _reader.Protocol);
                            // BitConverter formats the ATR as dash-separated hex, so bytes 3B 8F
                            // are logged as "3B-8F".
                            _logger.LogInformation("PcscSmartCardDriver.Connect: ATR: {atr}", BitConverter.ToString(atr));
                            
                            return true;
                        }
                    }
                    catch (PCSCException readerEx)
                    {
                        _logger.LogError("PcscSmartCardDriver.Connect: Failed to connect to reader {readerName} with {exMessage}", readers[i], readerEx.Message);

                        // A reader that connected before its ATR read failed is released, and its
                        // name is not kept.
                        _connectedReaderName = null;
                        if (_reader != null && _reader.IsConnected)
                        {
                            _reader.Disconnect(SCardReaderDisposition.Reset);
                        }
                    }
                }

                // Reached when every reader threw or reported not connected.
                rcVal = -4;
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PcscSmartCardDriver.Connect: Unexpected error while trying to connect to readers");
                rcVal = -4;
                return false;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "PcscSmartCardDriver.Connect: Unexpected error occurred");
            rcVal = -6;
            return false;
        }
    }

    /// <summary>
    /// Returns false without touching the card if no reader is connected or the command is null or
    /// empty; in those cases response and statusWords stay empty.
    /// </summary>
    public bool SendApdu(byte[] apduCommand, out string response, out string statusWords)
    {
        response = string.Empty;
        statusWords = string.Empty;

        try
        {
            if (!IsConnected || _reader == null)
            {
                _logger.LogError("PcscSmartCardDriver.SendApdu: Not connected to a reader");
                return false;
            }

            if (apduCommand == null || apduCommand.Length == 0)
            {
                _logger.LogError("PcscSmartCardDriver.SendApdu: Invalid APDU command");
                return false;
            }

            // Allocate receive buffer
            byte[] receiveBuffer = new byte[13780];

            // Get the PCI structure for the current protocol
            IntPtr sendPci = SCardPCI.GetPci(_reader.Protocol);
            // Passed to Transmit to receive protocol information back with the reply.
            SCardPCI recvPci = new SCardPCI();

            // Log the APDU command being sent using the comprehensive formatter
            _logger.LogInformation("PcscSmartCardDriver.SendApdu: Sending command: {command}",
                BaseSmartCardDriver.FormatApduForLog(apduCommand));

            // Transmit the APDU
            int receiveLength = _reader.Transmit(sendPci, apduCommand, apduCommand.Length, recvPci, receiveBuffer, receiveBuffer.Length);

            // A reply shorter than two bytes cannot carry a status word, so it is treated as a
            // failure.
            if (receiveLength >= 2)
            {
                // Extract the response
                byte[] responseData = new byte[receiveLength];
                // Copies only the bytes actually received, not the whole buffer.
                Array.Copy(receiveBuffer, responseData, receiveLength);

                // Get status words from the last two bytes
                int sw = (responseData[receiveLength - 2] << 8) | responseData[receiveLength - 1];

                // Extract response data (excluding status words)
                if (receiveLength > 2)
                {
                    // Example: a reply of 01 02 90 00 gives sw = 0x90 << 8 | 0x00 = 0x9000,
                    // response "01-02" and statusWords "SW: 9000".
                    byte[] responseDataOnly = new byte[receiveLength - 2];
                    Array.Copy(responseData, responseDataOnly, receiveLength - 2);
                    response = BitConverter.ToString(responseDataOnly) ?? "";
                    statusWords = $"SW: {sw:X4}";
                }
                else
                {
                    // When the reply holds only the status word, response repeats it so that a
                    // successful call never returns an empty response.
                    response = $"SW: {sw:X4}";
                    statusWords = $"SW: {sw:X4}";
                }

                // When data is present, only the data part is logged, not the status word.
                _logger.LogInformation("PcscSmartCardDriver.SendApdu: {response}", response);
                return true;
            }
            else
            {
                _logger.LogWarning("PcscSmartCardDriver.SendApdu: Received response is too short");
                return false;
            }
        }
        catch (PCSCException e)
        {
            _logger.LogError(e, "PcscSmartCardDriver.SendApdu: Failed to transmit APDU");
            // statusWords stays empty here; only PCSCException is caught, and other exceptions
            // reach the caller.
            response = "Error: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Releases the context as well as the reader, so Initialize must run again before Connect.
    /// </summary>
    public void Disconnect()
    {
        // If the reader already reports not connected, its fields are left untouched.
        if (_reader != null && _reader.IsConnected)
        {
            try
            {
                // The Reset disposition resets the card as the connection closes.
                _reader.Disconnect(SCardReaderDisposition.Reset);
                _logger.LogInformation("PcscSmartCardDriver.Disconnect: Disconnected from reader {readerName}", _connectedReaderName);
            }
            catch (PCSCException e)
            {
                _logger.LogError(e, "PcscSmartCardDriver.Disconnect: Error disconnecting from reader");
            }
            finally
            {
                // Runs even when Disconnect throws, so IsConnected and ConnectedReaderName read as
                // disconnected afterward.
                _connectedReaderName = null;
                _reader = null;
            }
        }

        // The context is released even if disconnecting the reader failed.
        if (_context != null)
        {
            try
            {
                _context.Dispose();
                _logger.LogInformation("PcscSmartCardDriver.Disconnect: Released context");
            }
            catch (PCSCException e)
            {
                _logger.LogError(e, "PcscSmartCardDriver.Disconnect: Error releasing context");
            }
            finally
            {
                _context = null;
            }
        }
    }

    /// <summary>
    /// Only the disposing path touches the PCSC objects; the flag is set in both paths, so cleanup
    /// never runs twice.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                Disconnect();
            }
            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
