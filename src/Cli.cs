/*
 * Runs a headless install or update of the game. The self-updater runs first; if it has started a
 * replacement launcher build, this process ends with 0 and does nothing else. Otherwise it fetches
 * the game manifest for the configured channel and platform, plans against the local folder, and
 * applies the plan unless the folder is already current. It then writes a marker and, with --play,
 * starts the game. Ctrl+C is routed into one cancellation token shared by every call, which yields
 * exit code 130.
 */
using System.Diagnostics;
using Keystone.Update;

namespace Keystone.Launcher;

/// <summary>Headless install and update.</summary>
public static class Cli
{
    public static async Task<int> RunAsync(LauncherEnv env, string[] args)
    {
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so cancellation travels through the awaits and
        // ends in the OperationCanceledException handler below.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        var source = env.CreateSource();
        try
        {
            if (await SelfUpdater.EnsureAsync(env, source, args, cts.Token))
                return 0;
            var installer = new Installer(source, env.Settings.GameFolder);
            Console.WriteLine($"Novocastrum Online → {installer.Root} ({env.Platform}, {env.Settings.Channel})");
            var manifest = await installer.FetchManifestAsync(env.Settings.Channel, "game", env.Platform, cts.Token);
            Console.WriteLine($"published: {manifest.Version} (build {manifest.Build}), {Format.Bytes(manifest.TotalSize)}");
            var last = DateTime.MinValue;
            var progress = new Progress<UpdateProgress>(p =>
            {
                // At most one line per second is printed, but the Complete stage always gets
                // through, so the final total is never swallowed.
                if ((DateTime.UtcNow - last).TotalSeconds < 1 && p.Stage != UpdateStage.Complete) return;
                last = DateTime.UtcNow;
                Console.WriteLine($"  {p.Stage}: {Format.Bytes(p.Done)} / {Format.Bytes(p.Total)} ({p.Fraction:P0})");
            });
            var plan = await installer.PlanAsync(manifest, args.Contains("--verify"), progress, cts.Token);
            if (plan.UpToDate)
                Console.WriteLine("up to date");
            else
            {
                Console.WriteLine($"update: {plan.FilesToWrite.Count} files to write, {plan.FilesToDelete.Count} to delete, {plan.ChunksToDownload.Count} chunks ({Format.Bytes(plan.DownloadBytes)}) to download");
                await installer.ApplyAsync(plan, progress, cts.Token);
                Console.WriteLine("installed");
            }
            var versionUrl = source.PublicUrl(InstallPaths.VersionPath(env.Settings.Channel, "game", env.Platform));
            var launcherPath = File.Exists(env.InstalledLauncherPath) ? env.InstalledLauncherPath : LauncherEnv.RunningPath;
            // The marker is written even when nothing changed, and it records the installed
            // launcher if that file exists, otherwise the running executable.
            installer.WriteMarker(manifest, versionUrl, launcherPath);

            if (args.Contains("--play"))
            {
                var exe = InstallPaths.ToLocal(installer.Root, manifest.Executable);
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = installer.Root, UseShellExecute = false });
            }
            return 0;
        }
        catch (OperationCanceledException) { Console.Error.WriteLine("cancelled"); return 130; }
        catch (UpdateException ex) { Console.Error.WriteLine($"error: {ex.Message}"); env.Log($"cli error: {ex}"); return 1; }
    }
}

public static class Format
{
    /// <summary>
    /// Thresholds are binary: 3,000,000 bytes is below 1 &lt;&lt; 30, so it prints as 3000000 /
    /// 1048576 = 2.86, shown as "2.9 MB".
    /// </summary>
    public static string Bytes(long b) => b switch
    {
        < 1024 => $"{b} B",
        < 1 << 20 => $"{b / 1024.0:F0} KB",
        < 1L << 30 => $"{b / 1048576.0:F1} MB",
        _ => $"{b / 1073741824.0:F2} GB"
    };

    /// <summary>A time remaining, as it is worth reading it.</summary>
    public static string Duration(double seconds) => seconds switch
    {
        >= 3600 => $"{seconds / 3600:F1} h",
        >= 90 => $"{Math.Ceiling(seconds / 60):F0} min",
        _ => $"{Math.Max(1, Math.Ceiling(seconds)):F0} s"
    };
}
