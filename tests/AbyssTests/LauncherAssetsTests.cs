/*
 * Loads the launcher's bundled news and catalog from the test output folder. The tests check the
 * news filter by category and search text, and that the catalog verifies with the bundled public
 * key.
 */
using Abyss.Core;
using Abyss.Launcher;
using Xunit;

namespace Abyss.Tests;

/// <summary>
/// Reads the launcher's Assets as copied to the output, the way the window reads them.
/// </summary>
public class LauncherAssetsTests
{
    /// <summary>
    /// Resolves below AppContext.BaseDirectory, so the assets must be copied to the test output.
    /// </summary>
    private static string Asset(string name) => Path.Combine(AppContext.BaseDirectory, "Assets", name);

    [Fact]
    public void BundledNewsFilterByCategoryAndSearchText()
    {
        List<Announcement> news = LauncherContent.Load();
        // Only the category applies when the search text is empty.
        Assert.Equal(["launcher-start", "community-discord"], LauncherContent.Filter(news, "network", "").Select(a => a.Id));
        // Category "all" with a whitespace-only search returns the whole list.
        Assert.Equal(news, LauncherContent.Filter(news, "all", "  "));
        Assert.Equal(["minecraft-season"], LauncherContent.Filter(news, "all", "neoforge").Select(a => a.Id));
        // Category and search text must both match: the text alone would find one entry.
        Assert.Empty(LauncherContent.Filter(news, "fivem", "NeoForge"));
    }

    [Fact]
    public void BundledCatalogIsSignedAndHoldsTheFourGames()
    {
        // The signature check runs before the games are read, as in VerifyCatalog.
        Catalog catalog = Safety.VerifyCatalog(File.ReadAllBytes(Asset("catalog.json")), File.ReadAllBytes(Asset("catalog.sig")), File.ReadAllText(Asset("updates-public.pem")));
        Assert.Equal(["ragnarok", "minecraft", "hytale", "fivem"], catalog.Games.Select(g => g.Id));
        Assert.Equal("Abyssrok.exe", catalog.Games[0].Executable);
        // Every game kind has its own art file, different from the network fallback.
        Assert.All(catalog.Games, g => Assert.True(LauncherContent.Art(g.Kind) != LauncherContent.Art("network") && File.Exists(LauncherContent.Art(g.Kind))));
    }
}
