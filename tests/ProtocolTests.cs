/*
 * Checks the wire layer and the login codec against bytes built by hand. TransportTests expects
 * each packet's opcode to become a per-stage 16-bit wire code at frame offset 6, a 12-byte header
 * before the payload, and ReadPacket to refuse any frame whose header, stage, code or length does
 * not fit. A ticket frame must be passed to a callback rather than returned. LoginWireCodecTests
 * checks the fixed layout of the login request, and how the login answer is parsed: it must name
 * the expected address and port in one of its 160-byte entries and have exact lengths.
 */
using System.Buffers.Binary;
using System.Net;
using Alsanor.Client.Network;
using Xunit;

namespace Alsanor.Launcher.Tests;

public class TransportTests
{
    /// <summary>
    /// The opcode goes little-endian into the first two bytes, with the body after it: Packet(129,
    /// 7) is [0x81, 0x00, 0x07].
    /// </summary>
    static byte[] Packet(ushort opcode, params byte[] body) =>
        [(byte)opcode, (byte)(opcode >> 8), .. body];

    static ushort FrameId(byte[] frame) => BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(6));

    [Fact]
    public async Task WireCodeIsKeyedPerStage()
    {
        var character = AlsanorTransport.Encode(AlsanorStage.Char, Packet(129, 7), AlsanorDirection.S2C);
        var map = AlsanorTransport.Encode(AlsanorStage.Map, Packet(129, 7), AlsanorDirection.S2C);
        // The same opcode 129 must get different wire codes on the Char and Map stages, so a Map
        // frame carrying the Char code must be refused.
        Assert.NotEqual(FrameId(character), FrameId(map));
        var packet = await AlsanorTransport.ReadPacket(new MemoryStream(character), AlsanorStage.Char, default);
        Assert.Equal(Packet(129, 7), packet);
        var other = AlsanorTransport.Frame(AlsanorStage.Map, FrameId(character), [7]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            AlsanorTransport.ReadPacket(new MemoryStream(other), AlsanorStage.Map, default));
    }

    [Fact]
    public async Task BadHeadersAndSizesAreRefused()
    {
        var good = AlsanorTransport.Frame(AlsanorStage.Login, 264, [0]);
        // Each pair corrupts one byte of a valid Login frame: the first magic byte, byte 4, the
        // stage byte at 5, and byte 10. All four must fail.
        foreach (var (offset, value) in new[] { (0, (byte)'X'), (4, (byte)3), (5, (byte)AlsanorStage.Map), (10, (byte)1) })
        {
            var frame = good.ToArray();
            frame[offset] = value;
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                AlsanorTransport.ReadPacket(new MemoryStream(frame), AlsanorStage.Login, default));
        }
        // Frame itself must refuse a payload one byte over MaxPayload, before anything is sent.
        Assert.Throws<InvalidDataException>(() =>
            AlsanorTransport.Frame(AlsanorStage.Map, 265, new byte[AlsanorTransport.MaxPayload + 1]));
        // Wire code 264 on Login reads back as opcode 3061 with a one-byte body (see the ticket
        // test), so a two-byte payload under that code must be refused.
        var wrongLength = AlsanorTransport.Frame(AlsanorStage.Login, 264, [0, 0]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            AlsanorTransport.ReadPacket(new MemoryStream(wrongLength), AlsanorStage.Login, default));
    }

    [Fact]
    public async Task TicketFrameComesBeforeThePacket()
    {
        // A wire-code-3 frame holding a 32-byte proof comes first. It must reach receiveTicket
        // rather than be returned, and ReadPacket then returns the 3061 packet from the next
        // frame.
        var proof = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var stream = new MemoryStream([.. AlsanorTransport.Frame(AlsanorStage.Login, 3, proof),
            .. AlsanorTransport.Frame(AlsanorStage.Login, 264, [0])]);
        byte[]? ticket = null;
        var packet = await AlsanorTransport.ReadPacket(stream, AlsanorStage.Login, default,
            expectedOpcode: 3061, receiveTicket: (_, bytes) => ticket = bytes.ToArray());
        Assert.Equal(proof, ticket);
        Assert.Equal(Packet(3061, 0), packet);
    }

    [Fact]
    public void EncodeSplitsPacketsAndRefusesTruncatedOnes()
    {
        var token = new byte[32];
        // Two packets of 2 + 32 bytes become two frames of 12 + 32 each, 88 bytes in all, so the
        // opcode bytes are not part of the payload. The second frame starts at offset 44 and must
        // carry wire code 261.
        var frames = AlsanorTransport.Encode(AlsanorStage.Login, [.. Packet(3057, token), .. Packet(3058, token)]);
        Assert.Equal(2 * (12 + 32), frames.Length);
        Assert.Equal((ushort)261, FrameId(frames[44..]));
        // Refused in turn: a trailing 0xF1 too short to be an opcode, a 3057 with a 31-byte token,
        // and opcode 243 with a one-byte body on Map.
        Assert.Throws<InvalidDataException>(() => AlsanorTransport.Encode(AlsanorStage.Login, [.. Packet(3057, token), 0xF1]));
        Assert.Throws<InvalidDataException>(() => AlsanorTransport.Encode(AlsanorStage.Login, Packet(3057, new byte[31])));
        Assert.Throws<InvalidDataException>(() => AlsanorTransport.Encode(AlsanorStage.Map, Packet(243, 3)));
    }
}

