using System.Text.Json.Serialization;

namespace Abyss.Core;
/// <summary>
/// Revision and PublishedAt are kept as delivered without further parsing here.
/// </summary>
public sealed record Catalog(int Schema, long Revision, string PublishedAt, List<Game> Games);
public sealed record Game(string Id, string Kind, string Name, string Version, List<GameFile> Files, string? ServerAddress, int ServerPort, string Executable);
/// <summary>
/// Preserve marks a file that the player may change, such as settings: once it exists it is left
/// alone.
/// </summary>
public sealed record GameFile(string Path, long Size, string Sha256, bool Preserve);
public sealed record InstallState(string GameId, string Version, List<GameFile> Files);
public sealed record TransferProgress(string Phase, string File, long Completed, long Total);
/// <summary>
/// BaseUri is the feed folder the game files are resolved against; Cached marks a catalog taken
/// from the local copy because the feed could not be read.
/// </summary>
public sealed record FeedSnapshot(Catalog Catalog, Uri BaseUri, bool Cached);
