// Stand-in for the Orion encoder hardware (a device can't be had here). It publishes its USB serial interfaces
// as pseudo-terminals in the folder that the Windows Runtime stand-in watches and speaks the protocol of
// LANRAVEL.Core: in app mode the 0x7E-framed Get/Set/Notify packets of RunningDevicePort, in bootloader mode
// the line commands and S-records of BootloadingDevicePort. Entering or leaving the bootloader re-enumerates,
// as the real device does over USB: the old interfaces go, then the new ones appear.
using System.Security.Cryptography;
using System.Text;

namespace EncoderStandIn;

public sealed class Encoder : IDisposable
{
    private const byte FRAME = 0x7E, ESCAPE = 0x7D, ESCAPE_MASK = 0x20;
    private const byte GET = 0, SET = 1, NOTIFY = 2;
    private const int ANNUNCIATORS = 0x01, CAPTION_TEST = 0x64, DEFAULTS = 0x100, NETWORKING = 0x200, VERSION = 0xFF00;
    public const uint AppBaseAddress = 0x0200_0000, FpgaBaseAddress = 0;
    private const string VERSION_JSON = "{\"app\":\"2.4.1\",\"bootloader\":\"1.3.0\",\"fpga\":\"5.2.0\"}";

    private readonly string folder;
    private readonly string serial;
    private readonly object stateLock = new();
    private readonly List<Pty> ports = new();
    private readonly Timer annunciatorTimer;
    private readonly List<byte> frame = new();
    private readonly StringBuilder line = new();
    private bool synchronized, escaping;
    private int recordCount;

    public Encoder(long serial, string folder)
    {
        this.serial = $"{serial:X12}";
        this.folder = folder;
        Directory.CreateDirectory(folder);
        Defaults = FactoryDefaults();
        UserDefaults = FactoryDefaults();
        Networking = FactoryNetworking(serial);
        annunciatorTimer = new Timer(_ => SendAnnunciators());
    }

    public byte[] Defaults { get; private set; }
    public byte[] UserDefaults { get; private set; }
    public byte[] Networking { get; private set; }
    public bool CaptionTest { get; private set; }
    public bool InBootloader { get; private set; }
    public int FpgaResets { get; private set; }
    public Dictionary<uint, MemoryStream> Images { get; } = new();

    // A noisy line flips a bit of each line the bootloader receives, as interference on the cable would.
    public bool NoisyLine { get; set; }

    public event Action<string> Logged;

    // Field ports None, GPI 4 port None; the rest zero.
    private static byte[] FactoryDefaults()
    {
        var defaults = new byte[71];
        defaults[0] = defaults[2] = defaults[50] = 6;
        return defaults;
    }

    // MAC from the serial, 192.168.0.20/24 via 192.168.0.1, data ports 5000 and 5001, DHCP off.
    private static byte[] FactoryNetworking(long serial) => new byte[]
    {
        0x00, 0x80, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial,
        192, 168, 0, 20, 24, 192, 168, 0, 1, 0x88, 0x13, 0x89, 0x13, 0,
    };

    private string LinkPath(string pid, string mi) => Path.Combine(folder, $"USB#VID_0483&PID_{pid}{mi}#{serial}");

    public void Start()
    {
        lock (stateLock)
            Enumerate(bootloader: false);
        annunciatorTimer.Change(500, 1000);
    }

    private void Enumerate(bool bootloader)
    {
        InBootloader = bootloader;
        synchronized = escaping = false;
        frame.Clear();
        line.Clear();
        if (bootloader)
        {
            ports.Add(new Pty(LinkPath("5742", "")));
            ports[0].Start(data => Received(ports[0], data, ReceiveLine));
        }
        else
        {
            foreach (var mi in new[] { "&MI_00", "&MI_02", "&MI_04" })
                ports.Add(new Pty(LinkPath("5743", mi)));
            ports[0].Start(data => Received(ports[0], data, ReceiveFramed));
        }
        Logged?.Invoke($"{(bootloader ? "bootloader" : "app")} mode on {string.Join(", ", ports.Select(p => p.Name))}");
    }

