using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RdpRelay.ConnectorCore;

namespace RdpRelay.ConnectorTests;

/// <summary>
/// Zastępczy relay (gateway.example:9500, jak w Connector), prawdziwy agent i serwer echo w miejscu RDP.
/// </summary>
public sealed class RelayFixture : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binary folder until RdpRelay.slnx appears; both dll paths
    /// in Run are relative to it.
    /// </summary>
    public static readonly string Root = FindRoot();
    private readonly List<Process> _processes = new();
    private readonly TcpListener _echo = new(IPAddress.Loopback, 0);

    public RelayFixture()
    {
        _echo.Start();
        _ = EchoLoopAsync();
        Run("stubs/relay/bin/Debug/net10.0/RdpRelay.Relay.dll", null);
        // The agent gets the echo listener's ephemeral port through AGENT_TARGET_PORT, so it can
        // only start after _echo.Start() has bound that port.
        Run("RdpRelay.Agent/bin/Debug/net10.0/RdpRelay.Agent.dll", ((IPEndPoint)_echo.LocalEndpoint).Port);

        var deadline = DateTime.UtcNow.AddSeconds(30);
        // TryAccess turns exceptions into refusals, so a relay that is not listening yet just
        // keeps the loop polling until the 30-second deadline.
        while (!TryAccess("klient-dev-token", "biuro-pc").allowed)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Agent nie zarejestrował się w relayu.");
            Thread.Sleep(300);
        }
    }

    public static TunnelSettings Settings(string token, string hostId) => new()
    {
        RelayHost = "gateway.example",
        RelayPort = 9500,
        Token = token,
        HostId = hostId,
        ListenAddress = "127.0.0.9",
        UseTls = true,
        TlsHostName = "gateway.example",
    };

    public static (bool allowed, string? message) TryAccess(string token, string hostId)
    {
        try { return new TunnelClient(Settings(token, hostId), _ => { }).CheckAccessAsync(default).GetAwaiter().GetResult(); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    private void Run(string dll, int? targetPort)
    {
        var psi = new ProcessStartInfo("dotnet", dll) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true };
        if (targetPort != null) psi.EnvironmentVariables["AGENT_TARGET_PORT"] = targetPort.ToString();
        var p = Process.Start(psi)!;
        // Output is redirected, so it must be drained asynchronously or a full pipe could block
        // the child process.
        p.BeginOutputReadLine();
        _processes.Add(p);
    }

    private async Task EchoLoopAsync()
    {
        while (true)
        {
            var c = await _echo.AcceptTcpClientAsync();
            _ = c.GetStream().CopyToAsync(c.GetStream());
        }
    }

    private static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "RdpRelay.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }

    public void Dispose()
    {
        // Errors from Kill or WaitForExit are ignored so every remaining process is still stopped.
        foreach (var p in _processes) { try { p.Kill(); p.WaitForExit(); } catch { } }
        _echo.Stop();
    }
}

[CollectionDefinition("relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture> { }
