/*
 * Stand-in for the PCSC NuGet package, which is not served here: the exception its calls throw.
 */
using System.Runtime.InteropServices;

namespace PCSC.Exceptions;

/// <summary>
/// A pcsclite call returned an error code; the message carries pcsclite's own text for it.
/// </summary>
public class PCSCException : Exception
{
    internal PCSCException(nint errorCode, string call)
        : base($"{call} failed: {Marshal.PtrToStringUTF8(NativeMethods.pcsc_stringify_error(errorCode))} (0x{(long)errorCode:X8})")
    {
    }
}
