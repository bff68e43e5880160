namespace Abyss.Core;

/// <summary>
/// The launcher's own choices, kept in settings.json under DataRoot.
/// </summary>
public sealed class UserSettings
{
    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AbyssNetwork");
    private static string FilePath => Path.Combine(DataRoot, "settings.json");

    /// <summary>
    /// Empty until the player enters one; the window then asks for it before an install.
    /// </summary>
    public string Feed { get; set; } = "";
    public bool AutoUpdate { get; set; } = true;
    public bool AutoUpdateLauncher { get; set; } = true;
    public int MinecraftHeapMiB { get; set; } = 4096;
    public Dictionary<string, string> GameFolders { get; set; } = new();
    public Dictionary<string, string> ExternalLaunchers { get; set; } = new();

    public static UserSettings Load() => File.Exists(FilePath) ? JsonFiles.Read<UserSettings>(FilePath) : new UserSettings();

    public void Save()
    {
        Directory.CreateDirectory(DataRoot);
        JsonFiles.Write(FilePath, this);
    }

    public string Folder(string id) =>
        GameFolders.TryGetValue(id, out string? folder) && !string.IsNullOrWhiteSpace(folder) ? folder : Path.Combine(DataRoot, "Games", id);
}
