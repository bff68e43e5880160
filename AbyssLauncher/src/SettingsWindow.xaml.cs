/*
 * Copies the current settings into the controls when the window is built. SaveClicked checks the
 * feed and the heap size before touching the settings object, so a rejected entry changes nothing.
 * Only after both checks pass are all four values written and saved at once.
 */
using System.Windows;
using Abyss.Core;

namespace Abyss.Launcher;

/// <summary>
/// Edits the feed, the automatic updates and the Minecraft memory. Only a valid entry is written
/// into the settings and saved; Cancel leaves them untouched.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's own instance, so saved values are visible to the caller without reloading.
    /// </summary>
    private readonly UserSettings settings;

    public SettingsWindow(UserSettings settings)
    {
        InitializeComponent();
        this.settings = settings;
        FeedBox.Text = settings.Feed;
        AutoUpdateBox.IsChecked = settings.AutoUpdate;
        AutoUpdateLauncherBox.IsChecked = settings.AutoUpdateLauncher;
        HeapBox.Text = settings.MinecraftHeapMiB.ToString();
    }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        string feed = FeedBox.Text.Trim();
        if (feed.Length > 0 && !(Uri.TryCreate(feed, UriKind.Absolute, out Uri uri) && uri.Scheme is "http" or "https"))
        {
            ShowError("Der Update-Feed muss leer sein oder mit http:// oder https:// beginnen.");
            return;
        }
        // Bounds are inclusive: "1024" and "65536" pass, "512" or "4 GB" fail.
        if (!int.TryParse(HeapBox.Text.Trim(), out int heap) || heap < 1024 || heap > 65536)
        {
            ShowError("Der Arbeitsspeicher muss eine ganze Zahl zwischen 1024 und 65536 MiB sein.");
            return;
        }
        settings.Feed = feed;
        settings.AutoUpdate = AutoUpdateBox.IsChecked == true;
        settings.AutoUpdateLauncher = AutoUpdateLauncherBox.IsChecked == true;
        settings.MinecraftHeapMiB = heap;
        settings.Save();
        // Setting DialogResult closes a window shown with ShowDialog and reports success.
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
