/*
 * Stand-in for the PCSC NuGet package, which is not served here. The pcsclite C API of
 * libpcsclite.so.1 (Debian libpcsclite1) through P/Invoke. On 64-bit Linux pcsclite's LONG,
 * DWORD, SCARDCONTEXT and SCARDHANDLE are all 64 bits wide, hence nint/nuint throughout.
 */
using System.Runtime.InteropServices;

namespace PCSC;

/// <summary>
/// SCARD_IO_REQUEST: the protocol and the length of this header.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ScardIoRequest
{
    public nuint Protocol;
    public nuint PciLength;
}

internal static unsafe partial class NativeMethods
{
    internal const string Library = "libpcsclite.so.1";

    internal const long SCARD_S_SUCCESS = 0;
    internal const long SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

    [LibraryImport(Library)]
    internal static partial nint SCardEstablishContext(nuint dwScope, nint pvReserved1, nint pvReserved2, out nint phContext);

    [LibraryImport(Library)]
    internal static partial nint SCardReleaseContext(nint hContext);

    [LibraryImport(Library)]
    internal static partial nint SCardListReaders(nint hContext, byte* mszGroups, byte* mszReaders, ref nuint pcchReaders);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint SCardConnect(nint hContext, string szReader, nuint dwShareMode, nuint dwPreferredProtocols,
        out nint phCard, out nuint pdwActiveProtocol);

    [LibraryImport(Library)]
    internal static partial nint SCardDisconnect(nint hCard, nuint dwDisposition);

    [LibraryImport(Library)]
    internal static partial nint SCardTransmit(nint hCard, nint pioSendPci, byte* pbSendBuffer, nuint cbSendLength,
        ref ScardIoRequest pioRecvPci, byte* pbRecvBuffer, ref nuint pcbRecvLength);

    [LibraryImport(Library)]
    internal static partial nint SCardStatus(nint hCard, byte* szReaderName, ref nuint pcchReaderLen, out nuint pdwState,
        out nuint pdwProtocol, byte* pbAtr, ref nuint pcbAtrLen);

    [LibraryImport(Library)]
    internal static partial nint pcsc_stringify_error(nint pcscError);

    /// <summary>
    /// Address of one of the library's exported SCARD_IO_REQUEST globals (g_rgSCardT0Pci, ...).
    /// </summary>
    internal static nint GetExport(string name) => NativeLibrary.GetExport(NativeLibrary.Load(Library), name);

    /// <summary>
    /// Throws a PCSCException naming the call when rc is not SCARD_S_SUCCESS.
    /// </summary>
    internal static void Check(nint rc, string call)
    {
        if ((long)rc != SCARD_S_SUCCESS)
            throw new Exceptions.PCSCException(rc, call);
    }
}
