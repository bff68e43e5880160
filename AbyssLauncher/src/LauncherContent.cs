/*
 * Supplies launcher content: asset paths beside the executable, per-category labels, accents and
 * artwork, announcements read from a bundled JSON file, and filtering of those announcements.
 * Announcement exposes the category lookups as computed properties for binding.
 */
using System.IO;
using Abyss.Core;

namespace Abyss.Launcher;

public sealed record Announcement(string Id, string Category, string Title, string Summary, string Body)
{
    public string CategoryLabel => LauncherContent.CategoryLabel(Category);
    public string Art => LauncherContent.Art(Category);
    public string Accent => LauncherContent.Accent(Category);
}
public static class LauncherContent
{
    public const string DiscordUrl = "https://discord.gg/INVITE_CODE";
    public const string WebsiteUrl = "https://www.gamehub.example/";
    public static string IconPath => Path.Combine(AppContext.BaseDirectory, "Assets/Branding/abyss-icon-concept.png");
    public static string LogoPath => Path.Combine(AppContext.BaseDirectory, "Assets/Branding/abyss-network-games-logo.png");
    public static string BannerPath => Art("network");
    public static string WideBannerPath => Path.Combine(AppContext.BaseDirectory, "Assets/Branding/abyss-network-discord-banner.png");
    public static string CategoryLabel(string category) => category switch { "ragnarok" => "RAGNAROK", "minecraft" => "ABYSSSMP", "hytale" => "HYTALE", "fivem" => "ABYSSV", _ => "NETWORK" };
    public static string Accent(string kind) => kind switch { "hytale" => "#27E2AC", "minecraft" => "#45D98B", "fivem" => "#AE94FF", _ => "#19D3F3" };
    /// <summary>
    /// Only the four game kinds map to versioned artwork. Any other value, such as the network
    /// value that BannerPath passes, gets the 16x9 banner.
    /// </summary>
    public static string Art(string kind) => Path.Combine(AppContext.BaseDirectory, "Assets",
        kind is "ragnarok" or "minecraft" or "hytale" or "fivem" ? $"Artwork/{kind}-v1.png" : "Branding/abyss-network-discord-banner-16x9.png");
    public static List<Announcement> Load() => JsonFiles.Read<List<Announcement>>(Path.Combine(AppContext.BaseDirectory, "Assets", "announcements.json"));
    /// <summary>
    /// The category all, or a whitespace-only query, disables that test. Otherwise the trimmed
    /// query must appear, ignoring case, in the title, summary and body joined by spaces. For
    /// example, " raid " matches a body containing "Raid".
    /// </summary>
    public static List<Announcement> Filter(IEnumerable<Announcement> items, string category, string query)
    {
        var search = query.Trim();
        return items.Where(a => (category == "all" || a.Category == category) &&
            (search.Length == 0 || (a.Title + " " + a.Summary + " " + a.Body).Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
    }
}
