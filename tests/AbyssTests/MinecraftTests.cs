/*
 * Redirects the launcher's data folder to a temp folder through XDG_CONFIG_HOME. It prepares a
 * NeoForge version JSON so the installer is skipped, plus an existing profiles file. Because no
 * launcher executable exists there, the call must fail only after the profile has been written.
 */
using System.Text.Json.Nodes;
using Abyss.Core;
using Xunit;

namespace Abyss.Tests;

public class MinecraftTests
{
    [Fact]
    public async Task WritesTheAbyssProfileBesideOthersAndSaysWhenNoLauncherIsInstalled()
    {
        string config = TestFeed.NewFolder(), folder = TestFeed.NewFolder();
        // This changes the whole test process, not just this test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        string data = Path.Combine(config, ".minecraft");
        Directory.CreateDirectory(Path.Combine(data, "versions", "neoforge-21.1.77"));
        // With this JSON in place the installer never runs, so the listed file's size and hash are
        // never checked.
        File.WriteAllText(Path.Combine(data, "versions", "neoforge-21.1.77", "neoforge-21.1.77.json"), "{}");
        // The vanilla profile and the top-level "version" key must both survive the rewrite.
        File.WriteAllText(Path.Combine(data, "launcher_profiles.json"), "{\"profiles\":{\"vanilla\":{\"name\":\"Vanilla\",\"type\":\"latest-release\"}},\"version\":3}");
        Game game = new("minecraft", "minecraft", "AbyssSMP", "1", [new GameFile("neoforge-21.1.77-installer.jar", 1, new string('a', 64), false)], "mc.test.example", 25565, "");

        // The failure comes from the launcher search, after launcher_profiles.json has already
        // been saved.
        IOException error = await Assert.ThrowsAsync<IOException>(() => MinecraftIntegration.PrepareAndLaunchAsync(game, folder, 6144, CancellationToken.None));
        Assert.Contains("Minecraft Launcher wurde nicht gefunden", error.Message);
        JsonObject root = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "launcher_profiles.json")))!.AsObject();
        Assert.Equal(3, (int)root["version"]!);
        Assert.Equal("Vanilla", (string)root["profiles"]!["vanilla"]!["name"]!);
        JsonNode profile = root["profiles"]!.AsObject().Single(p => (string)p.Value!["name"]! == "AbyssSMP").Value!;
        // A heap of 6144 MiB is written as "-Xmx6144M", and gameDir is the modpack folder.
        Assert.Equal(("custom", "neoforge-21.1.77", folder, "-Xmx6144M"),
            ((string)profile["type"]!, (string)profile["lastVersionId"]!, (string)profile["gameDir"]!, (string)profile["javaArgs"]!));
    }
}
