using System.Security.Cryptography;
using System.Text.Json;

namespace Keystone.Update;

/// <summary>What an update writes, deletes and downloads to bring a root to a manifest.</summary>
public sealed record UpdatePlan(Manifest Manifest, IReadOnlyList<ManifestFile> FilesToWrite,
    IReadOnlyList<string> FilesToDelete, IReadOnlyList<ManifestChunk> ChunksToDownload)
{
    public long DownloadBytes => ChunksToDownload.Sum(c => c.Size);
    public bool UpToDate => FilesToWrite.Count == 0 && FilesToDelete.Count == 0;
}

/// <summary>Installs and updates the builds of one product in one root folder.</summary>
public sealed class Installer(IContentSource source, string root)
{
    // A version file that lacks a member or holds a null where none is allowed is not a manifest.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true
    };

    public string Root { get; } = Path.GetFullPath(root);
    /// <summary>The manifest last applied in this root, which the next plan trusts.</summary>
    private string RecordPath => Path.Combine(Root, ".manifest.json");
    private string ChunkFolder => Path.Combine(Root, ".chunks");

    public async Task<Manifest> FetchManifestAsync(string channel, string product, string platform, CancellationToken ct)
    {
        var path = InstallPaths.VersionPath(channel, product, platform);
        var bytes = await source.FetchAsync(path, ct);
        try { return JsonSerializer.Deserialize<Manifest>(bytes, Json) ?? throw new JsonException("null"); }
        catch (JsonException ex) { throw new UpdateException($"{source.PublicUrl(path)} is not a manifest: {ex.Message}", ex); }
    }

    /// <summary>
    /// A file counts as installed when it has the manifest's size and either the record lists it
    /// with the same hash or, with <paramref name="verify"/>, its own hash matches.
    /// </summary>
    public async Task<UpdatePlan> PlanAsync(Manifest manifest, bool verify, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var record = File.Exists(RecordPath)
            ? JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(RecordPath), Json)!.Files.ToDictionary(f => f.Path, f => f.Sha256)
            : new Dictionary<string, string>();
        var toWrite = new List<ManifestFile>();
        long verified = 0;
        foreach (var file in manifest.Files)
        {
            var local = InstallPaths.ToLocal(Root, file.Path);
            var before = verified;
            var hashed = !verify || progress == null ? null
                : new Progress<long>(n => progress.Report(new(UpdateStage.Verifying, before + n, manifest.TotalSize)));
            var installed = File.Exists(local) && new FileInfo(local).Length == file.Size && (verify
                ? await Hashing.FileSha256Async(local, hashed, ct) == file.Sha256
                : record.GetValueOrDefault(file.Path) == file.Sha256);
            verified += file.Size;
            if (!installed) toWrite.Add(file);
        }
        return new UpdatePlan(manifest, toWrite, record.Keys.Except(manifest.Files.Select(f => f.Path)).ToList(),
            toWrite.SelectMany(f => f.Chunks).DistinctBy(c => c.Sha256).ToList());
    }

    /// <summary>
    /// Every chunk is fetched and checked before any installed file is touched, so a bad download
    /// leaves the installed build as it was.
    /// </summary>
    public async Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(ChunkFolder);
        try
        {
            long done = 0;
            foreach (var chunk in plan.ChunksToDownload)
            {
                var path = $"chunks/{chunk.Sha256}";
                var bytes = await source.FetchAsync(path, ct);
                if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != chunk.Sha256)
                    throw new UpdateException($"{source.PublicUrl(path)}: content does not match its hash");
                await File.WriteAllBytesAsync(Path.Combine(ChunkFolder, chunk.Sha256), bytes, ct);
                progress?.Report(new(UpdateStage.Downloading, done += bytes.Length, plan.DownloadBytes));
            }
            long written = 0, total = plan.FilesToWrite.Sum(f => f.Size);
            foreach (var file in plan.FilesToWrite)
            {
                var local = InstallPaths.ToLocal(Root, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                await using (var output = File.Create(local))
                    foreach (var chunk in file.Chunks)
                    {
                        await using var input = File.OpenRead(Path.Combine(ChunkFolder, chunk.Sha256));
                        await input.CopyToAsync(output, ct);
                    }
                progress?.Report(new(UpdateStage.Installing, written += file.Size, total));
            }
            foreach (var path in plan.FilesToDelete)
                File.Delete(InstallPaths.ToLocal(Root, path));
            // Mode 755, or the executable could not be started on Linux.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(InstallPaths.ToLocal(Root, plan.Manifest.Executable),
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead |
                    UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            await File.WriteAllTextAsync(RecordPath, JsonSerializer.Serialize(plan.Manifest, Json), ct);
            progress?.Report(new(UpdateStage.Complete, total, total));
        }
        finally { Directory.Delete(ChunkFolder, recursive: true); }
    }

    /// <summary>Names the installed build, the version file it came from and the launcher that installed it.</summary>
    public void WriteMarker(Manifest manifest, string versionUrl, string? launcherPath) =>
        File.WriteAllText(Path.Combine(Root, ".marker.json"),
            JsonSerializer.Serialize(new { manifest.Version, manifest.Build, versionUrl, launcherPath }, Json));
}
