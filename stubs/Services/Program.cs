// Stand-ins for the programs that can't be had here: the login server, the game (and its
// launch-directory verifier) and the launcher's self-updater. One executable; the arguments
// that each caller passes decide which one runs.
using Alsanor.Stubs;

return args switch
{
    ["login-server", ..] => await LoginServer.RunAsync(args[1..]),
    ["--self-update-check", ..] => await SelfUpdater.RunAsync(args[1..]),
    ["--prepare-launch-directory", ..] => await Game.VerifyAsync(args[1..]),
    _ => await Game.RunAsync(args)
};
