/*
 * Publishes a signed one-game feed and loads it once so that the cache is filled. It then shows
 * that a reachable feed with a bad signature throws even with allowCache. With the server gone,
 * the cached pair is accepted unless allowCache is false.
 */
using Abyss.Core;
using Xunit;

namespace Abyss.Tests;

public class FeedTests
{
    [Fact]
    public async Task RefusesABadSignatureAndFallsBackToTheCacheOnlyWhenTheFeedIsUnreachable()
    {
        string feedFolder = TestFeed.NewFolder(), cache = TestFeed.NewFolder(), url;
        TestFeed.Publish(feedFolder, TestFeed.AddGame(feedFolder, "ragnarok", "1", ("Abyssrok.exe", "client", false)));
        using FeedClient feed = new();
        using (FeedServer server = new(feedFolder))
        {
            url = server.Url;
            await feed.LoadAsync(url, TestFeed.PublicKey, cache, true, CancellationToken.None);
            // One extra byte is enough to make the signature fail.
            File.AppendAllText(Path.Combine(feedFolder, "catalog.json"), " ");
            await Assert.ThrowsAsync<InvalidDataException>(() => feed.LoadAsync(url, TestFeed.PublicKey, cache, true, CancellationToken.None));
        }

        // The server is gone: the copy cached by the first load is verified again and used.
        FeedSnapshot cached = await feed.LoadAsync(url, TestFeed.PublicKey, cache, true, CancellationToken.None);
        Assert.True(cached.Cached);
        Assert.Equal("1", cached.Catalog.Games[0].Version);
        // Without allowCache the network error passes through unchanged.
        await Assert.ThrowsAsync<HttpRequestException>(() => feed.LoadAsync(url, TestFeed.PublicKey, cache, false, CancellationToken.None));
    }
}
