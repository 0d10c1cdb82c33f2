/*
 * Opens a TCP connection to a game server, optionally wraps it in TLS, and translates between the
 * client's internal packet layout and "KATA" frames on the wire. Connect yields a GameConnection
 * whose Stream goes through Handshake first and then carries ReadPacket and WritePacket traffic. A
 * static table built from AlsanorMessages.All maps wire IDs and internal opcodes per stage and
 * direction. ReadPacket rebuilds an internal packet by adding opcode and length prefixes, while
 * Encode strips them from a run of concatenated internal packets.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Alsanor.Client.Network;

// Owns the protocol stream while preserving the socket's lifetime (TcpClient.GetStream does not transfer it).
internal sealed class GameConnection(TcpClient socket, Stream stream) : IDisposable
{
    internal Stream Stream { get; } = stream;
    /// <summary>
    /// The stream is disposed first, and the finally still disposes the socket if disposing the
    /// stream throws.
    /// </summary>
    public void Dispose() { try { Stream.Dispose(); } finally { socket.Dispose(); } }
}

// Enforces TLS before the Alsanor challenge starts.
internal static class SecureTransport
{
    /// <summary>
    /// Revocation is checked online for every chain certificate except the root. On macOS an end
    /// certificate whose revocation status is unknown is not rejected; elsewhere no verification
    /// check is relaxed.
    /// </summary>
    internal static X509ChainPolicy CertificatePolicy() => new() {
        RevocationMode = X509RevocationMode.Online,
        RevocationFlag = X509RevocationFlag.ExcludeRoot,
        VerificationFlags = OperatingSystem.IsMacOS()
            ? X509VerificationFlags.IgnoreEndRevocationUnknown
            : X509VerificationFlags.NoFlag
    };
    internal static async Task<GameConnection> Connect(System.Net.IPAddress address, int port,
        string serverName, bool developmentPlaintext, CancellationToken ct)
    {
        // Plaintext mode refuses any non-loopback address, so unencrypted traffic can only reach
        // the local machine.
        if (developmentPlaintext && !System.Net.IPAddress.IsLoopback(address))
            throw new InvalidOperationException("Development transport requires loopback.");
        var socket = new TcpClient { NoDelay = true };
        try
        {
            await socket.ConnectAsync(address, port, ct);
            Stream stream = socket.GetStream();
            if (!developmentPlaintext)
                stream = await Authenticate(stream, serverName, ct);
            // The socket passes to GameConnection only on success; on any failure, including
            // cancellation or a TLS error, the catch disposes it and rethrows.
            return new GameConnection(socket, stream);
        }
        catch { socket.Dispose(); throw; }
    }

    // Enforces a fixed handshake deadline.
    internal static async Task<SslStream> Authenticate(Stream stream, string serverName, CancellationToken ct,
        X509ChainPolicy? certificatePolicy = null)
    {
        // With leaveInnerStreamOpen false, disposing the SslStream also disposes the network
        // stream it wraps.
        var tls = new SslStream(stream, leaveInnerStreamOpen: false);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the caller's token or after 10 seconds, so an
        // unresponsive server cannot stall the handshake.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // Only TLS 1.2 and 1.3 are allowed and renegotiation is refused; a caller-supplied
            // chain policy replaces the default one.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions {
                TargetHost = serverName,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                AllowRenegotiation = false,
                CertificateRevocationCheckMode = X509RevocationMode.Online,
                CertificateChainPolicy = certificatePolicy ?? CertificatePolicy()
            }, deadline.Token);
            return tls;
        }
        catch { tls.Dispose(); throw; }
    }
}

// Reads complete frames and uses the isolated internal ID table; never exposes raw sockets.
internal static class AlsanorTransport
{
    /// <summary>
    /// 65535 minus 4 is 65531, which leaves room for a four-byte opcode and length prefix so a
    /// rebuilt internal packet's length still fits in a ushort.
    /// </summary>
    internal const int MaxPayload = ushort.MaxValue - 4;
    private static readonly Dictionary<(AlsanorStage Stage, AlsanorDirection Direction, ushort Id), AlsanorMessage>
        MessagesById = [];
    private static readonly Dictionary<(AlsanorStage Stage, AlsanorDirection Direction, ushort Opcode), AlsanorMessage>
        MessagesByOpcode = [];
    static AlsanorTransport()
    {
        // IDs must be unique within a stage across both directions, even though the lookup tables
        // are also keyed by direction; a duplicate makes the static constructor throw, leaving the
        // class unusable.
        var seenIds = new HashSet<(AlsanorStage, ushort)>();
        foreach (var message in AlsanorMessages.All)
        {
            if (!seenIds.Add((message.Stage, message.Id)))
                throw new InvalidDataException("Duplicate Alsanor message ID within a stage.");
            MessagesById.Add((message.Stage, message.Direction, message.Id), message);
            // Messages with HeaderSize 0 carry no opcode internally, so Encode cannot find them
            // and they can only be received.
            if (message.HeaderSize != 0)
                MessagesByOpcode.Add((message.Stage, message.Direction, message.Opcode), message);
        }
    }
    private static AlsanorMessage ById(AlsanorStage stage, AlsanorDirection direction, ushort id)
        => MessagesById.TryGetValue((stage, direction, id), out var message) ? message
            : throw new InvalidDataException($"Unknown Alsanor message {id:x4} for {stage}/{direction}.");
    private static AlsanorMessage ByOpcode(AlsanorStage stage, AlsanorDirection direction, ushort opcode)
        => MessagesByOpcode.TryGetValue((stage, direction, opcode), out var message) ? message
            : throw new InvalidDataException($"Unsupported internal message {opcode:x4} for {stage}/{direction}.");

    /// <summary>
    /// Layout: magic at 0, protocol major at 4, stage at 5, ID at 6, payload size at 8, payload
    /// from 12. For example, an empty payload gives a 12-byte frame with size 0.
    /// </summary>
    internal static byte[] Frame(AlsanorStage stage, ushort id, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayload) throw new InvalidDataException("Alsanor payload exceeds limit.");
        var buffer = new byte[12 + payload.Length];
        "KATA"u8.CopyTo(buffer);
        buffer[4] = AlsanorMessages.ProtocolMajor; buffer[5] = (byte)stage;
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(6), id);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(8), (uint)payload.Length);
        payload.CopyTo(buffer.AsSpan(12));
        return buffer;
    }

    internal static async Task Handshake(Stream stream, AlsanorStage stage, CancellationToken ct)
    {
        // Native opens the same resource-stage connection, sends session ID 1, then requires
        // packet 2 before sending Enter World/client data.
        await stream.WriteAsync(Frame(stage, 1, []), ct);
        // The acknowledgement must be ID 2 with an empty payload. ReadFrame is used directly, so
        // no table lookup or ticket handling happens here.
        var (id, payload) = await ReadFrame(stream, stage, ct);
        if (id != 2 || payload.Length != 0)
            throw new InvalidDataException("Invalid Alsanor admission acknowledgement.");
    }

    private static async Task<(ushort Id, byte[] Payload)> ReadFrame(Stream stream, AlsanorStage stage, CancellationToken ct)
    {
        var header = new byte[12];
        await stream.ReadExactlyAsync(header, ct);
        if (!header.AsSpan(0, 4).SequenceEqual("KATA"u8) || header[4] != AlsanorMessages.ProtocolMajor || header[5] != (byte)stage)
            throw new InvalidDataException("Invalid Alsanor header.");
        ushort id = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        // The size is checked before allocating, so a corrupt header cannot request a buffer
        // larger than 65531 bytes.
        if (size > MaxPayload) throw new InvalidDataException("Alsanor payload exceeds limit.");
        var payload = new byte[size]; await stream.ReadExactlyAsync(payload, ct);
        return (id, payload);
    }

    internal static async Task<byte[]> ReadPacket(Stream stream, AlsanorStage stage, CancellationToken ct,
        AlsanorDirection direction = AlsanorDirection.S2C, ushort? expectedOpcode = null,
        Action<AlsanorStage, byte[]>? receiveTicket = null)
    {
        var (id, rawPayload) = await ReadFrame(stream, stage, ct);
        // A server frame with ID 3 goes to the callback when one is given, and the following frame
        // is read in its place. Only one such frame is consumed this way; without a callback, ID 3
        // goes through the normal lookup.
        if (id == 3 && direction == AlsanorDirection.S2C && receiveTicket != null)
        {
            receiveTicket(stage, rawPayload);
            (id, rawPayload) = await ReadFrame(stream, stage, ct);
        }
        var message = ById(stage, direction, id);
        if (expectedOpcode is { } opcode && message.Opcode != opcode)
            throw new InvalidDataException("Unexpected Alsanor message.");
        // The rebuilt length is the wire payload plus the internal header. For example, HeaderSize
        // 4 and a 10-byte payload give 14, which must fit a ushort and equal InternalLength unless
        // that is -1.
        int length = checked(rawPayload.Length + message.HeaderSize);
        if (rawPayload.Length < message.MinPayloadLength || length > ushort.MaxValue
            || (message.InternalLength != -1 && length != message.InternalLength))
            throw new InvalidDataException($"Invalid payload length for {message.Name}.");
        byte[] packet = new byte[length];
        // HeaderSize 2 writes only the opcode, 4 writes the opcode then the total length, and 0
        // yields the bare payload.
        if (message.HeaderSize >= 2)
            BinaryPrimitives.WriteUInt16LittleEndian(packet, message.Opcode);
        if (message.HeaderSize == 4)
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), (ushort)length);
        rawPayload.CopyTo(packet, message.HeaderSize);
        // The wire buffer is zeroed once copied, so the returned packet is the only copy the
        // method leaves.
        CryptographicOperations.ZeroMemory(rawPayload);
        return packet;
    }

    internal static byte[] Encode(AlsanorStage stage, byte[] packets, AlsanorDirection direction = AlsanorDirection.C2S)
    {
        using var ms = new MemoryStream();
        // Each internal packet's length comes from its fixed InternalLength or from the two bytes
        // after the opcode. For example, a 10-byte packet with HeaderSize 4 becomes an 18-byte
        // frame carrying 6 payload bytes.
        for (int offset = 0; offset < packets.Length;)
        {
            if (packets.Length - offset < 2) throw new InvalidDataException("Truncated internal message.");
            ushort opcode = BinaryPrimitives.ReadUInt16LittleEndian(packets.AsSpan(offset));
            var message = ByOpcode(stage, direction, opcode);
            int length = message.InternalLength;
            if (length == -1)
            {
                if (packets.Length - offset < 4) throw new InvalidDataException("Truncated internal message length.");
                length = BinaryPrimitives.ReadUInt16LittleEndian(packets.AsSpan(offset + 2));
            }
            // A length smaller than the header, too short for the minimum payload, or running past
            // the buffer end rejects the whole batch before anything is returned.
            if (length < message.HeaderSize || length - message.HeaderSize < message.MinPayloadLength
                || length > packets.Length - offset)
                throw new InvalidDataException("Invalid internal message length.");
            ms.Write(Frame(stage, message.Id, packets.AsSpan(offset + message.HeaderSize, length - message.HeaderSize)));
            offset += length;
        }
        return ms.ToArray();
    }
    /// <summary>
    /// All frames are encoded in the client-to-server direction and sent in a single write.
    /// </summary>
    internal static Task WritePacket(Stream stream, AlsanorStage stage, byte[] packet, CancellationToken ct)
        => stream.WriteAsync(Encode(stage, packet), ct).AsTask();
}

// One Alsanor resource-stage message. Direction keeps same opcode spaces isolated;
// an InternalLength of -1 means a two-byte length follows the opcode.
internal readonly record struct AlsanorMessage(AlsanorStage Stage, ushort Id, ushort Opcode, AlsanorDirection Direction,
    int InternalLength, byte HeaderSize, ushort MinPayloadLength, string Name);
