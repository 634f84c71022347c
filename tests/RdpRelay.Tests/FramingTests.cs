/*
 * Exercises Framing's length-prefixed JSON ControlMessages. One test covers a round trip and the
 * null on clean EOF; the other covers malformed frames, which must throw rather than return.
 */
using RdpRelay.Shared;

namespace RdpRelay.Tests;

public class FramingTests
{
    [Fact]
    public async Task RoundTripKeepsFieldsAndLeavesNullsOut()
    {
        var ms = new MemoryStream();
        await Framing.WriteMessageAsync(ms, new ControlMessage { Type = MsgType.OpenData, TunnelId = "t1", TargetPort = 3390 }, default);
        // Serializing the null Reason property must leave no "reason" key in the output.
        Assert.DoesNotContain("reason", System.Text.Encoding.UTF8.GetString(ms.ToArray()));
        ms.Position = 0;
        var msg = await Framing.ReadMessageAsync(ms, default);
        Assert.Equal((MsgType.OpenData, "t1", (int?)3390), (msg!.Type, msg.TunnelId, msg.TargetPort));
        Assert.Null(await Framing.ReadMessageAsync(ms, default)); // czysty EOF
    }

    [Fact]
    public async Task BrokenFramesThrow()
    {
        // Builds a frame from a 4-byte big-endian length followed by UTF-8 JSON; the length may
        // deliberately disagree with the body.
        static MemoryStream Frame(int len, string json) =>
            new([.. new byte[] { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len }, .. System.Text.Encoding.UTF8.GetBytes(json)]);

        // Oversized and negative lengths are rejected as invalid data before any body is read.
        await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadMessageAsync(Frame(70000, ""), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadMessageAsync(Frame(-1, ""), default));
        // A length of 20 with a shorter body, and a header of only 2 bytes, both end mid-frame;
        // unlike the clean EOF above, this throws.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Framing.ReadMessageAsync(Frame(20, "{\"type\":"), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => Framing.ReadMessageAsync(new MemoryStream([0, 0]), default));
        // Exactly 13 bytes of well-formed JSON still fails because it lacks a type.
        await Assert.ThrowsAsync<InvalidDataException>(() => Framing.ReadMessageAsync(Frame(13, "{\"token\":\"x\"}"), default));
    }
}
