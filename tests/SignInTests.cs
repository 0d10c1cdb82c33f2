using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Alsanor.Launcher.Tests;

/// <summary>
/// Editor-mode sign in &amp; play, driven through the engine stand-in as a user would: the launcher,
/// the login server stand-in on 127.0.0.1:6900, the bootstrap and the game stand-in.
/// </summary>
public sealed class SignInTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("alsanor-signin-").FullName;
    readonly List<Run> runs = [];
    string Client => Path.Combine(dir, "client");

    public SignInTests()
    {
        // A client root outside the tree, with the launcher link beside it, keeps the game's log
        // and the launcher's preferences (HOME) out of the tree.
        Directory.CreateDirectory(Path.Combine(Client, "tools"));
        Directory.CreateDirectory(Path.Combine(dir, "home"));
        File.Copy(Path.Combine(Run.Root, "stubs/client/project.godot"), Path.Combine(Client, "project.godot"));
        File.CreateSymbolicLink(Path.Combine(Client, "tools/start-server.sh"), Path.Combine(Run.Root, "stubs/client/tools/start-server.sh"));
        Directory.CreateSymbolicLink(Path.Combine(dir, "launcher"), Path.Combine(Run.Root, "src"));
        File.WriteAllText(Path.Combine(dir, "accounts.txt"), "tester:correct horse\n");
    }

    [Fact]
    public async Task LocalSignInStartsTheGame()
    {
        await Server();
        var launcher = Launcher("--target", "local");
        await SignIn(launcher, "correct horse", remember: true);
        Assert.Equal(0, await launcher.Exit());
        // The line is target, account id, language and proof length: the id is random but never
        // zero, es comes from --language, and the proof is 32 bytes.
        Assert.Matches(@"^Local [1-9][0-9]* es 32$", await Run.GameLine(Path.Combine(Client, "game-sessions.log")));

        // The second start must come up idle with tester already in the account field, because
        // remember was pressed.
        var next = Launcher("--target", "local");
        await next.Idle();
        Assert.Contains("AccountInput LineEdit \"tester\"", next.Output);
    }

    [Fact]
    public async Task ProductionSignInOverTls()
    {
        // No --target is given, so this start uses the default target (production in the smoke
        // test), with the certificate that Run.TrustedCertificate names.
        await Server(Run.TrustedCertificate);
        var launcher = Launcher();
        await SignIn(launcher, "correct horse");
        Assert.Equal(0, await launcher.Exit());
        Assert.Matches(@"^Production [1-9][0-9]* es 32$", await Run.GameLine(Path.Combine(Client, "game-sessions.log")));
    }

    [Theory]
    [InlineData("local")]
    [InlineData("untrusted")]
    public async Task RefusedSignInFails(string refusal)
    {
        // A wrong password on the local target, or the right password against a server with a
        // self-signed, untrusted certificate, must both end in the Spanish connection error and
        // leave no game log.
        if (refusal == "local") await Server();
        else await Server("--cert", UntrustedCertificate());
        var launcher = refusal == "local" ? Launcher("--target", "local") : Launcher();
        await SignIn(launcher, refusal == "local" ? "wrong horse" : "correct horse");
        launcher.Send("until SignInButton Reintentar 30");
        launcher.Send("show");
        await launcher.WaitFor("ConnectionStatus Label \"No se pudo conectar.");
        launcher.Send("close");
        Assert.Equal(0, await launcher.Exit());
        Assert.False(File.Exists(Path.Combine(Client, "game-sessions.log")));
    }

    [Fact]
    public async Task BootstrapRefusesBadInput()
    {
        string pipe = LauncherHandoff.NewPipeName(), parent = Environment.ProcessId.ToString();
        // All eight lists must return 2. They include an empty list, a pipe name alsanor-x, a
        // parent id of me, a count of -1, an extra trailing argument, and --start in place of
        // --bootstrap.
        string[][] refused = [[], ["--bootstrap"], ["--bootstrap", "alsanor-x", parent, "1"], ["--bootstrap", pipe, "me", "1"],
            ["--bootstrap", pipe, parent, "-1"], ["--bootstrap", pipe, parent, "1"], ["--bootstrap", pipe, parent, "1", "more"], ["--start", pipe, parent, "1"]];
        foreach (var args in refused) Assert.Equal(2, await GameBootstrap.RunAsync(args));

        // An invalid session is refused before anything starts: the bootstrap path does not exist.
        var missing = Path.Combine(dir, "no-bootstrap");
        // Each session breaks one rule: account 0, a 31-byte proof, port 0, undefined target 9,
        // and language fr.
        foreach (var session in new[] {
                     new GameSession(LaunchTarget.Local, 0, 1, 2, 0, 6121, new byte[32]),
                     new GameSession(LaunchTarget.Local, 7, 1, 2, 0, 6121, new byte[31]),
                     new GameSession(LaunchTarget.Local, 7, 1, 2, 0, 0, new byte[32]),
                     new GameSession((LaunchTarget)9, 7, 1, 2, 0, 6121, new byte[32]),
                     new GameSession(LaunchTarget.Local, 7, 1, 2, 0, 6121, new byte[32], "fr") })
            await Assert.ThrowsAsync<InvalidDataException>(() => GameBootstrap.PrepareAsync(session, Client, Run.Stubs, missing, default));
    }

    async Task Server(params string[] tls)
    {
        // Waits for the listening line, so the launcher never dials before the port is open.
        var server = Start(Run.Stubs, ["login-server", "--accounts", Path.Combine(dir, "accounts.txt"), .. tls]);
        await server.WaitFor("listening", 30);
    }

    /// <summary>
    /// Each launcher uses the temporary client root, the stubs executable for --godot, and Spanish,
    /// with its own HOME and ALSANOR_LOGIN_ADDRESS set to 127.0.0.1.
    /// </summary>
    Run Launcher(params string[] target) => Start(Run.Host,
        ["--path", "src", "--", .. target, "--client-root", Client, "--godot", Run.Stubs, "--language", "es"],
        new Dictionary<string, string> { ["HOME"] = Path.Combine(dir, "home"), ["ALSANOR_LOGIN_ADDRESS"] = "127.0.0.1" });

    /// <summary>
    /// Every started process is kept in runs, so Dispose kills it even when a test fails partway.
    /// </summary>
    Run Start(string file, string[] args, Dictionary<string, string>? environment = null)
    {
        var run = new Run(file, args, environment);
        runs.Add(run);
        return run;
    }

    static async Task SignIn(Run launcher, string password, bool remember = false)
    {
        // Typing starts only once Idle has seen the sign-in button enabled.
        await launcher.Idle();
        launcher.Send("type AccountInput tester");
        launcher.Send($"type PasswordInput {password}");
        if (remember) launcher.Send("press RememberAccount");
        launcher.Send("press SignInButton");
    }

    string UntrustedCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var file = Path.Combine(dir, "untrusted.pfx");
        File.WriteAllBytes(file, certificate.Export(X509ContentType.Pfx));
        return file;
    }

    public void Dispose()
    {
        // The processes are killed before anything is deleted, since they use files in this
        // folder.
        foreach (var run in runs) run.Dispose();
        // The links go first, so that deleting the folder can't reach into the tree.
        File.Delete(Path.Combine(dir, "launcher"));
        File.Delete(Path.Combine(Client, "tools/start-server.sh"));
        Directory.Delete(dir, true);
    }
}
