using System.Text.Json.Serialization;

namespace Abyss.Core;
/// <summary>
/// Revision and PublishedAt are kept as delivered without further parsing here.
/// </summary>
public sealed record Catalog(int Schema, long Revision, string PublishedAt, List<Game> Games);
