/*
 * Holds sign-in results and one remembered session. AuthenticatedLogin copies a LoginTicket's
 * fields alongside a character proof and zeroes that proof on Dispose. RememberedSessionStore
 * keeps one account with a 32-byte token, and every access goes through a lock.
 */
using System.Security.Cryptography;
using Alsanor.Client.Network;

namespace Alsanor.Launcher;

public sealed record RememberedAccount(string AccountName,DateTimeOffset ExpiresAt);

public sealed class RememberedSessionRejectedException:IOException
{
    public RememberedSessionRejectedException():base("The saved sign-in is no longer valid. Sign in again.")
    {
    }
}

public sealed class AuthenticatedLogin: IDisposable {
 public string AccountName{get;}public uint AccountId{get;}public uint LoginId1{get;}public uint LoginId2{get;}public byte Sex{get;}public int CharacterPort{get;}public byte[] CharacterProof{get;}public bool Remembered{get;internal set;}
 /// <summary>
 /// The proof array is stored by reference, so Dispose zeroes the caller's array as well.
 /// </summary>
 internal AuthenticatedLogin(string name,LoginTicket ticket,byte[] proof){AccountName=name;AccountId=ticket.Account;LoginId1=ticket.Id1;LoginId2=ticket.Id2;Sex=ticket.Sex;CharacterPort=ticket.CharPort;CharacterProof=proof;}
 public void Dispose()=>CryptographicOperations.ZeroMemory(CharacterProof);
 public override string ToString()=>"AuthenticatedLogin { [redacted] }";
}

/// <summary>
/// The remembered account and its 32-byte session token, in memory only; the token is zeroed when
/// the store is cleared or disposed.
/// </summary>
public sealed class RememberedSessionStore : IDisposable
{
    /// <summary>
    /// The token buffer is also the lock object and is never reassigned.
    /// </summary>
    readonly byte[] token = new byte[32];
    RememberedAccount? account;

    public RememberedAccount? Account { get { lock (token) return account; } }

    internal void Set(RememberedAccount remembered, ReadOnlySpan<byte> sessionToken)
    {
        // Only a token of exactly 32 bytes is accepted.
        if (sessionToken.Length != token.Length) throw new ArgumentException("Invalid session token.", nameof(sessionToken));
        lock (token) { sessionToken.CopyTo(token); account = remembered; }
    }

    /// <summary>Copies the token into <paramref name="destination"/>; false when nothing is remembered.</summary>
    internal bool TryCopyToken(Span<byte> destination)
    {
        lock (token)
        {
            if (account is null) return false;
            // CopyTo throws when the destination is shorter than 32 bytes.
            token.CopyTo(destination);
            return true;
        }
    }

    public void Clear()
    {
        // After Clear, TryCopyToken returns false because account is null.
        lock (token) { CryptographicOperations.ZeroMemory(token); account = null; }
    }

    public void Dispose() => Clear();
}
