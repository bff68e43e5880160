/*
 * Covers reading player counts from a served dynamic.json, merging the bundled connection into a
 * downloaded catalog, and building the connect link.
 */
using Abyss.Core;
using Xunit;

namespace Abyss.Tests;

public class FiveMTests
{
    /// <summary>
    /// Version is "extern" and there are no files; the second merge assertion shows that version.
    /// </summary>
    private static Game FiveM(string? address, int port) => new("fivem", "fivem", "AbyssV", "extern", [], address, port, "");

    [Fact]
    public async Task ReadsPlayerCountsFromDynamicJsonAndFailsOnABadAnswer()
    {
        string folder = TestFeed.NewFolder();
        // clients is a number and sv_maxclients is a string, so both forms are read; hostname is
        // ignored.
        File.WriteAllText(Path.Combine(folder, "dynamic.json"), "{\"clients\":12,\"sv_maxclients\":\"64\",\"hostname\":\"AbyssV\"}");
        using FeedServer server = new(folder);
        Assert.Equal(new FiveMPlayers(12, 64), await FiveMStatus.ReadAsync(FiveM("127.0.0.1", server.Port), CancellationToken.None));

        // A non-numeric string makes int.Parse throw a FormatException.
        File.WriteAllText(Path.Combine(folder, "dynamic.json"), "{\"clients\":\"viele\",\"sv_maxclients\":64}");
        await Assert.ThrowsAnyAsync<FormatException>(() => FiveMStatus.ReadAsync(FiveM("127.0.0.1", server.Port), CancellationToken.None));
    }

    [Fact]
    public void BundledConnectionReplacesTheDownloadedAddressOrAddsTheGame()
    {
        Game ragnarok = new("ragnarok", "ragnarok", "Abyssrok", "1", [], "ro.test.example", 6900, "Abyssrok.exe");
        // The bundled ragnarok has port 1 but is not of kind fivem, so the merge ignores it and
        // 6900 stays.
        Catalog bundled = new(1, 1, "", [ragnarok with { ServerPort = 1 }, FiveM("abyssv.test.example", 30120)]);

        static IEnumerable<string> Shown(Catalog c) => c.Games.Select(g => $"{g.Id} {g.Version} {g.ServerAddress}:{g.ServerPort}");
        // The downloaded fivem keeps its version "2" and only takes the bundled address and port.
        Catalog merged = FiveMConnection.IncludeBundledConnection(new(1, 2, "", [ragnarok, FiveM("old.test.example", 1) with { Version = "2" }]), bundled);
        Assert.Equal(["ragnarok 1 ro.test.example:6900", "fivem 2 abyssv.test.example:30120"], Shown(merged));
        // Without a downloaded fivem entry, the bundled game is appended whole, including its
        // version "extern".
        Assert.Equal(["ragnarok 1 ro.test.example:6900", "fivem extern abyssv.test.example:30120"],
            Shown(FiveMConnection.IncludeBundledConnection(new(1, 2, "", [ragnarok]), bundled)));
    }

    [Fact]
    public void ConnectLinkNeedsAnAddress()
    {
        var start = FiveMConnection.ConnectStartInfo(FiveM("abyssv.test.example", 30120));
        Assert.Equal("fivem://connect/abyssv.test.example:30120", start.FileName);
        Assert.True(start.UseShellExecute);
        // An empty address throws before any link is built.
        Assert.Throws<InvalidOperationException>(() => FiveMConnection.ConnectStartInfo(FiveM("", 30120)));
    }
}
