using Avalonia;
using Avalonia.Headless;

namespace Keystone.Launcher;

/// <summary>The start of the launcher.</summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Started by SelfUpdater as the new build beside the installed one: it only finishes the swap.
        if (args.Length > 0 && args[0] == SelfUpdater.FinishArg)
            return SelfUpdater.Finish(args);
        // There is no window; Avalonia is set up without a display so that AssetLoader can open
        // the embedded icon for the desktop entry.
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
        // Setup installs Avalonia's synchronization context on this thread; with no dispatcher
        // loop to run them, the awaits below would never resume.
        SynchronizationContext.SetSynchronizationContext(null);
        var env = new LauncherEnv(args);
        SelfUpdater.CleanUp(env);
        Shortcuts.Ensure(env);
        return await Cli.RunAsync(env, args);
    }
}
