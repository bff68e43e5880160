/*
 * Keeps one launcher per Windows user and turns unhandled UI-thread exceptions into a log line and
 * a warning box instead of a crash.
 */
using System.IO;
using System.Windows;
using Abyss.Core;

namespace Abyss.Launcher;

public partial class App : Application
{
    private Mutex? instance;
    protected override void OnStartup(StartupEventArgs e)
    {
        // The Local\ prefix plus the user name scopes the mutex to this session and user, and
        // holding it until OnExit makes a second start shut down.
        instance = new Mutex(true, @"Local\AbyssNetworkLauncher-" + Environment.UserName, out var created);
        if (!created) { MessageBox.Show("Der Abyss Launcher ist bereits geöffnet.", "Abyss Network"); Shutdown(); return; }
        DispatcherUnhandledException += (_, args) => { Directory.CreateDirectory(UserSettings.DataRoot); File.AppendAllText(Path.Combine(UserSettings.DataRoot, "launcher.log"), $"{DateTimeOffset.Now} {args.Exception}{Environment.NewLine}"); MessageBox.Show(args.Exception.Message, "Abyss Network", MessageBoxButton.OK, MessageBoxImage.Warning); args.Handled = true; };
        base.OnStartup(e);
    }
    protected override void OnExit(ExitEventArgs e) { instance?.Dispose(); base.OnExit(e); }
}
