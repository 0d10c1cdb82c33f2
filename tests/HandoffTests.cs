using Alsanor.Launcher;
using Xunit;

namespace Alsanor.Launcher.Tests;

public class HandoffTests
{
    [Fact]
    public async Task MessageRoundTrip()
    {
        using var stream = new MemoryStream();
        await LauncherHandoff.WriteAsync(stream, new HandoffReply(true), default);
        stream.Position = 0;
        Assert.True((await LauncherHandoff.ReadAsync<HandoffReply>(stream, default)).Accepted);
    }
}
