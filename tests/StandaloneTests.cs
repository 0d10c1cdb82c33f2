/*
 * Runs end-to-end tests of the installed launcher. Each test publishes a release with
 * make-release.py and serves it from Python's http.server on a free loopback port. Some tests also
 * start the login server with one account, then drive the launcher through text commands or call
 * the service classes in this process. Every child process goes through Start, which records it so
 * Dispose can end it before the temporary folder goes. ServeAsync must run before LauncherAsync or
 * any StandaloneService, since both read the endpoint it sets.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace Alsanor.Launcher.Tests;

/// <summary>
/// The installed launcher, driven through the engine stand-in host as a user would, against a
/// release endpoint (Python's http.server) and the login server stand-in over TLS on 127.0.0.1.
/// Needs the builds and the certificate from stubs/trust-certificate.sh /tmp/alsanor-trusted-cert.
/// </summary>
public sealed class StandaloneTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which is also HOME for every child process, so its
    /// release, install and account files stay apart from other tests.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("alsanor-standalone-").FullName;
    readonly List<Run> runs = [];
    string Release => Path.Combine(temp, "release");
    string Install => Path.Combine(temp, "install");
    string Game => Path.Combine(Install, "game");
    /// <summary>
    /// Stays null until ServeAsync assigns it, so endpoint.ToString() before then throws.
    /// </summary>
    Uri endpoint = null!;

    /// <summary>
    /// Sets the address in this process too, for the tests that call LauncherService and
    /// StandaloneService directly rather than through a child process.
    /// </summary>
    public StandaloneTests() => Environment.SetEnvironmentVariable("ALSANOR_LOGIN_ADDRESS", "127.0.0.1");

    public void Dispose()
    {
        // Every recorded run is disposed before the recursive delete of the folder those processes
        // work in.
        foreach (var run in runs) run.Dispose();
        Directory.Delete(temp, true);
    }

    Run Start(string file, params string[] arguments)
    {
        // PYTHONUNBUFFERED makes Python write each line at once, so WaitFor can see output such as
        // "Serving HTTP" while the server is still running.
        var run = new Run(file, arguments, new Dictionary<string, string>
        {
            ["HOME"] = temp, ["ALSANOR_LOGIN_ADDRESS"] = "127.0.0.1", ["PYTHONUNBUFFERED"] = "1"
        });
        runs.Add(run);
        return run;
    }

    async Task Script(string script, params string[] arguments)
    {
        var run = Start(Path.Combine(Run.Root, "stubs", script), arguments);
        // Allows 120 seconds; a nonzero exit code fails the test with the script's output as the
        // message.
        Assert.True(await run.Exit(120) == 0, run.Output);
    }

    /// <summary>
    /// Arguments are the release folder, game build, launcher build, then any extra options; for
    /// example, Publish(1, 2) gives game build 1 with launcher build 2.
    /// </summary>
    Task Publish(int build, int launcherBuild, params string[] options) =>
        Script("make-release.py", [Release, build.ToString(), launcherBuild.ToString(), .. options]);

    async Task ServeAsync()
    {
        // Port 0 lets the operating system choose a free port, which is read back and released so
        // http.server can bind it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // endpoint is set only after the server reports it is serving, so later requests do not
        // race its start-up.
        await Start("python3", "-m", "http.server", "--bind", "127.0.0.1", port.ToString(), "--directory", Release)
            .WaitFor("Serving HTTP");
        endpoint = new Uri($"http://127.0.0.1:{port}/manifest.json");
    }

    async Task<Run> LoginServerAsync()
    {
        var accounts = Path.Combine(temp, "accounts.txt");
        // The single account matches the name and password that SignIn types.
        File.WriteAllText(accounts, "hero:secret\n");
        var server = Start(Run.Stubs, ["login-server", "--accounts", accounts, .. Run.TrustedCertificate]);
        await server.WaitFor("listening");
        return server;
    }

    /// <summary>A runtime folder holding only the bootstrap, for the tests that call the service.</summary>
    string Runtime()
    {
        var runtime = Directory.CreateDirectory(Path.Combine(Install, "runtime")).FullName;
        // Copies every file of the Bootstrap Debug build, so that build must exist before these
        // tests run.
        foreach (var file in Directory.GetFiles(Path.Combine(Run.Root, "src/Bootstrap/bin/Debug/net10.0")))
            File.Copy(file, Path.Combine(runtime, Path.GetFileName(file)));
        return runtime;
    }

    async Task<Run> LauncherAsync(int build)
    {
        // The install script runs only when no Alsanor file is in the install folder, so a second
        // call reuses the installation and its build argument is then ignored.
        if (!File.Exists(Path.Combine(Install, "Alsanor"))) await Script("install-launcher.sh", Install, endpoint.ToString(), build.ToString());
        var launcher = Start(Path.Combine(Install, "runtime/godot"));
        await launcher.Idle();
        return launcher;
    }

    static void SignIn(Run launcher)
    {
        launcher.Send("type AccountInput hero");
        launcher.Send("type PasswordInput secret");
        launcher.Send("press SignInButton");
        // Only sends commands and awaits no output; callers follow with their own WaitFor or Exit.
        launcher.Send("until SignInButton Download 30");
    }

    [Fact]
    public async Task LauncherUpdateRestartsAndIsAnnouncedOnTheNextStart()
    {
        // Installs with launcher build 1 while the release offers launcher build 2, so the first
        // start finds a newer launcher.
        await Publish(1, 2);
        await ServeAsync();
        await Script("install-launcher.sh", Install, endpoint.ToString(), "1");
        var first = Start(Path.Combine(Install, "runtime/godot"));
        first.Send("until ConnectionStatus restarts now 60");
        first.Send("show");
        await first.WaitFor("ConnectionStatus Label \"The launcher was updated and restarts now.\"");
        Assert.Equal(0, await first.Exit());
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(Install, "runtime/launcher-config.json")))!;
        // The update must leave build 2 and display version 0.9.2 in the config the launcher reads
        // on its next start.
        Assert.Equal((2, "0.9.2"), ((int)config["buildSequence"]!, (string)config["displayVersion"]!));
        await (await LauncherAsync(2)).WaitFor("ConnectionStatus Label \"The launcher was updated to build 2.\"");
        // The second start after the update must not repeat the announcement.
        Assert.DoesNotContain("updated to build", (await LauncherAsync(2)).Output);
    }

    [Fact]
    public async Task SignInDownloadAndStart()
    {
        await Publish(1, 1);
        await ServeAsync();
        await LoginServerAsync();
        var launcher = await LauncherAsync(1);
        SignIn(launcher);
        // After sign-in the button reads Download, so this press starts the game download.
        launcher.Send("press SignInButton");
        launcher.Send("until SignInButton Start 60");
        launcher.Send("show");
        await launcher.WaitFor("SignInButton Button \"Start\"");
        Assert.True(File.Exists(Path.Combine(Game, "release.json")));
        launcher.Send("press SignInButton");
        Assert.Equal(0, await launcher.Exit());
        // The session log must hold exactly one line of this form.
        Assert.Matches(@"^Production [1-9][0-9]* en 32\n$", await Run.GameLine(Path.Combine(Game, "game-sessions.log")));
    }

    [Fact]
    public async Task SignOutRevokesTheSession()
    {
        await Publish(1, 1);
        await ServeAsync();
        await LoginServerAsync();
        var launcher = await LauncherAsync(1);
        SignIn(launcher);
        launcher.Send("press SignOutButton");
        launcher.Send("until ConnectionStatus Logged out 30");
        launcher.Send("show");
        await launcher.WaitFor("ConnectionStatus Label \"Logged out. This computer no longer keeps your sign-in.\"");
        launcher.Send("close");
        Assert.Equal(0, await launcher.Exit());
        // The server forgets a revoked token: a copy of it taken before the logout no longer resumes.
        using var kept = new RememberedSessionStore();
        using var copy = new RememberedSessionStore();
        (await LauncherService.Authentication(LaunchTarget.Production, kept).SignInAsync("hero", "secret", true, default)).Dispose();
        // TryCopyToken must fill the 32-byte buffer, so that the copy store holds the same account
        // and token as kept.
        var token = new byte[32];
        Assert.True(kept.TryCopyToken(token));
        copy.Set(kept.Account!, token);
        Assert.True(await LauncherService.Authentication(LaunchTarget.Production, kept).RevokeAsync(default));
        await Assert.ThrowsAsync<RememberedSessionRejectedException>(() => LauncherService.Authentication(LaunchTarget.Production, copy).ResumeAsync(default));
    }

    [Fact]
    public async Task InstallRefusesTooLittleSpaceAndBadBlocksAndUpdatesAnOlderBuild()
    {
        // The size of 10^18 bytes means the space check fails and MissingBytes lies between 1 and
        // that size.
        await Publish(1, 1, "--installed-size", "1000000000000000000");
        await ServeAsync();
        using (var service = new StandaloneService(Runtime(), endpoint))
        {
            await service.CheckForUpdateAsync(default);
            Assert.Equal((null, false), (service.Installation, service.UpdateAvailable));
            var space = await Assert.ThrowsAsync<InsufficientGameSpaceException>(() => service.InstallAsync(_ => { }, default));
            Assert.InRange(space.MissingBytes, 1, 1000000000000000000);
        }
        await Publish(1, 1);
        var blocks = JsonNode.Parse(File.ReadAllText(Path.Combine(Release, "manifest.json")))!["blocks"]!.AsArray();
        // Overwrites the block at index 1, so the first block still verifies and the second does
        // not.
        File.WriteAllText(Path.Combine(Release, "blocks", (string)blocks[1]!), "not the block");
        var reports = new List<InstallProgress>();
        using (var service = new StandaloneService(Path.Combine(Install, "runtime"), endpoint))
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(reports.Add, default));
            // Exactly one progress report, for the good first chunk, and the failed install leaves
            // only the runtime folder behind.
            Assert.Equal([1], reports.Select(report => report.DownloadedChunks));
            Assert.Equal(["runtime"], Directory.GetFileSystemEntries(Install).Select(Path.GetFileName));
        }
        // Republishing rewrites the blocks, so this install succeeds and leaves build 1 in place.
        await Publish(1, 1);
        using (var service = new StandaloneService(Path.Combine(Install, "runtime"), endpoint))
            await service.InstallAsync(_ => { }, default);
        await Publish(2, 1);
        using (var service = new StandaloneService(Path.Combine(Install, "runtime"), endpoint))
        {
            await service.CheckForUpdateAsync(default);
            // A fresh service sees build 2 as an update, while Installation stays null until
            // InstallAsync runs.
            Assert.Equal((null, true), (service.Installation, service.UpdateAvailable));
            await service.InstallAsync(_ => { }, default);
            Assert.Equal(Game, service.Installation);
        }
        Assert.Equal("2\n", File.ReadAllText(Path.Combine(Game, "BUILD")));
        Assert.Equal(2, (int)JsonNode.Parse(File.ReadAllText(Path.Combine(Game, "release.json")))!["build"]!);
    }

    [Fact]
    public async Task StartWithASessionTheServerForgotIsRejected()
    {
        await Publish(1, 1);
        await ServeAsync();
        var server = await LoginServerAsync();
        using var service = new StandaloneService(Runtime(), endpoint);
        await service.SignInAsync("hero", "secret", default);
        await service.InstallAsync(_ => { }, default);
        // Stops the first login server, and the new one starts with only the accounts file, so the
        // remembered session is unknown to it.
        server.Dispose();
        await LoginServerAsync();
        await Assert.ThrowsAsync<RememberedSessionRejectedException>(() => service.LaunchAsync(Game, "en", default));
        // The rejection must come before the game starts, so no session log is written.
        Assert.False(File.Exists(Path.Combine(Game, "game-sessions.log")));
    }
}
