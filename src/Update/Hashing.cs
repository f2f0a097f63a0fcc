using System.Security.Cryptography;

namespace Keystone.Update;

public static class Hashing
{
    /// <summary>
    /// The lowercase hex SHA-256 of a file, as manifests write it, read in blocks so that a large
    /// file is not held in memory; <paramref name="progress"/> is told the bytes read so far.
    /// </summary>
    public static async Task<string> FileSha256Async(string path, IProgress<long>? progress, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = File.OpenRead(path);
        var buffer = new byte[1 << 20];
        long done = 0;
        for (int n; (n = await stream.ReadAsync(buffer, ct)) > 0;)
        {
            sha.AppendData(buffer, 0, n);
            progress?.Report(done += n);
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }
}
