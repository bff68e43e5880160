/*
 * Supplies fixtures for the other tests: fresh temp folders, game feeds written to disk and
 * signed, and a local HTTP server for them. AddGame writes a game's files and returns the Game
 * that describes them. Publish must then run to write catalog.json and its signature. FeedServer
 * serves the feed folder and records each request, so tests can check what was fetched and what
 * was resumed.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Abyss.Core;

namespace Abyss.Tests;

/// <summary>
/// Builds feeds signed with a key made for the test run, and serves folders on 127.0.0.1.
/// </summary>
public static class TestFeed
{
    /// <summary>
    /// One key serves the whole test run, so code that checks signatures must be given PublicKey,
    /// the PEM export of this key's public half.
    /// </summary>
    public static readonly RSA Key = RSA.Create(2048);
    public static string PublicKey => Key.ExportSubjectPublicKeyInfoPem();

    public static string NewFolder() => Directory.CreateTempSubdirectory("abyss-test-").FullName;

    /// <summary>
    /// Writes each (path, content, preserve) into the feed folder and describes them as a game.
    /// </summary>
    public static Game AddGame(string feed, string id, string version, params (string Path, string Content, bool Preserve)[] files)
    {
        List<GameFile> entries = new();
        foreach ((string path, string content, bool preserve) in files)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            string target = Path.Combine(feed, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
            // Each entry holds the byte count and lowercase hex SHA-256 of the UTF-8 content; for
            // example, "abc" gives a length of 3.
            entries.Add(new GameFile(path, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), preserve));
        }
        return new Game(id, "ragnarok", "Abyssrok", version, entries, "ro.test.example", 6900, "Abyssrok.exe");
    }

    public static void Publish(string feed, params Game[] games)
    {
        // The signature covers exactly these bytes, so any change to catalog.json after this point
        // fails verification.
        byte[] catalog = JsonSerializer.SerializeToUtf8Bytes(new Catalog(1, 1, "2026-12-14", games.ToList()), JsonFiles.Options);
        File.WriteAllBytes(Path.Combine(feed, "catalog.json"), catalog);
        File.WriteAllBytes(Path.Combine(feed, "catalog.sig"), Key.SignData(catalog, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }
}

/// <summary>
/// A static file server on 127.0.0.1 that honours "Range: bytes=N-" and logs each request as
/// "path range". StallAfter sends only that many bytes of a full answer and then waits.
/// </summary>
public sealed class FeedServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string folder;
    public List<string> Requests { get; } = new();
    public int? StallAfter { get; set; }
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/";

    public FeedServer(string folder)
    {
        this.folder = folder;
        // Port 0 lets the system choose a free port, which is then released so HttpListener can
        // bind to it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws, and that ends this loop.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        string path = context.Request.Url!.AbsolutePath.TrimStart('/');
        string? range = context.Request.Headers["Range"];
        // Concurrent Answer tasks share Requests, so each addition is locked. A request without a
        // range logs just its path, for example "catalog.json"; with one it logs "data.grf
        // bytes=100-".
        lock (Requests) Requests.Add($"{path} {range}".Trim());
        string file = Path.Combine(folder, path);
        try
        {
            if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
            byte[] bytes = File.ReadAllBytes(file);
            // Only the start offset is read, so "bytes=100-" gives 100 and the body is sent from
            // byte 100 on.
            int from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            if (range is not null)
            {
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
            }
            context.Response.ContentLength64 = bytes.Length - from;
            // Only requests without a range stall, so a client that resumes with Range gets the
            // rest at once. After the delay, the bytes from the stall point onward are sent.
            if (StallAfter is int stall && range is null)
            {
                await context.Response.OutputStream.WriteAsync(bytes.AsMemory(0, stall));
                await context.Response.OutputStream.FlushAsync();
                await Task.Delay(TimeSpan.FromSeconds(30));
                from = stall;
            }
            await context.Response.OutputStream.WriteAsync(bytes.AsMemory(from));
        }
        catch (Exception) { }
        finally { try { context.Response.Close(); } catch (Exception) { } }
    }

    /// <summary>
    /// Closing the listener makes Serve's wait throw, which stops the accept loop.
    /// </summary>
    public void Dispose() => listener.Close();
}
