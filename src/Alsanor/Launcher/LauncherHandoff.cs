/*
 * Frames JSON messages for a named pipe and checks what crosses it between launcher, bootstrap and
 * game. NewPipeName makes random names that ValidPipeName accepts, CreatePipe opens the server
 * end, and ConnectAsync is the client end: it reads one GameSession and returns it with the pipe
 * only if ValidSession passes. WriteAsync and ReadAsync pair up by enforcing the same length
 * range, and both zero their buffers afterwards. CleanEnvironment trims what a started child
 * process inherits.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Alsanor.Client.Network;

namespace Alsanor.Launcher;

public sealed record HandoffReply(bool Accepted);

/// <summary>
/// The rules and framing shared by the launcher, the bootstrap and the game: each message is UTF-8
/// JSON behind a four-byte little-endian length, on a pipe only the current user can open.
/// </summary>
public static class LauncherHandoff
{
    /// <summary>
    /// 64 KiB, checked on both sides, so a length header can never make ReadAsync allocate more
    /// than 65536 bytes.
    /// </summary>
    const int MaxMessage = 64 * 1024;
    /// <summary>
    /// Matched case-insensitively in CleanEnvironment, so a Windows "Path" counts as "PATH".
    /// </summary>
    static readonly string[] KeptVariables =
    [
        "PATH", "HOME", "USER", "LOGNAME", "SHELL", "LANG", "LANGUAGE", "LC_ALL", "LC_CTYPE", "LC_MESSAGES",
        "TMPDIR", "TEMP", "TMP", "DISPLAY", "WAYLAND_DISPLAY", "XAUTHORITY", "XDG_RUNTIME_DIR", "DOTNET_ROOT",
        "SystemRoot", "SystemDrive", "windir", "ComSpec", "PATHEXT", "USERPROFILE", "LOCALAPPDATA", "APPDATA"
    ];

    public static bool ValidCredential(string? value) => LoginWireCodec.ValidCredential(value);

    /// <summary>
    /// Exact ordinal match: null, "EN" or "en-US" all fail.
    /// </summary>
    public static bool ValidLanguage(string? language) => language is "en" or "es";

    /// <summary>
    /// A null proof fails the length pattern, and a port of 0 or above 65535 fails the range, so
    /// each field needs a usable value.
    /// </summary>
    public static bool ValidSession(GameSession? session) =>
        session is not null && Enum.IsDefined(session.Target) && session.AccountId != 0 &&
        session.CharacterPort is >= 1 and <= 65535 && session.CharacterProof is { Length: 32 } &&
        ValidLanguage(session.Language);

    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters, plus the 8-character prefix, making the 40
    /// characters ValidPipeName demands.
    /// </summary>
    public static string NewPipeName() => "alsanor-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Everything after the 8-character prefix must be lowercase hex, so a name with uppercase hex
    /// is refused.
    /// </summary>
    public static bool ValidPipeName(string? name) =>
        name is { Length: 40 } && name.StartsWith("alsanor-", StringComparison.Ordinal) &&
        name.AsSpan(8).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// One instance only, so a second server under the same name fails; CurrentUserOnly keeps other
    /// accounts from connecting.
    /// </summary>
    public static NamedPipeServerStream CreatePipe(string name) => new(name, PipeDirection.InOut, 1,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>Leaves a child process only the variables that starting a program needs.</summary>
    public static void CleanEnvironment(ProcessStartInfo info)
    {
        // The keys are copied first because removing entries from the collection being enumerated
        // would throw.
        foreach (var name in info.Environment.Keys.ToArray())
            if (!KeptVariables.Contains(name, StringComparer.OrdinalIgnoreCase)) info.Environment.Remove(name);
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // Refused before sending, so the writer never produces a frame that ReadAsync would
        // reject.
        if (body.Length is 0 or > MaxMessage) throw new InvalidDataException("Invalid handoff message.");
        var frame = new byte[4 + body.Length];
        // The header is the body length, e.g. a 300-byte body gives the header bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        try
        {
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            // Flushed so the whole frame leaves before the caller goes on to wait for a reply.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Both copies are wiped because a session message carries the character proof.
            CryptographicOperations.ZeroMemory(body);
            CryptographicOperations.ZeroMemory(frame);
        }
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with its top bit set reads as negative and falls under the <= 0 case.
        if (length is <= 0 or > MaxMessage) throw new InvalidDataException("Invalid handoff message.");
        var body = new byte[length];
        try
        {
            await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
            // A body of JSON null deserializes to null and is refused like a malformed one.
            return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("Invalid handoff message.");
        }
        finally
        {
            // Runs even when deserialization throws; only the raw bytes are wiped, not the
            // returned object.
            CryptographicOperations.ZeroMemory(body);
        }
    }

    /// <summary>The game's side: opens the handoff pipe and reads the session the bootstrap sends.</summary>
    public static async Task<HandoffSession> ConnectAsync(string pipeName, CancellationToken cancellationToken)
    {
        // Checked before any connection, so only names shaped like NewPipeName's output are
        // opened.
        if (!ValidPipeName(pipeName)) throw new ArgumentException("Invalid handoff pipe.", nameof(pipeName));
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
            var session = await ReadAsync<GameSession>(pipe, cancellationToken).ConfigureAwait(false);
            if (!ValidSession(session))
            {
                // ReadAsync already refused null, so session is set here; it is disposed because
                // nothing else will hold it after the throw.
                session.Dispose();
                throw new InvalidDataException("Invalid game authorization.");
            }
            // On success the pipe is not disposed here; the returned HandoffSession carries it
            // onward.
            return new HandoffSession(pipe, session);
        }
        catch
        {
            // Any failure, cancellation included, closes the pipe before the exception travels on.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
