using System.Net;
using System.Net.Http.Headers;

namespace Abyss.Core;

public sealed class FeedClient : IDisposable
{
    private readonly HttpClient http = new();

    public void Dispose() => http.Dispose();

    /// <summary>
    /// Loads and verifies catalog.json and catalog.sig from the feed folder and keeps the verified
    /// pair in cacheFolder. When the feed cannot be read and allowCache is set, the cached pair is
    /// verified again and returned as Cached; a feed that answers with a bad signature still fails.
    /// </summary>
    public async Task<FeedSnapshot> LoadAsync(string feed, string publicKey, string cacheFolder, bool allowCache, CancellationToken token)
    {
        Uri baseUri = new(feed.EndsWith('/') ? feed : feed + "/");
        string cachedCatalog = Path.Combine(cacheFolder, "catalog.json"), cachedSignature = Path.Combine(cacheFolder, "catalog.sig");
        byte[] catalog, signature;
        try
        {
            catalog = await http.GetByteArrayAsync(new Uri(baseUri, "catalog.json"), token);
            signature = await http.GetByteArrayAsync(new Uri(baseUri, "catalog.sig"), token);
        }
        catch (Exception error) when (allowCache && !token.IsCancellationRequested && error is HttpRequestException or TaskCanceledException &&
            File.Exists(cachedCatalog) && File.Exists(cachedSignature))
        {
            return new FeedSnapshot(Safety.VerifyCatalog(File.ReadAllBytes(cachedCatalog), File.ReadAllBytes(cachedSignature), publicKey), baseUri, true);
        }
        Catalog verified = Safety.VerifyCatalog(catalog, signature, publicKey);
        Safety.RejectLinks(cacheFolder);
        Directory.CreateDirectory(cacheFolder);
        foreach ((string path, byte[] bytes) in new[] { (cachedCatalog, catalog), (cachedSignature, signature) })
        {
            await File.WriteAllBytesAsync(path + ".tmp", bytes, token);
            File.Move(path + ".tmp", path, true);
        }
        return new FeedSnapshot(verified, baseUri, false);
    }

    /// <summary>
    /// Fetches file.Path below baseUri into part, resuming a part left by an earlier run with a
    /// Range request; a server that answers 200 starts the part over. A file: base is read from
    /// disk. The finished part must match the file's size and hash, or it is deleted.
    /// </summary>
    public async Task DownloadAsync(Uri baseUri, GameFile file, string part, IProgress<long>? progress, CancellationToken token)
    {
        Uri source = new(baseUri, file.Path);
        long done = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (done > file.Size) done = 0;
        if (!File.Exists(part) || done < file.Size)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, source);
            if (done > 0) request.Headers.Range = new RangeHeaderValue(done, null);
            using HttpResponseMessage? response = source.IsFile ? null : await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response?.EnsureSuccessStatusCode();
            if (response is not null && response.StatusCode != HttpStatusCode.PartialContent) done = 0;
            await using Stream input = response is null ? File.OpenRead(source.LocalPath) : await response.Content.ReadAsStreamAsync(token);
            if (response is null) input.Position = done;
            await using FileStream output = new(part, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
            byte[] buffer = new byte[64 * 1024];
            int read;
            // Stops once more than the announced size has arrived; the size check below fails then.
            while (done <= file.Size && (read = await input.ReadAsync(buffer, token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                done += read;
                progress?.Report(done);
            }
        }
        if (new FileInfo(part).Length != file.Size || await Safety.HashFileAsync(part, token) != file.Sha256)
        {
            File.Delete(part);
            throw new InvalidDataException($"{file.Path} wurde beschädigt heruntergeladen. Bitte erneut versuchen.");
        }
    }
}
