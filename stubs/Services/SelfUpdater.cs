// Stands in for the installed launcher's self-updater, `Alsanor --self-update-check PID LANGUAGE`:
// reads runtime/launcher-config.json beside itself and launcher.json beside the release manifest;
// when the channel holds a newer build it downloads the file, checks its size and SHA-256 and
// writes the new build fields into the config (the downloaded bytes are not installed). Reports
// one line a step on standard output, as the launcher parses them.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alsanor.Stubs;

static class SelfUpdater
{
    public static async Task<int> RunAsync(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out _) || args[1] is not ("en" or "es"))
        {
            Console.Error.WriteLine("usage: --self-update-check PID LANGUAGE");
            return 2;
        }
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "runtime", "launcher-config.json");
            var config = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
            var manifest = new Uri((string)config["releaseEndpoint"]!);
            var installed = (long)config["buildSequence"]!;
            Console.WriteLine("CHECK_CHANNEL");
            using var http = new HttpClient();
            var channelUri = new Uri(manifest, "launcher.json");
            var channel = JsonNode.Parse(await http.GetStringAsync(channelUri))!.AsObject();
            var build = (long)channel["buildSequence"]!;
            if (build <= installed)
            {
                Console.WriteLine("CURRENT");
                return 0;
            }
            Console.WriteLine($"UPDATE_FOUND {build}");
            var size = (long)channel["size"]!;
            using var response = await http.GetAsync(new Uri(channelUri, (string)channel["file"]!), HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long done = 0;
            for (int read; (read = await body.ReadAsync(buffer)) > 0;)
            {
                hash.AppendData(buffer, 0, read);
                done += read;
                Console.WriteLine($"DOWNLOAD {done} {size}");
            }
            Console.WriteLine("VERIFY_UPDATE");
            if (done != size || !Convert.ToHexStringLower(hash.GetHashAndReset()).Equals((string)channel["sha256"]!, StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("The downloaded launcher does not match its size or hash.");
                return 1;
            }
            foreach (var field in new[] { "buildSequence", "displayVersion", "sourceRevision" })
                config[field] = channel[field]!.DeepClone();
            await File.WriteAllTextAsync(path, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("UPDATED");
            return 0;
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or JsonException
            or InvalidOperationException or FormatException or NullReferenceException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Self-update check failed: " + exception.Message);
            return 1;
        }
    }
}
