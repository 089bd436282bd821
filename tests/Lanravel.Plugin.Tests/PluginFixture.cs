/*
 * Shared setup for the plug-in collection. It starts the Exchange's web server on a free loopback
 * port and writes a config pointing both hosts there. It writes an empty payment plug-in config,
 * makes the temp root current and loads the plug-in into the Host. Answers feeds the Host's
 * dialogs, and Output collects its printing, which Run returns per call. The Exchange object
 * outlives StopServer and StartServer, so clients and transactions survive a restart.
 */
using System.Net;
using System.Net.Sockets;
using BonusExchangeServer;
using IikoFrontHost;
using Lanravel.Core;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Lanravel.Plugin.Tests;

// The plug-in as iikoFront runs it: loaded by the host stand-in, talking to the bonus-exchange stand-in on
// 127.0.0.1. PluginContext and the current directory are process-wide, so these tests run one at a time.
[CollectionDefinition("plug-in", DisableParallelization = true)]
public class PluginCollection : ICollectionFixture<PluginFixture> { }

public sealed class PluginFixture : IDisposable
{
    public PluginFixture()
    {
        // Binding port 0 lets the OS pick a free loopback port; the listener is stopped so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Seeded clients: 123456 with 500 and 654321 with 20, the balances the job tests count
        // from.
        Exchange = new Exchange(new Dictionary<int, decimal> { [123456] = 500, [654321] = 20 });
        // Assigned before StartServer, which reads it.
        this.port = port;
        StartServer();
        Url = $"http://127.0.0.1:{port}";

        var root = Directory.CreateTempSubdirectory("iikofront").FullName;
        ConfigFolder = Path.Combine(root, "config");
        Directory.CreateDirectory(ConfigFolder);
        File.WriteAllText(Path.Combine(ConfigFolder, "lanravel_config.xml"),
            $"<LanravelConfig><RegistrationHost>{Url}</RegistrationHost><ProcessingHost>{Url}</ProcessingHost></LanravelConfig>");
        SberConfig = Path.Combine(root, "Plugins", "Resto.Front.Api.SberbankPlugin", "Resto.Front.Api.SberbankPlugin.dll.config");
        Directory.CreateDirectory(Path.GetDirectoryName(SberConfig));
        File.WriteAllText(SberConfig, "<configuration />");
        // The root holds the Plugins folder with the payment config; tests that change the current
        // directory restore it.
        Environment.CurrentDirectory = root;

        Host = new Host(ConfigFolder, Answers, Output);
        Host.Load(typeof(LanravelPlugin).Assembly);
    }

    private readonly int port;

    public Exchange Exchange { get; }
    public WebApplication Server { get; private set; }

    public void StartServer()
    {
        // Each start builds a new WebApplication on the same port over the same Exchange.
        Server = BonusExchangeServer.Server.Create(Exchange, port);
        Server.StartAsync().GetAwaiter().GetResult();
    }

    public void StopServer() => Server.StopAsync().GetAwaiter().GetResult();
    public string Url { get; }
    public string ConfigFolder { get; }
    public string SberConfig { get; }
    public Answers Answers { get; } = new();
    public StringWriter Output { get; } = new();
    public Host Host { get; }

    // Runs host commands and hands back what the host printed meanwhile.
    public string Run(params string[] commands)
    {
        // Clearing first means the returned text holds only what these commands printed.
        lock (Output)
            Output.GetStringBuilder().Clear();
        foreach (var command in commands)
            Host.Run(command);
        lock (Output)
            return Output.ToString();
    }

    public void Dispose()
    {
        Host.Dispose();
        StopServer();
    }
}

// What the cashier types at the host's dialogs.
public sealed class Answers : TextReader
{
    private readonly Queue<string> lines = new();

    /// <summary>
    /// Answers queue in order, one per ReadLine.
    /// </summary>
    public void Type(params string[] answers) => answers.ToList().ForEach(lines.Enqueue);

    /// <summary>
    /// An empty queue reads as end of input, null.
    /// </summary>
    public override string ReadLine() => lines.TryDequeue(out var line) ? line : null;
}
