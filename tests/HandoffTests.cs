/*
 * Checks the launcher-to-game handoff in memory. A session written by LauncherHandoff.WriteAsync
 * must carry a four-byte length prefix and read back unchanged. Lengths of zero, negative or over
 * 64 KiB must be refused with InvalidDataException on read, and an oversized message must be
 * refused on write. ValidSession and ValidPipeName must accept what the helpers here build and
 * reject each value pushed out of range, one rule per assertion.
 */
using Xunit;

namespace Alsanor.Launcher.Tests;

public class HandoffTests
{
    /// <summary>
    /// Builds a session that SessionRules expects to be valid: account 2000001, port 6121, a
    /// 32-byte all-zero proof, language es. Each assertion below breaks exactly one of these, by
    /// parameter or by a with-expression.
    /// </summary>
    static GameSession Session(uint account = 2000001, int port = 6121, int proof = 32, string language = "es") =>
        new(LaunchTarget.Local, account, 11, 12, 1, port, new byte[proof], language);

    [Fact]
    public async Task MessageRoundTrip()
    {
        using var stream = new MemoryStream();
        var sent = Session() with { CharacterProof = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray() };
        await LauncherHandoff.WriteAsync(stream, sent, default);
        // The prefix, read by BitConverter in the machine's byte order, must count the bytes after
        // it: a body of N bytes gives a stream of N + 4.
        Assert.Equal(stream.Length - 4, BitConverter.ToInt32(stream.ToArray(), 0));
        stream.Position = 0;
        var received = await LauncherHandoff.ReadAsync<GameSession>(stream, default);
        Assert.Equal((sent.Target, sent.AccountId, sent.Language), (received.Target, received.AccountId, received.Language));
        Assert.Equal(sent.CharacterProof, received.CharacterProof);
    }

    [Fact]
    public async Task OversizedOrEmptyMessagesAreRefused()
    {
        // Each stream holds only a length prefix (0, 65537 and -1), so the refusal has to come
        // from the prefix alone, before any body is read.
        foreach (var length in new[] { 0, 64 * 1024 + 1, -1 })
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                LauncherHandoff.ReadAsync<HandoffReply>(new MemoryStream(BitConverter.GetBytes(length)), default));
        // A 64 Ki-character string must be refused on write too, not only when read.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            LauncherHandoff.WriteAsync(new MemoryStream(), new string('x', 64 * 1024), default));
    }

    [Fact]
    public void SessionRules()
    {
        Assert.True(LauncherHandoff.ValidSession(Session()));
        Assert.False(LauncherHandoff.ValidSession(Session() with { Target = (LaunchTarget)7 }));
        Assert.False(LauncherHandoff.ValidSession(Session(account: 0)));
        // The port must lie in 1..65535: both 65536 and 0 fail. The proof must be exactly 32 bytes
        // (31 fails), and fr is not an accepted language.
        Assert.False(LauncherHandoff.ValidSession(Session(port: 65536)));
        Assert.False(LauncherHandoff.ValidSession(Session(port: 0)));
        Assert.False(LauncherHandoff.ValidSession(Session(proof: 31)));
        Assert.False(LauncherHandoff.ValidSession(Session(language: "fr")));
    }

    [Fact]
    public void PipeNameRules()
    {
        var name = LauncherHandoff.NewPipeName();
        Assert.True(LauncherHandoff.ValidPipeName(name));
        // Two fresh names must differ, and the case, the length and the first five characters of a
        // name are all expected to be checked: upper-casing it, dropping its last character or
        // swapping its first five characters for game- must each make it invalid.
        Assert.NotEqual(name, LauncherHandoff.NewPipeName());
        Assert.False(LauncherHandoff.ValidPipeName(name.ToUpperInvariant()));
        Assert.False(LauncherHandoff.ValidPipeName(name[..^1]));
        Assert.False(LauncherHandoff.ValidPipeName("game-" + name[5..]));
    }
}
