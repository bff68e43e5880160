using System.Text.Json;

namespace Abyss.Core;

public static class JsonFiles
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options) ?? throw new JsonException($"{path} enthält keine Daten.");

    /// <summary>
    /// Writes to a temporary file, flushes it to disk and then moves it over the target, so the
    /// target is never left half written.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        string temp = path + ".tmp";
        using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, Options);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
