/*
 * Adds bulk archive upload and download, the file list's right-click menu, a connection self-test,
 * and the state that the hosting shell reads. Both archive flows run the same steps. They capture
 * the session and current folder, ask for a local folder and a new folder name, and probe the
 * server for archive support. They then build a plan off the UI thread and choose compression from
 * the recent transfer rate and an optional sample. Finally they run a modal ArchiveTransferWindow
 * and report its Result. The right-click menu is rebuilt on every open and freezes the tab,
 * session and path of that moment, so later clicks act on where the menu was opened.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using RIFT.Core;
using RIFT.RemoteApps;
using RIFT.Security;
using RIFT.Sftp;
using RIFT.Terminal;
using RIFT.TransferEngine;
using RIFT.WindowsIntegration;
using DrawingIcon = System.Drawing.Icon;

namespace RIFT.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set elsewhere in the class; when non-null, DialogOwner parents dialogs to this shell window
    /// instead of this window.
    /// </summary>
    internal DesktopShellWindow? DesktopHost { get; private set; }
    bool connectionScopeUiTested;
    ExplorerSort sortField;
    int filterVersion;
    bool explorerThemeUiTested;
    bool transferMenuUiTested;
    bool traversingHistory;
    bool navigationScopeUiTested;
    bool openingUiTested;
    bool settingsOpen;
    string[]? fixtureUploadSelection;
    string? fixtureDownloadDirectory;
    bool transferScopeUiTested;
    /// <summary>
    /// Read as a fallback by DesktopSession and always included in UpdateDesktopProgress, even when
    /// it is not in sessions.
    /// </summary>
    ServerSession? transferSession;
    int transferViewVersion;
    DesktopNotifications? notifications;
    bool trayOnClose;
    bool forceQuit;
    int navigation;
    bool closing;
    bool closeReady;
    bool dragging;
    Point dragOrigin;
    (ServerSession Source, RemoteEntry[] Entries, bool Cut, string Root)? internalClipboard;
    /// <summary>
    /// Runs the upload flow; every cancel point (folder dialog, name prompt) returns without
    /// touching the server.
    /// </summary>
    async Task UploadArchive()
    {
        // Session and path are read once, so the whole flow, including work after the awaits,
        // targets the same server even if the user switches tabs meanwhile.
        var session = Session;
        var root = Current?.Path;
        if (session == null || string.IsNullOrEmpty(root)) return;
        var folder = new Microsoft.Win32.OpenFolderDialog { Title = TextCatalog.T("Yüklenecek proje klasörünü seçin") };
        if (folder.ShowDialog(this) != true) return;
        // Prompt returns null on cancel; the suggested name is the local folder name plus
        // "-upload", e.g. "site" becomes "site-upload".
        var name = Dialogs.Prompt(DialogOwner, TextCatalog.T("Yeni hedef klasörün adı"), new DirectoryInfo(folder.FolderName).Name + "-upload");
        if (name == null) return;
        Paths.Leaf(name);
        // TrimEnd avoids a double slash: root "/srv/" with name "app" gives "/srv/app", and root
        // "/" trims to "" and gives "/app".
        var destination = Paths.Remote(root.TrimEnd('/') + '/' + name);
        Status.Text = TextCatalog.T("Toplu aktarım araçları ve dosyalar kontrol ediliyor…");
        var capability = await Task.Run(() => RemoteArchiveUploadSession.ProbeAsync(
            session.Factory, lifetime.Token));
        // When the probe finds no archive support, its Detail is shown with a pointer to plain
        // SFTP, before any local plan is built.
        if (!capability.Available)
        {
            Dialogs.Info(DialogOwner, "RIFT Transfer Engine",
                capability.Detail + "\n" + TextCatalog.T("Bu sunucuda standart SFTP aktarımını kullanın."));
            return;
        }
        var plan = await Task.Run(() => LocalTarPlan.Prepare([folder.FolderName], lifetime.Token));
        var rate = session.RecentRate(TransferDirection.Upload);
        // First decision uses only the archive plan, the recent upload rate and whether the server
        // offers gzip.
        var decision = SmartCompression.Decide(
            plan.Archive, rate, capability.Gzip, null);
        // A local sample is taken only when a rate is known and the plan has sample candidates;
        // otherwise the first decision stands.
        if (rate > 0 && SmartCompression.SampleNames(plan.Archive).Count > 0)
        {
            var sample = await Task.Run(() => LocalCompressionProbe.SampleAsync(plan, lifetime.Token));
            // The sample's load becomes the larger of the local and server load, and a missing
            // server load counts as 1; e.g. local 0.3 with no server value gives 1.
            decision = SmartCompression.Decide(plan.Archive, rate, capability.Gzip,
                sample with { LoadPerCpu = Math.Max(sample.LoadPerCpu, capability.LoadPerCpu ?? 1) });
            // This check uses only the local load: at 0.85 or more it overrides any decision and
            // turns compression off, e.g. 0.9 disables it even if Decide enabled it.
            if (sample.LoadPerCpu >= .85)
            {
                decision = new(false, TextCatalog.T("Bilgisayarın işlemci yükü yüksek; sıkıştırma kapalı."), sample, 0, 0);
            }
        }
        // The upload callback opens the remote session only when the transfer runs. It sends a
        // manifest of relative path, directory flag, size and modified time in Unix seconds for
        // each member, plus the archive size cap.
        var window = new ArchiveTransferWindow(DialogOwner, plan.Archive, destination, decision, null,
            (onProgress, ct) => TarBatchUpload.ExecuteAsync(plan, destination, decision.Enabled, async token =>
                await RemoteArchiveUploadSession.OpenAsync(session.Factory, root, name,
                    [.. plan.Archive.Members.Select(m => (m.RelativePath, m.Directory, m.Stamp.Size, new DateTimeOffset(m.Stamp.ModifiedUtc).ToUnixTimeSeconds()))],
                    plan.Archive.MaximumArchiveBytes, decision.Enabled, token), onProgress, ct), true);
        window.ShowDialog();
        // Result is null when the window closes without a completed transfer.
        var result = window.Result;
        if (result != null)
        {
            notifications?.Complete(result.Files, 0);
            Notice(TextCatalog.T("Toplu yükleme doğrulandı ve uzak hedef klasöre kaydedildi."));
            // Refreshes only if the user is still on the same session and folder, so a finished
            // upload never navigates away from where they moved to.
            if (ReferenceEquals(Session, session) && Current?.Path == root) await Navigate(root, false);
        }
        else Status.Text = TextCatalog.T("Toplu aktarım penceresi kapatıldı.");
    }
    /// <summary>
    /// Download counterpart; it works on the current selection, and its compression sample is
    /// measured on the server rather than locally.
    /// </summary>
    async Task DownloadArchive()
    {
        var session = Session;
        var selection = Selected();
        var root = Current?.Path;
        if (session == null || root == null || selection.Length == 0) return;
        var destination = new Microsoft.Win32.OpenFolderDialog();
        if (destination.ShowDialog(this) != true) return;
        var name = Dialogs.Prompt(DialogOwner, TextCatalog.T("Yeni hedef klasörün adı"),
            selection.Length == 1 ? selection[0].Name : "RIFT Download");
        if (name == null) return;
        var target = Paths.Child(destination.FolderName, name);
        Status.Text = TextCatalog.T("Toplu aktarım araçları ve dosyalar kontrol ediliyor…");
        var capability = await Task.Run(() => RemoteArchiveSession.ProbeAsync(
            session.Factory, lifetime.Token));
        if (!capability.Available)
        {
            Dialogs.Info(DialogOwner, "RIFT Transfer Engine",
                capability.Detail + "\n" + TextCatalog.T("Bu sunucuda standart SFTP aktarımını kullanın."));
            return;
        }
        // The plan is built through session.Use, so the remote listing goes through the session's
        // own filesystem.
        var plan = await Task.Run(() => session.Use(
            filesystem => TarTransferPlan.PrepareAsync(filesystem, root, selection, lifetime.Token)));
        var rate = session.RecentRate(TransferDirection.Download);
        var decision = SmartCompression.Decide(plan, rate, capability.Gzip, null);
        // Unlike upload, sampling also requires server gzip, because the sample is compressed on
        // the server.
        if (rate > 0 && capability.Gzip)
        {
            var samples = SmartCompression.SampleNames(plan);
            if (samples is { Count: > 0 })
            {
                try
                {
                    var sample = await Task.Run(() => RemoteArchiveSession.SampleCompressionAsync(
                        session.Factory, plan.Root, samples, lifetime.Token));
                    decision = SmartCompression.Decide(plan, rate, true, sample);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    decision = new(false, TextCatalog.T("Sıkıştırma örneği ölçülemedi; sıkıştırma kapalı."), null, 0, 0);
                }
            }
        }
        var window = new ArchiveTransferWindow(DialogOwner, plan, target, decision,
            async token => await RemoteArchiveSession.OpenAsync(session.Factory, plan.Root,
                [.. plan.Members.Select(m => m.RelativePath)],
                decision.Enabled, checked(plan.MaximumArchiveBytes + Math.Max(1048576, plan.MaximumArchiveBytes / 50)), token));
        window.ShowDialog();
        var result = window.Result;
        if (result != null)
        {
            notifications?.Complete(result.Files, 0);
            Notice(TextCatalog.T("Toplu aktarım doğrulandı ve hedef klasöre kaydedildi."));
        }
        else Status.Text = TextCatalog.T("Toplu aktarım penceresi kapatıldı.");
    }
    /// <summary>
    /// Self-test of connection reuse and reconnection; it refuses to run unless launched with
    /// --ui-test against the loopback fixture account.
    /// </summary>
    internal async Task RunConnectionFixtureAsync(ConnectionProfile fixture, string root)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test") || fixture.Host != "127.0.0.1" ||
            fixture.Username != "rift-fixture")
            throw new InvalidOperationException();
        await RunProfilePersistenceFixtureAsync(fixture);
        var original = Current;
        // A fresh Id makes this a separate saved profile that starts at the given root, and its
        // password is stored so Reconnect can authenticate.
        var profile = fixture with { Id = Guid.NewGuid(), Name = "Owned saved VDS", InitialPath = root };
        await Task.Run(() => CredentialVault.Save(profile, "fixture-only-password"));
        try
        {
            // All twelve calls are made before any await, so they are concurrent. The check
            // requires each call to return the very same Task instance.
            var requests = Enumerable.Range(0, 12).Select(_ => Reconnect(profile)).ToArray();
            Check(requests.All(t => ReferenceEquals(t, requests[0])), "Rapid reconnect requests were not coalesced");
            await Task.WhenAll(requests);
            // Single throws if the burst left zero or several sessions on this route.
            var active = sessions.Single(s => ConnectionIdentity.SameRoute(s.Profile, profile));
            Check(tabs.Count(t => ReferenceEquals(t.Session, active)) == 1 &&
                active.Fs is RIFT.Sftp.RemoteConnection { IsConnected: true },
                "Saved VDS created duplicate sessions or tabs");
            // With the stored credential deleted, Reconnect must reuse the live session, since it
            // can no longer authenticate anew.
            await Task.Run(() => CredentialVault.Delete(profile));
            await Reconnect(profile);
            Check(sessions.Count(s => ConnectionIdentity.SameRoute(s.Profile, profile)) == 1,
                "An active unsaved session was not reused");
            // Disposing the connection simulates a drop; the next burst must replace Fs on the
            // same session object and keep exactly one tab.
            var previous = active.Fs;
            await Task.Run(() => previous.DisposeAsync().AsTask());
            requests = Enumerable.Range(0, 12).Select(_ => Reconnect(profile)).ToArray();
            await Task.WhenAll(requests);
            Check(!ReferenceEquals(active.Fs, previous) && active.Fs is RIFT.Sftp.RemoteConnection { IsConnected: true } &&
                tabs.Count(t => ReferenceEquals(t.Session, active)) == 1,
                "Disconnected saved VDS did not reconnect in place");
            // A failed authentication must neither publish a session nor leave the connect button blocked.
            var retry = profile with { Id = Guid.NewGuid(), Name = "Owned failed authentication" };
            // Only an SSH authentication exception counts as the expected rejection; any other
            // error escapes the test.
            var rejected = false;
            try { await ConnectProfile(retry, "incorrect-owned-fixture-password"); }
            catch (Renci.SshNet.Common.SshAuthenticationException) { rejected = true; }
            Check(rejected && !sessions.Any(s => s.Profile.Id == retry.Id),
                "Failed authentication published a session");
            await ConnectProfile(retry, "fixture-only-password");
            // The retry must succeed once with the connection counter back at zero and the connect
            // button re-enabled.
            Check(sessions.Count(s => s.Profile.Id == retry.Id) == 1 && pendingConnections == 0 && ConnectButton.IsEnabled,
                "Failed connection left a blocked gate or duplicate session");
            connectionScopeUiTested = true;
            // ToArray snapshots the matching tabs so removing them does not disturb the
            // enumeration.
            foreach (var tab in tabs.Where(t => t.Session?.Profile.Id == profile.Id || t.Session?.Profile.Id == retry.Id).ToArray())
                tabs.Remove(tab);
        }
        finally
        {
            // Runs on every exit: deletes the credential, reselects the starting tab if it still
            // exists, and resets the transfer view.
            await Task.Run(() => CredentialVault.Delete(profile));
            if (original != null && tabs.Contains(original)) Tabs.SelectedItem = original;
            await SelectTransferView(null);
        }
    }
    /// <summary>
    /// Builds a centered icon text block from a glyph code point in the icon font families, 16
    /// units by default.
    /// </summary>
    static TextBlock ExplorerGlyph(string glyph, double size = 16) => new()
    {
        Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = size, VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center
    };
    /// <summary>
    /// Rebuilds the shared ContextMenu on each open; entries depend on whether anything is
    /// selected, on the first selected entry and on whether a session exists.
    /// </summary>
    void BuildContext(object sender, ContextMenuEventArgs e)
    {
        var menu = Files.ContextMenu;
        menu.Items.Clear();
        var selection = Selected();
        var item = selection.FirstOrDefault();
        // Frozen here so the lambdas below act on this tab, session and path even if the current
        // tab changes before a click.
        var contextTab = Current;
        var contextSession = Session;
        var contextPath = Current?.Path;
        if (item != null)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            // Adds an icon button whose tooltip appends the shortcut in parentheses when one is
            // given; clicks run through SafeUi and the task is discarded.
            void ManagementAction(string text, string glyph, Func<Task> run, string shortcut)
            {
                var label = TextCatalog.T(text);
                var action = new Button { Content = ExplorerGlyph(glyph, 14), ToolTip = shortcut.Length == 0 ? label : $"{label} ({shortcut})" };
                System.Windows.Automation.AutomationProperties.SetName(action, label);
                action.Click += (_, _) => _ = SafeUi(run);
                actions.Children.Add(action);
            }
            ManagementAction("Kes", "\uE8C6", () => { BeginCut(); return Task.CompletedTask; }, "Ctrl+X");
            ManagementAction("Kopyala", "\uE8C8", () => Export(true), "Ctrl+C");
            ManagementAction("Yapıştır", "\uE77F", () => PasteFiles(), "Ctrl+V");
            ManagementAction("Yeniden adlandır", "\uE8AC", RenameSelected, "F2");
            ManagementAction("Sil", "\uE74D", () => DeleteSelected(false), "Delete");
            // The button row sits in a non-focusable item that stays open on click, drawn by a
            // template resource; FindResource throws if that resource is missing.
            menu.Items.Add(new MenuItem { Header = actions, Focusable = false, StaysOpenOnClick = true, Template = (ControlTemplate)FindResource("ExplorerMenuActionBar") });
            menu.Items.Add(new Separator());
            MenuCommand(menu, "Aç", item.IsDirectory ? "\uE838" : "\uE8E5", () => OpenItem(item), "Enter");
            if (item.IsDirectory)
                MenuCommand(menu, "Yeni sekmede aç", "\uE8A7", async () =>
                {
                    if (contextTab == null || contextPath == null) return;
                    var newTab = new ExplorerTab { Id = Guid.NewGuid(), Session = contextTab.Session, Path = item.FullPath, Name = item.Name, Pinned = true, AuthorityOverride = contextTab.AuthorityOverride, SupervisorOverride = contextTab.SupervisorOverride };
                    // Inserts right after the tab the menu came from; if that tab is gone, IndexOf
                    // gives -1 and the new tab goes first.
                    tabs.Insert(Math.Min(tabs.Count, tabs.IndexOf(contextTab) + 1), newTab);
                    Tabs.SelectedItem = newTab; await Navigate(item.FullPath);
                });
            var codeMenu = ContextSubmenu(menu, "RIFT Code Connect", "\uE943");
            MenuCommand(codeMenu, "VS Code ile aç", "\uE943", async () => await OpenCode(false));
            MenuCommand(codeMenu, "Yeni VS Code penceresinde aç", "\uE8A7", async () => await OpenCode(true));
            if (contextSession != null)
            {
                MenuCommand(codeMenu, "Remote SSH ile aç", "\uE968", () => _ = SafeUi(() => OpenCode(false)));
                if (item.IsDirectory) MenuCommand(codeMenu, "Proje olarak aç", "\uE8B7", () => _ = SafeUi(() => OpenCode(true)));
                else MenuCommand(codeMenu, "Yerel kopyasını düzenle", "\uE70F", LocalEdit);
            }
            // The editor entry appears only for regular files whose name StudioDocument.CanEdit
            // accepts.
            if (!item.IsDirectory && !item.IsSymlink && StudioDocument.CanEdit(item.Name))
                MenuCommand(menu, "Jallevex Studio Code ile düzenle", "\uE70F", async () => await OpenItem(item));
            if (item.IsDirectory) MenuCommand(menu, "Terminalde aç", "\uE756", async () => { if (contextTab != null && contextSession != null && contextPath != null) await StartTerminal(item.FullPath); });
            if (contextSession != null)
            {
                menu.Items.Add(new Separator());
                MenuCommand(menu, "Bilgisayara indir…", "\uE896", DownloadSelection);
                // Archive download is hidden if any selected entry is a symbolic link.
                if (!selection.Any(entry => entry.IsSymlink))
                    MenuCommand(menu, "Toplu indir (TAR)…", "\uE7B8", DownloadArchive);
                if (item.IsDirectory) MenuCommand(menu, "Senkronize et…", "\uE895", () => { SmartSync(this, new RoutedEventArgs()); return Task.CompletedTask; });
            }
            var pathMenu = ContextSubmenu(menu, "Yol ve bağlantı", "\uE71B");
            MenuCommand(pathMenu, "Dosya yolunu kopyala", "\uE8C8", () => { Dialogs.CopyText(DialogOwner, item.FullPath); return Task.CompletedTask; });
            if (contextSession != null) MenuCommand(pathMenu, "SSH bağlantı adresini kopyala", "\uE968", () => { Dialogs.CopyText(DialogOwner, $"ssh://{contextSession.Profile.Username}@{contextSession.Profile.Host}:{contextSession.Profile.Port}{item.FullPath}"); return Task.CompletedTask; });
            menu.Items.Add(new Separator());
            // Offered only for one non-link entry, and only when the session's filesystem
            // implements IRemotePermissions.
            if (selection.Length == 1 && !item.IsSymlink && contextSession?.Fs is IRemotePermissions)
                MenuCommand(menu, "İzinler", "\uE8D7", async () => await EditPermissions(item));
            MenuCommand(menu, "Özellikler", "\uE946", () => _ = SafeUi(() => ShowProperties(item)), "Alt+Enter");
        }
        else
        {
            // Empty-space menu: folder creation, paste, uploads, refresh and terminal for the
            // current folder.
            MenuCommand(menu, "Yeni klasör", "\uE8F4", CreateFolder);
            MenuCommand(menu, "Yapıştır", "\uE77F", () => PasteFiles(), "Ctrl+V");
            if (contextSession != null)
            {
                MenuCommand(menu, "Dosya yükle…", "\uE898", () => UploadSelection(false));
                MenuCommand(menu, "Klasör yükle…", "\uE8B7", () => UploadSelection(true));
                MenuCommand(menu, "Toplu yükle (TAR)…", "\uE7B8", UploadArchive);
            }
            menu.Items.Add(new Separator());
            MenuCommand(menu, "Yenile", "\uE72C", async () => { if (contextPath is { Length: > 0 }) await Navigate(contextPath, false); }, "F5");
            if (contextSession != null) MenuCommand(menu, "Terminalde aç", "\uE756", () => _ = SafeUi(() => StartTerminal(contextPath!)));
        }
        // Every entry and action button runs through Guard and only while the explorer still shows
        // the tab, session and path frozen above; otherwise it posts a notice and does nothing.
        Task SafeUi(Func<Task> run) => Guard(() => RunForMenuLocation(contextTab, contextSession, contextPath, run));
        void MenuCommand(ItemsControl parent, string text, string glyph, Func<Task> run, string shortcut = "")
        {
            var entry = new MenuItem { Header = TextCatalog.T(text), Icon = ExplorerGlyph(glyph), InputGestureText = shortcut };
            entry.Click += MenuItemClick(menu, SafeUi, run);
            parent.Items.Add(entry);
        }
        MenuItem ContextSubmenu(ItemsControl parent, string text, string glyph)
        {
            var entry = new MenuItem { Header = TextCatalog.T(text), Icon = ExplorerGlyph(glyph) };
            parent.Items.Add(entry);
            return entry;
        }
    }
    Window DialogOwner => DesktopHost is { } host ? host : this;
    internal ObservableCollection<ConnectionProfile> DesktopProfiles => profiles;
    /// <summary>
    /// Prefers the active tab's session, then the transfer session, then the newest session; null
    /// if none exist.
    /// </summary>
    internal ServerSession? DesktopSession => Session ?? transferSession ?? sessions.LastOrDefault();
    internal bool DesktopTrayOnClose => trayOnClose;
    internal event Action? DesktopStateChanged;
    void UpdateDesktopProgress()
    {
        // Distinct keeps a transfer session that is also in sessions from being sampled twice.
        DesktopHost?.SetTransferProgress(sessions
            .Concat(transferSession == null ? Array.Empty<ServerSession>() : new[] { transferSession })
            .Distinct()
            .Select(s => s.Engine.Sample()));
    }
    string? codePath;
    bool editingConnection;
    /// <summary>
    /// Counts connections in progress; the self-test requires it to fall back to zero after a
    /// failed login.
    /// </summary>
    int pendingConnections;
    RemoteEntry? dragCandidate;
    ExplorerLocation? dragLocation;
    (string Id, string[] Paths)? preparedExport;
}
