// Stands in for the Alsanor game client: started by the bootstrap as
// `EXE --path ROOT -- --launcher-pipe NAME`, or as the launch-directory verifier
// `EXE --prepare-launch-directory ROOT` (prints READY, then reads the pipe name on standard
// input). Takes the session from the handoff pipe, accepts it and appends one line to
// ROOT/game-sessions.log: target, account id, language, proof length.
using Alsanor.Launcher;

namespace Alsanor.Stubs;

static class Game
{
    public static Task<int> RunAsync(string[] args)
    {
        int path = Array.IndexOf(args, "--path"), pipe = Array.IndexOf(args, "--launcher-pipe");
        if (path < 0 || path + 1 >= args.Length || pipe < 0 || pipe + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: EXE --path ROOT -- --launcher-pipe NAME");
            return Task.FromResult(2);
        }
        return PlayAsync(args[path + 1], args[pipe + 1]);
    }

    public static async Task<int> VerifyAsync(string[] args)
    {
        if (args is not [var root]) return 2;
        Console.WriteLine("READY");
        return await Console.In.ReadLineAsync() is { } pipe ? await PlayAsync(root, pipe) : 1;
    }

    static async Task<int> PlayAsync(string root, string pipe)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await using var handoff = await LauncherHandoff.ConnectAsync(pipe, deadline.Token);
        await handoff.ReplyAsync(true, deadline.Token);
        var session = handoff.Session;
        await File.AppendAllTextAsync(Path.Combine(root, "game-sessions.log"),
            $"{session.Target} {session.AccountId} {session.Language} {session.CharacterProof.Length}\n");
        return 0;
    }
}
