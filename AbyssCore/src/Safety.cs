using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Abyss.Core;

public static partial class Safety
{
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")]
    private static partial Regex IdPattern();
    [GeneratedRegex("^[a-f0-9]{64}$")]
    private static partial Regex HashPattern();

    public static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>
    /// A symbolic link or junction could point an install or cleanup outside the chosen folder; a
    /// missing path passes.
    /// </summary>
    public static void RejectLinks(string path)
    {
        if (new FileInfo(path).LinkTarget is not null)
            throw new IOException($"Verknüpfungen werden aus Sicherheitsgründen nicht verwendet: {path}");
    }

    /// <summary>
    /// Resolves relative inside root and refuses empty, rooted or escaping paths as well as links on
    /// every part below root, the result included.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        string baseFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new IOException($"Ungültiger Pfad: {relative}");
        string full = Path.GetFullPath(Path.Combine(baseFolder, relative));
        if (!full.StartsWith(baseFolder + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new IOException($"Der Pfad verlässt den Ordner: {relative}");
        string current = baseFolder;
        foreach (string part in full[(baseFolder.Length + 1)..].Split(Path.DirectorySeparatorChar))
            RejectLinks(current = Path.Combine(current, part));
        return full;
    }

    /// <summary>
    /// Accepts schema 1 only, with games that name a folder-safe id, a kind, a name, a version, a
    /// port and files that stay inside the game folder and outside the installer's .abyss folder.
    /// </summary>
    public static void Validate(Catalog catalog)
    {
        if (catalog.Schema != 1 || catalog.Games is null)
            throw new InvalidDataException("Unbekanntes Katalogformat.");
        foreach (Game game in catalog.Games)
        {
            if (game is null || game.Id is null || !IdPattern().IsMatch(game.Id) || string.IsNullOrWhiteSpace(game.Kind) ||
                string.IsNullOrWhiteSpace(game.Name) || string.IsNullOrWhiteSpace(game.Version) ||
                game.ServerPort is < 0 or > 65535 || game.Files is null)
                throw new InvalidDataException("Der Katalog enthält ein ungültiges Spiel.");
            HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
            foreach (GameFile file in game.Files)
            {
                string[] parts = file?.Path?.Split('/', '\\') ?? [];
                if (file is null || string.IsNullOrWhiteSpace(file.Path) || Path.IsPathRooted(file.Path) || file.Path.Contains(':') ||
                    parts.Contains("..") || parts[0].Equals(".abyss", StringComparison.OrdinalIgnoreCase) || !paths.Add(file.Path) ||
                    file.Size < 0 || file.Sha256 is null || !HashPattern().IsMatch(file.Sha256))
                    throw new InvalidDataException($"Der Katalog enthält eine ungültige Datei für {game.Name}.");
            }
        }
    }

    /// <summary>
    /// Checks the raw RSA-PSS/SHA-256 signature of the exact catalog bytes before anything in them is
    /// read.
    /// </summary>
    public static Catalog VerifyCatalog(byte[] catalog, byte[] signature, string publicKeyPem)
    {
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            if (!rsa.VerifyData(catalog, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new InvalidDataException("Der Spielekatalog hat keine gültige Abyss-Signatur.");
            Catalog result = JsonSerializer.Deserialize<Catalog>(catalog, JsonFiles.Options)
                ?? throw new InvalidDataException("Der Spielekatalog ist leer.");
            Validate(result);
            return result;
        }
        catch (Exception error) when (error is JsonException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("Der Spielekatalog konnte nicht verifiziert werden.", error);
        }
    }
}
