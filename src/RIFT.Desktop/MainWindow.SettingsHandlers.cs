/*
 * Handlers for the main window's settings controls and item actions. The theme, tray and language
 * handlers make a `with` copy of the preferences record and save it through SavePreferences.
 * Actions that can fail run inside Guard. OpenItem sends a remote entry to folder navigation, to
 * one preview window per key, or to a properties view. SaveScreenshot renders the laid-out window
 * to a PNG file.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.TextFormatting;
using System.Text.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Collections.Concurrent;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Renci.SshNet;
using RIFT.Core;
using RIFT.Sftp;
using RIFT.Security;
using RIFT.Sync;
using RIFT.TransferEngine;
using RIFT.VirtualDrive;
using RIFT.WindowsIntegration;
using WinForms = System.Windows.Forms;

namespace RIFT.Desktop;

public partial class MainWindow : Window
{
    private async void ThemeChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // Only the first theme entry, index 0, passes true.
        await Guard(() => ThemeService.ApplyAndSaveAsync(((ComboBox)sender!).SelectedIndex == 0));
    }
    async void TrayOnChanged(object? sender, RoutedEventArgs e)
    {
        trayOnClose = true;
        // The field and the saved record are set together, so the current close behaviour matches
        // what is persisted.
        preferences = preferences with { TrayOnClose = true };
        await SavePreferences();
    }
    async void TrayOffChanged(object? sender, RoutedEventArgs e)
    {
        trayOnClose = false;
        preferences = preferences with { TrayOnClose = false };
        await SavePreferences();
    }
    async void LanguageChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // Index 1 maps to "en". Every other index, including -1 when nothing is selected, maps to
        // "tr".
        preferences = preferences with { Language = ((ComboBox)sender!).SelectedIndex == 1 ? "en" : "tr" };
        ApplyMainLanguage(preferences.Language);
        await SavePreferences();
    }
    private async void RemoveClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            var removed = false;
            button.IsEnabled = false;
            await Guard(async () =>
            {
                await Task.Run(() => CredentialVault.Delete((ConnectionProfile)button.Tag));
                removed = true;
            });
            // The button stays disabled only if the delete finished; if it throws before removed
            // is set, the button is enabled again.
            button.IsEnabled = !removed;
        }
    }
    async void CleanCacheClick(object? sender, RoutedEventArgs e)
    {
        await Guard(CleanCache);
    }
    private async Task CleanCache()
    {
        await Task.Run(ShellFiles.CleanCache);
        Notice(TextCatalog.T("Eski önbellek temizlendi. Güvenli fiziksel silme garantisi verilmez."));
    }
    private async Task OpenItem(RemoteEntry entry)
    {
        if (entry is null) return;
        // Symlinks are rejected by throwing, before any navigation or preview.
        if (entry.IsSymlink)
            throw new IOException(TextCatalog.T("Sembolik bağlantı güvenlik nedeniyle izlenmedi."));
        var session = Session;
        if (entry.IsDirectory)
        {
            var openKey = (Current, entry.FullPath);
            // A second open of the same folder from the same location returns at once while the
            // first Navigate is pending; finally frees the key even if Navigate throws.
            if (!openingFolders.Add(openKey)) return;
            try { await Navigate(entry.FullPath); } finally { openingFolders.Remove(openKey); }
        }
        else if (StudioDocument.CanEdit(entry.Name))
        {
            // Without a session, a local path is made absolute and upper-cased, so differently
            // cased spellings share one preview. Remote paths are used exactly as given.
            var key = (session, session is null ? System.IO.Path.GetFullPath(entry.FullPath).ToUpperInvariant() : entry.FullPath);
            if (previews.TryGetValue(key, out var open)) { if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal; open.Activate(); return; }
            if (previews.Count >= 8) { Notice(TextCatalog.T("Yeni önizleme açmadan önce açık önizlemelerden birini kapatın.")); return; }
            var preview = new PreviewWindow(DialogOwner, entry, session);
            previews.Add(key, preview);
            // Removing the entry on close frees both the key and one of the eight slots.
            preview.Closed += (_, __) => previews.Remove(key);
            preview.Show();
            DesktopHost?.Track(preview, "files");
        }
        else await ShowProperties(entry);
    }
    private async Task SaveScreenshot(string output, string name)
    {
        // Awaiting an empty callback at ApplicationIdle lets pending layout and render work finish
        // before the capture.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        UpdateLayout();
        // Size is truncated to whole pixels at 96 DPI, so a width of 1024.6 gives 1024 pixels.
        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any existing file with the same name.
        using var stream = File.Create(System.IO.Path.Combine(output, name + ".png"));
        encoder.Save(stream);
    }

}
