using Keystone.Launcher;
using Xunit;

namespace Keystone.Tests;

public class ProgramTests : LauncherTest
{
    [Fact]
    public async Task Start_installs_the_game_a_launcher_copy_and_the_desktop_entry()
    {
        Publish(Game1, 1);

        Assert.Equal(0, await Program.Main([]));

        AssertInstalled(Game1);
        // No launcher build is published, so the running executable itself is copied into place.
        Assert.Equal(File.ReadAllBytes(LauncherEnv.RunningPath!), File.ReadAllBytes(Env.InstalledLauncherPath));
        var entry = File.ReadAllText(Path.Combine(Dir, "data", "applications", "keystone-kingdoms.desktop"));
        Assert.Contains($"Exec=\"{Env.InstalledLauncherPath}\"", entry);
        Assert.Contains($"Icon={Path.Combine(Env.Home, "icon.png")}", entry);
        // The icon comes out of the embedded Avalonia resource.
        Assert.Equal("PNG"u8.ToArray(), File.ReadAllBytes(Path.Combine(Env.Home, "icon.png"))[1..4]);
    }
}