    // Leaves the current mode as the USB device does: its interfaces go, and after a moment the others appear.
    private void Reenumerate(bool bootloader) => Task.Run(async () =>
    {
        await Task.Delay(100);
        lock (stateLock)
            Unplug();
        await Task.Delay(600);
        lock (stateLock)
            Enumerate(bootloader);
    });

    private void Unplug()
    {
        foreach (var port in ports)
            port.Dispose();
        ports.Clear();
    }

    private void Received(Pty port, byte[] data, Action<Pty, byte> receive)
    {
        lock (stateLock)
            if (ports.Count > 0 && ports[0] == port)
                foreach (var octet in data)
                    receive(port, octet);
    }

    #region App mode

    private void ReceiveFramed(Pty port, byte octet)
    {
        if (octet == FRAME)
        {
            if (synchronized && !escaping && frame.Count > 0)
                Packet(port, frame.ToArray());
            synchronized = true;
            escaping = false;
            frame.Clear();
        }
        else if (!synchronized)
            return;
        else if (escaping)
        {
            frame.Add((byte)(octet ^ ESCAPE_MASK));
            escaping = false;
        }
        else if (octet == ESCAPE)
            escaping = true;
        else
            frame.Add(octet);
    }

    private void Packet(Pty port, byte[] packet)
    {
        if (packet.Length < 3)
            return;
        int id = packet[1] | (packet[2] << 8);
        var data = packet[3..];
        switch (packet[0])
        {
            case GET when id == DEFAULTS:
                Notify(port, DEFAULTS, Defaults);
                break;
            case GET when id == NETWORKING:
                Notify(port, NETWORKING, Networking);
                break;
            case GET when id == VERSION:
                Notify(port, VERSION, Encoding.UTF8.GetBytes(VERSION_JSON));
                break;
            case SET when id >= DEFAULTS && id - DEFAULTS + data.Length <= Defaults.Length:
                data.CopyTo(Defaults, id - DEFAULTS);
                Logged?.Invoke($"defaults[{id - DEFAULTS}..{id - DEFAULTS + data.Length - 1}] = {Convert.ToHexString(data)}");
                Notify(port, id, Defaults[(id - DEFAULTS)..(id - DEFAULTS + data.Length)]);
                break;
            case SET when id >= NETWORKING && id - NETWORKING + data.Length <= Networking.Length:
                data.CopyTo(Networking, id - NETWORKING);
                Logged?.Invoke($"networking[{id - NETWORKING}..{id - NETWORKING + data.Length - 1}] = {Convert.ToHexString(data)}");
                Notify(port, NETWORKING, Networking);
                break;
            case SET when id == CAPTION_TEST && data.Length == 1:
                CaptionTest = data[0] != 0;
                Logged?.Invoke($"caption test {(CaptionTest ? "on" : "off")}");
                SendAnnunciators();
                break;
            case SET when id == VERSION && data.Length == 1:
                Command(port, (char)data[0]);
                break;
            default:
                Logged?.Invoke($"ignored packet {Convert.ToHexString(packet)}");
                break;
        }
    }

    private void Command(Pty port, char command)
    {
        Logged?.Invoke($"command {command}");
        switch (command)
        {
            case 'R':
                Defaults = FactoryDefaults();
                Notify(port, DEFAULTS, Defaults);
                break;
            case 'L':
                Defaults = UserDefaults.ToArray();
                Notify(port, DEFAULTS, Defaults);
                break;
            case 'K':
                UserDefaults = Defaults.ToArray();
                Notify(port, DEFAULTS, Defaults);
                break;
            case 'O':
                Networking = FactoryNetworking(Convert.ToInt64(serial, 16));
                Notify(port, NETWORKING, Networking);
                break;
            case 'M' or 'N':
                Notify(port, NETWORKING, Networking);
                break;
            case 'P':
                FpgaResets++;
                break;
            case 'D':
                Reenumerate(bootloader: true);
                break;
        }
    }

