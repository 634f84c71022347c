using System.Net.Sockets;
using RdpRelay.ConnectorCore;

namespace RdpRelay.ConnectorTests;

[Collection("relay")]
public class TunnelClientTests
{
    [Fact]
    public async Task AllowedTunnelCarriesBytesToEchoTargetAndStopsOnCancel()
    {
        var client = new TunnelClient(RelayFixture.Settings("klient-dev-token", "biuro-pc"), _ => { });
        Assert.Equal((true, (string?)null), await client.CheckAccessAsync(default));

        var port = client.Start(out var listener);
        using var cts = new CancellationTokenSource();
        var loop = client.AcceptLoopSafeAsync(listener, cts.Token);
        using (var local = new TcpClient("127.0.0.9", port) { ReceiveTimeout = 10000 })
        {
            var stream = local.GetStream();
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            var buf = new byte[3];
            // Read may return fewer bytes than requested, so loop until all three echoed bytes
            // arrive.
            for (var read = 0; read < 3;) read += stream.Read(buf, read, 3 - read);
            Assert.Equal(new byte[] { 1, 2, 3 }, buf);
        }

        cts.Cancel();
        await loop;
        // Once the accept loop has finished after cancellation, the listener no longer accepts, so
        // connecting must fail.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.9", port));
    }

    [Fact]
    public void WrongTokenAndOfflineHostAreRefusedWithReason()
    {
        // A wrong token and an offline host are refused with different reasons, matched here by
        // substring.
        var (allowed, message) = RelayFixture.TryAccess("zly-token", "biuro-pc");
        Assert.False(allowed);
        Assert.Contains("token", message);

        (allowed, message) = RelayFixture.TryAccess("klient-magazyn-token", "magazyn-pc");
        Assert.False(allowed);
        Assert.Contains("offline", message);
    }
}
