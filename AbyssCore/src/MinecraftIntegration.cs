/*
 * Finds the NeoForge installer among the game's files, runs it only when the matching version JSON
 * is missing from the launcher's data folder, and then checks that the JSON exists. It then
 * updates launcher_profiles.json in place and starts the launcher executable. The version name is
 * built from the installer's file name, so that name and the folder under "versions" have to
 * agree. IsRunning works apart from the rest and only inspects Java processes.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Abyss.Core;

/// <summary>
/// The modpack runs from the official Minecraft launcher; this only installs NeoForge into the
/// launcher's data folder, writes the AbyssSMP profile and opens the launcher.
/// </summary>
public static partial class MinecraftIntegration
{
    /// <summary>
    /// The group captures the text between "neoforge-" and "-installer.jar", e.g. "21.1.77" from
    /// "neoforge-21.1.77-installer.jar"; because it is anchored at "^", a path inside a subfolder
    /// never matches.
    /// </summary>
    [GeneratedRegex("^neoforge-(.+)-installer\\.jar$")]
    private static partial Regex InstallerPattern();

    /// <summary>
    /// On Windows this is the roaming AppData folder; on other systems .NET resolves
    /// ApplicationData from XDG_CONFIG_HOME, which the tests rely on.
    /// </summary>
    private static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");

    /// <summary>
    /// folder is the modpack folder: the installer runs there and it becomes the profile's game
    /// directory; heapMiB becomes the -Xmx value.
    /// </summary>
    public static async Task PrepareAndLaunchAsync(Game game, string folder, int heapMiB, CancellationToken token)
    {
        // The first match in catalog order wins; FirstOrDefault yields null when no file matches,
        // which leads to the throw.
        Match installer = game.Files.Select(f => InstallerPattern().Match(f.Path)).FirstOrDefault(m => m.Success)
            ?? throw new IOException("Das Modpack enthält keinen NeoForge-Installer.");
        // E.g. "21.1.77" gives "neoforge-21.1.77", used both as the folder name and as the JSON
        // file name under versions.
        string version = "neoforge-" + installer.Groups[1].Value;
        string versionFile = Path.Combine(DataFolder, "versions", version, version + ".json");
        // An installed version skips the installer entirely, so later launches do not reopen it.
        if (!File.Exists(versionFile))
        {
            // SafePath rejects a link or an escaping path before anything runs; shell execute
            // opens the .jar with its associated program, and cancelling the token ends only the
            // wait, not the installer.
            using (Process setup = Process.Start(new ProcessStartInfo(Safety.SafePath(folder, installer.Value)) { WorkingDirectory = folder, UseShellExecute = true })
                ?? throw new IOException("Der NeoForge-Installer konnte nicht gestartet werden."))
                await setup.WaitForExitAsync(token);
            // The installer can exit without installing the client, so the file is checked again.
            if (!File.Exists(versionFile))
                throw new IOException($"NeoForge ({version}) ist nicht installiert. Bitte im NeoForge-Installer „Install client“ wählen und erneut starten.");
        }

        // Only the AbyssSMP profile is written; every other profile and key stays as it was.
        string profilesPath = Path.Combine(DataFolder, "launcher_profiles.json");
        // A missing file starts from an empty object; because the whole tree is written back,
        // unknown top-level keys survive.
        JsonObject root = File.Exists(profilesPath) ? JsonNode.Parse(File.ReadAllText(profilesPath))!.AsObject() : new JsonObject();
        // A missing or non-object "profiles" value is replaced by an empty object.
        if (root["profiles"] is not JsonObject profiles) root["profiles"] = profiles = new JsonObject();
        // Reusing the key of an existing profile named AbyssSMP means repeated launches update one
        // entry instead of adding more.
        string key = profiles.FirstOrDefault(p => (string?)p.Value?["name"] == "AbyssSMP").Key ?? "abyss-smp";
        if (profiles[key] is not JsonObject profile) profiles[key] = profile = new JsonObject();
        profile["name"] = "AbyssSMP";
        profile["type"] = "custom";
        profile["lastVersionId"] = version;
        profile["gameDir"] = folder;
        profile["javaArgs"] = $"-Xmx{heapMiB}M";
        Directory.CreateDirectory(DataFolder);
        JsonFiles.Write(profilesPath, root);

        // The profile is saved before this search, so it is already written when no launcher is
        // found; Program Files (x86) is tried before Program Files, and empty folder paths are
        // skipped.
        string launcher = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
            .Select(Environment.GetFolderPath).Where(p => p.Length > 0)
            .Select(p => Path.Combine(p, "Minecraft Launcher", "MinecraftLauncher.exe")).FirstOrDefault(File.Exists)
            ?? throw new IOException("Der offizielle Minecraft Launcher wurde nicht gefunden. Bitte installiere ihn von minecraft.net.");
        // The launcher is not waited on; its process handle is released at once.
        Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Minecraft runs in a Java process whose window title starts with "Minecraft".
    /// </summary>
    public static bool IsRunning() => Process.GetProcessesByName("javaw").Concat(Process.GetProcessesByName("java"))
        .Any(p => { using (p) return p.MainWindowTitle.StartsWith("Minecraft", StringComparison.Ordinal); });
}
