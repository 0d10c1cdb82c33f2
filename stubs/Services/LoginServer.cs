// Stands in for the Alsanor login server, Login stage only (see DESIGN.md): accounts from a
// name:password file, random ids, proofs and tokens, remembered sessions kept in memory.
//   alsanor-stubs login-server --accounts FILE [--address 127.0.0.1] [--port 6900]
//                              [--cert CERT.pem|CERT.pfx [--key KEY.pem]]
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Alsanor.Client.Network;

namespace Alsanor.Stubs;

static class LoginServer
{
    const AlsanorStage Login = AlsanorStage.Login;
    static readonly Dictionary<string, (string Password, uint Id)> Accounts = [];
    static readonly ConcurrentDictionary<string, (string Account, DateTimeOffset Expires)> Sessions = new();

    public static async Task<int> RunAsync(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (Option("--accounts") is not { } accountsFile) { Console.Error.WriteLine("login-server: --accounts FILE is required"); return 2; }
        foreach (var line in File.ReadAllLines(accountsFile))
            if (line.Split(':', 2) is [var name, var password] && name.Length > 0)
                Accounts[name] = (password, (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue));
        X509Certificate2? certificate = Option("--cert") is not { } cert ? null
            : cert.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) || cert.EndsWith(".p12", StringComparison.OrdinalIgnoreCase)
                ? X509CertificateLoader.LoadPkcs12FromFile(cert, null)
                : X509Certificate2.CreateFromPemFile(cert, Option("--key"));
        var listener = new TcpListener(IPAddress.Parse(Option("--address") ?? "127.0.0.1"), int.Parse(Option("--port") ?? "6900"));
        listener.Start();
        Console.WriteLine($"login-server listening on {listener.LocalEndpoint} ({(certificate is null ? "plaintext" : "TLS")}), {Accounts.Count} accounts");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client, certificate));
        }
    }

    static async Task ServeAsync(TcpClient client, X509Certificate2? certificate)
    {
        using var _ = client;
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var ct = timeout.Token;
        try
        {
            Stream stream = client.GetStream();
            if (certificate is not null)
            {
                var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, ct);
                stream = tls;
            }
            await using var __ = stream;
            var header = new byte[12];
            await stream.ReadExactlyAsync(header, ct);
            if (!header.AsSpan(0, 4).SequenceEqual("KATA"u8) || header[5] != (byte)Login || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6)) != 1)
                throw new InvalidDataException("Invalid Alsanor session start.");
            await stream.WriteAsync(AlsanorTransport.Frame(Login, 2, []), ct);
            while (true)
            {
                var packet = await AlsanorTransport.ReadPacket(stream, Login, ct, AlsanorDirection.C2S);
                var opcode = BinaryPrimitives.ReadUInt16LittleEndian(packet);
                Console.WriteLine($"login-server: {opcode}");
                switch (opcode)
                {
                    case 100: // login_request: account at 6, password at 30
                        if (Check(packet, 6, 30) is { } account) await AcceptAsync(stream, account, ct);
                        else await SendAsync(stream, Packet(2110, 26, p => p[2] = 1), ct);
                        break;
                    case 3056: // launcher_login: account at 2, password at 26, remember at 50
                        var name = Check(packet, 2, 26);
                        await SendAsync(stream, Packet(3061, 3, p => p[2] = (byte)(name is null ? 1 : 0)), ct);
                        if (name is null) break;
                        if (packet[50] == 1)
                        {
                            var token = RandomNumberGenerator.GetBytes(32);
                            var expires = DateTimeOffset.UtcNow.AddDays(30);
                            Sessions[Convert.ToHexString(token)] = (name, expires);
                            await SendAsync(stream, Packet(3059, 42, p => { token.CopyTo(p, 2); BinaryPrimitives.WriteInt64LittleEndian(p.AsSpan(34), expires.ToUnixTimeSeconds()); }), ct);
                        }
                        await AcceptAsync(stream, name, ct);
                        break;
                    case 3057: // launcher_resume: token at 2
                        var known = Sessions.TryGetValue(Convert.ToHexString(packet, 2, 32), out var session) && session.Expires > DateTimeOffset.UtcNow;
                        await SendAsync(stream, Packet(3061, 3, p => p[2] = (byte)(known ? 0 : 1)), ct);
                        if (known) await AcceptAsync(stream, session.Account, ct);
                        break;
                    case 3058: // launcher_revoke: token at 2
                        var revoked = Sessions.TryRemove(Convert.ToHexString(packet, 2, 32), out var _);
                        await SendAsync(stream, Packet(3060, 3, p => p[2] = (byte)(revoked ? 1 : 0)), ct);
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine($"login-server: connection closed ({exception.GetType().Name})");
        }
    }

    /// <summary>The account name when the name and password fields hold a known pair.</summary>
    static string? Check(byte[] packet, int nameAt, int passwordAt)
    {
        static string Field(byte[] packet, int at) => Encoding.ASCII.GetString(packet, at, 24).Split('\0')[0];
        var name = Field(packet, nameAt);
        return Accounts.TryGetValue(name, out var account) && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(account.Password), Encoding.ASCII.GetBytes(Field(packet, passwordAt))) ? name : null;
    }

    /// <summary>The ticket frame (a fresh 32-byte proof), then login_accepted naming 127.0.0.1:6121.</summary>
    static async Task AcceptAsync(Stream stream, string account, CancellationToken ct)
    {
        await stream.WriteAsync(AlsanorTransport.Frame(Login, 3, RandomNumberGenerator.GetBytes(32)), ct);
        await SendAsync(stream, Packet(2756, 4 + 60 + 160, p =>
        {
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), (ushort)p.Length);
            RandomNumberGenerator.Fill(p.AsSpan(4, 4));
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(8), Accounts[account].Id);
            RandomNumberGenerator.Fill(p.AsSpan(12, 4));
            IPAddress.Loopback.GetAddressBytes().CopyTo(p, 64);
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(68), 6121);
            "Alsanor"u8.CopyTo(p.AsSpan(70));
        }), ct);
    }

    static byte[] Packet(ushort opcode, int length, Action<byte[]> fill)
    {
        var packet = new byte[length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, opcode);
        fill(packet);
        return packet;
    }

    static Task SendAsync(Stream stream, byte[] packet, CancellationToken ct) =>
        stream.WriteAsync(AlsanorTransport.Encode(Login, packet, AlsanorDirection.S2C), ct).AsTask();
}