    private void Notify(Pty port, int id, byte[] data)
    {
        var encoded = new List<byte> { FRAME };
        foreach (var octet in new[] { NOTIFY, (byte)id, (byte)(id >> 8) }.Concat(data))
        {
            if (octet is FRAME or ESCAPE)
                encoded.AddRange(new[] { ESCAPE, (byte)(octet ^ ESCAPE_MASK) });
            else
                encoded.Add(octet);
        }
        encoded.Add(FRAME);
        port.Write(encoded.ToArray());
    }

    // Power 1 and USB 1 with the data ports the fields use; audio present, player connected, encoding and the
    // caption test; video locked on HD 1080i 59.94; each field's mode and port as set.
    private void SendAnnunciators()
    {
        lock (stateLock)
        {
            if (InBootloader || ports.Count == 0)
                return;
            var annunciators = new byte[11];
            annunciators[0] = 0x41;
            foreach (var fieldPort in new[] { Defaults[0], Defaults[2] }.Where(p => p < 6))
                annunciators[0] |= (byte)(1 << fieldPort);
            annunciators[1] = (byte)(0x01 | 0x04 | 0x08 | (CaptionTest ? 0x80 : 0));
            annunciators[2] = 0x80 | (1 << 5) | 19;
            (annunciators[5], annunciators[6], annunciators[8], annunciators[9]) = (Defaults[1], Defaults[0], Defaults[3], Defaults[2]);
            Notify(ports[0], ANNUNCIATORS, annunciators);
        }
    }

    #endregion

    #region Bootloader mode

    private void ReceiveLine(Pty port, byte octet)
    {
        if (octet is (byte)'\r' or (byte)'\n')
        {
            if (line.Length > 0 && NoisyLine)
                line[^1] = (char)(line[^1] ^ 1);
            if (line.Length > 0)
                Answer(port, Line(line.ToString()));
            line.Clear();
        }
        else
            line.Append((char)octet);
    }

    private void Answer(Pty port, string answer) => port.Write(Encoding.ASCII.GetBytes($"\r\n{answer}\r\n"));

    private string Line(string text)
    {
        switch (text)
        {
            case "V":
                return VERSION_JSON;
            case "P":
                FpgaResets++;
                Logged?.Invoke("FPGA reset");
                return "ok";
            case "Q":
                Reenumerate(bootloader: false);
                return "ok";
            case ['S', ..]:
                return Record(text);
            default:
                return $"error: unknown command {text}";
        }
    }

    // Checks an S-record's length and checksum, keeps S1/S2/S3 data per image and checks S5/S6 counts.
    private string Record(string text)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromHexString(text[2..]);
        }
        catch (FormatException)
        {
            return "error: not hexadecimal";
        }
        if (bytes.Length < 3 || bytes[0] != bytes.Length - 1)
            return "error: length";
        if ((byte)~bytes[..^1].Aggregate(0, (sum, b) => sum + b) != bytes[^1])
            return "error: checksum";
        int addressLength = text[1] switch { '0' or '1' or '5' or '9' => 2, '2' or '6' or '8' => 3, '3' or '7' => 4, _ => 0 };
        if (addressLength == 0 || bytes.Length < addressLength + 2)
            return "error: record type";
        uint address = bytes[1..(1 + addressLength)].Aggregate(0u, (a, b) => (a << 8) | b);
        var data = bytes[(1 + addressLength)..^1];
        switch (text[1])
        {
            case '0':
                recordCount = 0;
                break;
            case '1' or '2' or '3':
                var baseAddress = address >= AppBaseAddress ? AppBaseAddress : FpgaBaseAddress;
                if (recordCount == 0)
                    Images[baseAddress] = new MemoryStream();
                Images[baseAddress].Position = address - baseAddress;
                Images[baseAddress].Write(data);
                recordCount++;
                break;
            case '5' or '6':
                if (address != recordCount)
                    return $"error: count {address} but {recordCount} records";
                break;
            default:
                foreach (var (imageBase, image) in Images)
                    Logged?.Invoke($"image at 0x{imageBase:X8}: {image.Length} bytes, SHA-256 {Convert.ToHexString(SHA256.HashData(image.ToArray()))}");
                break;
        }
        return "ok";
    }

    #endregion

    public void Dispose()
    {
        annunciatorTimer.Dispose();
        lock (stateLock)
            Unplug();
    }
}
