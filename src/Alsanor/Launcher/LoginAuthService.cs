/*
 * Sends login-stage requests, each over a fresh connection that ConnectAsync opens and handshakes.
 * SignInAsync and ResumeAsync both go through ExchangeAsync: it sends the request, lets a callback
 * read the replies particular to that request, then collects the ticket and the accepted or
 * rejected frame into an AuthenticatedLogin. The optional RememberedSessionStore ties the calls
 * together: a remembering sign-in writes the token and expiry into it, ResumeAsync reads the token
 * back, and RevokeAsync sends it and clears the store. Request, ticket and reply buffers are
 * zeroed once used.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Alsanor.Client.Network;

namespace Alsanor.Launcher;

/// <summary>
/// Signs in at the login server (Login stage): a plain sign-in, a remembered one, resuming or
/// revoking a remembered session. Each call uses its own connection.
/// </summary>
public sealed class LoginAuthService(LoginEndpoint endpoint, RememberedSessionStore? store)
{
    /// <summary>
    /// Opcodes sit in the first two bytes of each frame, little-endian; Accepted and Rejected are
    /// the only endings ExchangeAsync takes.
    /// </summary>
    const ushort AuthResult = 3061, RememberedSession = 3059, RevokeResult = 3060, Accepted = 2756, Rejected = 2110;

    public async Task<AuthenticatedLogin> SignInAsync(string account, string password, bool remember, CancellationToken cancellationToken)
    {
        byte[] request;
        // Only the remembering request is laid out here; a plain sign-in comes from
        // LoginWireCodec.Login.
        if (remember)
        {
            // The check keeps each name at 23 ASCII bytes or fewer, so each 24-byte field keeps at
            // least one trailing zero and the encoder never overruns its span.
            if (!LoginWireCodec.ValidCredential(account) || !LoginWireCodec.ValidCredential(password))
                throw new ArgumentException("Account and password require 1–23 ASCII characters.");
            // launcher_login: account at 2, password at 26 (24 bytes each), byte 50 asks to remember.
            request = new byte[51];
            // Request opcode in bytes 0 and 1; the rest of the 51 bytes start zeroed.
            BinaryPrimitives.WriteUInt16LittleEndian(request, 3056);
            Encoding.ASCII.GetBytes(account, request.AsSpan(2, 24));
            Encoding.ASCII.GetBytes(password, request.AsSpan(26, 24));
            request[50] = 1;
        }
        else request = LoginWireCodec.Login(account, password);
        return await ExchangeAsync(request, cancellationToken, async (stream, ct) =>
        {
            // A plain sign-in reads nothing extra and yields Remembered = false.
            if (!remember) return false;
            await ReadAuthResultAsync(stream, ct, () => new IOException("The sign-in was refused."));
            // Layout as read below: a 32-byte token at offset 2, then the expiry as Unix seconds
            // at offset 34.
            var session = await AlsanorTransport.ReadPacket(stream, AlsanorStage.Login, ct, expectedOpcode: RememberedSession);
            try
            {
                // Without a store the extra frame is still consumed, and the sign-in succeeds but
                // counts as not remembered.
                if (store is null) return false;
                store.Set(new RememberedAccount(account, DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64LittleEndian(session.AsSpan(34)))), session.AsSpan(2, 32));
                return true;
            }
            finally { CryptographicOperations.ZeroMemory(session); }
        }, account);
    }

    /// <summary>Signs in again with the remembered session's token; a refused token clears the store.</summary>
    public async Task<AuthenticatedLogin> ResumeAsync(CancellationToken cancellationToken)
    {
        var saved = store;
        var request = new byte[34];
        BinaryPrimitives.WriteUInt16LittleEndian(request, 3057);
        // With no store, no account, a past expiry or no token to copy, the store is cleared if
        // present and the call throws before any connection is made.
        if (saved?.Account is not { } remembered || remembered.ExpiresAt <= DateTimeOffset.UtcNow || !saved.TryCopyToken(request.AsSpan(2)))
        {
            saved?.Clear();
            throw new RememberedSessionRejectedException();
        }
        return await ExchangeAsync(request, cancellationToken, async (stream, ct) =>
        {
            // Only a refused token clears the store; connection or framing errors leave the
            // remembered session for a later retry.
            await ReadAuthResultAsync(stream, ct, () => { saved.Clear(); return new RememberedSessionRejectedException(); });
            return true;
        }, remembered.AccountName);
    }

    /// <summary>Asks the server to forget the remembered session; the store is cleared whatever the outcome.</summary>
    public async Task<bool> RevokeAsync(CancellationToken cancellationToken)
    {
        // Zeroed in finally even when the method returns early without a store or token.
        var request = new byte[34];
        try
        {
            BinaryPrimitives.WriteUInt16LittleEndian(request, 3058);
            // Returns false without contacting the server; the finally still clears the store.
            if (store is null || !store.TryCopyToken(request.AsSpan(2))) return false;
            using var connection = await ConnectAsync(cancellationToken);
            await AlsanorTransport.WritePacket(connection.Stream, AlsanorStage.Login, request, cancellationToken);
            var result = await AlsanorTransport.ReadPacket(connection.Stream, AlsanorStage.Login, cancellationToken, expectedOpcode: RevokeResult);
            // Byte 2 equal to 1 is the only answer reported as success; any other value gives
            // false.
            return result[2] == 1;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(request);
            store?.Clear();
        }
    }

    async Task<GameConnection> ConnectAsync(CancellationToken cancellationToken)
    {
        // Without an explicit TLS name, the address text is used as the server name.
        var connection = await SecureTransport.Connect(endpoint.Address, endpoint.LoginPort,
            endpoint.TlsServerName ?? endpoint.Address.ToString(), endpoint.DevelopmentPlaintext, cancellationToken);
        try
        {
            // A failed handshake disposes the connection, so the caller never gets one half set
            // up.
            await AlsanorTransport.Handshake(connection.Stream, AlsanorStage.Login, cancellationToken);
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    static async Task ReadAuthResultAsync(Stream stream, CancellationToken cancellationToken, Func<Exception> refused)
    {
        var result = await AlsanorTransport.ReadPacket(stream, AlsanorStage.Login, cancellationToken, expectedOpcode: AuthResult);
        // Byte 2 equal to 0 means the server accepted; any other value throws the caller's
        // exception.
        if (result[2] != 0) throw refused();
    }

    /// <summary>
    /// Sends the request (zeroed once sent), lets <paramref name="answer"/> read what comes before
    /// the ticket (it returns whether the login counts as remembered), then reads the ticket frame
    /// and login_accepted, or throws on login_rejected.
    /// </summary>
    async Task<AuthenticatedLogin> ExchangeAsync(byte[] request, CancellationToken cancellationToken,
        Func<Stream, CancellationToken, Task<bool>> answer, string accountName)
    {
        // The ticket stays owned here until it is handed to AuthenticatedLogin, so the finally
        // knows what to wipe.
        byte[]? proof = null;
        byte[]? packet = null;
        try
        {
            using var connection = await ConnectAsync(cancellationToken);
            var stream = connection.Stream;
            // Wiped right after writing; the finally wipes it again for the case where connecting
            // fails first.
            try { await AlsanorTransport.WritePacket(stream, AlsanorStage.Login, request, cancellationToken); }
            finally { CryptographicOperations.ZeroMemory(request); }
            bool remembered = await answer(stream, cancellationToken);
            // If the callback fires more than once, each earlier ticket is zeroed and replaced, so
            // only the last one is kept.
            packet = await AlsanorTransport.ReadPacket(stream, AlsanorStage.Login, cancellationToken,
                receiveTicket: (_, ticket) => { if (proof is not null) CryptographicOperations.ZeroMemory(proof); proof = ticket; });
            var opcode = BinaryPrimitives.ReadUInt16LittleEndian(packet);
            // A rejected frame carries a reason code at byte 2, placed into the message.
            if (opcode == Rejected) throw new IOException($"The sign-in was refused ({packet[2]}).");
            // An accepted frame without a 32-byte ticket is treated as malformed rather than as
            // success.
            if (opcode != Accepted || proof is not { Length: 32 }) throw new InvalidDataException("Invalid login response.");
            // The accept body is parsed from offset 4; the character server's address and port
            // come from the endpoint, not the reply.
            var login = new AuthenticatedLogin(accountName, LoginWireCodec.LoginAccept(packet.AsSpan(4), endpoint.Address, endpoint.CharacterPort), proof) { Remembered = remembered };
            // Cleared so the finally does not zero the array the returned login now owns.
            proof = null;
            return login;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(request);
            if (proof is not null) CryptographicOperations.ZeroMemory(proof);
            if (packet is not null) CryptographicOperations.ZeroMemory(packet);
        }
    }
}
