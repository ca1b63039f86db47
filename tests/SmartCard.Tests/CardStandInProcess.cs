using System.Diagnostics;
using System.Text;
using PCSC;
using PCSC.Exceptions;

namespace SmartCard.Tests;

/// <summary>
/// Runs the card stand-in (artifacts/bin/CardStandIn/debug/CardStandIn.dll) for one card file on
/// vpcd's first virtual reader (port 35963) and waits until pcscd sees the card; Dispose stops it
/// and waits until the card is gone. pcscd itself must already run (stubs/start-reader.sh).
/// </summary>
public sealed class CardStandInProcess : IDisposable
{
    public const string Reader = "Virtual PCD 00 00";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public CardStandInProcess(string cardFile, string pin)
    {
        string dll = Path.Combine(TestPaths.Root, "artifacts", "bin", "CardStandIn", "debug", "CardStandIn.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, cardFile, pin, "35963" })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        if (!WaitFor(() => _process.HasExited || CardPresent()) || _process.HasExited)
        {
            Dispose();
            throw new InvalidOperationException($"The card stand-in did not come up on {Reader}:\n{_output}");
        }
    }

    /// <summary>
    /// Stops the stand-in with SIGTERM and waits until the reader reports no card.
    /// </summary>
    public void Dispose()
    {
        if (!_process.HasExited)
        {
            Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
            if (!_process.WaitForExit(5000))
                _process.Kill();
        }
        _process.Dispose();
        WaitFor(() => !CardPresent());
    }

    /// <summary>
    /// Connects and leaves the card as it is (SCARD_LEAVE_CARD, 0): resetting a card that has just
    /// gone would make pcscd mark the reader empty before its polling thread sees the removal, and
    /// it would then miss the next card.
    /// </summary>
    private static bool CardPresent()
    {
        using var context = ContextFactory.Instance.Establish(SCardScope.System);
        try
        {
            context.ConnectReader(Reader, SCardShareMode.Shared, SCardProtocol.Any).Disconnect((SCardReaderDisposition)0);
            return true;
        }
        catch (PCSCException)
        {
            return false;
        }
    }

    private static bool WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > Timeout)
                return false;
            Thread.Sleep(200);
        }
        return true;
    }
}
