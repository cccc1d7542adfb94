using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace VeldaLia.Core;

/// <summary>
/// Minimal RFC 6455 frame encoding for the client's binary byte pump.
///
/// Outgoing frames are masked with a fresh key, as a client's must be. Incoming frames are unmasked
/// when the peer set the mask bit. The class covers the narrow case it is used in: after a
/// handshake, carry opaque binary payload, in either direction, without fragmentation.
/// </summary>
public static class WebSocketFrame
{
    /// <summary>Binary data frame opcode.</summary>
    public const byte OpcodeBinary = 0x2;

    /// <summary>
    /// Close, ping and pong are control opcodes; ReadAsync returns them like any other opcode and
    /// leaves handling to the caller.
    /// </summary>
    public const byte OpcodeClose = 0x8;
    public const byte OpcodePing = 0x9;
    public const byte OpcodePong = 0xA;

    /// <summary>Upper bound on an incoming frame payload, so a misbehaving peer can't make the client
    /// allocate more than this in one go.</summary>
    public const int MaxPayloadLength = 16 * 1024 * 1024;

    /// <summary>
    /// Two fixed bytes, the eight-byte extended length and the four-byte mask key, which is the
    /// longest header.
    /// </summary>
    public const int MaxHeaderLength = 14;

    /// <summary>
    /// Writes a masked frame header, its mask key last, into <paramref name="destination"/>.
    /// Returns the number of bytes written; the caller copies the payload right after it and masks it.
    /// </summary>
    public static int WriteHeader(Span<byte> destination, byte opcode, int payloadLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(payloadLength);
        // The full fourteen bytes are required even for short frames, so callers can size the
        // buffer before they know the length.
        if (destination.Length < MaxHeaderLength)
            throw new ArgumentException($"header buffer must be at least {MaxHeaderLength} bytes.", nameof(destination));

        // The opcode must fit in the low four bits; a larger value would set the reserved bits.
        destination[0] = (byte)(0x80 | opcode); // FIN | opcode, no fragmentation

        if (payloadLength <= 125)
        {
            destination[1] = (byte)payloadLength;
            return Mask(destination, 2);
        }
        // Example: 300 bytes gives 126, 0x01, 0x2C and, with the mask key, an 8-byte header, while
        // 70000 bytes takes the 14-byte form.
        if (payloadLength <= 0xFFFF)
        {
            destination[1] = 126;
            destination[2] = (byte)(payloadLength >> 8);
            destination[3] = (byte)payloadLength;
            return Mask(destination, 4);
        }
        destination[1] = 127;
        long payload64 = payloadLength;
        for (int i = 0; i < 8; i++)
            destination[2 + i] = (byte)(payload64 >> (8 * (7 - i)));
        return Mask(destination, 10);
    }

    /// <summary>Sets the mask bit and puts a random mask key after the length.</summary>
    private static int Mask(Span<byte> header, int length)
    {
        header[1] |= 0x80;
        RandomNumberGenerator.Fill(header.Slice(length, 4));
        return length + 4;
    }

    /// <summary>Writes a single frame containing <paramref name="payload"/> to
    /// <paramref name="stream"/>. Awaits until the frame is accepted by the transport, so
    /// ordinary TCP backpressure propagates to the caller.</summary>
    public static async ValueTask WriteAsync(
        Stream stream, byte opcode, ReadOnlyMemory<byte> payload, byte[] scratch, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(scratch);
        // Header and payload go into one buffer so the frame reaches the stream in a single write.
        if (scratch.Length < MaxHeaderLength + payload.Length)
            throw new ArgumentException("scratch buffer is too small for this frame.", nameof(scratch));

        int headerLength = WriteHeader(scratch, opcode, payload.Length);
        payload.CopyTo(scratch.AsMemory(headerLength));
        ApplyMask(scratch.AsSpan(headerLength, payload.Length), scratch.AsSpan(headerLength - 4, 4));

        await stream.WriteAsync(scratch.AsMemory(0, headerLength + payload.Length), ct);
    }

    /// <summary>Reads one frame from <paramref name="stream"/> into <paramref name="payload"/>, which
    /// must be at least as long as the frame's declared length. Returns the opcode and the
    /// number of payload bytes written.</summary>
    public static async ValueTask<FrameRead> ReadAsync(Stream stream, byte[] payload, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(payload);

        // Frame header, fixed part.
        var header = new byte[2];
        await stream.ReadExactlyAsync(header, ct);
        // FIN and reserved bits are ignored, so every frame is treated as complete.
        byte opcode = (byte)(header[0] & 0x0F);
        bool masked = (header[1] & 0x80) != 0;
        long length = header[1] & 0x7F;

        if (length == 126)
        {
            var ext = new byte[2];
            await stream.ReadExactlyAsync(ext, ct);
            length = BinaryPrimitives.ReadUInt16BigEndian(ext);
        }
        else if (length == 127)
        {
            var ext = new byte[8];
            await stream.ReadExactlyAsync(ext, ct);
            // The length is built big-endian; a declared length with the top bit set wraps
            // negative here and is rejected below.
            length = 0;
            foreach (byte b in ext)
                length = (length << 8) | b;
        }

        if (length < 0 || length > MaxPayloadLength)
            throw new InvalidDataException($"WebSocket frame declares {length} bytes, refusing to read it.");
        if (length > payload.Length)
            throw new InvalidDataException($"WebSocket frame of {length} bytes exceeds the {payload.Length}-byte read buffer.");

        byte[] maskKey = new byte[4];
        if (masked)
            await stream.ReadExactlyAsync(maskKey, ct);

        // This cannot overflow because the length is already capped at MaxPayloadLength.
        int count = checked((int)length);
        if (count > 0)
            await stream.ReadExactlyAsync(payload.AsMemory(0, count), ct);

        if (masked)
            ApplyMask(payload.AsSpan(0, count), maskKey);

        return new FrameRead(opcode, count);
    }

    /// <summary>Masks or unmasks <paramref name="data"/>: the mask key bytes repeat every four bytes.</summary>
    private static void ApplyMask(Span<byte> data, ReadOnlySpan<byte> maskKey)
    {
        for (int i = 0; i < data.Length; i++)
            data[i] ^= maskKey[i % 4];
    }

    public readonly record struct FrameRead(byte Opcode, int Length);
}
