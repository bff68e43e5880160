/*
 * Runs the launcher's main window. The constructor checks the bundled catalog against a public key
 * before navigation and rendering start, because both read `snapshot` and `selected`. Once the
 * window has loaded, it looks for a launcher update first and refreshes the online feed
 * afterwards. Rendering flows from `Render` to `RenderPresentation`, then to `RenderServerState`
 * and `SyncAvailability`, and finally to `RefreshCards`, all driven by the shared fields. The
 * busy, refreshing and launcherUpdating flags combine into `InteractionLocked`, which most
 * handlers check before doing anything. Games of kind "ragnarok" or "minecraft" are installed
 * through `GameInstaller`; the other kinds hand off to an external launcher or to a web page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Xml.Linq;
using Abyss.Core;
using Microsoft.Win32;

namespace Abyss.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each non-hytale `ProbeServer` call takes the incremented value as its ticket, and the hytale
    /// path also bumps it. A result is stored only if the counter has not moved since then, so a
    /// newer probe supersedes an older one. Example: probe A takes 5 and probe B takes 6; when A
    /// finishes last, 5 differs from 6 and A's result is dropped.
    /// </summary>
    private long probeSequence;
    /// <summary>
    /// Starts as the bundled catalog rooted at the Assets folder. `RefreshAsync` and `RunInstall`
    /// replace it with the feed result after the bundled connection has been merged back in.
    /// </summary>
    private FeedSnapshot snapshot;
    /// <summary>
    /// Holds "home", "library", "news" or "game". `ShowPage` treats any value other than the first
    /// three as the game page.
    /// </summary>
    private string page = "home";
    private string newsCategory = "all";
    /// <summary>
    /// Loaded once at construction. `FeaturedClicked` reads index 0, and the home list takes the
    /// first three entries.
    /// </summary>
    private readonly List<Announcement> announcements = LauncherContent.Load();
    /// <summary>
    /// Filled by `ProbeServer` and keyed by game id. `RenderServerState` shows a neutral checking
    /// state while a game has no entry.
    /// </summary>
    private readonly Dictionary<string, ServerObservation> serverStates = new();
    private readonly UserSettings settings = UserSettings.Load();
    private readonly FeedClient feed = new();
    private readonly Catalog bundledCatalog;
    /// <summary>
    /// This runs as a field initializer, before the constructor body. The same key checks the
    /// bundled catalog, the feed and launcher releases.
    /// </summary>
    private readonly string publicKey = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "updates-public.pem"));
    /// <summary>
    /// Cancelled in the Closed handler. Probes, the launcher update and the Minecraft preparation
    /// observe it so that work stops when the window goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set to the first catalog game in the constructor. Reselected by id after each feed load.
    /// </summary>
    private Game selected;
    /// <summary>
    /// The game whose install state InstallLabel shows.
    /// </summary>
    private string renderedGame;
    /// <summary>
    /// Exists only while `RunInstall` runs and is null otherwise, so the null-conditional cancels
    /// in `CancelClicked` and `WindowClosing` do nothing when no transfer is active.
    /// </summary>
    private CancellationTokenSource transfer;
    /// <summary>
    /// `closeWhenDone` is set when a close was deferred during an install, and `SetBusy(false)`
    /// then closes the window. `updateHandoff` marks that the update installer was started, so the
    /// update check's finally block skips rendering during shutdown.
    /// </summary>
    private bool busy, refreshing, closeWhenDone, launcherUpdating, updateHandoff;
    /// <summary>
    /// True while an install, a feed refresh or a launcher update is running.
    /// </summary>
    private bool InteractionLocked => busy || refreshing || launcherUpdating;

    /// <summary>
    /// Row model bound to both the home and the library card lists. `CanAct` carries the inverse of
    /// `InteractionLocked` at the moment the cards were built.
    /// </summary>
    private sealed record GameTile(string Id, string Name, string Caption, string Art, string Accent, string Status, string Action, bool CanAct)
    {
        public string DetailsLabel => Name + " · Details öffnen";
    }
    /// <summary>
    /// `Reachable` selects the green or amber colour in `RenderServerState`.
    /// </summary>
    private sealed record ServerObservation(string Title, string Detail, bool Reachable);

    /// <summary>
    /// The id "hytale" overrides the catalog kind for presentation. `Managed`, `BuildNav` labels
    /// and `PlayClicked` still read the raw `Kind`.
    /// </summary>
    private static string DisplayKind(Game game) => game.Id is "hytale" ? "hytale" : game.Kind;

    /// <summary>
    /// Clamps the window to the work area so it fits smaller screens. Then it fills the news views
    /// before the first page is shown.
    /// </summary>
    private void InitializeNavigation()
    {
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        HomeNews.ItemsSource = announcements.Take(3);
        BuildNewsFilters();
        FilterNews();
        ShowPage("home");
    }

    /// <summary>
    /// `force` lets `RunInstall` and the refresh's auto-update switch to the game page even though
    /// they themselves hold the lock.
    /// </summary>
    private void ShowPage(string destination, bool force = false)
    {
        if (InteractionLocked && !force) return;
        page = destination;
        HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        LibraryPage.Visibility = page == "library" ? Visibility.Visible : Visibility.Collapsed;
        GamePage.Visibility = page == "game" ? Visibility.Visible : Visibility.Collapsed;
        NewsPage.Visibility = page == "news" ? Visibility.Visible : Visibility.Collapsed;
        Breadcrumb.Text = "ABYSS NETWORK  /  " + (page switch { "home" => "START", "library" => "BIBLIOTHEK", "news" => "NEWS", _ => "BIBLIOTHEK  /  " + selected.Name.ToUpperInvariant() });
        PageTitle.Text = page switch { "home" => "Willkommen zurück", "library" => "Deine Bibliothek", "news" => "News & Community", _ => "Willkommen im Abyss." };
        PageSubtitle.Text = page switch
        {
            "home" => "Schön, dass du wieder da bist. Bereit für dein nächstes Abenteuer?",
            "library" => "Wähle deine Welt. Wir kümmern uns um den Start.",
            "news" => "Alles aus dem Abyss Network an einem Ort.",
            _ => "Dein Spiel. Deine Community. Dein Abenteuer.",
        };
        // Only the matching top-level button gets the highlight fill and a 2-pixel left border. On
        // the game page none of these three is highlighted, and `BuildNav` marks the game entry
        // instead.
        foreach ((Button button, string target) in new[] { (HomeNav, "home"), (LibraryNav, "library"), (NewsNav, "news") })
        {
            button.Background = Brush(page == target ? "#1A3446" : "#00000000");
            button.Foreground = Brush(page == target ? "#F2F7FF" : "#AAC5E0");
            button.BorderBrush = Brush("#00D6F9");
            button.BorderThickness = new Thickness(page == target ? 2 : 0, 0, 0, 0);
        }
        // Rebuilding the game list and the cards here keeps the active entry and the `CanAct`
        // flags in step with the page just chosen.
        BuildNav();
        RefreshCards();
        PageScroll.ScrollToTop();
    }

    /// <summary>
    /// The id always comes from a card or nav entry built from the current snapshot. `First` would
    /// throw for an id that is not in the catalog.
    /// </summary>
    private void SelectGame(string id)
    {
        if (InteractionLocked) return;
        selected = snapshot.Catalog.Games.First(g => g.Id == id);
        ShowPage("game");
        Render();
        // Started without awaiting, after `Render`, so the page first shows the checking state and
        // fills in the result later.
        _ = ProbeServer();
    }

    private void RefreshCards()
    {
        // One list instance feeds both item controls, so home and library show identical states.
        var tiles = snapshot.Catalog.Games.Select(g =>
        {
            (string status, string action) = StateLabels(g);
            return new GameTile(
                g.Id,
                DisplayKind(g) == "ragnarok" ? "Ragnarok" : g.Name,
                DisplayKind(g) switch
                {
                    "ragnarok" => "MIDGARD · DEIN ABENTEUER",
                    "fivem" => "ROLEPLAY · COMMUNITY",
                    "minecraft" => "SURVIVAL · TECHNIK · GEMEINSAM",
                    _ => "BAUEN · ENTDECKEN · GEMEINSAM",
                },
                LauncherContent.Art(DisplayKind(g)),
                LauncherContent.Accent(DisplayKind(g)),
                status,
                action,
                !InteractionLocked);
        }).ToList();
        HomeGames.ItemsSource = tiles;
        LibraryGames.ItemsSource = tiles;
    }

    /// <summary>
    /// The status and action wording of a game, shared by the cards and the game page.
    /// </summary>
    private (string Status, string Action) StateLabels(Game g)
    {
        // Managed games count as installed through `IsInstalled`. The "fivem" kind counts through
        // a registered URL handler or a found executable, and any other kind only through a found
        // external launcher. Example: hytale with no saved or discovered launcher gives the
        // not-set-up status with the set-up action.
        bool installed = Managed(g) ? IsInstalled(g) : DisplayKind(g) == "fivem" ? HasFiveM() : FindExternal(g.Id) is not null;
        return (installed ? Managed(g) ? "●  Spiel installiert" : "●  Launcher gefunden" : "○  Noch nicht eingerichtet",
                installed ? DisplayKind(g) == "fivem" ? "▶  Verbinden" : "▶  Spielen" : Managed(g) ? "↓  Installieren" : "↗  Einrichten");
    }

    /// <summary>
    /// Fills the game page from the selected game and its state, then its presentation. The install
    /// message is only replaced when another game is shown, so a launch message written just
    /// before stays.
    /// </summary>
    private void Render()
    {
        string folder = settings.Folder(selected.Id);
        (string status, string action) = StateLabels(selected);
        // Install state is read only for an installed managed game. Otherwise it stays null and
        // the meta line shows a dash for the installed version.
        InstallState state = IsInstalled(selected) ? GameInstaller.State(folder) : null;
        GameTitle.Text = DisplayKind(selected) == "ragnarok" ? "Ragnarok" : selected.Name;
        GameBadge.Text = LauncherContent.CategoryLabel(DisplayKind(selected));
        HeroMeta.Text = "Katalog " + selected.Version + (Managed(selected) ? "  ·  Installiert " + (state?.Version ?? "–") + "  ·  " + folder : "");
        // The port is appended only when an address exists, giving text such as "host:port".
        ServerAddress.Text = string.IsNullOrWhiteSpace(selected.ServerAddress) ? "–" : selected.ServerAddress + ":" + selected.ServerPort;
        // While an install runs, the play button keeps its waiting text instead of the action
        // label.
        PlayButton.Content = busy ? "Bitte warten …" : action;
        CopyButton.Content = "Kopieren";
        // Resets the install message only when the shown game changes. Re-renders after a launch
        // or a probe then keep the texts the launch methods wrote.
        if (renderedGame != selected.Id)
        {
            renderedGame = selected.Id;
            InstallLabel.Text = status;
            InstallDetail.Text = "";
        }
        RenderPresentation();
    }

    /// <summary>
    /// Recomputes the enabled state of every control from the lock flags and the selected game. It
    /// is called after each flag change and at the end of each `RenderPresentation`.
    /// </summary>
    private void SyncAvailability()
    {
        bool available = !InteractionLocked, managed = Managed(selected), installed = IsInstalled(selected);
        HomeNav.IsEnabled = LibraryNav.IsEnabled = NewsNav.IsEnabled = available;
        RefreshButton.IsEnabled = PlayButton.IsEnabled = GameNav.IsEnabled = FolderButton.IsEnabled = available;
        RepairButton.IsEnabled = available && managed && installed;
        // Graphics settings open the instance folder for the minecraft presentation kind. For
        // other games they need an OpenSetup.exe inside the install folder.
        GraphicsButton.IsEnabled = available && installed && (DisplayKind(selected) == "minecraft" ||
            File.Exists(Path.Combine(settings.Folder(selected.Id), "OpenSetup.exe")));
        RefreshCards();
    }

    private void RenderPresentation()
    {
        // The art URI comes from `LauncherContent.Art` and must be absolute, since no base is
        // given to the `Uri` constructor.
        GameHeroImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(LauncherContent.Art(DisplayKind(selected))));
        GameHeroImage.VerticalAlignment = DisplayKind(selected) == "fivem" ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        GameTitle.FontFamily = new System.Windows.Media.FontFamily(DisplayKind(selected) == "ragnarok" ? "Georgia" : "Segoe UI");
        GameTitle.Foreground = Brush(DisplayKind(selected) == "ragnarok" ? "#D1F1FF" : "#F5F7FF");
        PlayButton.Background = Brush(DisplayKind(selected) switch { "hytale" => "#27E2AC", "minecraft" => "#45D98B", _ => "#00C9ED" });
        GameTagline.Text = DisplayKind(selected) switch { "ragnarok" => "Dein Abenteuer in Midgard", "fivem" => "Deine Stadt. Deine Geschichte.", "minecraft" => "Überleben. Erbauen. Gemeinsam wachsen.", _ => "Erschaffe deine eigene Geschichte" };
        GameDescription.Text = DisplayKind(selected) switch
        {
            "ragnarok" => "Weite Lande. Starke Gemeinschaft. Entdecke Midgard gemeinsam mit deinen Freunden auf unserem Ragnarok-Server im Abyss Network.",
            "fivem" => "Dein Weg nach Los Santos beginnt hier. Triff die Community und starte dein nächstes Kapitel auf AbyssV.",
            "minecraft" => "Eine gemeinsame Survival-Welt mit Technik, Abenteuern und eigenen Erweiterungen. Der Abyss Launcher installiert und aktualisiert dein Modpack automatisch.",
            _ => "Weite Welten. Grenzenlose Kreativität. Starte Hytale, entdecke neue Abenteuer und finde deine Community im Abyss Network.",
        };
        GameNewsTitle.Text = DisplayKind(selected) switch { "ragnarok" => "Neuigkeiten aus Midgard", "fivem" => "AbyssV · Neuigkeiten", "minecraft" => "AbyssSMP · Neuigkeiten", _ => "Neues für dein Abenteuer" };
        CommunityTitle.Text = (DisplayKind(selected) == "ragnarok" ? "Ragnarok" : selected.Name) + "-Community";
        // Up to two items: entries of the game's own category come first, then network-wide
        // entries fill any remaining slot.
        GameNews.ItemsSource = announcements.Where(a => a.Category == DisplayKind(selected)).Concat(announcements.Where(a => a.Category == "network")).Take(2).ToList();
        ExternalHint.Text = DisplayKind(selected) switch
        {
            "fivem" => "FiveM übernimmt Anmeldung und Spielupdates. GTA V wird benötigt.",
            "hytale" => "Installation und Updates übernimmt der offizielle Hytale Launcher.",
            "minecraft" => "Der Abyss Launcher verwaltet das Modpack. Anmeldung und Minecraft selbst bleiben im offiziellen Minecraft Launcher.",
            _ => "Prüfe deine Spieldateien oder passe Grafik und Ton an.",
        };
        OfficialButton.Visibility = DisplayKind(selected) == "ragnarok" ? Visibility.Collapsed : Visibility.Visible;
        QuickTitle.Text = Managed(selected) ? "Schnellaktionen" : "Dein offizieller Launcher";
        // These two calls finish every `Render`, so the server panel and the button states are
        // refreshed with each page fill.
        RenderServerState();
        SyncAvailability();
    }

    private void RenderServerState()
    {
        // `ProbeServer` returns early for hytale, so this branch shows fixed wording that depends
        // only on whether an address is configured.
        if (DisplayKind(selected) == "hytale")
        {
            ConnectionLabel.Text = "Offizieller Launcher";
            ConnectionLabel.Foreground = Brush("#A4BED6");
            ServerStatusText.Text = string.IsNullOrWhiteSpace(selected.ServerAddress) ? "Adresse folgt" : "Adresse hinterlegt";
            ServerStatusText.Foreground = Brush("#A4BED6");
            ServerStatusDetail.Text = string.IsNullOrWhiteSpace(selected.ServerAddress)
                ? "Für Hytale ist noch kein Netzwerkserver hinterlegt. Den offiziellen Launcher kannst du bereits öffnen."
                : "Die Adresse wird beim Start kopiert. Füge sie anschließend im Spiel ein. Der Serverstatus wird noch nicht abgefragt.";
            return;
        }
        if (serverStates.TryGetValue(selected.Id, out ServerObservation state))
        {
            ConnectionLabel.Text = "●  " + state.Title;
            ConnectionLabel.Foreground = ServerStatusText.Foreground = Brush(state.Reachable ? "#53E5B0" : "#D7B68B");
            ServerStatusText.Text = state.Title;
            ServerStatusDetail.Text = state.Detail;
        }
        else
        {
            ConnectionLabel.Text = "Verbindung wird geprüft …";
            ConnectionLabel.Foreground = Brush("#A4BED6");
            ServerStatusText.Text = "Wird geprüft …";
            ServerStatusText.Foreground = Brush("#A4BED6");
            ServerStatusDetail.Text = "Die Erreichbarkeit wird von deinem PC aus geprüft.";
        }
    }

    /// <summary>
    /// The actual window size drives the side columns on each resize.
    /// </summary>
    private void LayoutChanged(object sender, SizeChangedEventArgs e) => UpdateResponsiveLayout(ActualWidth, ActualHeight);

    private void UpdateResponsiveLayout(double width, double height)
    {
        // Returns while the named elements are not yet assigned, which can happen if the event
        // fires before `InitializeComponent` completes.
        if (HomeAside is null) return;
        // Below 1300 pixels both side panels collapse and their columns shrink to zero. Example: a
        // width of 1280 hides them; 1400 restores the 320 and 300 pixel columns.
        bool compactAside = width < 1300;
        HomeAside.Visibility = NewsAside.Visibility = compactAside ? Visibility.Collapsed : Visibility.Visible;
        HomeAsideColumn.Width = new GridLength(compactAside ? 0 : 320);
        NewsAsideColumn.Width = new GridLength(compactAside ? 0 : 300);
    }

    private void HomeClicked(object sender, RoutedEventArgs e) => ShowPage("home");
    private void LibraryClicked(object sender, RoutedEventArgs e) => ShowPage("library");
    /// <summary>
    /// Resets the filter to all categories but keeps the search text. The filter state changes even
    /// when `ShowPage` refuses because of the lock.
    /// </summary>
    private void NewsClicked(object sender, RoutedEventArgs e) { newsCategory = "all"; BuildNewsFilters(); FilterNews(); ShowPage("news"); }
    /// <summary>
    /// Narrows the news to the selected game's presentation kind and clears the search box.
    /// </summary>
    private void GameNewsClicked(object sender, RoutedEventArgs e) { newsCategory = DisplayKind(selected); NewsSearch.Clear(); BuildNewsFilters(); FilterNews(); ShowPage("news"); }
    private void GameCardDetails(object sender, RoutedEventArgs e) { if (sender is Button b && b.Tag is string id) SelectGame(id); }
    /// <summary>
    /// The lock is checked here as well because `SelectGame` would return silently while
    /// `PlayClicked` still ran for the previously selected game.
    /// </summary>
    private void GameCardPlay(object sender, RoutedEventArgs e) { if (InteractionLocked) return; if (sender is Button b && b.Tag is string id) { SelectGame(id); PlayClicked(sender, e); } }

    /// <summary>
    /// Rebuilds every filter button so that only the one matching `newsCategory` is highlighted.
    /// Each click handler captures its own id.
    /// </summary>
    private void BuildNewsFilters()
    {
        NewsFilters.Children.Clear();
        (string id, string label)[] options = [("all", "Alle"), ("network", "Network"), ("ragnarok", "Ragnarok"), ("minecraft", "AbyssSMP"), ("hytale", "Hytale"), ("fivem", "AbyssV")];
        foreach ((string id, string label) in options)
        {
            var button = new Button
            {
                Content = label,
                Tag = id,
                Padding = new Thickness(12, 8, 12, 8),
                FontSize = 12,
                Margin = new Thickness(0, 0, 7, 5),
                Background = Brush(id == newsCategory ? "#00C9ED" : "#142838"),
                Foreground = Brush(id == newsCategory ? "#041D29" : "#ACCAE2"),
            };
            button.Click += (_, _) => { newsCategory = id; BuildNewsFilters(); FilterNews(); };
            NewsFilters.Children.Add(button);
        }
    }

    private void FilterNews()
    {
        // Returns while the list is not yet assigned, for example when the search box changes
        // during initialization.
        if (NewsList is null) return;
        // `filtered` is used for both its count and as the item source, so the empty hint and the
        // counter always describe the list that is shown.
        var filtered = LauncherContent.Filter(announcements, newsCategory, NewsSearch.Text);
        NewsList.ItemsSource = filtered;
        NoNews.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NewsResultLabel.Text = filtered.Count + " Mitteilungen · Stand deiner Launcher-Version";
    }

    private void NewsSearchChanged(object sender, TextChangedEventArgs e) => FilterNews();

    private void ReadArticle(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is Announcement article) ShowArticle(article);
    }

    /// <summary>
    /// Assumes at least one announcement, since index 0 is read directly.
    /// </summary>
    private void FeaturedClicked(object sender, RoutedEventArgs e) => ShowArticle(announcements[0]);

    /// <summary>
    /// Builds a modal article window in code, owned by the main window and centred on it.
    /// `ShowDialog` blocks until it is closed.
    /// </summary>
    private void ShowArticle(Announcement article)
    {
        var detail = new Window
        {
            Owner = this,
            Title = "Abyss · " + article.Title,
            Width = 700,
            Height = 710,
            MinWidth = 520,
            MinHeight = 450,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0B1925"),
            Foreground = Brush("#EBF5FF"),
            Icon = Icon,
        };
        var panel = new StackPanel { Margin = new Thickness(26) };
        // `article.Art` must be an absolute URI for the `BitmapImage`.
        panel.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(article.Art)), Height = 210, Stretch = System.Windows.Media.Stretch.UniformToFill });
        panel.Children.Add(new TextBlock { Text = article.CategoryLabel + "  /  LAUNCHER-MITTEILUNG", Foreground = Brush(article.Accent), FontSize = 11, Margin = new Thickness(0, 20, 0, 10) });
        panel.Children.Add(new TextBlock { Text = article.Title, FontSize = 26, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = article.Body, FontSize = 14, LineHeight = 23, Foreground = Brush("#B0C9DE"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 20) });
        var close = new Button { Content = "Zurück zum Launcher", HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => detail.Close();
        panel.Children.Add(close);
        detail.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        detail.ShowDialog();
    }

    /// <summary>
    /// With shell execute the URL opens in the user's default handler. Only start failures of these
    /// two types are logged and shown; other exceptions propagate.
    /// </summary>
    private void OpenWeb(string url)
    {
        try { _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log(ex);
            MessageBox.Show(this, "Der Link konnte nicht geöffnet werden: " + url, "Abyss Network");
        }
    }

    private void DiscordClicked(object sender, RoutedEventArgs e) => OpenWeb("https://discord.gg/example-invite");
    private void WebsiteNewsClicked(object sender, RoutedEventArgs e) => OpenWeb("https://community-portal.example/news");
    private void OfficialClicked(object sender, RoutedEventArgs e) => OpenWeb(DisplayKind(selected) switch { "fivem" => "https://fivem.net/", "minecraft" => "https://www.minecraft.net/download", _ => "https://hytale.com/download" });

    /// <summary>
    /// Tests reachability of the selected game's server and stores a title and detail per game id.
    /// For "fivem" it reads player counts; for other kinds it times a TCP connect. Both use a
    /// 4-second limit that is also cancelled when the window closes.
    /// </summary>
    private async Task ProbeServer()
    {
        // The probed game is kept, since the selection may change while the probe runs.
        Game probed = selected;
        // Address and port are copied up front for the same reason as `probed`.
        string address = selected.ServerAddress;
        int port = selected.ServerPort;
        string message;
        bool reachable;

        if (DisplayKind(selected) == "hytale")
        {
            // Wraps the counter to 0 before it would overflow. Only this path checks the limit;
            // the increment below then gives 1.
            if (probeSequence == long.MaxValue) _ = Interlocked.Exchange(ref probeSequence, 0);
            // A hytale selection still moves the counter, so a slower probe of the previously
            // selected game discards its result.
            _ = Interlocked.Increment(ref probeSequence);
            return;
        }
        long current = Interlocked.Increment(ref probeSequence);
        try
        {
            if (DisplayKind(selected) == "fivem")
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                FiveMPlayers players = await FiveMStatus.ReadAsync(selected, timeout.Token);
                message = $"{players.Online} von {players.Maximum} Spielern online";
                reachable = true;
            }
            else
            {
                using var client = new TcpClient();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                var stopwatch = Stopwatch.StartNew();
                // A literal IP skips name resolution. Any other text goes through the host-name
                // overload of `ConnectAsync`.
                if (IPAddress.TryParse(address, out IPAddress literal))
                    await client.ConnectAsync(literal, port, timeout.Token);
                else
                    await client.ConnectAsync(address, port, timeout.Token);
                stopwatch.Stop();
                message = $"Erreichbar · {stopwatch.ElapsedMilliseconds} ms über TCP {port}";
                reachable = true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !lifetime.IsCancellationRequested)
        {
            message = DisplayKind(probed) == "fivem"
                ? "Erlebnis-Status konnte nicht geladen werden · FiveM kann trotzdem Server-Informationen verwenden."
                : $"Adresse gesetzt · TCP {port} konnte von deinem PC nicht bestätigt werden. Der Server ist möglicherweise dennoch online oder blockiert diese Meldung.";
            reachable = false;
        }
        // Drops the result if another probe started meanwhile.
        if (current != Interlocked.Read(ref probeSequence)) return;
        // The title depends on the kind and the outcome: FiveM reachable or unavailable, otherwise
        // reachable or unconfirmed. The detail comes from the message above.
        serverStates[probed.Id] = new(DisplayKind(probed) == "fivem" ? reachable ? "FiveM erreichbar" : "FiveM-Status nicht verfügbar" : reachable ? "Server erreichbar" : "Keine Bestätigung", message, reachable);
        // Re-renders when the probed id is the last key enumerated or the home or game page is
        // visible. `Render` draws the currently selected game, not necessarily `probed`.
        if (probed.Id == serverStates.Keys.LastOrDefault() || page is "home" or "game") Render();
    }

    /// <summary>
    /// The App assembly version. The label shows its first three parts.
    /// </summary>
    private static Version LauncherVersion => typeof(App).Assembly.GetName().Version;

    /// <summary>
    /// Returns true only after the update installer has started and shutdown has been requested.
    /// Both callers then skip the feed refresh. When the lock is already held it returns false at
    /// once, and the caller's `RefreshAsync` checks the lock again.
    /// </summary>
    private async Task<bool> CheckLauncherUpdate(bool automatic)
    {
        if (InteractionLocked) return false;
        // Automatic checks with launcher auto-update turned off only update the status text.
        if (automatic && !settings.AutoUpdateLauncher) { LauncherStatus.Text = "Launcher-Updates: manuell"; return false; }
        launcherUpdating = true; SyncAvailability();
        // Disables these controls again directly after `SyncAvailability`, including repair and
        // graphics, so none stays clickable during the check.
        RefreshButton.IsEnabled = PlayButton.IsEnabled = GameNav.IsEnabled = FolderButton.IsEnabled = RepairButton.IsEnabled = GraphicsButton.IsEnabled = false;
        LauncherStatus.Text = "Launcher-Update wird geprüft …";
        LauncherProgress.Visibility = Visibility.Visible;
        LauncherProgress.IsIndeterminate = true;
        try
        {
            using var updates = new LauncherUpdates(publicKey, null);
            string cache = Path.Combine(UserSettings.DataRoot, "launcher-updates");
            // A null release means no newer version, which ends the check here. The finally block
            // still hides the progress bar and re-renders.
            LauncherRelease release = await updates.CheckAsync(LauncherVersion, cache, lifetime.Token);
            if (release is null) { LauncherStatus.Text = "✓  Launcher ist aktuell"; return false; }
            LauncherProgress.IsIndeterminate = false;
            LauncherStatus.Text = "Version " + release.Version + " wird geladen …";
            var progress = new Progress<long>(bytes =>
            {
                // `Size` is the release size in bytes. Example: 50,000,000 of 200,000,000 bytes
                // gives 25 on the bar and 25% in the text; the text uses integer division, which
                // truncates.
                LauncherProgress.Value = bytes * 100.0 / release.Size;
                LauncherStatus.Text = $"Launcher {release.Version} · {bytes * 100 / release.Size}%\nStartet anschließend neu.";
            });
            string installer = await updates.DownloadAsync(release, cache, progress, lifetime.Token);
            // The downloaded installer is verified before anything starts it. The cancellation
            // check below stops the hand-off if the window closed meanwhile.
            await LauncherUpdates.VerifyInstallerAsync(release, installer, lifetime.Token);
            lifetime.Token.ThrowIfCancellationRequested();
            // The installer file stays open with read-only sharing while the setup process is
            // started. While this handle is open, other openers can read the file but not write to
            // it. A null process from `Process.Start` is turned into an `IOException`.
            using (var verified = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Process.Start(LauncherUpdates.InstallerStartInfo(installer, AppContext.BaseDirectory, Path.Combine(cache, "setup-" + release.Version + ".log")))
                ?? throw new IOException("Das Launcher-Setup konnte nicht gestartet werden."))
            {
            }
            // Set before `Shutdown` so the finally block does not render into a closing window.
            updateHandoff = true;
            Application.Current.Shutdown();
            return true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            Log(ex);
            LauncherStatus.Text = "Launcher-Update nicht möglich.\nErneut über „Updates prüfen“.";
            LauncherStatus.ToolTip = ex.Message;
            return false;
        }
        finally
        {
            // The flag is cleared on every exit path, so a failed check does not leave the window
            // locked.
            launcherUpdating = false;
            LauncherProgress.Visibility = Visibility.Collapsed;
            if (!lifetime.IsCancellationRequested && !updateHandoff) Render();
        }
    }

    public MainWindow() : this(onlineStartup: true) { }
    /// <summary>
    /// With `onlineStartup` false no update check or feed refresh is attached, and the window works
    /// only from the bundled catalog.
    /// </summary>
    internal MainWindow(bool onlineStartup)
    {
        InitializeComponent();
        string root = Path.Combine(AppContext.BaseDirectory, "Assets");
        // The bundled catalog is checked from the raw bytes and their signature file with the
        // public key. The checked result is kept for later merges into feed catalogs.
        bundledCatalog = Safety.VerifyCatalog(File.ReadAllBytes(Path.Combine(root, "catalog.json")), File.ReadAllBytes(Path.Combine(root, "catalog.sig")), publicKey);
        // The trailing separator makes the base URI a folder, so relative URIs resolve inside
        // Assets rather than replacing its last segment.
        snapshot = new FeedSnapshot(bundledCatalog, new Uri(root + Path.DirectorySeparatorChar), true);
        // The bundled catalog needs at least one game, since index 0 is read directly.
        selected = snapshot.Catalog.Games[0];
        InitializeNavigation();
        Render();
        LauncherVersionLabel.Text = "LAUNCHER  /  " + LauncherVersion.ToString(3);
        if (onlineStartup)
        {
            // Runs the update check first. If it handed off to the installer, or the window closed
            // meanwhile, the refresh is skipped.
            Loaded += async (_, _) =>
            {
                if (await CheckLauncherUpdate(true)) return;
                if (!lifetime.IsCancellationRequested) await RefreshAsync(true);
            };
        }
        Closing += WindowClosing;
        // Cancelling `lifetime` stops running probes and update downloads before the feed client
        // is disposed.
        Closed += (_, _) => { lifetime.Cancel(); feed.Dispose(); };
    }

    /// <summary>
    /// Rebuilds the side list of games from the current catalog each time. Icons use the
    /// presentation kind, while the label text uses the raw catalog kind.
    /// </summary>
    private void BuildNav()
    {
        GameNav.Children.Clear();
        GameCount.Text = snapshot.Catalog.Games.Count + " SPIELE";
        foreach (Game game in snapshot.Catalog.Games)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(GameIconFactory.Create(DisplayKind(game)));
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = game.Kind == "ragnarok" ? "Ragnarok" : game.Name, FontSize = 13, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = game.Kind switch { "ragnarok" => "Abyssrok", "fivem" => "FiveM · Direkt verbinden", "minecraft" => "Modpack · Auto-Updates", _ => "Offizieller Launcher" }, Foreground = Brush("#9BB8D0"), FontSize = 10, Margin = new Thickness(0, 4, 0, 0) });
            stack.Children.Add(text);
            // An entry is highlighted only on the game page, and only the selected game's entry.
            bool active = page == "game" && game.Id == selected.Id;
            var button = new Button { Content = stack, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 10, 6, 10), Background = Brush(active ? "#1B3945" : "#00000000"), BorderBrush = Brush("#0DE0F5"), BorderThickness = new Thickness(active ? 2 : 0, 0, 0, 0), Margin = new Thickness(0, 0, 0, 6) };
            AutomationProperties.SetName(button, game.Name);
            button.Click += (_, _) => SelectGame(game.Id);
            GameNav.Children.Add(button);
        }
    }

    /// <summary>
    /// Reloads the catalog from the configured feed, keeps the selection by id, and optionally
    /// updates installed managed games before re-probing the server. With no feed configured, only
    /// the probe runs. Any failure is shown in the feed status and logged.
    /// </summary>
    private async Task RefreshAsync(bool automatic)
    {
        if (InteractionLocked) return;
        // Sets the flag before `SyncAvailability`, then disables these controls again explicitly.
        refreshing = true; SyncAvailability(); GameNav.IsEnabled = FolderButton.IsEnabled = false;
        PlayButton.IsEnabled = RefreshButton.IsEnabled = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(settings.Feed))
            {
                string current = selected.Id;
                // This load passes `CancellationToken.None`, so closing the window does not cancel
                // it.
                snapshot = await feed.LoadAsync(settings.Feed, publicKey, Path.Combine(UserSettings.DataRoot, "catalog-cache"),
                    true, CancellationToken.None);
                // Merges the bundled connection data into the feed catalog through
                // `FiveMConnection.IncludeBundledConnection`.
                snapshot = snapshot with { Catalog = FiveMConnection.IncludeBundledConnection(snapshot.Catalog, bundledCatalog) };
                // Falls back to the first game when the selected id is no longer in the catalog.
                selected = snapshot.Catalog.Games.FirstOrDefault(g => g.Id == current) ?? snapshot.Catalog.Games[0];
                BuildNav(); Render();
                // Auto-updates run only on automatic refreshes, with the setting on and a freshly
                // loaded (not cached) catalog. They cover ragnarok or minecraft kinds that are
                // already installed, out of date and not running. Example: installed 1.2 against
                // catalog 1.3 is updated; a game with no install state is skipped.
                if (automatic && settings.AutoUpdate && !snapshot.Cached)
                    foreach (Game candidate in snapshot.Catalog.Games.Where(g => g.Kind is "ragnarok" or "minecraft"))
                    {
                        InstallState state = GameInstaller.State(settings.Folder(candidate.Id));
                        if (state is null || state.Version == candidate.Version || GameRunning(candidate)) continue;
                        selected = candidate;
                        ShowPage("game", true);
                        Render();
                        // `duringRefresh` lets `RunInstall` pass its guard while `refreshing` is
                        // still set. Each game is installed in turn, one after another.
                        await RunInstall(launch: false, duringRefresh: true);
                    }
            }
            // Runs even without a feed, so the server panel is refreshed on every refresh.
            await ProbeServer();
        }
        catch (Exception ex) { FeedStatus.Text = "Update-Prüfung: " + ex.Message; Log(ex); }
        finally { refreshing = false; SyncAvailability(); }
    }

    private static bool Managed(Game game) => game.Kind is "ragnarok" or "minecraft";
    /// <summary>
    /// Counts an install only when the recorded game id matches this game. For non-minecraft kinds
    /// the configured executable must also exist in the folder. I/O or JSON errors while reading
    /// the state are logged and count as not installed.
    /// </summary>
    private bool IsInstalled(Game game)
    {
        if (!Managed(game)) return false;
        try
        {
            InstallState state = GameInstaller.State(settings.Folder(game.Id));
            return state?.GameId == game.Id &&
                   (game.Kind == "minecraft" || File.Exists(Path.Combine(settings.Folder(game.Id), game.Executable)));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Log(ex);
            return false;
        }
    }
    /// <summary>
    /// For ragnarok, any process named after the executable file without its extension counts as
    /// running. Non-managed kinds are never reported as running.
    /// </summary>
    private static bool GameRunning(Game game) => game.Kind switch
    {
        "ragnarok" => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game.Executable)).Length > 0,
        "minecraft" => MinecraftIntegration.IsRunning(),
        _ => false,
    };

    /// <summary>
    /// Shows or hides the progress panel and locks or unlocks input. When cleared, it re-renders,
    /// starts a new probe and performs a close that was deferred during the transfer.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        // This assignment is immediately recomputed by `SyncAvailability`, which applies the full
        // lock rules.
        PlayButton.IsEnabled = FolderButton.IsEnabled = RefreshButton.IsEnabled = GameNav.IsEnabled = !value && !refreshing;
        SyncAvailability();
        ProgressPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (value) { DownloadProgress.Value = 0; PlayButton.Content = "Bitte warten …"; }
        else { Render(); _ = ProbeServer(); if (closeWhenDone) Close(); }
    }

    /// <summary>
    /// Installs or repairs the selected managed game and optionally launches it. Cancellation and
    /// failures are reported, and `SetBusy(false)` always runs at the end.
    /// </summary>
    private async Task RunInstall(bool launch, bool duringRefresh = false)
    {
        // A refresh blocks installs unless the install was started from that refresh.
        if (busy || launcherUpdating || refreshing && !duringRefresh) return;
        if (GameRunning(selected)) { MessageBox.Show(this, "Bitte " + selected.Name + " schließen, bevor Dateien geprüft oder aktualisiert werden.", "Spiel läuft"); return; }
        // Without a feed, a game that is not installed cannot be fetched, so the settings dialog
        // opens instead. It goes through the same handler as the settings button.
        if (string.IsNullOrWhiteSpace(settings.Feed) && !IsInstalled(selected)) { OpenSettings(this, new RoutedEventArgs()); return; }
        ShowPage("game", true);
        // Created before `SetBusy(true)` so the cancel button and window closing can reach it as
        // soon as the panel appears.
        transfer = new CancellationTokenSource();
        SetBusy(true);
        // Captured before the awaits so the install keeps targeting this game even if `selected`
        // changes later.
        Game game = selected;
        try
        {
            if (!string.IsNullOrWhiteSpace(settings.Feed))
            {
                // This load uses the transfer token, so the cancel button also stops the catalog
                // fetch.
                snapshot = await feed.LoadAsync(settings.Feed, publicKey, Path.Combine(UserSettings.DataRoot, "catalog-cache"), true, transfer.Token);
                snapshot = snapshot with { Catalog = FiveMConnection.IncludeBundledConnection(snapshot.Catalog, bundledCatalog) };
                // `Single` throws if the id is missing from the new catalog or appears twice. That
                // exception lands in the general catch below.
                game = snapshot.Catalog.Games.Single(g => g.Id == game.Id);
                selected = game;
            }
            InstallLabel.Text = launch ? "Wir machen dein Spiel startklar." : "Deine Spieldateien werden geprüft.";
            var progress = new Progress<TransferProgress>(p =>
            {
                // A total of zero shows a full bar. Example: 314,572,800 of 1,258,291,200 bytes
                // gives 25 and "300 / 1200 MB", using 1,048,576 bytes per MB.
                DownloadProgress.Value = p.Total > 0 ? Math.Clamp(p.Completed * 100.0 / p.Total, 0, 100) : 100;
                ProgressLabel.Text = p.Phase + (p.Total > 0 ? $"  ·  {p.Completed / 1048576.0:F0} / {p.Total / 1048576.0:F0} MB" : "");
                ProgressLabel.ToolTip = p.File;
                // Cancelling is disabled while the phase is "Installieren".
                CancelButton.IsEnabled = p.Phase != "Installieren";
            });
            // The installer runs on a thread-pool thread. The `Progress` object was created on the
            // UI thread, so its callbacks update the controls there.
            await Task.Run(() => new GameInstaller(feed).InstallAsync(game, snapshot.BaseUri, settings.Folder(game.Id), progress, transfer.Token));
            // The launch is skipped when a close was requested during the transfer.
            if (launch && !closeWhenDone)
            {
                if (game.Kind == "minecraft") await LaunchMinecraft(game);
                else await LaunchRagnarok(game);
            }
        }
        catch (OperationCanceledException) { FeedStatus.Text = "Download angehalten. Beim nächsten Versuch geht es weiter."; }
        catch (Exception ex)
        {
            Log(ex);
            MessageBox.Show(this, ex.Message, "Abyss · Spiel vorbereiten", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { transfer.Dispose(); transfer = null; SetBusy(false); }
    }

    /// <summary>
    /// Writes the connection settings for the ragnarok client and starts its executable. A host
    /// with no IPv4 address throws an `IOException`, which `RunInstall` reports.
    /// </summary>
    private async Task LaunchRagnarok(Game game)
    {
        string folder = settings.Folder(game.Id);
        string address = (await Dns.GetHostAddressesAsync(game.ServerAddress)).FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString()
            ?? throw new IOException("Für den Spielserver wurde keine IPv4-Adresse gefunden.");
        // One document is saved twice below, so both client info files always carry the same
        // address and port.
        var document = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("clientinfo", new XElement("servicetype", "korea"), new XElement("servertype", "sakray"),
                new XElement("connection", new XElement("display", "Abyssrok"), new XElement("desc", "Abyss Network"),
                    new XElement("address", address), new XElement("port", game.ServerPort), new XElement("version", 55),
                    new XElement("langtype", 1), new XElement("registrationweb", string.Empty))));
        foreach (string relative in new[] { "clientinfo.xml", "sclientinfo.xml" })
        {
            // `Safety.SafePath` builds each path under the install folder.
            string path = Safety.SafePath(folder, "data/" + relative);
            _ = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            document.Save(path);
        }
        // Creates the client's working folders before start. `CreateDirectory` does nothing for
        // folders that already exist.
        foreach (string directory in new[] { "memo", "Replay", "ScreenShot", "savedata" })
            _ = Directory.CreateDirectory(Safety.SafePath(folder, directory));
        _ = Process.Start(new ProcessStartInfo(Path.Combine(folder, game.Executable)) { WorkingDirectory = folder, UseShellExecute = true });
    }

    /// <summary>
    /// Sets the status before and after the integration call. If the call throws, the caller's
    /// catch reports it and the first message stays.
    /// </summary>
    private async Task LaunchMinecraft(Game game)
    {
        InstallLabel.Text = "Minecraft wird vorbereitet";
        InstallDetail.Text = "NeoForge und das AbyssSMP-Profil werden geprüft.";
        await MinecraftIntegration.PrepareAndLaunchAsync(game, settings.Folder(game.Id), settings.MinecraftHeapMiB, lifetime.Token);
        InstallLabel.Text = "AbyssSMP ist startklar";
        InstallDetail.Text = "Im offiziellen Minecraft Launcher das Profil „AbyssSMP“ starten.";
    }

    /// <summary>
    /// A saved path wins when its file still exists. Otherwise hytale and fivem are looked up in
    /// two fixed install locations each, and the first existing file is returned. Any other id, or
    /// nothing found, gives null.
    /// </summary>
    private string FindExternal(string id)
    {
        if (settings.ExternalLaunchers.TryGetValue(id, out string saved) && File.Exists(saved)) return saved;
        if (id == "hytale")
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new[] { Path.Combine(appData, "Programs", "Hypixel Studios", "Hytale Launcher", "hytale-launcher.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Hypixel Studios", "Hytale Launcher", "hytale-launcher.exe") }.FirstOrDefault(File.Exists);
        }
        if (id == "fivem")
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new[] { Path.Combine(appData, "FiveM", "FiveM.exe"), Path.Combine(appData, "FiveM for GTAV Enhanced", "FiveM.exe") }.FirstOrDefault(File.Exists);
        }
        return null;
    }

    /// <summary>
    /// Reports whether a shell open command is registered for the fivem URL scheme and is
    /// non-empty. Access or I/O errors count as not registered.
    /// </summary>
    private static bool FiveMProtocolRegistered()
    {
        try
        {
            using RegistryKey key = Registry.ClassesRoot.OpenSubKey("fivem\\shell\\open\\command");
            return key?.GetValue("") is string command && !string.IsNullOrWhiteSpace(command);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private bool HasFiveM() => FiveMProtocolRegistered() || FindExternal("fivem") is not null;

    /// <summary>
    /// Tries three routes in order. A registered URL handler gets a direct connect. A found
    /// executable is opened with the address copied for manual connection. Failing both, the
    /// download site opens.
    /// </summary>
    private void LaunchFiveM()
    {
        try
        {
            if (FiveMProtocolRegistered())
            {
                _ = Process.Start(FiveMConnection.ConnectStartInfo(selected));
                InstallLabel.Text = "Verbindung an FiveM übergeben";
                InstallDetail.Text = "FiveM übernimmt Anmeldung, Spielupdates und den Beitritt zu AbyssV.";
            }
            else if (FindExternal(selected.Id) is string executable)
            {
                _ = Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = true });
                string connect = selected.ServerAddress + ":" + selected.ServerPort;
                Clipboard.SetText(connect);
                InstallLabel.Text = "FiveM geöffnet";
                InstallDetail.Text = "Serveradresse kopiert · in FiveM mit F8 und „connect " + connect + "“ verbinden.";
                MessageBox.Show(this, "Die Windows-Verknüpfung für FiveM-Links fehlt. FiveM wurde normal geöffnet und die Serveradresse wurde kopiert.\n\nDrücke in FiveM F8 und gib ein:\nconnect " + connect, "AbyssV beitreten");
            }
            else Process.Start(new ProcessStartInfo("https://fivem.net/") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log(ex);
            MessageBox.Show(this, "FiveM konnte nicht geöffnet werden. Starte FiveM einmal direkt oder installiere es über fivem.net neu, damit die Windows-Verknüpfung eingerichtet wird.", "AbyssV starten");
        }
    }

    /// <summary>
    /// Managed games go through install-then-launch. The raw "fivem" kind connects through FiveM.
    /// Other games open their external launcher with the address copied, or the download page when
    /// none is found.
    /// </summary>
    private async void PlayClicked(object sender, RoutedEventArgs e)
    {
        if (InteractionLocked) return;
        if (Managed(selected)) { await RunInstall(launch: true); return; }
        if (selected.Kind == "fivem") { LaunchFiveM(); return; }
        if (FindExternal(selected.Id) is string executable)
        {
            if (!string.IsNullOrWhiteSpace(selected.ServerAddress)) Clipboard.SetText(selected.ServerAddress + ":" + selected.ServerPort);
            _ = Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = true });
            InstallLabel.Text = "Offizieller Launcher geöffnet";
            InstallDetail.Text = string.IsNullOrWhiteSpace(selected.ServerAddress) ? "Die Netzwerk-Serveradresse ist noch nicht hinterlegt." : "Serveradresse kopiert · im Spiel unter Direct Connect einfügen.";
        }
        else Process.Start(new ProcessStartInfo("https://hytale.com/download") { UseShellExecute = true });
    }

    /// <summary>
    /// For non-managed games it stores the chosen launcher executable. For managed games it stores
    /// an install folder after checking it.
    /// </summary>
    private void ChooseFolder(object sender, RoutedEventArgs e)
    {
        if (InteractionLocked) return;
        if (!Managed(selected))
        {
            bool fivem = selected.Kind == "fivem";
            var external = new OpenFileDialog
            {
                Title = fivem ? "FiveM.exe auswählen" : "Offiziellen Hytale Launcher auswählen",
                Filter = fivem ? "FiveM|FiveM.exe" : "Hytale Launcher|hytale-launcher.exe",
            };
            if (external.ShowDialog(this) == true)
            {
                settings.ExternalLaunchers[selected.Id] = external.FileName; settings.Save(); Render();
            }
            return;
        }
        var dialog = new OpenFolderDialog { Title = selected.Kind == "minecraft" ? "Leeren Ordner oder vorhandene AbyssSMP-Instanz wählen" : "Leeren Installationsordner oder vorhandenen Abyssrok-Client wählen", InitialDirectory = Directory.Exists(settings.Folder(selected.Id)) ? settings.Folder(selected.Id) : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
        // The try block is the body of this if, so it runs only when a folder was confirmed.
        if (dialog.ShowDialog(this) == true)
        try
        {
            // `Safety.RejectLinks` checks the chosen folder before anything is read from it or
            // stored.
            Safety.RejectLinks(dialog.FolderName);
            bool empty = !Directory.EnumerateFileSystemEntries(dialog.FolderName).Any();
            // An existing folder is accepted when its install state names this game, or, for
            // ragnarok, when the client executable is present. Example: a folder with unrelated
            // files and no state is refused.
            bool sameInstall = GameInstaller.State(dialog.FolderName)?.GameId == selected.Id ||
                               (selected.Kind == "ragnarok" && File.Exists(Path.Combine(dialog.FolderName, "Abyssrok.exe")));
            if (!empty && !sameInstall)
            {
                MessageBox.Show(this, "Bitte einen leeren Ordner oder eine vorhandene " + selected.Name + "-Installation wählen.", "Installationsordner");
                return;
            }
            // The new folder is saved, the page re-renders for it, and the server is probed again.
            settings.GameFolders[selected.Id] = dialog.FolderName; settings.Save(); Render(); _ = ProbeServer();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log(ex);
            MessageBox.Show(this, ex.Message, "Installationsordner");
        }
    }
    private async void OpenSettings(object sender, RoutedEventArgs e)
    {
        if (InteractionLocked) return;
        // Refreshes as a manual refresh after the dialog closes with a true result, so
        // auto-updates do not run.
        if (new SettingsWindow(settings) { Owner = this }.ShowDialog() == true) await RefreshAsync(false);
    }
    private async void RefreshClicked(object sender, RoutedEventArgs e)
    {
        // A manual check ignores the launcher auto-update setting. The feed refresh follows unless
        // the installer took over or the window closed.
        if (await CheckLauncherUpdate(false)) return;
        if (!lifetime.IsCancellationRequested) await RefreshAsync(false);
    }
    /// <summary>
    /// `RunInstall` applies its own guards, so no lock check is needed here.
    /// </summary>
    private async void RepairClicked(object sender, RoutedEventArgs e) => await RunInstall(launch: false);
    private void GraphicsClicked(object sender, RoutedEventArgs e)
    {
        if (InteractionLocked) return;
        string folder = settings.Folder(selected.Id);
        // For minecraft this creates the instance folder if needed and opens it in Explorer. Other
        // games start OpenSetup.exe only if it exists.
        if (selected.Kind == "minecraft")
        {
            _ = Directory.CreateDirectory(folder);
            _ = Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
            return;
        }
        string local = Safety.SafePath(folder, "OpenSetup.exe");
        if (File.Exists(local)) _ = Process.Start(new ProcessStartInfo(local) { WorkingDirectory = folder, UseShellExecute = true });
    }
    private void CopyAddressClicked(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(selected.ServerAddress))
        {
            // Copies the displayed "address:port" text rather than the raw address.
            Clipboard.SetText(ServerAddress.Text);
            CopyButton.Content = "Kopiert ✓";
        }
    }
    private void CancelClicked(object sender, RoutedEventArgs e) => transfer?.Cancel();
    /// <summary>
    /// Starts a window drag only for the left button on a non-button element. `DragMove` throws
    /// `InvalidOperationException` when the button is no longer pressed, so that case is ignored.
    /// </summary>
    private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.OriginalSource is not Button) try { DragMove(); } catch (InvalidOperationException) { } }
    private void MinimizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Closing during an install is deferred. The transfer is cancelled and `SetBusy(false)` closes
    /// the window once `RunInstall` has finished.
    /// </summary>
    private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (busy)
        {
            e.Cancel = true;
            closeWhenDone = true;
            transfer?.Cancel();
            InstallLabel.Text = "Vorgang wird sicher beendet …";
        }
    }

    /// <summary>
    /// Parses a hex colour string into a new brush. Eight-digit values carry alpha first, so
    /// "#00000000" is fully transparent.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    private static void Log(Exception ex)
    {
        // Creates the data folder if needed, then appends one line with the local timestamp and
        // the full exception text.
        _ = Directory.CreateDirectory(UserSettings.DataRoot);
        File.AppendAllText(Path.Combine(UserSettings.DataRoot, "launcher.log"), DateTimeOffset.Now + " " + ex + Environment.NewLine);
    }
}
