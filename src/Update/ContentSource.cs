namespace Keystone.Update;

/// <summary>Where builds are fetched from: paths are relative to the content server's address.</summary>
public interface IContentSource
{
    Task<byte[]> FetchAsync(string path, CancellationToken ct);

    /// <summary>The full public address of <paramref name="path"/>.</summary>
    string PublicUrl(string path);
}

/// <summary>The content server over HTTP, at the address that settings.json names.</summary>
public sealed class HttpContentSource(string baseUrl) : IContentSource
{
    private static readonly HttpClient Http = new();

    public string PublicUrl(string path) => $"{baseUrl.TrimEnd('/')}/{path}";

    /// <summary>
    /// Any failure to fetch becomes an UpdateException naming the address; only cancellation
    /// through <paramref name="ct"/> stays an OperationCanceledException.
    /// </summary>
    public async Task<byte[]> FetchAsync(string path, CancellationToken ct)
    {
        if (baseUrl == "")
            throw new UpdateException("no content server address: set \"source\" in settings.json");
        var url = PublicUrl(path);
        try
        {
            using var response = await Http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"{url}: {(int)response.StatusCode} {response.ReasonPhrase}");
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (HttpRequestException ex) { throw new UpdateException($"{url}: {ex.Message}", ex); }
        // HttpClient's own timeout also ends in a TaskCanceledException: no answer, not a cancel.
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw new UpdateException($"{url}: no answer", ex); }
    }
}

/// <summary>An update that could not be done: Cli prints it, SelfUpdater logs it.</summary>
public sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);
