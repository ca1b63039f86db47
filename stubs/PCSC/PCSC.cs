/*
 * Stand-in for the PCSC NuGet package, which is not served here: only the members that
 * PcscSmartCardDriver calls, each doing its work through libpcsclite (see NativeMethods.cs).
 * A context comes from ContextFactory.Instance.Establish, lists readers and connects to one; the
 * reader transmits APDUs, reads the ATR and disconnects. Failures throw PCSCException.
 */
using PCSC.Exceptions;

namespace PCSC;

/// <summary>SCARD_SCOPE_* values.</summary>
public enum SCardScope
{
    System = 2
}

/// <summary>SCARD_SHARE_* values.</summary>
public enum SCardShareMode
{
    Shared = 2
}

/// <summary>SCARD_PROTOCOL_* values.</summary>
[Flags]
public enum SCardProtocol
{
    T0 = 1,
    T1 = 2,
    Any = T0 | T1
}

/// <summary>SCARD_ATTR_* values.</summary>
public enum SCardAttribute
{
    AtrString = 0x00090303
}

/// <summary>SCARD_* dispositions for SCardDisconnect.</summary>
public enum SCardReaderDisposition
{
    Reset = 1
}

/// <summary>
/// A SCARD_IO_REQUEST: GetPci gives the library's own T0/T1 structure to send with, and an
/// instance receives the protocol information of a reply.
/// </summary>
public class SCardPCI
{
    private static readonly Lazy<nint> T0 = new(() => NativeMethods.GetExport("g_rgSCardT0Pci"));
    private static readonly Lazy<nint> T1 = new(() => NativeMethods.GetExport("g_rgSCardT1Pci"));

    internal ScardIoRequest Request;

    /// <summary>
    /// Address of SCARD_PCI_T0 or SCARD_PCI_T1 for the protocol.
    /// </summary>
    public static IntPtr GetPci(SCardProtocol protocol) => protocol switch
    {
        SCardProtocol.T0 => T0.Value,
        SCardProtocol.T1 => T1.Value,
        _ => throw new ArgumentException($"No PCI for protocol {protocol}", nameof(protocol))
    };
}

public interface IContextFactory
{
    ISCardContext Establish(SCardScope scope);
}

/// <summary>
/// Establishes contexts with SCardEstablishContext.
/// </summary>
public class ContextFactory : IContextFactory
{
    public static IContextFactory Instance { get; } = new ContextFactory();

    public ISCardContext Establish(SCardScope scope)
    {
        NativeMethods.Check(NativeMethods.SCardEstablishContext((nuint)scope, 0, 0, out nint context), "SCardEstablishContext");
        return new SCardContext(context);
    }
}

public interface ISCardContext : IDisposable
{
    string[] GetReaders();
    ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
}

/// <summary>
/// An established context; Dispose releases it with SCardReleaseContext.
/// </summary>
internal sealed unsafe class SCardContext : ISCardContext
{
    private nint _context;

    internal SCardContext(nint context) => _context = context;

    /// <summary>
    /// The reader names from SCardListReaders' multi-string; empty when pcscd knows no reader.
    /// </summary>
    public string[] GetReaders()
    {
        nuint length = 0;
        nint rc = NativeMethods.SCardListReaders(_context, null, null, ref length);
        if ((long)rc == NativeMethods.SCARD_E_NO_READERS_AVAILABLE)
            return [];
        NativeMethods.Check(rc, "SCardListReaders");

        byte[] buffer = new byte[(int)length];
        fixed (byte* p = buffer)
            rc = NativeMethods.SCardListReaders(_context, null, p, ref length);
        if ((long)rc == NativeMethods.SCARD_E_NO_READERS_AVAILABLE)
            return [];
        NativeMethods.Check(rc, "SCardListReaders");

        return System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
    {
        NativeMethods.Check(NativeMethods.SCardConnect(_context, readerName, (nuint)mode, (nuint)preferredProtocol,
            out nint card, out nuint protocol), "SCardConnect");
        return new CardReader(card, (SCardProtocol)protocol);
    }

    public void Dispose()
    {
        if (_context != 0)
        {
            NativeMethods.SCardReleaseContext(_context);
            _context = 0;
        }
    }
}

public interface ICardReader
{
    bool IsConnected { get; }
    SCardProtocol Protocol { get; }
    byte[] GetAttrib(SCardAttribute attributeId);
    int Transmit(IntPtr sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength);
    void Disconnect(SCardReaderDisposition disposition);
}

/// <summary>
/// A card handle from SCardConnect, connected until Disconnect.
/// </summary>
internal sealed unsafe class CardReader : ICardReader
{
    private nint _card;

    internal CardReader(nint card, SCardProtocol protocol)
    {
        _card = card;
        Protocol = protocol;
    }

    public bool IsConnected => _card != 0;
    public SCardProtocol Protocol { get; }

    /// <summary>
    /// The card's ATR, the one attribute asked for, read with SCardStatus (vpcd does not answer
    /// SCardGetAttrib for it).
    /// </summary>
    public byte[] GetAttrib(SCardAttribute attributeId)
    {
        if (attributeId != SCardAttribute.AtrString)
            throw new ArgumentException($"Attribute {attributeId} is not read here", nameof(attributeId));

        byte* readerName = stackalloc byte[256];
        byte* atr = stackalloc byte[36];
        nuint readerNameLength = 256;
        nuint atrLength = 36;
        NativeMethods.Check(NativeMethods.SCardStatus(_card, readerName, ref readerNameLength, out _, out _, atr, ref atrLength),
            "SCardStatus");
        return new ReadOnlySpan<byte>(atr, (int)atrLength).ToArray();
    }

    /// <summary>
    /// Sends the command with SCardTransmit and returns the number of reply bytes written to
    /// receiveBuffer (data and status word).
    /// </summary>
    public int Transmit(IntPtr sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength)
    {
        nuint received = (nuint)receiveBufferLength;
        receivePci.Request.PciLength = (nuint)sizeof(ScardIoRequest);
        fixed (byte* send = sendBuffer)
        fixed (byte* receive = receiveBuffer)
            NativeMethods.Check(NativeMethods.SCardTransmit(_card, sendPci, send, (nuint)sendBufferLength,
                ref receivePci.Request, receive, ref received), "SCardTransmit");
        return (int)received;
    }

    public void Disconnect(SCardReaderDisposition disposition)
    {
        nint card = _card;
        _card = 0;
        NativeMethods.Check(NativeMethods.SCardDisconnect(card, (nuint)disposition), "SCardDisconnect");
    }
}
