using System.Net.NetworkInformation;
using RdpRelay.ConnectorLite;

namespace RdpRelay.ConnectorTests;

[Collection("relay")]
public class ConnectorTests
{
    [Fact]
    public void ConnectRunsMstscThroughTunnelAndRemovesRdpFile()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RelayFixture.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        var host = new LiteConfig().AddHost("Biuro", "biuro-pc", "klient-dev-token");
        var before = Directory.GetFiles(Path.GetTempPath(), "*.rdp");
        using var cts = new CancellationTokenSource();

        var proc = Connector.Connect(host, cts.Token, out var error);
        Assert.True(proc != null, error);
        var rdp = Assert.Single(Directory.GetFiles(Path.GetTempPath(), "*.rdp").Except(before));
        proc!.WaitForExit();
        Assert.Equal(0, proc.ExitCode); // zastępczy mstsc dostał swoją linię z powrotem od serwera echo

        for (var i = 0; i < 50 && File.Exists(rdp); i++) Thread.Sleep(100);
        Assert.False(File.Exists(rdp));
        cts.Cancel();
    }

    [Fact]
    public void WrongTokenReturnsNullWithReasonAndListensNowhere()
    {
        var host = new LiteConfig().AddHost("Biuro", "biuro-pc", "zly-token");
        host.ListenAddress = "127.0.0.8";

        Assert.Null(Connector.Connect(host, default, out var error));
        Assert.Contains("nieprawidłowy token", error);
        Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(), ep => ep.Address.ToString() == "127.0.0.8");
    }
}
