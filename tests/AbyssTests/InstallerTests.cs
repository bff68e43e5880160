/*
 * Drives GameInstaller with feeds built by TestFeed, served either over HTTP or read from disk.
 * The tests check a full install and then a repair that fetches only the damaged file. They also
 * check an update that drops a removed file, and a failed update that leaves the previous version
 * in place. A last test covers a cancelled download resuming from its part file.
 */
using Abyss.Core;
using Xunit;

namespace Abyss.Tests;

public class InstallerTests
{
    [Fact]
    public async Task InstallsFromServedFeedAndRepairsOnlyTheDamagedFile()
    {
        string feedFolder = TestFeed.NewFolder(), cache = TestFeed.NewFolder(), folder = TestFeed.NewFolder();
        Game game = TestFeed.AddGame(feedFolder, "ragnarok", "1.0.0",
            ("Abyssrok.exe", "client", false), ("data/abyss.grf", "world data", false), ("savedata/OptionInfo.lua", "defaults", true));
        TestFeed.Publish(feedFolder, game);
        using FeedServer server = new(feedFolder);
        using FeedClient feed = new();
        // A fresh cache folder and a reachable server, so the result is not Cached.
        FeedSnapshot snapshot = await feed.LoadAsync(server.Url, TestFeed.PublicKey, cache, true, CancellationToken.None);
        Assert.False(snapshot.Cached);
        Game served = snapshot.Catalog.Games.Single();

        await new GameInstaller(feed).InstallAsync(served, snapshot.BaseUri, folder, null, CancellationToken.None);
        Assert.Equal("world data", File.ReadAllText(Path.Combine(folder, "data/abyss.grf")));
        Assert.Equal("1.0.0", GameInstaller.State(folder)!.Version);

        File.WriteAllText(Path.Combine(folder, "data/abyss.grf"), "damaged!!!");
        File.WriteAllText(Path.Combine(folder, "savedata/OptionInfo.lua"), "player choice");
        // Clearing the log makes the next assertion count only the repair's requests.
        server.Requests.Clear();
        await new GameInstaller(feed).InstallAsync(served, snapshot.BaseUri, folder, null, CancellationToken.None);
        // The file added with true as its third element was changed too, yet it is neither
        // requested nor overwritten.
        Assert.Equal(["data/abyss.grf"], server.Requests);
        Assert.Equal("world data", File.ReadAllText(Path.Combine(folder, "data/abyss.grf")));
        Assert.Equal("player choice", File.ReadAllText(Path.Combine(folder, "savedata/OptionInfo.lua")));
    }

    [Fact]
    public async Task UpdateRemovesDroppedFilesAndAFailedSwapKeepsThePreviousVersion()
    {
        // No server here: the feed folders are used as file: URIs, which DownloadAsync reads from
        // disk.
        string v1 = TestFeed.NewFolder(), v2 = TestFeed.NewFolder(), v3 = TestFeed.NewFolder(), folder = TestFeed.NewFolder();
        using FeedClient feed = new();
        GameInstaller installer = new(feed);
        // "data" is a plain file in versions 1 and 2, which makes version 3 fail later.
        await installer.InstallAsync(TestFeed.AddGame(v1, "ragnarok", "1", ("Abyssrok.exe", "client 1", false), ("old.dll", "old", false), ("data", "plain file", false)),
            new Uri(v1 + "/"), folder, null, CancellationToken.None);

        await installer.InstallAsync(TestFeed.AddGame(v2, "ragnarok", "2", ("Abyssrok.exe", "client 2", false), ("data", "plain file", false)),
            new Uri(v2 + "/"), folder, null, CancellationToken.None);
        // old.dll is missing from version 2's list, so the update removed it.
        Assert.False(File.Exists(Path.Combine(folder, "old.dll")));
        Assert.Equal("2", GameInstaller.State(folder)!.Version);

        // Version 3 swaps the client first and then fails: "data" is a file, so no folder of that
        // name can be made for data/new.grf.
        Game broken = TestFeed.AddGame(v3, "ragnarok", "3", ("Abyssrok.exe", "client 3", false), ("data/new.grf", "new", false));
        // ThrowsAnyAsync also accepts types derived from IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => installer.InstallAsync(broken, new Uri(v3 + "/"), folder, null, CancellationToken.None));
        // The client swapped by the failed run is back to version 2, the state still says 2, and
        // no transaction file is left.
        Assert.Equal("client 2", File.ReadAllText(Path.Combine(folder, "Abyssrok.exe")));
        Assert.Equal("2", GameInstaller.State(folder)!.Version);
        Assert.False(File.Exists(Path.Combine(folder, ".abyss", "transaction.json")));
    }

    [Fact]
    public async Task CancelledDownloadResumesFromItsPartFile()
    {
        string feedFolder = TestFeed.NewFolder(), staging = TestFeed.NewFolder();
        string content = string.Concat(Enumerable.Range(0, 400).Select(i => $"line {i:D4}\n"));
        GameFile file = TestFeed.AddGame(feedFolder, "ragnarok", "1", ("data/big.grf", content, false)).Files[0];
        using FeedServer server = new(feedFolder) { StallAfter = 1000 };
        using FeedClient feed = new();
        // The part file lives in a separate staging folder and is named after the hash.
        string part = Path.Combine(staging, file.Sha256 + ".part");
        using CancellationTokenSource cancel = new();

        // The first progress report cancels the token while the server stalls.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => feed.DownloadAsync(new Uri(server.Url), file, part,
            new Progress<long>(_ => cancel.Cancel()), cancel.Token));
        // Exactly the 1000 bytes sent before the stall stay in the part file.
        Assert.Equal(1000, new FileInfo(part).Length);

        await feed.DownloadAsync(new Uri(server.Url), file, part, null, CancellationToken.None);
        // The second request asks only for the rest, with a Range starting at 1000.
        Assert.Equal(["data/big.grf", "data/big.grf bytes=1000-"], server.Requests);
        // The joined part equals the full content, so the size and hash checks passed.
        Assert.Equal(content, File.ReadAllText(part));
    }
}
