/*
 * Runs LauncherUpdates against an in-memory HttpMessageHandler that serves a signed release
 * description and an installer. The test walks through CheckAsync, DownloadAsync,
 * VerifyInstallerAsync and InstallerStartInfo in that order. It then checks that an older release
 * offered later is refused and that a changed installer fails verification.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Abyss.Core;
using Xunit;

namespace Abyss.Tests;

public class LauncherUpdateTests
{
    /// <summary>
    /// Answers requests for DownloadRoot from a table of paths, as the release server would.
    /// </summary>
    private sealed class ReleaseServer(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// The request path without its leading slash is the table key; an unknown path gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath.TrimStart('/'), out byte[]? body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// The payload is the JSON of a LauncherRelease with schema 1, the version, the installer file
    /// name, its length and its lowercase SHA-256 hex. That exact byte sequence is signed with
    /// RSA-PSS over SHA-256 using the test key. Payload and signature then travel base64-encoded in
    /// a wrapper object.
    /// </summary>
    private static byte[] Envelope(string version, byte[] installer)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new LauncherRelease(1, version, $"Abyss-Network-Setup-{version}.exe",
            installer.Length, Convert.ToHexStringLower(SHA256.HashData(installer))), JsonFiles.Options);
        byte[] signature = TestFeed.Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedLauncherRelease(Convert.ToBase64String(payload), Convert.ToBase64String(signature)), JsonFiles.Options);
    }

    [Fact]
    public async Task DownloadsVerifiesAndHandsOverASignedReleaseAndRefusesATamperedOne()
    {
        string cache = TestFeed.NewFolder(), install = TestFeed.NewFolder();
        // An empty AbyssLauncher.exe stands in as the install folder's existing launcher.
        File.WriteAllText(Path.Combine(install, "AbyssLauncher.exe"), "");
        // 4096 random bytes give the installer a size and hash to check against.
        byte[] installer = RandomNumberGenerator.GetBytes(4096);
        Dictionary<string, byte[]> files = new() { ["launcher-update.json"] = Envelope("1.2.0", installer), ["Abyss-Network-Setup-1.2.0.exe"] = installer };
        using LauncherUpdates updates = new(TestFeed.PublicKey, new ReleaseServer(files));

        LauncherRelease release = (await updates.CheckAsync(new Version(1, 0, 0), cache, CancellationToken.None))!;
        Assert.Equal("1.2.0", release.Version);
        // A running 1.2.0 equals the offered release, so there is no update.
        Assert.Null(await updates.CheckAsync(new Version(1, 2, 0), cache, CancellationToken.None));
        string path = await updates.DownloadAsync(release, cache, null, CancellationToken.None);
        await LauncherUpdates.VerifyInstallerAsync(release, path, CancellationToken.None);
        var start = LauncherUpdates.InstallerStartInfo(path, install, Path.Combine(cache, "setup.log"));
        // The installer is started by its full path, with the install folder passed as /DIR.
        Assert.Equal(Path.GetFullPath(path), start.FileName);
        Assert.Contains("/DIR=" + install, start.ArgumentList);

        // A server that later offers an older release than the one verified before is refused.
        files["launcher-update.json"] = Envelope("1.1.0", installer);
        // The refusal happens even though 1.1.0 is still newer than the running 1.0.0.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.CheckAsync(new Version(1, 0, 0), cache, CancellationToken.None));

        // One flipped byte keeps the length at 4096 but changes the hash, so only the hash check
        // can catch it.
        installer[100] ^= 0xFF;
        File.WriteAllBytes(path, installer);
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdates.VerifyInstallerAsync(release, path, CancellationToken.None));
    }
}
