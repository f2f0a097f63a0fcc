/*
 * Checks that SelfUpdater, run from the test host rather than the installed copy, puts a published
 * launcher build into the launcher home.
 */
using Keystone.Launcher;
using Xunit;

namespace Keystone.Tests;

public class SelfUpdaterTests : LauncherTest
{
    [Fact]
    public async Task A_published_launcher_build_is_installed_into_home_from_outside_it()
    {
        var launcher = new Dictionary<string, byte[]> { ["KeystoneLauncher"] = "launcher build 2"u8.ToArray() };
        Publish(launcher, 2, SelfUpdater.Product, "KeystoneLauncher");
        // Env builds a new LauncherEnv on each read, so one instance is kept for the call and the
        // checks.
        var env = Env;

        Assert.False(await SelfUpdater.EnsureAsync(env, env.CreateSource(), [], CancellationToken.None));

        Assert.Equal(launcher["KeystoneLauncher"], File.ReadAllBytes(env.InstalledLauncherPath));
        // The build names KeystoneLauncher as its executable, so ApplyAsync gives it mode 755 off
        // Windows.
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(env.InstalledLauncherPath).HasFlag(UnixFileMode.UserExecute));
    }
}
