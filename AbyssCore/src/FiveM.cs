using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Abyss.Core;

public sealed record FiveMPlayers(int Online, int Maximum);

public static class FiveMStatus
{
    private static readonly HttpClient http = new();

    /// <summary>
    /// Reads the player counts from the server's dynamic.json; servers send the numbers either as
    /// numbers or as strings.
    /// </summary>
    public static async Task<FiveMPlayers> ReadAsync(Game game, CancellationToken token)
    {
        Uri status = new UriBuilder(Uri.UriSchemeHttp, game.ServerAddress, game.ServerPort, "dynamic.json").Uri;
        using JsonDocument document = JsonDocument.Parse(await http.GetByteArrayAsync(status, token));
        return new FiveMPlayers(Number(document.RootElement.GetProperty("clients")), Number(document.RootElement.GetProperty("sv_maxclients")));
    }

    private static int Number(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? int.Parse(value.GetString()!, NumberStyles.None, CultureInfo.InvariantCulture) : value.GetInt32();
}

public static class FiveMConnection
{
    public static ProcessStartInfo ConnectStartInfo(Game game) => string.IsNullOrWhiteSpace(game.ServerAddress)
        ? throw new InvalidOperationException("Für AbyssV ist noch keine Serveradresse hinterlegt.")
        : new ProcessStartInfo($"fivem://connect/{game.ServerAddress}:{game.ServerPort}") { UseShellExecute = true };

    /// <summary>
    /// The FiveM connection comes from the bundled catalog: each bundled fivem game lends its address
    /// and port to the downloaded game of the same id, or is added when the download lacks it.
    /// </summary>
    public static Catalog IncludeBundledConnection(Catalog downloaded, Catalog bundled)
    {
        List<Game> games = downloaded.Games.ToList();
        foreach (Game connection in bundled.Games.Where(g => g.Kind == "fivem"))
        {
            int index = games.FindIndex(g => g.Id == connection.Id);
            if (index < 0) games.Add(connection);
            else games[index] = games[index] with { ServerAddress = connection.ServerAddress, ServerPort = connection.ServerPort };
        }
        return downloaded with { Games = games };
    }
}
