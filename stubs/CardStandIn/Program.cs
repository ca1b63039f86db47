/*
 * Device stand-in for a tachograph card: it plugs into vpcd's virtual reader and answers APDUs
 * from the blocks of a card .ddd file, read with DddFileHandler.ReadRawData.
 *
 * Usage: dotnet CardStandIn.dll <card .ddd> [PIN] [port, default 35963]
 *
 * vpcd (in pcscd) listens on 127.0.0.1:<port>; this program connects to it and speaks its framing:
 * every message is a 2-byte big-endian length and then the bytes. A 1-byte message is a control
 * (0x00 power off, 0x01 power on, 0x02 reset, 0x04 send the ATR); anything longer is a command APDU
 * that gets a response APDU. When vpcd drops the connection the program connects again; SIGTERM
 * or Ctrl+C ends it, which vpcd sees as the card being removed.
 */
using System.Net.Sockets;
using System.Text;

namespace CardStandIn;

public static class Program
{
    private const int DefaultPort = 35963;

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: CardStandIn <card .ddd> [PIN] [port, default 35963]");
            return 2;
        }

        var card = new Card(new DddFileHandler().ReadRawData(args[0]), args.Length > 1 ? args[1] : "");
        int port = args.Length > 2 ? int.Parse(args[2]) : DefaultPort;

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

        Console.WriteLine($"CardStandIn: card {args[0]} with files {string.Join(", ", card.FileIds.Select(f => f.ToString("X4")))}");
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port, stop.Token);
                Console.WriteLine($"CardStandIn: connected to vpcd on port {port}");
                await Serve(client.GetStream(), card, stop.Token);
                Console.WriteLine("CardStandIn: vpcd closed the connection");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e) when (e is SocketException or IOException)
            {
                Console.WriteLine($"CardStandIn: {e.Message}");
            }

            try
            {
                await Task.Delay(1000, stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        Console.WriteLine("CardStandIn: stopped");
        return 0;
    }

    /// <summary>
    /// Answers vpcd's messages until it closes the connection.
    /// </summary>
    private static async Task Serve(NetworkStream stream, Card card, CancellationToken token)
    {
        var header = new byte[2];
        while (true)
        {
            if (!await ReadExactly(stream, header, token))
                return;
            var message = new byte[(header[0] << 8) | header[1]];
            if (!await ReadExactly(stream, message, token))
                return;

            byte[]? answer = null;
            if (message.Length == 1)
            {
                switch (message[0])
                {
                    case 0x00: // power off
                    case 0x01: // power on
                    case 0x02: // reset
                        card.Reset();
                        break;
                    case 0x04: // ATR
                        answer = Card.Atr;
                        break;
                }
            }
            else
            {
                answer = card.Process(message);
            }

            if (answer != null)
            {
                var frame = new byte[answer.Length + 2];
                frame[0] = (byte)(answer.Length >> 8);
                frame[1] = (byte)answer.Length;
                answer.CopyTo(frame, 2);
                await stream.WriteAsync(frame, token);
            }
        }
    }

    /// <summary>
    /// False when the connection ends before the buffer is full.
    /// </summary>
    private static async Task<bool> ReadExactly(NetworkStream stream, byte[] buffer, CancellationToken token)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, token);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }
}

/// <summary>
/// The card's file system and PIN state, answering the tachograph commands from the loaded blocks.
/// </summary>
public class Card
{
    /// <summary>
    /// ATR of a T=1 card without historical bytes.
    /// </summary>
    public static readonly byte[] Atr = [0x3B, 0x80, 0x80, 0x01, 0x01];

    private static readonly byte[] TachographAid = [0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F];
    private const int MaxTries = 3;

    private readonly Dictionary<ushort, byte[]> _files = new();
    private readonly Dictionary<ushort, byte[]> _signatures = new();
    private readonly byte[] _pin;
    private int _triesLeft = MaxTries;
    private bool _inTachographDf;
    private ushort? _selectedEf;
    private ushort? _hashedEf;

