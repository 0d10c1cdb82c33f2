using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

// The programs share fixed ports and files, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Alsanor.Launcher.Tests;

/// <summary>Runs one of the project's programs as a user would: arguments, lines typed on its input, its output read back.</summary>
sealed class Run : IDisposable
{
    public static readonly string Root = RootOf();
    public static readonly string Host = Path.Combine(Root, "stubs/Godot/bin/Debug/net10.0/godot");
    public static readonly string Stubs = Path.Combine(Root, "stubs/Services/bin/Debug/net10.0/alsanor-stubs");
    // The login server stand-in's options for the certificate that stubs/trust-certificate.sh made and
    // put into the system trust store (run by .ci/run).
    public static readonly string[] TrustedCertificate =
    [
        "--cert", Path.Combine(Path.GetTempPath(), "alsanor-trusted-cert/cert.pem"),
        "--key", Path.Combine(Path.GetTempPath(), "alsanor-trusted-cert/key.pem")
    ];
    readonly Process process;
    readonly StringBuilder output = new();

    public Run(string file, IEnumerable<string> arguments, IDictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = Root
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) info.Environment[name] = value;
        process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Waits until the output holds the text; fails with all output so far.</summary>
    public async Task WaitFor(string text, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text, StringComparison.Ordinal))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"No \"{text}\" in:\n{Output}");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Waits until the launcher's sign-in button takes a press (a Local start readies its server
    /// first, an installed launcher checks for its own update first).
    /// </summary>
    public async Task Idle()
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(300))
        {
            Send("show");
            await Task.Delay(100);
            if (Output.Split('\n').LastOrDefault(line => line.StartsWith("SignInButton ")) is { } button && !button.Contains(" disabled"))
                return;
        }
        throw new TimeoutException("The launcher did not get idle:\n" + Output);
    }

    /// <summary>The game stand-in's log once it holds a whole line; the bootstrap starts the game only once the launcher has exited.</summary>
    public static async Task<string> GameLine(string log)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (File.Exists(log) && File.ReadAllText(log) is { Length: > 0 } text && text.EndsWith('\n')) return text;
        throw new TimeoutException("The game wrote no session line.");
    }

    public async Task<int> Exit(int seconds = 60)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try { await process.WaitForExitAsync(deadline.Token); }
        catch (OperationCanceledException) { throw new TimeoutException("Still running:\n" + Output); }
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose();
    }

    static string RootOf([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, ".."));
}
