using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Keystone.Launcher;
using Keystone.Stubs;
using Keystone.Update;
using Xunit;

// The tests set XDG_DATA_HOME and the console for the whole process, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keystone.Tests;

/// <summary>
/// Each test gets an empty launcher home under its own XDG_DATA_HOME and the stand-in content
/// server on a free loopback port, named by settings.json as a user would name it.
/// </summary>
public abstract class LauncherTest : IDisposable
{
    protected static readonly Dictionary<string, byte[]> Game1 = new()
    {
        ["bin/game"] = "#!/bin/sh\necho played > played.txt\n"u8.ToArray(),
        ["data.pak"] = RandomNumberGenerator.GetBytes(200_000),
        ["readme.txt"] = "build 1"u8.ToArray(),
    };

    protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    private readonly CancellationTokenSource stop = new();

    protected LauncherTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _ = ContentServer.ServeAsync(Content, address, stop.Token);
        File.WriteAllText(Path.Combine(Env.Home, "settings.json"), $$"""{"source": "{{address}}"}""");
    }

    protected string Content => Path.Combine(Dir, "content");
    protected static LauncherEnv Env => new([]);
    protected static string GameFolder => Env.Settings.GameFolder;

    protected void Publish(Dictionary<string, byte[]> files, int build, string product = "game", string executable = "bin/game")
    {
        var folder = Path.Combine(Dir, $"{product}{build}");
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllBytes(Path.Combine(folder, path), bytes);
        }
        ContentServer.Publish(Content, folder, "live", product, Env.Platform, $"1.{build}", build, executable);
    }

    /// <summary>Runs Cli as Program does, with what it prints to either stream.</summary>
    protected static async Task<(int Code, string Output)> RunCli(params string[] args)
    {
        var (stdout, stderr, output) = (Console.Out, Console.Error, new StringWriter());
        Console.SetOut(output);
        Console.SetError(output);
        try { return (await Cli.RunAsync(new LauncherEnv(args), args), output.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    protected static void AssertInstalled(Dictionary<string, byte[]> files)
    {
        foreach (var (path, bytes) in files)
            Assert.Equal(bytes, File.ReadAllBytes(InstallPaths.ToLocal(GameFolder, path)));
    }

    public void Dispose()
    {
        stop.Cancel();
        Directory.Delete(Dir, recursive: true);
    }
}
