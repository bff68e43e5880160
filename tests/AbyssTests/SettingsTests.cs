/*
 * Sets XDG_DATA_HOME to a fresh temp folder before the first Load, so this test expects no saved
 * settings. It checks the defaults, then saves changed values and confirms a second Load returns
 * them.
 */
using Abyss.Core;
using Xunit;

namespace Abyss.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadAgainAndDefaultsApplyWithoutAFile()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestFeed.NewFolder());
        UserSettings defaults = UserSettings.Load();
        Assert.Equal("", defaults.Feed);
        Assert.True(defaults.AutoUpdate && defaults.AutoUpdateLauncher);
        // With no GameFolders entry, a game's folder falls back to Games/<id> under DataRoot.
        Assert.Equal(Path.Combine(UserSettings.DataRoot, "Games", "ragnarok"), defaults.Folder("ragnarok"));

        defaults.Feed = "https://feed.test.example/";
        defaults.MinecraftHeapMiB = 6144;
        defaults.GameFolders["ragnarok"] = "/games/abyssrok";
        defaults.Save();
        UserSettings loaded = UserSettings.Load();
        Assert.Equal("https://feed.test.example/", loaded.Feed);
        Assert.Equal(6144, loaded.MinecraftHeapMiB);
        Assert.Equal("/games/abyssrok", loaded.Folder("ragnarok"));
    }
}