    public Card(Dictionary<string, string> rawData, string pin)
    {
        foreach (var (key, hex) in rawData)
        {
            ushort fileId = Convert.ToUInt16(key.Substring(2, 4), 16);
            (key.EndsWith("_DS") ? _signatures : _files)[fileId] = Convert.FromHexString(hex);
        }
        _pin = Enumerable.Repeat((byte)0xFF, 8).ToArray();
        Encoding.ASCII.GetBytes(pin).Take(8).ToArray().CopyTo(_pin, 0);
    }

    public IEnumerable<ushort> FileIds => _files.Keys.Order();

    /// <summary>
    /// Power off, power on and reset: back to the MF with nothing selected or hashed.
    /// </summary>
    public void Reset()
    {
        _inTachographDf = false;
        _selectedEf = null;
        _hashedEf = null;
    }

    /// <summary>
    /// Answers one command APDU with its data and status word.
    /// </summary>
    public byte[] Process(byte[] apdu)
    {
        if (apdu.Length < 4)
            return Sw(0x6700);

        return (apdu[0], apdu[1], apdu[2], apdu[3]) switch
        {
            (0x00, 0xA4, _, _) => Select(apdu),
            (0x00, 0xB0, _, _) => ReadBinary(apdu),
            (0x00, 0x20, 0x00, 0x00) => Verify(apdu),
            (0x80, 0x2A, 0x90, 0x00) => PerformHash(),
            (0x00, 0x2A, 0x9E, 0x9A) => ComputeSignature(),
            _ => Sw(0x6D00)
        };
    }

    private byte[] Select(byte[] apdu)
    {
        byte[] data = apdu.Length > 5 ? apdu.AsSpan(5, Math.Min(apdu[4], apdu.Length - 5)).ToArray() : [];
        switch (apdu[2])
        {
            case 0x00 when data is [0x3F, 0x00]:
                Reset();
                return Sw(0x9000);
            case 0x04 when data.SequenceEqual(TachographAid):
                _inTachographDf = true;
                _selectedEf = null;
                return Sw(0x9000);
            case 0x02 when data.Length == 2:
                ushort fileId = (ushort)((data[0] << 8) | data[1]);
                bool underMf = fileId is 0x0002 or 0x0005;
                if (_files.ContainsKey(fileId) && underMf != _inTachographDf)
                {
                    _selectedEf = fileId;
                    return Sw(0x9000);
                }
                return Sw(0x6A82);
            default:
                return Sw(0x6A82);
        }
    }

    /// <summary>
    /// READ BINARY: offset in P1 (low 7 bits) and P2, Le bytes asked (0 meaning 256).
    /// </summary>
    private byte[] ReadBinary(byte[] apdu)
    {
        if (_selectedEf is not ushort fileId)
            return Sw(0x6986);

        byte[] file = _files[fileId];
        int offset = ((apdu[2] & 0x7F) << 8) | apdu[3];
        int asked = apdu.Length > 4 && apdu[4] != 0 ? apdu[4] : 256;
        if (offset >= file.Length)
            return Sw(0x6B00);

        int count = Math.Min(asked, file.Length - offset);
        return [.. file.AsSpan(offset, count), .. Sw(count < asked ? 0x6282 : 0x9000)];
    }

    /// <summary>
    /// VERIFY against the PIN given at start: 63CX with X tries left, 6983 once blocked.
    /// </summary>
    private byte[] Verify(byte[] apdu)
    {
        if (_triesLeft == 0)
            return Sw(0x6983);

        if (apdu.Length >= 13 && apdu[4] == 8 && apdu.AsSpan(5, 8).SequenceEqual(_pin))
        {
            _triesLeft = MaxTries;
            return Sw(0x9000);
        }

        _triesLeft--;
        return Sw(0x63C0 | _triesLeft);
    }

    private byte[] PerformHash()
    {
        if (_selectedEf is not ushort fileId)
            return Sw(0x6985);
        _hashedEf = fileId;
        return Sw(0x9000);
    }

    /// <summary>
    /// PSO COMPUTE DIGITAL SIGNATURE: the hashed file's signature block from the download.
    /// </summary>
    private byte[] ComputeSignature()
    {
        if (_hashedEf is not ushort fileId || !_signatures.TryGetValue(fileId, out var signature))
            return Sw(0x6985);
        return [.. signature, .. Sw(0x9000)];
    }

    private static byte[] Sw(int sw) => [(byte)(sw >> 8), (byte)sw];
}
