/*
 * Creates or refreshes the launcher's own entries on each run. Any failure is logged rather than
 * thrown. On Windows it deletes shortcuts left under the legacy name, then writes Start Menu and
 * desktop .lnk files through a PowerShell WScript.Shell script. On Linux it writes the embedded
 * icon out once and writes a .desktop file under the XDG data directory. Other systems get
 * nothing, and every entry points at env.InstalledLauncherPath.
 */
using System.Diagnostics;

namespace Keystone.Launcher;

/// <summary>
/// Where the launcher puts its own entries: on Windows shortcuts to the
/// launcher's executable, on Linux a desktop entry naming the same file, with the
/// embedded PNG written out because the desktop entry wants an icon file path.
/// </summary>
public static class Shortcuts
{
    public const string Name = "Novocastrum Online";
    private const string LegacyName = "Keystone Kingdoms";

    /// <summary>
    /// Done on every run; failures are logged, not thrown.
    /// </summary>
    public static void Ensure(LauncherEnv env)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Windows(env);
            else if (OperatingSystem.IsLinux()) Linux(env);
        }
        catch (Exception ex) { env.Log($"shortcuts: {ex.Message}"); }
    }

    private static void Linux(LauncherEnv env)
    {
        var icon = Path.Combine(env.Home, "icon.png");
        // The icon is only written when missing, so an existing icon.png in the launcher home is
        // kept as it is.
        if (!File.Exists(icon))
        {
            using var source = Avalonia.Platform.AssetLoader.Open(new Uri("avares://KeystoneLauncher/Assets/icon.png"));
            using var target = File.Create(icon);
            source.CopyTo(target);
        }

        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An unset or empty XDG_DATA_HOME falls back to ~/.local/share, the XDG default.
        if (string.IsNullOrEmpty(data))
            data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var dir = Path.Combine(data, "applications");
        Directory.CreateDirectory(dir);
        // The file name is fixed, so each run overwrites the same entry instead of adding another.
        var entry = Path.Combine(dir, "keystone-kingdoms.desktop");

        File.WriteAllText(entry,
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            $"Name={Name}\n" +
            "Comment=Install, update and play Novocastrum Online\n" +
            $"Exec=\"{env.InstalledLauncherPath}\"\n" +
            $"Icon={icon}\n" +
            "Terminal=false\n" +
            "Categories=Game;RolePlaying;\n" +
            "StartupWMClass=KeystoneLauncher\n");
        // The entry gets mode rwxr--r--: readable by all, writable and executable by the owner
        // only.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(entry, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                        UnixFileMode.GroupRead | UnixFileMode.OtherRead);
    }

    private static void Windows(LauncherEnv env)
    {
        var start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), $"{Name}.lnk");
        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{Name}.lnk");

        // Shortcuts under the old name, in the same places, are removed.
        foreach (var place in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
        {
            var old = Path.Combine(Environment.GetFolderPath(place), $"{LegacyName}.lnk");
            // A failed delete throws straight to the catch in Ensure, so no new shortcuts are
            // written on that run.
            if (File.Exists(old)) File.Delete(old);
        }

        foreach (var link in new[] { start, desktop })
        {
            // Single quotes are doubled because the paths sit inside PowerShell single-quoted
            // literals, where '' is the escape for an apostrophe.
            var script = $"$s=(New-Object -ComObject WScript.Shell).CreateShortcut('{link.Replace("'", "''")}');" +
                         $"$s.TargetPath='{env.InstalledLauncherPath.Replace("'", "''")}';" +
                         $"$s.WorkingDirectory='{env.Home.Replace("'", "''")}';" +
                         $"$s.Description='Install, update and play Novocastrum Online';$s.Save()";
            using var p = Process.Start(new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", script }
            });
            // Each shortcut waits up to 15 seconds for PowerShell. A timeout does not throw, so
            // the loop goes on to the next link.
            p?.WaitForExit(15_000);
        }
    }
}
