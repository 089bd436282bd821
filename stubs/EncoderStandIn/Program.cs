// Stand-in for the Orion encoder hardware: start with the device's serial number (hexadecimal); its ports are
// published in the folder named by LANRAVEL_DEVICE_FOLDER (default <temp>/lanravel-devices). Ctrl+C (or SIGTERM) unplugs it.
using EncoderStandIn;

if (args.Length < 1 || !long.TryParse(args[0], System.Globalization.NumberStyles.HexNumber, null, out var serial) || serial <= 0)
{
    Console.Error.WriteLine("usage: EncoderStandIn SERIAL   (hexadecimal, e.g. 35680751DD7C)");
    return 2;
}
var folder = Environment.GetEnvironmentVariable("LANRAVEL_DEVICE_FOLDER") ?? Path.Combine(Path.GetTempPath(), "lanravel-devices");
using var encoder = new Encoder(serial, folder);
encoder.Logged += message => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
var stop = new ManualResetEventSlim();
using var interrupt = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
encoder.Start();
Console.WriteLine($"Encoder {serial:X12} plugged in at {folder}");
stop.Wait();
return 0;
