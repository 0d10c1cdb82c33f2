/*
 * Hands a game authorization from the launcher to a game process through short-lived named pipes,
 * so the proof bytes never appear in process arguments. The launcher (PrepareAsync or
 * PrepareExportedAsync) starts a helper copy of itself with a pipe name, its own process id and a
 * start-time identity, then sends paths and the session over a current-user-only pipe. The helper
 * (RunAsync, or RunExportedAsync for "--bootstrap-export") checks the identity, replies Accepted
 * and waits for a commit reply. After the commit it waits for the launcher to exit, opens a fresh
 * pipe, and gives its name either to the game as an argument or to a verifier process on stdin. It
 * then writes the session, zeroes the proof and waits for the receiver's reply.
 * GameSession.Dispose zeroes the proof array, and each side disposes its copy on every exit path.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Alsanor.Launcher;

internal sealed record BootstrapEnvelope(string ClientRoot, string Executable, GameSession Session)
{
    /// <summary>
    /// Hides every member, including both paths and the session, from logs and debugger output.
    /// </summary>
    public override string ToString() => "BootstrapEnvelope { Authorization = [redacted] }";
}

/// <summary>Two-phase private-pipe handoff. No bearer bytes touch the command line or environment.</summary>
public static class GameBootstrap
{
    /// <summary>
    /// Returns a start-time token that, paired with the process id, lets the helper tell its parent
    /// apart from a later process that reuses the same id.
    /// </summary>
    static string ProcessIdentity(Process process)
    {
        if (OperatingSystem.IsLinux())
        {
            string stat = File.ReadAllText($"/proc/{process.Id}/stat");
            // The command name in parentheses may itself contain spaces or ')', so parsing starts
            // after the last ')'. For "1234 (my game) S 1 ...", the split begins at "S", the third
            // stat field, so fields[19] is the 22nd field, the start time.
            int end = stat.LastIndexOf(')');
            if (end < 0) throw new InvalidDataException("Invalid process identity.");
            string[] fields = stat[(end + 1)..]
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Needs at least 20 fields after the name and an unsigned number at index 19,
            // otherwise the identity is rejected rather than guessed.
            if (fields.Length <= 19 || !ulong.TryParse(fields[19], out _))
                throw new InvalidDataException("Invalid process identity.");
            return fields[19];
        }

        return process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Launcher side of the direct handoff: validates the session, starts the helper, sends the
    /// envelope, and sends the commit only after the helper has accepted. Any exception or
    /// cancellation before the commit kills the helper.
    /// </summary>
    public static async Task PrepareAsync(GameSession session, string clientRoot, string executable,
        string bootstrapExecutable, CancellationToken cancellationToken)
    {
        if (!LauncherHandoff.ValidSession(session)) throw new InvalidDataException("Invalid game authorization.");
        using var current = Process.GetCurrentProcess();
        string name = LauncherHandoff.NewPipeName();
        await using var server = LauncherHandoff.CreatePipe(name);
        var info = new ProcessStartInfo(bootstrapExecutable) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("--bootstrap");
        info.ArgumentList.Add(name);
        info.ArgumentList.Add(current.Id.ToString(CultureInfo.InvariantCulture));
        // The helper compares this value with its own reading of the parent, and exits with code 2
        // if they differ.
        info.ArgumentList.Add(ProcessIdentity(current));
        LauncherHandoff.CleanEnvironment(info);
        using var helper = Process.Start(info) ?? throw new IOException("Could not prepare game startup.");
        // Stays false until the commit has been fully written, so the finally block kills the
        // helper on every earlier failure.
        bool committed = false;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One 8-second budget covers the helper connecting, receiving the envelope and
            // replying.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            await server.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
            await LauncherHandoff.WriteAsync(server,
                    new BootstrapEnvelope(Path.GetFullPath(clientRoot), Path.GetFullPath(executable), session),
                    deadline.Token).ConfigureAwait(false);
            if (!(await LauncherHandoff.ReadAsync<HandoffReply>(server, deadline.Token)
                    .ConfigureAwait(false)).Accepted)
                throw new IOException("Could not prepare game startup.");
            // Last point where the caller can cancel. The commit write uses its own 2-second
            // token, not linked to the caller, so caller cancellation cannot cut it off partway.
            cancellationToken.ThrowIfCancellationRequested();
            using var commitDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await LauncherHandoff.WriteAsync(server, new HandoffReply(true), commitDeadline.Token)
                .ConfigureAwait(false);
            committed = true;
        }
        finally
        {
            if (!committed) await StopAsync(helper).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Launcher side of the verified handoff. The helper first has a verifier prepare the launch
    /// directory, and only after it reports success does the launcher authenticate and send the
    /// session.
    /// </summary>
    public static async Task PrepareExportedAsync(string clientRoot, string verifier,
        string bootstrapExecutable, Func<CancellationToken, Task<GameSession>> authenticate,
        CancellationToken cancellationToken)
    {
        using var current = Process.GetCurrentProcess();
        string name = LauncherHandoff.NewPipeName();
        await using var server = LauncherHandoff.CreatePipe(name);
        var info = new ProcessStartInfo(bootstrapExecutable) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("--bootstrap-export");
        info.ArgumentList.Add(name);
        info.ArgumentList.Add(current.Id.ToString(CultureInfo.InvariantCulture));
        info.ArgumentList.Add(ProcessIdentity(current));
        LauncherHandoff.CleanEnvironment(info);
        using var helper = Process.Start(info) ?? throw new IOException("Could not prepare game startup.");
        bool committed = false;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Up to 15 minutes for the helper to connect, start the verifier and report that the
            // directory is prepared.
            deadline.CancelAfter(TimeSpan.FromMinutes(15));
            await server.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
            await LauncherHandoff.WriteAsync(server,
                    new ExportEnvelope(Path.GetFullPath(clientRoot), Path.GetFullPath(verifier)), deadline.Token)
                .ConfigureAwait(false);
            if (!(await LauncherHandoff.ReadAsync<HandoffReply>(server, deadline.Token)
                    .ConfigureAwait(false)).Accepted)
                throw new IOException("Game verification failed.");
            // CancelAfter reschedules the same source, so authentication, the session exchange and
            // the helper's reply get a fresh 6-minute budget counted from here.
            deadline.CancelAfter(TimeSpan.FromMinutes(6));
            // using zeroes the launcher's copy of the proof when the method ends, whether or not
            // the handoff succeeds.
            using var session = await authenticate(deadline.Token).ConfigureAwait(false);
            if (!LauncherHandoff.ValidSession(session)) throw new InvalidDataException("Invalid game authorization.");
            // Sent as a bare GameSession, which is the type RunExportedAsync reads at this step.
            await LauncherHandoff.WriteAsync(server, session, deadline.Token).ConfigureAwait(false);
            if (!(await LauncherHandoff.ReadAsync<HandoffReply>(server, deadline.Token)
                    .ConfigureAwait(false)).Accepted)
                throw new IOException("Could not prepare game startup.");
            cancellationToken.ThrowIfCancellationRequested();
            using var commit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await LauncherHandoff.WriteAsync(server, new HandoffReply(true), commit.Token)
                .ConfigureAwait(false);
            committed = true;
        }
        finally
        {
            if (!committed) await StopAsync(helper).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Paths only. The session follows in a later message, after verification and authentication.
    /// </summary>
    sealed record ExportEnvelope(string ClientRoot, string Verifier);

    /// <summary>
    /// Helper side of the verified handoff. It returns 2 for bad arguments or a rejected protocol
    /// step, 1 for a failed step or any exception, and 0 once the receiver has accepted the
    /// session.
    /// </summary>
    async static Task<int> RunExportedAsync(string[] args)
    {
        GameSession? session = null;
        Process? verifier = null;
        bool transferred = false;
        try
        {
            if (args.Length != 4 || !LauncherHandoff.ValidPipeName(args[1]) ||
                !int.TryParse(args[2], out int parentId) || !ulong.TryParse(args[3], out _)) return 2;
            using var parent = Process.GetProcessById(parentId);
            // Rejects its own id and any process whose identity no longer matches, such as a
            // reused id.
            if (parent.Id == Environment.ProcessId || ProcessIdentity(parent) != args[3]) return 2;
            // Makes the Process object acquire the parent's handle right after the identity check
            // rather than later.
            _ = parent.Handle;
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            await using var parentPipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await parentPipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
            var envelope = await LauncherHandoff.ReadAsync<ExportEnvelope>(parentPipe, deadline.Token)
                .ConfigureAwait(false);
            if (!Path.IsPathFullyQualified(envelope.ClientRoot) || !Path.IsPathFullyQualified(envelope.Verifier) ||
                !File.Exists(envelope.Verifier)) return 2;
            var verifierInfo = new ProcessStartInfo(envelope.Verifier)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // Verifier contract as used here: it prints a "READY" line once prepared, then reads a
            // pipe name from stdin and connects to that pipe.
            verifierInfo.ArgumentList.Add("--prepare-launch-directory");
            verifierInfo.ArgumentList.Add(envelope.ClientRoot);
            LauncherHandoff.CleanEnvironment(verifierInfo);
            verifier = Process.Start(verifierInfo) ?? throw new IOException();

            string? ready = await verifier.StandardOutput.ReadLineAsync(deadline.Token)
                .ConfigureAwait(false);
            // A null line (stdout closed) or any other text counts as failure and returns 1.
            if (ready != "READY") return 1;
            await LauncherHandoff.WriteAsync(parentPipe, new HandoffReply(true), deadline.Token)
                .ConfigureAwait(false);
            // The launcher authenticates here.
            deadline.CancelAfter(TimeSpan.FromMinutes(6));
            session = await LauncherHandoff.ReadAsync<GameSession>(parentPipe, deadline.Token)
                .ConfigureAwait(false);
            if (!LauncherHandoff.ValidSession(session)) return 2;
            await LauncherHandoff.WriteAsync(parentPipe, new HandoffReply(true), deadline.Token)
                .ConfigureAwait(false);
            var commit = await LauncherHandoff.ReadAsync<HandoffReply>(parentPipe, deadline.Token)
                .ConfigureAwait(false);
            if (!commit.Accepted) return 2;

            // Closing the pipe lets the launcher finish. If the launcher has not exited within 8
            // seconds, the wait is cancelled, the catch returns 1 and the verifier is killed.
            await parentPipe.DisposeAsync();
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            await parent.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            string name = LauncherHandoff.NewPipeName();
            await using var gamePipe = LauncherHandoff.CreatePipe(name);
            // Fixes the line ending to LF so the name line is the same on every platform.
            verifier.StandardInput.NewLine = "\n";
            await verifier.StandardInput.WriteLineAsync(name.AsMemory(), deadline.Token).ConfigureAwait(false);
            await verifier.StandardInput.FlushAsync(deadline.Token).ConfigureAwait(false);

            // The verifier has 15 seconds to connect to the new pipe, receive the session and
            // reply.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            await gamePipe.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
            await LauncherHandoff.WriteAsync(gamePipe, session, deadline.Token).ConfigureAwait(false);
            // Zeroes the proof as soon as it is written. The finally block disposes the session
            // again, which only zeroes it a second time.
            session.Dispose();
            var reply = await LauncherHandoff.ReadAsync<HandoffReply>(gamePipe, deadline.Token)
                .ConfigureAwait(false);
            if (!reply.Accepted) return 1;
            // Set only on success, so the finally block leaves the verifier running instead of
            // killing it.
            transferred = true;
            return 0;
        }
        catch
        {
            return 1;
        }
        finally
        {
            session?.Dispose();
            if (verifier is not null)
            {
                if (!transferred) await StopAsync(verifier).ConfigureAwait(false);
                verifier.Dispose();
            }
        }
    }

    /// <summary>Child-process entry point. Launches Godot only after handoff.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // Hands "--bootstrap-export" to the verified path, which checks the rest of the arguments
        // itself.
        if (args.Length != 0 && args[0] == "--bootstrap-export")
            return await RunExportedAsync(args).ConfigureAwait(false);
        GameSession? session = null;
        Process? game = null;
        bool transferred = false;
        try
        {
            if (args.Length != 4 || args[0] != "--bootstrap" || !LauncherHandoff.ValidPipeName(args[1]) ||
                !int.TryParse(args[2], out int parentId) || !ulong.TryParse(args[3], out _)) return 2;
            using var parent = Process.GetProcessById(parentId);
            if (parent.Id == Environment.ProcessId || ProcessIdentity(parent) != args[3]) return 2;
            _ = parent.Handle;
            // One 8-second budget for connecting, reading the envelope, replying and receiving the
            // commit.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await using var parentPipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await parentPipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
            var envelope = await LauncherHandoff.ReadAsync<BootstrapEnvelope>(parentPipe, deadline.Token)
                .ConfigureAwait(false);
            // Assigned before validation so the finally block zeroes the proof even when the
            // envelope is rejected.
            session = envelope.Session;
            if (!LauncherHandoff.ValidSession(session) || !Path.IsPathFullyQualified(envelope.ClientRoot) ||
                !Path.IsPathFullyQualified(envelope.Executable) || !File.Exists(envelope.Executable) ||
                !File.Exists(Path.Combine(envelope.ClientRoot, "project.godot"))) return 2;
            await LauncherHandoff.WriteAsync(parentPipe, new HandoffReply(true), deadline.Token)
                .ConfigureAwait(false);
            var commit = await LauncherHandoff.ReadAsync<HandoffReply>(parentPipe, deadline.Token)
                .ConfigureAwait(false);
            if (!commit.Accepted) return 2;

            // Same order as the verified path: close the parent pipe, then wait up to 8 seconds
            // for the launcher to exit before the game starts.
            await parentPipe.DisposeAsync();
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            await parent.WaitForExitAsync(deadline.Token).ConfigureAwait(false);

            string name = LauncherHandoff.NewPipeName();
            await using var gamePipe = LauncherHandoff.CreatePipe(name);
            // The game gets the client root through "--path" and the new pipe name after "--". The
            // session itself is sent only over the pipe.
            var info = new ProcessStartInfo(envelope.Executable)
            {
                WorkingDirectory = envelope.ClientRoot, UseShellExecute = false, CreateNoWindow = true
            };
            info.ArgumentList.Add("--path");
            info.ArgumentList.Add(envelope.ClientRoot);
            info.ArgumentList.Add("--");
            info.ArgumentList.Add("--launcher-pipe");
            info.ArgumentList.Add(name);
            LauncherHandoff.CleanEnvironment(info);
            game = Process.Start(info) ?? throw new IOException();

            // The game has 15 seconds to connect, receive the session and answer.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            await gamePipe.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
            await LauncherHandoff.WriteAsync(gamePipe, session, deadline.Token).ConfigureAwait(false);
            session.Dispose();
            var reply = await LauncherHandoff.ReadAsync<HandoffReply>(gamePipe, deadline.Token)
                .ConfigureAwait(false);
            // A rejection returns 1 and transferred stays false, so the finally block kills the
            // game.
            if (!reply.Accepted) return 1;
            transferred = true;
            return 0;
        }
        catch
        {
            return 1;
        }
        finally
        {
            session?.Dispose();
            if (game is not null)
            {
                if (!transferred) await StopAsync(game).ConfigureAwait(false);
                game.Dispose();
            }
        }
    }

    /// <summary>
    /// Kills the whole process tree and waits up to 3 seconds. It swallows the errors that mean
    /// there is nothing left to stop, a failed kill, or the timeout, so it never masks the outcome
    /// in callers' finally blocks.
    /// </summary>
    async static Task StopAsync(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
        }
        catch (Win32Exception)
        {
        }
        catch (TimeoutException)
        {
        }
    }
}

/// <summary>
/// The proof array is shared by every copy of the record, so disposing any copy zeroes it for all
/// of them.
/// </summary>
public sealed record GameSession(
    LaunchTarget Target, uint AccountId, uint LoginId1, uint LoginId2, byte Sex,
    int CharacterPort, byte[] CharacterProof, string Language = "en") : IDisposable
{
    /// <summary>
    /// Shows only Target, leaving the ids, port, sex and proof out of logs.
    /// </summary>
    public override string ToString() =>
        $"GameSession {{ Target = {Target}, Authorization = [redacted] }}";

    public void Dispose()
    {
        // Skips zeroing when the array is null, which deserialization can produce despite the
        // non-nullable type.
        if (CharacterProof is not null)
            CryptographicOperations.ZeroMemory(CharacterProof);
    }
}

/// <summary>Open handoff owned by the game process.</summary>
public sealed class HandoffSession : IAsyncDisposable
{
    /// <summary>
    /// The game's client end of the pipe. It is kept open so the reply can be sent after the
    /// session has been read.
    /// </summary>
    readonly NamedPipeClientStream pipe;

    internal HandoffSession(NamedPipeClientStream pipe, GameSession session)
    {
        this.pipe = pipe;
        Session = session;
    }

    public GameSession Session { get; }
    /// <summary>
    /// Writes the HandoffReply that the bootstrap helper waits for after sending the session. False
    /// makes the helper kill the game.
    /// </summary>
    public Task ReplyAsync(bool accepted, CancellationToken cancellationToken = default) =>
        LauncherHandoff.WriteAsync(pipe, new HandoffReply(accepted), cancellationToken);
    /// <summary>
    /// Zeroes the proof before closing the pipe, so the bytes are cleared even if the caller never
    /// replied.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Session.Dispose();
        return pipe.DisposeAsync();
    }
}
