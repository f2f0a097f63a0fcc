// STAND-IN for the game's real content server, which can't be had: it publishes a folder as a
// build, in the launcher's manifest format, and serves the published files over HTTP on loopback.
// It does not reference the launcher's code, so a change of format on either side breaks a job.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Keystone.Stubs;

public static class ContentServer
{
    /// <summary>Small enough that a test can make a file of several chunks cheaply.</summary>
    public const int ChunkSize = 64 * 1024;

    public static async Task<int> Main(string[] args)
    {
        if (args is ["publish", _, _, _, _, _, _, _, _] && int.TryParse(args[7], out var build))
        {
            Publish(args[1], args[2], args[3], args[4], args[5], args[6], build, args[8]);
            return 0;
        }
        if (args is not ["serve", var dir, var address])
        {
            Console.Error.WriteLine("usage: publish <content-dir> <files-dir> <channel> <product> <platform> <version> <build> <executable>\n" +
                                    "       serve <content-dir> <address>");
            return 2;
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        Console.WriteLine($"serving {Path.GetFullPath(dir)} at {address}; Ctrl+C stops");
        await ServeAsync(dir, address, cts.Token);
        return 0;
    }

    /// <summary>
    /// Stores every file under <paramref name="filesDir"/> as chunks named by their hash, then
    /// replaces the version file; chunks already there are kept.
    /// </summary>
    public static void Publish(string contentDir, string filesDir, string channel, string product, string platform,
        string version, int build, string executable)
    {
        Directory.CreateDirectory(Path.Combine(contentDir, "chunks"));
        var files = new List<object>();
        foreach (var path in Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(path);
            using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var chunks = new List<object>();
            var buffer = new byte[ChunkSize];
            for (int n; (n = stream.ReadAtLeast(buffer, ChunkSize, throwOnEndOfStream: false)) > 0;)
            {
                whole.AppendData(buffer, 0, n);
                var hash = Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0, n)));
                File.WriteAllBytes(Path.Combine(contentDir, "chunks", hash), buffer[..n]);
                chunks.Add(new { sha256 = hash, size = n });
            }
            files.Add(new
            {
                path = Path.GetRelativePath(filesDir, path).Replace('\\', '/'), size = stream.Length,
                sha256 = Convert.ToHexStringLower(whole.GetHashAndReset()), chunks
            });
        }
        var versionFile = Path.Combine(contentDir, channel, product, platform, "version.json");
        Directory.CreateDirectory(Path.GetDirectoryName(versionFile)!);
        File.WriteAllText(versionFile, JsonSerializer.Serialize(new { version, build, executable, files }));
    }

    /// <summary>
    /// Serves the files under <paramref name="contentDir"/> at <paramref name="address"/> (with a
    /// trailing '/'), 404 for anything else, until <paramref name="ct"/> is cancelled. It is
    /// listening once this returns its task.
    /// </summary>
    public static async Task ServeAsync(string contentDir, string address, CancellationToken ct)
    {
        using var listener = new HttpListener { Prefixes = { address } };
        listener.Start();
        using var stop = ct.Register(listener.Stop);
        var prefix = new Uri(address).AbsolutePath.Length;
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            var file = Path.Combine(contentDir, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath[prefix..]));
            if (File.Exists(file))
            {
                await using var input = File.OpenRead(file);
                context.Response.ContentLength64 = input.Length;
                await input.CopyToAsync(context.Response.OutputStream, ct);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}
