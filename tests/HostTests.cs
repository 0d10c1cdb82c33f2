using Xunit;

namespace Alsanor.Launcher.Tests;

/// <summary>The launcher on the engine stand-in host, driven as a user would, with HOME in a temporary folder.</summary>
public sealed class HostTests : IDisposable
{
    readonly DirectoryInfo home = Directory.CreateTempSubdirectory("alsanor-host-");
    Dictionary<string, string> Home => new() { ["HOME"] = home.FullName };

    public void Dispose() => home.Delete(true);

    [Fact]
    public async Task SmokeTestPasses()
    {
        // Arguments after -- go to the launcher; the expected line reports the default target,
        // English, and no network use.
        using var run = new Run(Run.Host, ["--path", "src", "--", "--smoke-test"], Home);
        Assert.Equal(0, await run.Exit());
        Assert.Contains("LAUNCHER_SMOKE_OK target=production language=en fields=empty network=unused", run.Output);
    }

    [Fact]
    public async Task ChosenLanguageIsKeptForTheNextStart()
    {
        using (var first = new Run(Run.Host, ["--path", "src"], Home))
        {
            first.Send("press SettingsButton");
            // Option 1 is expected to be Spanish: the second start must label the sign-in button
            // "Entrar y jugar".
            first.Send("select LanguageOption 1");
            first.Send("close");
            Assert.Equal(0, await first.Exit());
        }
        using var second = new Run(Run.Host, ["--path", "src"], Home);
        second.Send("show");
        await second.WaitFor("SignInButton Button \"Entrar y jugar\"");
        second.Send("close");
        Assert.Equal(0, await second.Exit());
    }

    [Fact]
    public async Task ExportedWithAMalformedConfigurationCannotSignIn()
    {
        var runtime = home.CreateSubdirectory("runtime").FullName;
        // Copies the host's build output and the project file into HOME/runtime and starts
        // runtime/godot with no arguments. The config written there stops after its first key, so
        // it cannot parse.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Run.Host)!))
            File.Copy(file, Path.Combine(runtime, Path.GetFileName(file)));
        File.Copy(Path.Combine(Run.Root, "src/project.godot"), Path.Combine(runtime, "project.godot"));
        File.WriteAllText(Path.Combine(runtime, "launcher-config.json"), "{\"releaseEndpoint\":");
        using var run = new Run(Path.Combine(runtime, "godot"), [], Home);
        run.Send("show");
        await run.WaitFor("SignInButton Button \"Sign in & play\" disabled");
        await run.WaitFor("The launcher configuration is missing or invalid.");
        run.Send("close");
        Assert.Equal(0, await run.Exit());
    }
}
