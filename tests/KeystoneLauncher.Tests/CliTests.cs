using System.Security.Cryptography;
using Keystone.Update;
using Xunit;

namespace Keystone.Tests;

public class CliTests : LauncherTest
{
    /// <summary>Build 2: data.pak changed in one byte at the same size, readme.txt dropped, added.txt added.</summary>
    private static Dictionary<string, byte[]> Game2()
    {
        // Game1 is static and shared by every test, and the dictionary copy shares its arrays, so
        // data.pak is cloned before the byte flip; flipping in place would change Game1 itself.
        var game = new Dictionary<string, byte[]>(Game1) { ["data.pak"] = (byte[])Game1["data.pak"].Clone(), ["added.txt"] = "new"u8.ToArray() };
        // With 64 KiB chunks, 200,000 bytes make four chunks and byte 70,000 falls in the second;
        // the plan still fetches all four, since it takes every chunk of each file to write.
        game["data.pak"][70_000] ^= 1;
        game.Remove("readme.txt");
        return game;
    }

    [Fact]
    public async Task Installs_a_build_then_updates_only_what_changed()
    {
        Publish(Game1, 1);
        var (code, output) = await RunCli();
        Assert.Equal(0, code);
        Assert.Contains("published: 1.1 (build 1)", output);
        Assert.Contains("installed", output);
        AssertInstalled(Game1);
        Assert.Contains("up to date", (await RunCli()).Output);

        Publish(Game2(), 2);
        (code, output) = await RunCli();

        Assert.Equal(0, code);
        // The four chunks of data.pak and the one of added.txt; nothing of the unchanged bin/game.
        Assert.Contains("update: 2 files to write, 1 to delete, 5 chunks", output);
        AssertInstalled(Game2());
        Assert.False(File.Exists(Path.Combine(GameFolder, "readme.txt")));
    }

    [Fact]
    public async Task A_file_damaged_at_the_same_size_is_trusted_by_the_record_and_rewritten_by_verify()
    {
        Publish(Game1, 1);
        await RunCli();
        var pak = Path.Combine(GameFolder, "data.pak");
        // Zeroes at the same length pass the size check, so without --verify the record's hash is
        // trusted.
        File.WriteAllBytes(pak, new byte[Game1["data.pak"].Length]);

        Assert.Contains("up to date", (await RunCli()).Output);
        Assert.Contains("update: 1 files to write", (await RunCli("--verify")).Output);
        AssertInstalled(Game1);
    }

    [Fact]
    public async Task Play_starts_the_installed_executable_in_the_game_folder()
    {
        Publish(Game1, 1);

        Assert.Equal(0, (await RunCli("--play")).Code);

        var played = Path.Combine(GameFolder, "played.txt");
        // The script writes played.txt on its own, so this polls up to 50 times at 100 ms, about
        // five seconds.
        for (var i = 0; i < 50 && !File.Exists(played); i++) await Task.Delay(100);
        Assert.True(File.Exists(played));
    }

    [Fact]
    public async Task A_chunk_with_the_wrong_hash_fails_the_update_and_leaves_the_installed_build()
    {
        Publish(Game1, 1);
        await RunCli();
        var game2 = Game2();
        Publish(game2, 2);
        // The chunk keeps the name of added.txt's true hash but holds other bytes, so ApplyAsync
        // rejects it while downloading, before any installed file is written.
        File.WriteAllText(Path.Combine(Content, "chunks", Convert.ToHexStringLower(SHA256.HashData(game2["added.txt"]))), "bad");

        var (code, output) = await RunCli();

        Assert.Equal(1, code);
        Assert.Contains("does not match its hash", output);
        AssertInstalled(Game1);
    }

    [Fact]
    public async Task Failures_to_fetch_print_an_error_exit_1_and_are_logged()
    {
        // Nothing published: the server answers 404 for both the launcher and the game.
        var (code, output) = await RunCli();
        Assert.Equal(1, code);
        Assert.Contains("error: ", output);
        var log = File.ReadAllText(Path.Combine(Env.Home, "launcher.log"));
        Assert.Contains("launcher manifest: ", log);
        Assert.Contains("404", log);

        // A version file that is not a manifest.
        var version = Path.Combine(Content, InstallPaths.VersionPath("live", "game", Env.Platform));
        Directory.CreateDirectory(Path.GetDirectoryName(version)!);
        // Build, executable and files are missing, and required constructor parameters are
        // respected, so deserializing fails.
        File.WriteAllText(version, """{"version": "1"}""");
        Assert.Contains("is not a manifest", (await RunCli()).Output);

        // No settings.json, so no address.
        File.Delete(Path.Combine(Env.Home, "settings.json"));
        (code, output) = await RunCli();
        // Source keeps its default empty address, so FetchAsync throws before any request.
        Assert.Equal(1, code);
        Assert.Contains("error: no content server address", output);
    }
}
