/*
 * Moves the owner window into the system tray and back, and reports finished transfers in a tray
 * balloon. Tray menu clicks and double-clicks are handed to the owner's WPF dispatcher before the
 * window is restored or Quit is raised. The icon is visible while the window is hidden or a
 * balloon is up. After a balloon, an eight-second timer hides the icon again unless the window has
 * since gone to the tray.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using RIFT.Core;

namespace RIFT.Desktop;

public sealed class DesktopNotifications : IDisposable
{
    private readonly WinForms.NotifyIcon icon;
    private readonly Window owner;
    private readonly DispatcherTimer hide = new() { Interval = TimeSpan.FromSeconds(8) };
    public bool IsInTray { get; private set; }
    public event Action? Quit;

    public DesktopNotifications(Window owner)
    {
        this.owner = owner;
        using Stream stream = System.Windows.Application.GetResourceStream(new Uri("RIFT.ico", UriKind.Relative)).Stream;
        icon = new WinForms.NotifyIcon { Text = "RIFT — Developed by Jallevex", Icon = new System.Drawing.Icon(stream), Visible = false };
        var context = new WinForms.ContextMenuStrip();
        context.Items.Add(TextCatalog.T("RIFT’i aç"), null, (_, _) => owner.Dispatcher.BeginInvoke(Restore));
        context.Items.Add(TextCatalog.T("Çıkış"), null, (_, _) => owner.Dispatcher.BeginInvoke(() => Quit?.Invoke()));
        icon.ContextMenuStrip = context;
        icon.DoubleClick += (_, _) => owner.Dispatcher.BeginInvoke(Restore);
        hide.Tick += (_, _) => { hide.Stop(); if (!IsInTray) icon.Visible = false; };
    }

    public void MinimizeToTray() { IsInTray = true; icon.Visible = true; owner.Hide(); }
    public void Restore() { IsInTray = false; owner.Show(); owner.WindowState = WindowState.Normal; owner.Activate(); icon.Visible = false; }
    public void Complete(int count, int failed = 0)
    {
        // With nothing succeeded and nothing failed there is nothing to report, so Complete(0)
        // returns at once.
        if (count <= 0 && failed <= 0) return;
        icon.Visible = true;
        icon.ShowBalloonTip(5000, TextCatalog.T("RIFT — Aktarım sonucu"),
            TextCatalog.F("{0} dosya doğrulanarak aktarıldı.", count) + (failed > 0 ? TextCatalog.F(" {0} dosya tamamlanamadı.", failed) : "") + " Developed by Jallevex",
            failed > 0 ? WinForms.ToolTipIcon.Warning : WinForms.ToolTipIcon.Info);
        // Restarting the timer makes the eight seconds count from the latest balloon, so a second
        // result keeps the icon up.
        hide.Stop(); hide.Start();
    }
    public void Dispose() { hide.Stop(); icon.Visible = false; icon.Dispose(); }
}
