namespace Keystone.Update;

/// <summary>
/// One published build, read from its version file. A file's content is its chunks joined in
/// order; each chunk lies at chunks/{sha256} on the content server, so shared chunks are stored once.
/// </summary>
public sealed record Manifest(string Version, int Build, string Executable, IReadOnlyList<ManifestFile> Files)
{
    public long TotalSize => Files.Sum(f => f.Size);
}

public sealed record ManifestFile(string Path, long Size, string Sha256, IReadOnlyList<ManifestChunk> Chunks);

public sealed record ManifestChunk(string Sha256, long Size);

public static class InstallPaths
{
    /// <summary>The version file holding the manifest of the build published there.</summary>
    public static string VersionPath(string channel, string product, string platform) =>
        $"{channel}/{product}/{platform}/version.json";

    /// <summary>The full local path of a manifest path, which is relative and '/'-separated.</summary>
    public static string ToLocal(string root, string path) =>
        Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
}
