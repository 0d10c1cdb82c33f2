namespace Alsanor.Launcher;

public sealed record InstallProgress(int DownloadedChunks, int TotalChunks, double Fraction, double BytesPerSecond, bool Verifying);

public sealed class InsufficientGameSpaceException(long missingBytes) : IOException("Not enough free space for the game.")
{
    public long MissingBytes { get; } = missingBytes;
}

public sealed class StandaloneService(string runtimeDirectory, Uri releaseEndpoint) : IDisposable
{
    public string? Installation { get; private set; }
    public bool UpdateAvailable { get; private set; }
    public Task SignInAsync(string account, string password, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task CheckForUpdateAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task InstallAsync(Action<InstallProgress> progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task LaunchAsync(string installation, string language, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> LogoutAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public void Dispose() { }
}
