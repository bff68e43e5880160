/*
 * Checks for, downloads and prepares launcher updates. CheckAsync fetches a small signed release
 * description and has Verify check its RSA-PSS signature and fields, then compares it with the
 * last verified copy kept in the cache so a lower version is refused. It returns the release only
 * when it is newer than the running one. DownloadAsync streams the installer into a ".part" file
 * under size and stall limits, checks length and SHA-256, and only then moves it into place.
 * InstallerStartInfo builds the silent-install process for an existing launcher folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Abyss.Core;
/// <summary>
/// Both values are base64; the signature covers the decoded payload bytes, not the JSON text of the
/// envelope.
/// </summary>
public sealed record SignedLauncherRelease(string Payload, string Signature);

public sealed partial class LauncherUpdates : IDisposable
{
    /// <summary>
    /// The release description and installer file names are appended directly, so this must end
    /// with a slash.
    /// </summary>
    public const string DownloadRoot = "https://downloads.launcher.example/";
    private readonly HttpClient http;
    private readonly string publicKey;

    public LauncherUpdates(
        string publicKey,
        HttpMessageHandler? handler = null)
    {
        this.publicKey = publicKey;
        // Without redirects, a 3xx answer fails EnsureSuccessStatusCode in CheckAsync and the OK
        // check in DownloadAsync.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        // The client timeout is off because each call sets its own deadlines through cancellation
        // tokens.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("AbyssNetwork-Updates/1");
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// Each part is 0 or one to five digits without a leading zero, so "1.02.3" fails and every
    /// part stays at most 99999 for Version.Parse.
    /// </summary>
    [GeneratedRegex("^(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})$")]
    private static partial Regex VersionPattern();
    [GeneratedRegex("^[a-f0-9]{64}$")]
    private static partial Regex HashPattern();

    /// <summary>
    /// Throws unless the schema is 1, the file name matches the version, the size is from 1 KiB to
    /// 512 MiB and the hash is 64 lowercase hex digits. Version "2.1.0", for example, requires File
    /// "Abyss-Network-Setup-2.1.0.exe".
    /// </summary>
    public static void Validate(LauncherRelease release)
    {
        bool invalid = release.Schema != 1 || release.Version is null ||
            !VersionPattern().IsMatch(release.Version) ||
            release.File != $"Abyss-Network-Setup-{release.Version}.exe" ||
            release.Size < 1024 || release.Size > 512L * 1024 * 1024;
        if (invalid || release.Sha256 is null || !HashPattern().IsMatch(release.Sha256))
        {
            throw new InvalidDataException("Ungültiges Launcher-Update.");
        }
    }

    /// <summary>
    /// Its own InvalidDataExceptions pass the filter untouched. JSON, base64 and key errors are
    /// wrapped, so callers catch one exception type.
    /// </summary>
    public static LauncherRelease Verify(byte[] envelope, string key)
    {
        try
        {
            if (envelope.Length > 32 * 1024)
            {
                throw new InvalidDataException("Launcher-Updatebeschreibung ist zu groß.");
            }

            SignedLauncherRelease? signed = JsonSerializer.Deserialize<SignedLauncherRelease>(envelope, JsonFiles.Options);
            if (signed is null)
            {
                throw new InvalidDataException("Launcher-Updatebeschreibung fehlt.");
            }

            // A null Payload or Signature raises ArgumentNullException, an ArgumentException, so
            // it is wrapped like bad base64.
            byte[] data = Convert.FromBase64String(signed.Payload);
            byte[] signature = Convert.FromBase64String(signed.Signature);
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(key.AsSpan());
            if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                throw new InvalidDataException("Launcher-Update hat keine gültige Abyss-Signatur.");
            }

            // The payload is parsed only after the signature matches.
            LauncherRelease? release = JsonSerializer.Deserialize<LauncherRelease>(data, JsonFiles.Options);
            if (release is null)
            {
                throw new InvalidDataException("Launcher-Version fehlt.");
            }

            Validate(release);
            return release;
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("Launcher-Update konnte nicht verifiziert werden.", error);
        }
    }

    public async Task<LauncherRelease?> CheckAsync(Version current, string cache, CancellationToken token)
    {
        Safety.RejectLinks(cache);
        Directory.CreateDirectory(cache);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 8-second deadline covers both the headers and the whole body read.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using HttpResponseMessage response = await http.GetAsync(
            new Uri(DownloadRoot + "launcher-update.json"), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using MemoryStream bytes = new MemoryStream();
        byte[] buffer = new byte[4096];
        int read;
        // The 32 KiB cap is enforced while reading. After eight full 4096-byte reads, any further
        // byte throws.
        while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            if (bytes.Length + read > 32 * 1024)
            {
                throw new InvalidDataException("Launcher-Updatebeschreibung ist zu groß.");
            }
            bytes.Write(buffer, 0, read);
        }

        byte[] envelope = bytes.ToArray();
        // Only an envelope that passed Verify is written to the cache.
        LauncherRelease release = Verify(envelope, publicKey);
        string saved = Safety.SafePath(cache, "last-release.json");
        if (File.Exists(saved))
        {
            LauncherRelease? previous = null;
            try
            {
                // A saved copy that is oversized or fails verification leaves previous null, so
                // the rollback check is skipped rather than blocking updates.
                if (new FileInfo(saved).Length <= 32 * 1024)
                {
                    previous = Verify(await File.ReadAllBytesAsync(saved, token), publicKey);
                }
            }
            catch (InvalidDataException)
            {
            }
            // With 1.4.0 saved and 1.3.9 served this throws; an equal version passes.
            if (previous is not null && Version.Parse(release.Version) < Version.Parse(previous.Version))
            {
                throw new InvalidDataException("Der Server meldet eine ältere Launcher-Version als zuletzt geprüft.");
            }
        }
        // Writing to a temporary file and moving it over the old one replaces the saved copy as a
        // whole.
        string temp = Safety.SafePath(cache, "last-release.json.tmp");
        await File.WriteAllBytesAsync(temp, envelope, token);
        File.Move(temp, saved, true);
        // A two-part Version has Build -1, so Math.Max compares 1.2 as 1.2.0, and Revision is
        // ignored. Release 1.2.0 then yields null, while 1.2.1 is returned.
        return Version.Parse(release.Version) > new Version(current.Major, current.Minor, Math.Max(0, current.Build))
            ? release
            : null;
    }

    public async Task<string> DownloadAsync(LauncherRelease release, string cache, IProgress<long>? progress, CancellationToken token)
    {
        Validate(release);
        Safety.RejectLinks(cache);
        Directory.CreateDirectory(cache);
        string target = Safety.SafePath(cache, release.File);
        // An installer already in the cache with matching size and hash is reused without any
        // network request.
        if (File.Exists(target) && new FileInfo(target).Length == release.Size && await Safety.HashFileAsync(target, token) == release.Sha256)
        {
            return target;
        }
        string part = Safety.SafePath(cache, release.File + ".part");
        try
        {
            using CancellationTokenSource headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // This 15-second limit applies only to receiving headers; the body is read with the
            // caller's token and a per-read idle limit.
            headersTimeout.CancelAfter(TimeSpan.FromSeconds(15));
            using HttpResponseMessage response = await http.GetAsync(
                new Uri(DownloadRoot + release.File), HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new HttpRequestException($"Launcher-Download nicht verfügbar: {response.StatusCode}");
            }
            // A wrong Content-Length fails early. A missing header is allowed, and the size is
            // then checked by the loop and VerifyInstallerAsync.
            if (response.Content.Headers.ContentLength is long promised && promised != release.Size)
            {
                throw new InvalidDataException("Launcher-Download hat eine unerwartete Größe.");
            }
            await using Stream input = await response.Content.ReadAsStreamAsync(token);
            await using FileStream output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
            byte[] buffer = new byte[64 * 1024];
            long received = 0;
            while (true)
            {
                using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token);
                // A fresh 30-second limit per read lets slow but steady downloads finish and
                // cancels only a read that stalls.
                idle.CancelAfter(TimeSpan.FromSeconds(30));
                int read = await input.ReadAsync(buffer, idle.Token);
                if (read == 0)
                {
                    break;
                }
                received += read;
                // Excess data throws before it is written.
                if (received > release.Size)
                {
                    throw new InvalidDataException("Launcher-Download ist größer als angekündigt.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                progress?.Report(received);
            }
            // Closes the part first so its buffered bytes are on disk when it is checked and moved.
            await output.DisposeAsync();
            // A body shorter than Size fails here, because the file length differs.
            await VerifyInstallerAsync(release, part, token);
            File.Move(part, target, true);
            return target;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows, leaving
            // an earlier target untouched.
            if (File.Exists(part))
            {
                File.Delete(part);
            }
            throw;
        }
    }

    /// <summary>
    /// Rechecks length and hash, so an installer can be checked again right before it is started.
    /// </summary>
    public static async Task VerifyInstallerAsync(LauncherRelease release, string path, CancellationToken token)
    {
        Validate(release);
        Safety.RejectLinks(path);
        if (new FileInfo(path).Length != release.Size || await Safety.HashFileAsync(path, token) != release.Sha256)
        {
            throw new InvalidDataException("Launcher-Download ist beschädigt. Das Update wurde nicht gestartet.");
        }
    }

    public static ProcessStartInfo InstallerStartInfo(string installer, string installDirectory, string logPath)
    {
        // "C:\Games\Abyss\" becomes "C:\Games\Abyss" before it is checked and passed as /DIR.
        string target = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
        Safety.RejectLinks(target);
        // Only a folder that already contains AbyssLauncher.exe is accepted as the install target.
        if (!File.Exists(Path.Combine(target, "AbyssLauncher.exe")))
        {
            throw new IOException("Launcher-Installationsordner fehlt.");
        }
        ProcessStartInfo start = new ProcessStartInfo(Path.GetFullPath(installer))
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(installer))!
        };
        // Each switch goes into ArgumentList separately, so the runtime quotes paths that contain
        // spaces.
        foreach (string argument in new[]
        {
            "/SP-", "/SILENT", "/NORESTART", "/NOFORCECLOSEAPPLICATIONS",
            "/NORESTARTAPPLICATIONS", "/ABYSSUPDATE=1", "/DIR=" + target,
            "/LOG=" + Path.GetFullPath(logPath)
        })
        {
            start.ArgumentList.Add(argument);
        }
        return start;
    }
}
