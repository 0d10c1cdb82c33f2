using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Alsanor.Launcher;

public sealed record InstallProgress(int DownloadedChunks, int TotalChunks, double Fraction, double BytesPerSecond, bool Verifying);

public sealed class InsufficientGameSpaceException(long missingBytes) : IOException("Not enough free space for the game.")
{
    public long MissingBytes { get; } = missingBytes;
}

/// <summary>
/// The installed launcher's steps: sign in with a remembered session, check the release manifest,
/// download and install the game in verified blocks, start it through the bootstrap, and log out.
/// The game lives in <c>&lt;runtime&gt;/../game</c> with its manifest kept there as <c>release.json</c>.
/// </summary>
public sealed class StandaloneService(string runtimeDirectory, Uri releaseEndpoint) : IDisposable
{
    sealed record Release(long Build, string Executable, long Size, long InstalledSize, string[] Blocks);

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient http = new();
    readonly string game = Path.GetFullPath(Path.Combine(runtimeDirectory, "..", "game"));
    readonly RememberedSessionStore store = new();
    Release? release;
    byte[]? manifest;

    public string? Installation { get; private set; }
    public bool UpdateAvailable { get; private set; }

    /// <summary>The production login server, with this service's remembered session.</summary>
    LoginAuthService Login => LauncherService.Authentication(LaunchTarget.Production, store);

    /// <summary>Signs in and remembers the session; the game is later started by resuming it.</summary>
    public async Task SignInAsync(string account, string password, CancellationToken cancellationToken)
    {
        using var login = await Login.SignInAsync(account, password, true, cancellationToken).ConfigureAwait(false);
    }

    public async Task CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        var bytes = await http.GetByteArrayAsync(releaseEndpoint, cancellationToken).ConfigureAwait(false);
        var latest = Parse(bytes) ?? throw new InvalidDataException("Invalid release manifest.");
        var installed = Installed(game);
        (release, manifest) = (latest, bytes);
        Installation = installed?.Build == latest.Build ? game : null;
        UpdateAvailable = installed != null && Installation == null;
    }

    /// <summary>
    /// Downloads the blocks in order, each checked against its hash as it arrives, then unpacks the
    /// archive beside the game folder and swaps it in, so a failure leaves the previous build.
    /// </summary>
    public async Task InstallAsync(Action<InstallProgress> progress, CancellationToken cancellationToken)
    {
        if (release == null) await CheckForUpdateAsync(cancellationToken).ConfigureAwait(false);
        var (latest, bytes) = (release!, manifest!);
        // Each install uses up its check, so a retry after a failure reads the manifest again.
        release = null;
        var parent = Path.GetDirectoryName(game)!;
        var free = new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(parent)! : parent).AvailableFreeSpace;
        var needed = latest.Size + latest.InstalledSize;
        if (free < needed) throw new InsufficientGameSpaceException(needed - free);
        string archive = game + ".download", staging = game + ".new", previous = game + ".old";
        Remove(archive, staging, previous);
        try
        {
            var clock = Stopwatch.StartNew();
            long received = 0;
            await using (var file = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                for (var index = 0; index < latest.Blocks.Length; index++)
                {
                    var hash = latest.Blocks[index];
                    var block = await http.GetByteArrayAsync(new Uri(releaseEndpoint, "blocks/" + hash), cancellationToken)
                        .ConfigureAwait(false);
                    if (Convert.ToHexStringLower(SHA256.HashData(block)) != hash || (received += block.Length) > latest.Size)
                        throw new InvalidDataException($"Block {index} does not match the release.");
                    await file.WriteAsync(block, cancellationToken).ConfigureAwait(false);
                    progress(new InstallProgress(index + 1, latest.Blocks.Length, (double)received / latest.Size,
                        received / Math.Max(clock.Elapsed.TotalSeconds, 0.001), false));
                }
            }
            if (received != latest.Size) throw new InvalidDataException("The download does not match the release size.");
            progress(new InstallProgress(latest.Blocks.Length, latest.Blocks.Length, 1, 0, true));
            await ZipFile.ExtractToDirectoryAsync(archive, staging, cancellationToken).ConfigureAwait(false);
            if (!File.Exists(Path.Combine(staging, latest.Executable))) throw new InvalidDataException("The release lacks its executable.");
            await File.WriteAllBytesAsync(Path.Combine(staging, "release.json"), bytes, cancellationToken).ConfigureAwait(false);
            if (Directory.Exists(game)) Directory.Move(game, previous);
            try { Directory.Move(staging, game); }
            catch when (Directory.Exists(previous)) { Directory.Move(previous, game); throw; }
            Installation = game;
            UpdateAvailable = false;
        }
        finally
        {
            Remove(archive, staging, previous);
        }
    }

    /// <summary>
    /// Starts the installed game: the bootstrap runs its verifier first, and only then is the
    /// remembered session resumed for a fresh proof, which goes to the game through the handoff.
    /// </summary>
    public async Task LaunchAsync(string installation, string language, CancellationToken cancellationToken)
    {
        var installed = Installed(installation) ?? throw new InvalidDataException("The game is not installed.");
        var bootstrap = Path.Combine(runtimeDirectory, OperatingSystem.IsWindows() ? "Alsanor.Bootstrap.exe" : "Alsanor.Bootstrap");
        await GameBootstrap.PrepareExportedAsync(installation, Path.Combine(installation, installed.Executable), bootstrap, async token =>
        {
            using var login = await Login.ResumeAsync(token).ConfigureAwait(false);
            return new GameSession(LaunchTarget.Production, login.AccountId, login.LoginId1, login.LoginId2, login.Sex,
                login.CharacterPort, login.CharacterProof.ToArray(), language);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Revokes the session at the server; RevokeAsync forgets the local copy whatever the answer.</summary>
    public Task<bool> LogoutAsync(CancellationToken cancellationToken) => Login.RevokeAsync(cancellationToken);

    public void Dispose()
    {
        store.Dispose();
        http.Dispose();
    }

    /// <summary>A manifest with a positive build, a plain file name as executable and lowercase SHA-256 block names.</summary>
    static Release? Parse(byte[] json) =>
        JsonSerializer.Deserialize<Release>(json, Json) is { Build: > 0, Size: > 0, InstalledSize: >= 0, Executable: { Length: > 0 } executable, Blocks.Length: > 0 } latest
        && Path.GetFileName(executable) == executable && executable is not ("." or "..")
        && latest.Blocks.All(block => block is { Length: 64 } && block.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0) ? latest : null;

    static Release? Installed(string folder)
    {
        try
        {
            return Parse(File.ReadAllBytes(Path.Combine(folder, "release.json"))) is { } installed
                && File.Exists(Path.Combine(folder, installed.Executable)) ? installed : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    static void Remove(params string[] paths)
    {
        foreach (var path in paths)
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
    }
}
