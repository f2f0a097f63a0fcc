using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Keystone.Update;

namespace Keystone.Launcher;

/// <summary>settings.json in <see cref="LauncherEnv.Home"/>, camelCase; every key may be left out.</summary>
public sealed record LauncherSettings(string Channel = "live", string GameFolder = "", string Source = "");

/// <summary>
/// The launcher's own folder and what is read from it, the running executable and the
/// platform that the content paths name.
/// </summary>
public sealed class LauncherEnv
{
    /// <summary>The arguments are the ones Cli reads; no option is taken from them here.</summary>
    public LauncherEnv(string[] args)
    {
        // DoNotVerify: a data folder that does not exist yet is created below, not skipped.
        Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "KeystoneLauncher");
        Directory.CreateDirectory(Home);
        var file = Path.Combine(Home, "settings.json");
        var settings = File.Exists(file)
            ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new()
            : new();
        Settings = settings.GameFolder == "" ? settings with { GameFolder = Path.Combine(Home, "game") } : settings;
    }

    public string Home { get; }
    public LauncherSettings Settings { get; }
    public string InstalledLauncherPath => Path.Combine(Home, OperatingSystem.IsWindows() ? "KeystoneLauncher.exe" : "KeystoneLauncher");
    public static string? RunningPath => Environment.ProcessPath;

    /// <summary>Compared as SelfUpdater.CleanUp compares paths.</summary>
    public bool RunningInstalledCopy => RunningPath != null &&
        string.Equals(Path.GetFullPath(InstalledLauncherPath), Path.GetFullPath(RunningPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>The LauncherBuild property given at publish; 0 for an unstamped build.</summary>
    public static int OwnBuild { get; } = int.TryParse(typeof(LauncherEnv).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "LauncherBuild")?.Value, out var build) ? build : 0;

    /// <summary>A game build differs by system and processor, so the runtime's identifier names it.</summary>
    public string Platform => RuntimeInformation.RuntimeIdentifier;

    public void Log(string message) =>
        File.AppendAllText(Path.Combine(Home, "launcher.log"), $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");

    public IContentSource CreateSource() => new HttpContentSource(Settings.Source);
}
