using System.Net.WebSockets;
using VeldaLia.Core;
using Xunit;

namespace VeldaLia.Tests.Core;

public class WebSocketFrameTests
{
    [Theory]
    [InlineData(125, 6)]
    [InlineData(300, 8)]
    [InlineData(70000, 14)]
    public async Task FrameWrittenIsFrameRead(int length, int headerLength)
    {
        var payload = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
        using var stream = new MemoryStream();

        await WebSocketFrame.WriteAsync(stream, WebSocketFrame.OpcodeBinary, payload, new byte[length + WebSocketFrame.MaxHeaderLength], default);
        Assert.Equal(headerLength + length, stream.Length);
        stream.Position = 0;
        var buffer = new byte[length];
        var read = await WebSocketFrame.ReadAsync(stream, buffer, default);

        Assert.Equal(new WebSocketFrame.FrameRead(WebSocketFrame.OpcodeBinary, length), read);
        Assert.Equal(payload, buffer);
    }

    [Fact]
    public async Task AServerTakesTheFrame_WhichAClientMustMask()
    {
        using var stream = new MemoryStream();
        await WebSocketFrame.WriteAsync(stream, WebSocketFrame.OpcodeBinary, "abc"u8.ToArray(), new byte[20], default);
        stream.Position = 0;
        using var server = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
        var buffer = new byte[3];

        var read = await server.ReceiveAsync(buffer, default);

        Assert.Equal((WebSocketMessageType.Binary, 3), (read.MessageType, read.Count));
        Assert.Equal("abc"u8.ToArray(), buffer);
    }

    [Fact]
    public async Task MaskedFrameIsUnmasked()
    {
        byte[] frame = [0x82, 0x83, 1, 2, 3, 4, (byte)('a' ^ 1), (byte)('b' ^ 2), (byte)('c' ^ 3)];
        var buffer = new byte[3];

        var read = await WebSocketFrame.ReadAsync(new MemoryStream(frame), buffer, default);

        Assert.Equal(3, read.Length);
        Assert.Equal("abc"u8.ToArray(), buffer);
    }

    [Theory]
    [InlineData(new byte[] { 0x82, 127, 0x80, 0, 0, 0, 0, 0, 0, 0 })] // top bit set: negative
    [InlineData(new byte[] { 0x82, 127, 0, 0, 0, 0, 0x01, 0, 0, 1 })] // past MaxPayloadLength
    [InlineData(new byte[] { 0x82, 126, 0, 200 })]                     // past the read buffer
    public async Task OversizedFramesAreRefused(byte[] header) =>
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            WebSocketFrame.ReadAsync(new MemoryStream(header), new byte[100], default).AsTask());
}
