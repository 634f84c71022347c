/*
 * Runs a real AgentWorker in a generic host against a RelayServer and an echo server, both inside
 * the test process on free loopback ports. Clients then open TLS connections to the relay and
 * exchange framed ControlMessages. InitializeAsync starts the relay and the echo listener before
 * each test. A single 60-second token source bounds every background loop, connect and delay, and
 * DisposeAsync cancels it. The relay reports through a callback into _relayLog, which is shared
 * across threads and is only touched under a lock.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RdpRelay.Agent;
using RdpRelay.Relay;
using RdpRelay.Shared;

namespace RdpRelay.Tests;

/// <summary>Prawdziwy AgentWorker (hostowany jak w Program) przeciw zastępczemu relayowi w tym procesie.</summary>
public sealed class AgentRelayTests : IAsyncLifetime
{
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(60));
    private readonly List<string> _relayLog = new();
    private int _relayPort;
    private int _echoPort;

    public Task InitializeAsync()
    {
        // Walks up from the build output directory until it finds the solution file, so the stub
        // config and certificate paths resolve from the repository root.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "RdpRelay.slnx"))) root = Path.GetDirectoryName(root)!;
        var cfg = RelayConfig.Load(Path.Combine(root, "stubs/relay/relay.json"));
        var relay = new RelayServer(cfg, TlsHelper.LoadServerCertificate(Path.Combine(root, cfg.Certificate), cfg.CertificatePassword),
            line => { lock (_relayLog) _relayLog.Add(line); });
        // Port 0 lets the OS pick a free port; the real one is read back from LocalEndpoint.
        var relayListener = new TcpListener(IPAddress.Loopback, 0);
        relayListener.Start();
        _relayPort = ((IPEndPoint)relayListener.LocalEndpoint).Port;
        _ = relay.RunAsync(relayListener, _cts.Token);

        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
        // Echo server: each accepted connection's stream is copied back into itself, so whatever
        // the agent forwards comes straight back.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await echo.AcceptTcpClientAsync(_cts.Token);
                _ = c.GetStream().CopyToAsync(c.GetStream(), _cts.Token);
            }
        });
        return Task.CompletedTask;
    }

    public Task DisposeAsync()
    {
        _cts.Cancel();
        return Task.CompletedTask;
    }

    private IHost StartAgent(string token)
    {
        // ReconnectBaseSeconds = 1 keeps the agent's retries short enough for the refusal test.
        var cfg = new AgentConfig { RelayPort = _relayPort, TargetPort = _echoPort, Token = token, ReconnectBaseSeconds = 1 };
        var host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddSingleton(cfg);
                services.AddHostedService<AgentWorker>();
            })
            .Build();
        host.Start();
        return host;
    }

    /// <summary>
    /// Returns the stream together with the reply, so after ConnectReady the caller can use the
    /// same TLS stream as the tunnel.
    /// </summary>
    private async Task<(ControlMessage? reply, Stream stream)> ConnectRequestAsync(string token, string hostId)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, _relayPort);
        var stream = await TlsHelper.WrapClientAsync(tcp.GetStream(), "localhost", false, _cts.Token);
        await Framing.WriteMessageAsync(stream, new ControlMessage { Type = MsgType.ConnectRequest, Token = token, HostId = hostId }, _cts.Token);
        return (await Framing.ReadMessageAsync(stream, _cts.Token), stream);
    }

    [Fact]
    public async Task AgentCarriesClientBytesToTargetAndBack()
    {
        using var agent = StartAgent("agent-dev-token");
        ControlMessage? reply;
        Stream stream;
        // The agent registers asynchronously, so the relay first answers with a reason containing
        // "offline"; the loop retries every 200 ms until ConnectReady.
        while (((reply, stream) = await ConnectRequestAsync("klient-dev-token", "biuro-pc")).reply?.Type != MsgType.ConnectReady)
        {
            Assert.Contains("offline", reply?.Reason);
            await Task.Delay(200, _cts.Token);
        }
        // The five bytes travel client → relay → agent → echo and back the same way.
        await stream.WriteAsync("ping\n"u8.ToArray(), _cts.Token);
        var buf = new byte[5];
        await stream.ReadExactlyAsync(buf, _cts.Token);
        Assert.Equal("ping\n", System.Text.Encoding.ASCII.GetString(buf));

        (reply, _) = await ConnectRequestAsync("zly-token", "biuro-pc");
        Assert.Equal(MsgType.ConnectError, reply?.Type);
        Assert.Contains("token", reply?.Reason);
        await agent.StopAsync();
    }

    [Fact]
    public async Task UnknownAgentTokenIsRefusedAndRetried()
    {
        using var agent = StartAgent("nieznany-token");
        int Refusals() { lock (_relayLog) return _relayLog.Count(l => l == "Odmowa: Nieznany token agenta"); }
        while (Refusals() < 2) await Task.Delay(100, _cts.Token);
        await agent.StopAsync();
    }
}
