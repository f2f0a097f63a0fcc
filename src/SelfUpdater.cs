using System.Diagnostics;
using Keystone.Update;

namespace Keystone.Launcher;

/// <summary>
/// The launcher keeps itself current. Its manifest holds exactly one file, the
/// launcher executable, which is fetched into a staging directory first.
///
/// When this process is not the installed copy, the installed file is simply
/// overwritten. When it is, the running executable cannot be replaced while it
/// runs, so the new build is copied beside it, started, and copies itself over
/// once the original has exited.
/// </summary>
public static class SelfUpdater
{
    public const string Product = "launcher";
    public const string FinishArg = "--finish-self-update";

    /// <summary>
    /// Removes anything a previous self-update left behind. Never throws: a file
    /// still locked by a running old copy is simply tried again on the next start.
    /// </summary>
    public static void CleanUp(LauncherEnv env)
    {
        // Both leftovers come from the swap in EnsureAsync and Finish.
        foreach (var path in new[] { env.InstalledLauncherPath + ".new", env.InstalledLauncherPath + ".old" })
        {
            // The .new copy may be the process running now, during Finish; deleting it is skipped.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(LauncherEnv.RunningPath ?? ""), StringComparison.OrdinalIgnoreCase))
                continue;
            try { File.Delete(path); } catch (Exception) { }
        }
    }

    /// <summary>
    /// True when this process ought to end because it has started the new build
    /// that will replace its own executable.
    /// </summary>
    public static async Task<bool> EnsureAsync(LauncherEnv env, IContentSource source, string[] args, CancellationToken ct)
    {
        var target = env.InstalledLauncherPath;
        Manifest? manifest = null;
        // A failure to fetch the launcher manifest is logged and the launcher
        // carries on with the copy it has.
        try { manifest = await new Installer(source, StagingRoot(env)).FetchManifestAsync(env.Settings.Channel, Product, env.Platform, ct); }
        catch (UpdateException ex) { env.Log($"launcher manifest: {ex.Message}"); }

        // A launcher manifest must hold exactly one file; anything else is treated as unusable.
        if (manifest == null || manifest.Files.Count != 1)
        {
            // No usable launcher manifest: make sure an installed copy exists.
            if (!env.RunningInstalledCopy && !File.Exists(target))
                CopySelf(env, target);
            return false;
        }

        var file = manifest.Files[0];
        // Compared by content hash, so an installed file that differs in any way counts as out of
        // date.
        var upToDate = File.Exists(target) && await Hashing.FileSha256Async(target, null, ct) == file.Sha256;
        if (upToDate)
            return false;
        // An unstamped build running as the installed copy is left alone.
        if (env.RunningInstalledCopy && LauncherEnv.OwnBuild == 0)
            return false;
        // The installed copy never replaces itself with a build that is not newer than its own
        // stamp, so a manifest pointing at an older build cannot loop or downgrade it.
        if (env.RunningInstalledCopy && manifest.Build <= LauncherEnv.OwnBuild)
            return false;

        env.Log($"installing launcher {manifest.Version} (build {manifest.Build}) into {target}");
        // The launcher is downloaded into its own staging root, never straight into the install
        // location, so a failed download leaves the installed file untouched.
        var staging = new Installer(source, StagingRoot(env));
        var plan = await staging.PlanAsync(manifest, false, null, ct);
        await staging.ApplyAsync(plan, null, ct);
        var staged = InstallPaths.ToLocal(StagingRoot(env), file.Path);

        MakeExecutable(staged);

        // Not running from the installed copy: its file is not locked, so it is
        // replaced directly.
        if (!env.RunningInstalledCopy)
        {
            File.Copy(staged, target, overwrite: true);
            MakeExecutable(target);
            return false;
        }

        // Running from the installed copy: start the new build beside it, and let
        // it finish once this process is gone.
        var next = target + ".new";
        // The running installed file is locked, so the new build is written beside it under .new.
        File.Copy(staged, next, overwrite: true);
        MakeExecutable(next);
        // The new process receives this process id so it can wait for it to exit, followed by the
        // original arguments so it carries on with the same command.
        Process.Start(new ProcessStartInfo(next) { UseShellExecute = false, ArgumentList = { FinishArg, Environment.ProcessId.ToString() } }.WithArgs(args));
        return true;
    }

    /// <summary>
    /// Runs as <c>launcher --finish-self-update &lt;pid&gt; [args...]</c>, started from
    /// the copy beside the installed launcher so that the file it replaces is not
    /// locked by itself. Returns 1 when the installed file could not be replaced,
    /// otherwise 0 after starting it.
    /// </summary>
    public static int Finish(string[] args)
    {
        // args[0] is the finish flag; a missing or unparsable pid gives 0, which skips the wait.
        var waitFor = args.Length > 1 && int.TryParse(args[1], out var pid) ? pid : 0;
        var launcherArgs = args.Length > 2 ? args[2..] : Array.Empty<string>();
        var env = new LauncherEnv(launcherArgs);

        try
        {
            // Waits at most 30 s; a process that is already gone throws and is ignored.
            if (waitFor > 0)
                using (var old = Process.GetProcessById(waitFor))
                    old.WaitForExit(30_000);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        var target = env.InstalledLauncherPath;

        // The old process may still hold the file briefly after exiting: up to 21 attempts 500 ms
        // apart, about 10 s in all, before giving up.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(LauncherEnv.RunningPath!, target, overwrite: true);
                MakeExecutable(target);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 20)
                {
                    env.Log($"self-update: could not replace {target}: {ex.Message}");
                    return 1;
                }
                Thread.Sleep(500);
            }
        }

        env.Log($"self-update: replaced {target}, starting it");
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = false }.WithArgs(launcherArgs));
        return 0;
    }

    private static void MakeExecutable(string path)
    {
        // Sets mode 755 so the copied file can be run by anyone.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                       UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                                       UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    private static string StagingRoot(LauncherEnv env) => Path.Combine(env.Home, ".launcher-update");

    /// <summary>
    /// Puts a copy of the running launcher at the install location, so that the
    /// shortcuts have something to point at.
    /// </summary>
    private static void CopySelf(LauncherEnv env, string target)
    {
        try
        {
            File.Copy(LauncherEnv.RunningPath!, target, overwrite: true);
            // Adds execute bits to whatever mode the copy got, rather than replacing the mode.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(target, File.GetUnixFileMode(target) |
                                             UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            env.Log($"copied this launcher into {target}");
        }
        catch (Exception ex) { env.Log($"could not copy the launcher into HOME: {ex.Message}"); }
    }

    private static ProcessStartInfo WithArgs(this ProcessStartInfo info, string[] args)
    {
        foreach (var a in args) info.ArgumentList.Add(a);
        return info;
    }
}