public class LoginWireCodecTests
{
    [Fact]
    public void LoginRequestLayout()
    {
        // The request is 55 bytes: opcode 100 at 0, the NUL-terminated name in the 24 bytes from
        // 6, and the password from 30.
        var request = LoginWireCodec.Login("hero", "secret");
        Assert.Equal(55, request.Length);
        Assert.Equal(100, BinaryPrimitives.ReadUInt16LittleEndian(request));
        Assert.Equal("hero\0"u8.ToArray(), request[6..11]);
        Assert.Equal("secret\0"u8.ToArray(), request[30..37]);
        var frame = AlsanorTransport.Encode(AlsanorStage.Login, request);
        // Encoding leaves out the first six bytes, the opcode and bytes 2 to 5: 55 - 6 = 49
        // payload bytes, so the name at request offset 6 begins the payload at frame offset 12.
        Assert.Equal(12 + 49, frame.Length);
        Assert.Equal("hero"u8.ToArray(), frame[12..16]);
    }

    [Fact]
    public void CredentialsOutOfRangeAreRefused()
    {
        // Credentials must be 1 to 23 ASCII characters, one short of the 24-byte field.
        // Twenty-four characters, an empty password and a non-ASCII é are refused, while 23 tildes
        // pass.
        Assert.Throws<ArgumentException>(() => LoginWireCodec.Login(new string('a', 24), "secret"));
        Assert.Throws<ArgumentException>(() => LoginWireCodec.Login("hero", ""));
        Assert.Throws<ArgumentException>(() => LoginWireCodec.Login("héro", "secret"));
        Assert.True(LoginWireCodec.ValidCredential(new string('~', 23)));
    }

    /// <summary>
    /// Builds a login answer body: 60 header bytes holding 11 at 0, account 2000001 at 4, 12 at 8
    /// and a 1 at 42, then 160-byte entries. Only the last entry gets the address (at its offset 0)
    /// and the port (at its offset 4).
    /// </summary>
    static byte[] Accept(IPAddress address, ushort port, int entries = 1)
    {
        var body = new byte[60 + 160 * entries];
        BinaryPrimitives.WriteUInt32LittleEndian(body, 11);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), 2000001);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(8), 12);
        body[42] = 1;
        address.GetAddressBytes().CopyTo(body, 60 + 160 * (entries - 1));
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(64 + 160 * (entries - 1)), port);
        return body;
    }

    [Fact]
    public void LoginAnswerMustNameTheEndpoint()
    {
        var ticket = LoginWireCodec.LoginAccept(Accept(IPAddress.Loopback, 6121, 2), IPAddress.Loopback, 6121);
        // With two entries the endpoint sits in the second entry, and the ticket must still hold
        // 2000001, 11, 12, the flag 1 and port 6121.
        Assert.Equal(new LoginTicket(2000001, 11, 12, 1, 6121), ticket);
        Assert.Throws<InvalidDataException>(() =>
            LoginWireCodec.LoginAccept(Accept(IPAddress.Loopback, 6122), IPAddress.Loopback, 6121));
        Assert.Throws<InvalidDataException>(() =>
            LoginWireCodec.LoginAccept(Accept(IPAddress.Parse("127.0.0.2"), 6121), IPAddress.Loopback, 6121));
    }

    [Fact]
    public void LoginAnswerLengthsAreChecked()
    {
        var body = Accept(IPAddress.Loopback, 6121);
        // 219 bytes is one short of 60 + 160, and 221 is one byte past a whole entry; both fail. A
        // 2 at offset 42 fails where a 1 was accepted.
        Assert.Throws<InvalidDataException>(() => LoginWireCodec.LoginAccept(body.AsSpan(0, 219), IPAddress.Loopback, 6121));
        Assert.Throws<InvalidDataException>(() => LoginWireCodec.LoginAccept([.. body, 0], IPAddress.Loopback, 6121));
        body[42] = 2;
        Assert.Throws<InvalidDataException>(() => LoginWireCodec.LoginAccept(body, IPAddress.Loopback, 6121));
    }
}
