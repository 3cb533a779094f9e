/*
 * Manages the main explorer window's navigation and the actions that open things from it. Navigate
 * lists a local or remote folder into the current tab. A shared request counter lets only the
 * latest listing reach the screen. Open, StartTerminal and Reconnect key their in-flight work or
 * open windows in sets and dictionaries, so a repeat request reuses that work or window instead of
 * duplicating it. ReuseSession refreshes a live connection in place, and the remaining handlers
 * build the server menu and the drive, editor and settings dialogs. The fixture methods refuse to
 * run outside a verified loopback test, drive these paths the way user input would, and undo their
 * tabs, windows, profiles and language in finally blocks.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Formats.Tar;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using RIFT.Core;
using RIFT.Sftp;
using RIFT.SshBridge;
using RIFT.Security;
using RIFT.Sync;
using RIFT.TransferEngine;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using Forms = System.Windows.Forms;

namespace RIFT.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when this call is still the newest navigation and its tab is still
    /// selected. Callers treat false as "superseded" and stay silent. Listing errors are rethrown
    /// after the status bar is restored.
    /// </summary>
    private async Task<bool> Navigate(string path, bool history = true, ServerSession? targetSession = null, bool switchSession = false)
    {
        // With no tab selected it returns before bumping the counter, so a navigation already in
        // flight is left valid.
        if (Current is not { } tab) return false;
        // Each call takes a new request number. Any later call makes this one stale, and every
        // check against navigation below depends on that.
        var request = ++navigation;
        // The location is captured before the tab is changed, so the history entry points to where
        // the user came from.
        var previous = new ExplorerLocation(tab.Session, tab.Path);
        // With switchSession set, targetSession is used even when it is null, which moves the tab
        // to the local computer.
        var session = switchSession ? targetSession : tab.Session;
        // A local path is made absolute, and a remote path is normalized by Paths.Remote before it
        // is listed or compared.
        var target = session is null ? Path.GetFullPath(path) : Paths.Remote(path);
        Status.Text = TextCatalog.T("Klasör okunuyor…");
        IReadOnlyList<RemoteEntry> entries;
        try
        {
            // Listing runs on the thread pool so slow disks or servers do not freeze the window.
            entries = await Task.Run(async () =>
            {
                return await ListEntries(session, target);
            });
        }
        catch
        {
            // The address and status are restored only if no newer navigation has taken over the
            // UI. Otherwise the newer request owns those controls.
            if (request == navigation && Current == tab)
            {
                Address.Text = tab.Path.Length == 0 ? TextCatalog.T("RIFT > Giriş") : tab.Path;
                Status.Text = TextCatalog.T("Konum açılamadı; mevcut görünüm korundu.");
            }
            throw;
        }
        // Drops stale results. Suppose folder A is clicked and then B: A holds request 1 and B
        // holds request 2. If A's listing arrives last, 1 != 2, so A returns false and B's listing
        // stays on screen.
        if (request != navigation || Current != tab) return false;
        // History grows only when the location really changes, and the same path on a different
        // session counts as a change. A new step also discards the forward branch.
        if (history && (previous.Path != target || !ReferenceEquals(previous.Session, session)))
        {
            PushHistory(tab.Back, previous);
            tab.Forward.Clear();
        }
        // Selection and items are cleared before the list is swapped, so no stale selection
        // survives into the new folder.
        Files.SelectedItems.Clear();
        Files.ItemsSource = null;
        tab.Session = session;
        tab.Path = target;
        // A remote tab takes the profile name. A local tab takes the last folder name, so
        // C:\Users\a\ becomes "a", and it falls back to the full path when no name is found.
        tab.Name = session?.Profile.Name ?? (Path.GetFileName(target.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } name ? name : target);
        Tabs.Items.Refresh();
        Address.Text = target;
        // all keeps the unfiltered listing. Filter builds the visible list from it, and the
        // fixtures look entries up in it.
        all = entries;
        Welcome.Visibility = Visibility.Collapsed;
        Empty.Visibility = Visibility.Collapsed;
        SetEnvironmentHeader(session);
        UpdateNavigationControls();
        // Filter is awaited, and another navigation may start meanwhile, so the request and tab
        // are checked again before the status is written.
        await Filter();
        if (request == navigation && Current == tab)
        {
            Status.Text = TextCatalog.F("{0:N0} öğe  ·  ", all.Count) + (session is null ? TextCatalog.T("Bu bilgisayar") : TextCatalog.T("SFTP bağlı"));
            NoticeBox.Visibility = Visibility.Collapsed;
        }
        return request == navigation && Current == tab;
    }

    /// <summary>
    /// A UI self-test against a disposable folder tree, refused unless the desktop is verified and
    /// the host is loopback. It opens a temporary tab, simulates clicks and asserts on paths,
    /// history, previews and terminals. The finally block closes everything it opened and restores
    /// the previous tab.
    /// </summary>
    internal async Task RunNavigationFixtureAsync(ServerSession session, string root, string output)
    {
        if (!PrivateUiDesktop.Verified ||
            session.Profile.Host != "127.0.0.1") throw new InvalidOperationException();
        Assert(session.Profile.Name == "VDS", "UI harness VDS display label was lost");

        var original = Current; ExplorerTab? tab = null;
        try
        {
            tab = new ExplorerTab { Session = session, Path = root, Name = session.Profile.Name };
            tabs.Add(tab); Tabs.SelectedItem = tab;
            // With history: false, fixture navigation must leave Back and Forward empty, and the
            // next assertion checks exactly that.
            await Navigate(root + "/explorer-project/src/nested/ignored/", history: false);
            Assert(tab!.Path == root + "/explorer-project/src/nested", "Parent folder normalization failed");
            Assert(tab.Back.Count == 0 && tab.Forward.Count == 0,
                "Initial disposable fixture navigation entered persistent history");

            // The folder object comes from the current listing, so the selection below refers to
            // an item the ListView actually holds.
            var folder = all.Single(e => e.Name == "explorer-project");
            Files.SelectedItem = folder;
            Assert(Files.SelectedItems.Count == 1 && ReferenceEquals(Files.SelectedItems[0], folder),
                "Real ListView selection was rejected");

        var historyBefore = tab.Back.Count;
        // A double-click whose source is the list itself, not a row. activeOperations is awaited
        // so any work it started finishes before the assertion.
        OpenEntry(Files, MouseButtonArgs(Files, MouseButton.Left));
            await Task.WhenAll(activeOperations.ToArray());
            Assert(tab.Path == root && tab.Back.Count == historyBefore + 1,
                "Navigation did not return to the disposable fixture root through AddHistory");

        Files.SelectedItem = folder;
        historyBefore = tab.Back.Count;
        OpenEntry(Files, MouseButtonArgs(Files, MouseButton.Left));
        await Task.WhenAll(activeOperations.ToArray());
        Assert(tab.Path == root && tab.Back.Count == historyBefore,
            "Blank double-click opened the selected folder");
        DragStart(Files, MouseButtonArgs(Files, MouseButton.Left));
        Assert(dragCandidate is null, "Blank drag started a remote export");

        // A header is not inside any ListViewItem, so neither opening nor dragging may treat it as
        // a row.
        var header = new GridViewColumnHeader { Content = "Owned header" };
        OpenEntry(Files, MouseButtonArgs(header, MouseButton.Left));
        DragStart(Files, MouseButtonArgs(header, MouseButton.Left));
        Assert(dragCandidate is null && tab.Path == root, "Header resize/double-click started a file operation");

    // Scrolling and then yielding at Render priority lets the ListView generate the row container,
    // so ContainerFromItem can return it.
    Files.ScrollIntoView(folder);
    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    var row = Files.ItemContainerGenerator.ContainerFromItem(folder) as ListViewItem ??
              throw new InvalidOperationException("Owned row was not realized");
    // A right-button double-click on a real row must be ignored, because DoubleClickedEntry
    // accepts only the left button.
    OpenEntry(Files, MouseButtonArgs(row, MouseButton.Right));
        await Task.WhenAll(activeOperations.ToArray());
            Assert(tab.Path == root, "Right double-click opened a folder");

        // Two concurrent opens of the same folder. openingFolders makes the second return at once,
        // so history grows by exactly one.
        await Task.WhenAll(Open(folder), Open(folder));
        Assert(tab.Path == folder.FullPath && tab.Back.Count == historyBefore + 1 && openingFolders.Count == 0,
            "Repeated folder opens were not coalesced");

        // Opening the same file twice must reuse its preview. Closing that preview must then
        // unregister it from previews.
        var entry = all.Single(e => e.Name == "package.json");
        await Open(entry);
        await Open(entry);
        Assert(previews.Count == 1 && Application.Current.Windows.OfType<PreviewWindow>().Count() == 1,
            "The same file created duplicate previews");
        Assert((await previews.Values.Single()
            .VerifyOwnedEditorAsync(Path.Combine(AppContext.BaseDirectory, "ui-evidence"))).Length > 6,
            "Owned editor did not load the disposable fixture");
        previews.Values.Single().Close();
        Assert(previews.Count == 0, "Closed preview remained registered");

        // Terminals are keyed by session and path, so a second start for the same folder must
        // activate the existing window.
        await StartTerminal(folder.FullPath);
        await StartTerminal(folder.FullPath);
        Assert(terminalWindows.Count == 1, "The same terminal location created duplicate windows");
        var terminal = terminalWindows.Values.Single();
        await terminal.StopAsync();
        terminal.Close();
        // Yielding at Background priority lets the window's Closed handler run and remove its key
        // before the count is checked.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        Assert(terminalWindows.Count == 0, "Closed terminal remained registered");
        openingUiTested = true;
        }
        finally
        {
            // Cleanup runs even after a failed assertion, so previews, terminals, drag state and
            // the temporary tab never outlive the test.
            dragCandidate = null; dragLocation = null;
            foreach (var preview in previews.Values.ToArray()) preview.CloseOwnedFixture();
            foreach (var terminal in terminalWindows.Values.ToArray())
            {
                await terminal.StopAsync();
                terminal.Close();
            }
            if (tab is not null) tabs.Remove(tab);
            if (original is not null && tabs.Contains(original)) Tabs.SelectedItem = original;
            await SelectTransferView(null, false);
            TransferPane.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns the entry only for a left-button event whose source sits inside a ListViewItem.
    /// Blank space, headers and other buttons yield null.
    /// </summary>
    private static RemoteEntry? DoubleClickedEntry(ListView list, MouseButtonEventArgs args)
    {
        if (args.ChangedButton != MouseButton.Left || args.OriginalSource is not DependencyObject source) return null;
        return ItemsControl.ContainerFromElement(list, source) is ListViewItem item ? item.DataContext as RemoteEntry : null;
    }

    /// <summary>
    /// Folders are navigated to and files go to OpenItem. Errors are shown to the user rather
    /// than thrown. The key pairs tab and path, so the same folder may open independently in two
    /// tabs.
    /// </summary>
    private async Task Open(RemoteEntry entry)
    {
        var key = (Current!, entry.FullPath);
        // If the same tab and path are already opening, this call returns at once without waiting
        // for the first.
        if (!openingFolders.Add(key)) return;
        try
        {
            if (entry.IsDirectory)
            {
                // A false result means a newer navigation superseded this one, so no notice is
                // shown.
                if (!await Navigate(entry.FullPath)) return;
                // Covers the case where navigation finished but the tab did not end up on the
                // requested folder.
                if (Current is not { } tab || tab.Path != entry.FullPath)
                {
                    Notice(TextCatalog.T("Klasör listelenemedi; mevcut konum korundu."));
                }
                return;
            }
            await OpenItem(entry);
        }
        catch (Exception ex)
        {
            ShowError(TextCatalog.T("Açılamadı"), ex);
        }
        finally
        {
            // The key is released even on failure, so the entry can be opened again later.
            openingFolders.Remove(key);
        }
    }

    /// <summary>
    /// Opens one terminal window per session and path, or brings the existing one forward. It
    /// always returns a completed task, because the work is synchronous.
    /// </summary>
    private Task StartTerminal(string? path = null)
    {
        if (Session is null)
        {
            Notice(TextCatalog.T("Terminal için bir SSH sunucusuna bağlanın."));
            return Task.CompletedTask;
        }
        // Without an explicit path, the terminal starts in the current tab's folder.
        var session = Session; path ??= Current!.Path;
        var key = (session, path);
        if (terminalWindows.TryGetValue(key, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return Task.CompletedTask;
        }
        var window = new TerminalWindow(DialogOwner, session, path);
        terminalWindows.Add(key, window);
        // On close, the key is freed and the current listing is refreshed without a history entry,
        // but only while the tab still shows the same session.
        window.Closed += async (_, _) =>
        {
            terminalWindows.Remove(key);
            if (ReferenceEquals(Current?.Session, session) && Current?.Path is { Length: > 0 } current)
                await Guard(() => Navigate(current, history: false));
        };
        window.Show();
        DesktopHost?.Track(window, "terminal"); return Task.CompletedTask;
    }

    /// <summary>
    /// A variant of the opening self-test that also requires the --ui-test argument. It yields at
    /// ApplicationIdle instead of Render or Background.
    /// </summary>
    internal async Task RunOpeningFixtureAsync(ServerSession session, string root)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test") ||
            !PrivateUiDesktop.Verified ||
            session.Profile.Host != "127.0.0.1")
            throw new InvalidOperationException();
        // The previously selected tab is remembered so the finally block can select it again.
        var original = Current;
        var tab = new ExplorerTab { Session = session, Path = root, Name = session.Profile.Name };
        tabs.Add(tab); Tabs.SelectedItem = tab;
        try
        {
            await Navigate(root, history: false);
            var folder = all.Single(e => e.Name == "explorer-project");
            Files.SelectedItem = folder;
            var history = tab.Back.Count;
            OpenEntry(Files, MouseButtonArgs(Files, MouseButton.Left));
            await Task.WhenAll(activeOperations.ToArray());
            Assert(tab.Path == root && tab.Back.Count == history, "Blank double-click opened the selected folder");
            DragStart(Files, MouseButtonArgs(Files, MouseButton.Left));
            Assert(dragCandidate is null, "Blank drag started a remote export");
            var header = new GridViewColumnHeader { Content = "Owned header" };
            OpenEntry(Files, MouseButtonArgs(header, MouseButton.Left));
            DragStart(Files, MouseButtonArgs(header, MouseButton.Left));
            Assert(dragCandidate is null && tab.Path == root, "Header resize/double-click started a file operation");

            Files.ScrollIntoView(folder);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var row = Files.ItemContainerGenerator.ContainerFromItem(folder) as ListViewItem ??
                      throw new InvalidOperationException("Owned row was not realized");
            OpenEntry(Files, MouseButtonArgs(row, MouseButton.Right));
            await Task.WhenAll(activeOperations.ToArray());
            Assert(tab.Path == root, "Right double-click opened a folder");

            await Task.WhenAll(Open(folder), Open(folder));
            Assert(tab.Path == folder.FullPath && tab.Back.Count == history + 1 && openingFolders.Count == 0,
                "Repeated folder opens were not coalesced");

            var entry = all.Single(e => e.Name == "package.json");
            await Open(entry);
            await Open(entry);
            Assert(previews.Count == 1 && Application.Current.Windows.OfType<PreviewWindow>().Count() == 1,
                "The same file created duplicate previews");
            await previews.Values.Single()
                .VerifyOwnedEditorAsync(Path.Combine(AppContext.BaseDirectory, "ui-evidence"));
            previews.Values.Single().Close();
            Assert(previews.Count == 0, "Closed preview remained registered");

            await StartTerminal(folder.FullPath);
            await StartTerminal(folder.FullPath);
            Assert(terminalWindows.Count == 1, "The same terminal location created duplicate windows");
            var terminal = terminalWindows.Values.Single();
            await terminal.StopAsync();
            terminal.Close();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Assert(terminalWindows.Count == 0, "Closed terminal remained registered");
            openingUiTested = true;
        }
        finally
        {
            dragCandidate = null; dragLocation = null;
            foreach (var preview in previews.Values.ToArray()) preview.CloseOwnedFixture();
            foreach (var terminal in terminalWindows.Values.ToArray())
            {
                await terminal.StopAsync();
                terminal.Close();
            }
            tabs.Remove(tab);
            if (original is not null && tabs.Contains(original)) Tabs.SelectedItem = original;
            await SelectTransferView(null, false);
            TransferPane.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Checks that a failed profile save changes nothing, and that the connection dialog clears the
    /// password whenever the endpoint or authentication changes. The test profile gets a new Id, so
    /// real profiles are never overwritten. The finally block deletes it and restores the saved
    /// list and language.
    /// </summary>
    internal async Task RunProfilePersistenceFixtureAsync(ConnectionProfile source)
    {
        if (!PrivateUiDesktop.Verified ||
            !Environment.GetCommandLineArgs().Contains("--ui-test") ||
            source.Host != "127.0.0.1" ||
            source.Username != "rift-fixture") throw new InvalidOperationException();
        var before = profiles.ToArray();
        var profile = source with { Id = Guid.NewGuid(), Name = "Owned persisted UI VDS" };
        try
        {
            await PersistProfileAsync(profile, "owned persisted UI secret", true);
            Assert(profiles.Any(p => p.Id == profile.Id), "Successful persistence did not update the saved VDS list");
            // Holding the profiles file open with FileShare.Read blocks writers, so the next save
            // must fail with an IO or access error.
            await using (await Task.Run(() => new FileStream(ProfilesFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                var rejected = false;
                try { await PersistProfileAsync(profile with { Name = "must never appear in the UI" }, "owned rollback UI secret", true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { rejected = true; }
                // After the rejected save, the listed name and the stored password must still be
                // the earlier ones.
                Assert(rejected && profiles.Single(p => p.Id == profile.Id).Name == profile.Name,
                    "Failed storage published a phantom saved profile");
                Assert(await Task.Run(() => CredentialVault.Read(profile)) == "owned persisted UI secret",
                    "Failed UI save changed the prior password");
            }
            foreach (var language in new[] { "tr", "en" })
            {
                Localization.Apply(language); Exception? error = null;
                // The observer runs while the dialog is open. Its errors are captured and rethrown
                // once the dialog returns. Setting DialogResult to false always closes the dialog,
                // so the test cannot hang.
                Dialogs.ObserveConnectionFixture = fields =>
                {
                    try
                    {
                        Assert(fields.Password.Password == "owned cached UI password", "Owned password was not initially populated");
                        fields.Name.Text = "renamed profile";
                        fields.InitialPath.Text = "/different-folder";
                        Assert(fields.Password.Password == "owned cached UI password", "A display/path change incorrectly erased authentication");
                        foreach (var change in new Action[] {
                            () => fields.Host.Text = "localhost", () => fields.Port.Text = "2222",
                            () => fields.Username.Text = "other-fixture-user", () => fields.Authentication.SelectedIndex = 1,
                            () => fields.Key.Text = "C:\\owned-fixture-key" })
                        {
                            // The password is re-entered before each change, so every endpoint or
                            // authentication field is tested on its own.
                            fields.Password.Password = "owned reentered UI password"; change();
                            Assert(fields.Password.Password.Length == 0,
                                "Changed connection authority retained a password from the previous endpoint");
                        }
                        Assert(language != "en" || fields.Hint.Text.StartsWith("Connection details changed", StringComparison.Ordinal),
                            "Authentication-change hint was not translated");
                    }
                    catch (Exception ex) { error = ex; }
                    finally { fields.Window.DialogResult = false; }
                };
                try
                {
                    Assert(Dialogs.Connection(DialogOwner, profile, "owned cached UI password", []) is null,
                        "Owned cancelled connection dialog returned credentials");
                    if (error is not null) throw error;
                }
                finally { Dialogs.ObserveConnectionFixture = null; }
            }
        }
        finally
        {
            await Task.Run(() => ConnectionProfiles.Remove(profile));
            ApplySavedProfiles(before);
            Localization.Apply("tr"); Dialogs.ObserveConnectionFixture = null;
        }
    }

    /// <summary>
    /// Returns false outside --ui-test. For each language it saves a throwaway credential and opens
    /// settings with one host-key entry. It captures dark and light screenshots, clicks that
    /// profile's forget button and waits until the vault no longer holds the password.
    /// </summary>
    private async Task<bool> RunSettingsFixtureAsync(string output)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")) return false;
        foreach (var language in new[] { "tr", "en" })
        {
            Localization.Apply(language);
            var profile = new ConnectionProfile { Name = "Owned credential UI fixture", Host = "127.0.0.1", Username = "rift-fixture" };
            await Task.Run(() => CredentialVault.Save(profile, "fixture-only-settings-secret"));
            profiles.Add(profile);
            var window = BuildSettings([new("127.0.0.1", 22, "ssh-ed25519", "SHA256:owned-settings-fixture", "fixture-public-key")]);
            window.Show();
            try
            {
                ThemeService.Apply(true);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, $"settings-{language}-dark.png"));
                // Background checks: a red channel above 50 fails the dark palette, and below 220
                // fails the light one.
                if (((SolidColorBrush)window.Background).Color.R > 50) throw new InvalidOperationException("Settings dark palette failed");
                var panel = (StackPanel)((ScrollViewer)window.Content!).Content;
                var forget = panel.Children.OfType<Button>().Single(b => b.Content?.ToString()?.StartsWith(profile.Name, StringComparison.Ordinal) == true);
                forget.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // The vault is polled every 20 ms. After 10 seconds the token cancels Task.Delay,
                // which throws and ends the test.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                while (await Task.Run(() => CredentialVault.Read(profile)) is not null) await Task.Delay(20, timeout.Token);
                if (forget.IsEnabled) throw new InvalidOperationException("Credential deletion did not finish in settings");
                ThemeService.Apply(false);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, $"settings-{language}-light.png"));
                if (((SolidColorBrush)window.Background).Color.R < 220) throw new InvalidOperationException("Settings light palette failed");
            }
            finally
            {
                // The temporary profile and its credential are removed even when a screenshot or
                // check fails.
                window.Close(); profiles.Remove(profile);
                await Task.Run(() => CredentialVault.Delete(profile));
            }
        }
        Localization.Apply("tr"); ThemeService.Apply(true);
        return true;
    }

    /// <summary>
    /// Captures the current preferences reference before the background write. Write errors are
    /// reported through Guard.
    /// </summary>
    private async Task SavePreferences() { var snapshot = preferences; await Guard(() => Task.Run(() => JsonStore.Write(Localization.Path, snapshot))); }

    /// <summary>
    /// Concurrent reconnects of one profile share a single task, keyed by profile Id. The entry is
    /// removed in finally, so a later reconnect starts fresh.
    /// </summary>
    private Task Reconnect(ConnectionProfile profile)
    {
        if (pendingReconnects.TryGetValue(profile.Id, out var pending)) return pending;
        var operation = ReconnectOnce();
        pendingReconnects.Add(profile.Id, operation);
        return operation;

        async Task ReconnectOnce()
        {
            try { await ResumeConnection(profile); }
            finally { pendingReconnects.Remove(profile.Id); }
        }
    }

    /// <summary>
    /// Keeps an existing connection when it still answers. It makes up to two pings, each after a
    /// 305 ms wait. If both fail, ReconnectInPlace reconnects the same session in place, and only
    /// cancellation of lifetime is rethrown.
    /// </summary>
    private async Task ReuseSession(ServerSession active, ConnectionProfile profile, string secret)
    {
        Exception? liveness = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            await Task.Delay(305, lifetime.Token);
            try { await active.Fs.ExistsAsync("/", lifetime.Token); liveness = null; break; }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { throw; }
            catch (Exception ex) { liveness = ex; }
        }
        if (liveness is not null) { await ReconnectInPlace(active, profile, secret); return; }

        // The session gets the new profile and secret first, and only then is the profile stored;
        // a password is kept saved only when the vault already holds one for this profile.
        active.UpdateProfile(profile, secret);
        await PersistProfileAsync(profile, secret, secret is not null && await Task.Run(() => CredentialVault.Read(profile)) is not null);
        await SelectTransferView(active, false);
        // A local tab moves to the profile's start folder, or to the server's working directory
        // when it has none. A remote tab keeps its path, and with no tab the profile's start
        // folder is used unnormalized.
        var initial = Current is { Session: null } ? Paths.Remote(profile.InitialPath.Length > 0 ? profile.InitialPath : (active.Fs as RemoteConnection)?.WorkingDirectory ?? "/") : Current?.Path ?? profile.InitialPath;
        await Navigate(initial, false, active, true);
        SetEnvironmentHeader(active);
        Notice(TextCatalog.T("Mevcut bağlantı yenilendi. Dosya ve terminal oturumları korunuyor."));
        Status.Text = TextCatalog.T("Mevcut SSH bağlantısı korunuyor.");
    }

    /// <summary>
    /// The menu is rebuilt on every open. With no profile selected, setting Handled suppresses the
    /// menu entirely.
    /// </summary>
    private void ServerContext(object sender, ContextMenuEventArgs e)
    {
        var menu = Servers.ContextMenu!; menu.Items.Clear();
        var profile = Servers.SelectedItem as ConnectionProfile;
        if (profile is null) { e.Handled = true; return; }
        // Each item runs its action through Guard, so failures are reported instead of escaping
        // the click handler.
        void Add(string text, Func<Task> action) { var item = new MenuItem { Header = text }; item.Click += ((_, _) => _ = Guard(action)); menu.Items.Add(item); }
        Add(TextCatalog.T("Bağlan"), () => Reconnect(profile)); Add(TextCatalog.T("VDS profilini düzenle"), () => AddConnection(profile));
        Add(TextCatalog.T("Kayıtlı parolayı unut"), () => ForgetSavedPassword(profile));
        // RemoveProfile asks first, then deletes the profile and its stored credential together
        // and reloads the saved list.
        Add(TextCatalog.T("VDS profilini kaldır"), () => RemoveProfile(profile));
    }

    /// <summary>
    /// Gathers driver status and free drive letters on the thread pool, then only shows them.
    /// Nothing is installed.
    /// </summary>
    private async void Drive(object s, RoutedEventArgs e) => await Guard(async () =>
    {
        (var capability, var letters) = await Task.Run(() =>
            (RIFT.VirtualDrive.DriveCapability.Inspect(), RIFT.VirtualDrive.DriveCapability.AvailableLetters()));
        Dialogs.Info(DialogOwner, "RIFT Drive", capability.Message + TextCatalog.F("\n\nWinFsp kurulum dizini bulundu: {0}", capability.WinFspInstalled) +
            TextCatalog.T("\nBoş sürücü harfleri: ") + string.Join(", ", letters) +
            TextCatalog.T("\n\nWinFsp: https://winfsp.dev\nHerhangi bir sürücü kurulumu otomatik yapılmaz."));
    });

    /// <summary>
    /// Builds the editor dialog. The path field is prefilled with the saved path, then the first
    /// detected install, then empty text.
    /// </summary>
    private async void CodeSettings(object s, RoutedEventArgs e) => await Guard(async () =>
    {
        var window = Dialogs.Window(DialogOwner, "RIFT Code Connect", 620, 430);
        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock { Text = "RIFT Code Connect", FontSize = 25, Margin = new Thickness(0, 0, 0, 18) });
        var found = await Task.Run(RIFT.CodeConnect.CodeConnect.Detect);
        var text = new TextBlock { Text = found.Count > 0 ? TextCatalog.T("Algılanan kurulumlar:\n") + string.Join("\n", found) : TextCatalog.T("VS Code bulunamadı."), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(text);
        panel.Children.Add(new TextBlock { Text = TextCatalog.T("Özel kurulum yolu (Microsoft imzası doğrulanır)"), Margin = new Thickness(0, 18, 0, 6) });
        var field = new TextBox { Text = codePath ?? found.FirstOrDefault() ?? "" };
        panel.Children.Add(field);
        var choose = new Button { Content = TextCatalog.T("Code.exe seç…"), HorizontalAlignment = HorizontalAlignment.Left };
        choose.Click += (_, _) => { var picker = new Forms.OpenFileDialog { CheckFileExists = true, Filter = TextCatalog.T("VS Code|Code.exe|Tüm dosyalar|*.*") }; if (picker.ShowDialog() == Forms.DialogResult.OK) field.Text = picker.FileName; };
        panel.Children.Add(choose);
        var save = new Button { Content = TextCatalog.T("Doğrula ve kaydet"), Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) => Guard(async () =>
        {
            // The trimmed path is verified off the UI thread. An untrusted result throws its
            // reason, which Guard shows, and leaves the dialog open.
            var inspection = await Task.Run(() => RIFT.CodeConnect.CodeConnect.Verify(field.Text.Trim()));
            if (!inspection.Trusted) throw new InvalidOperationException(inspection.Reason);
            // The path returned by the inspection is stored, not the text typed into the field.
            // Stored where startup reads it back: the plain path in vscode.json.
            await Task.Run(() => JsonStore.Write(Path.Combine(Paths.DataRoot, "vscode.json"), inspection.ExecutablePath));
            codePath = inspection.ExecutablePath; window.Close(); Notice(TextCatalog.T("RIFT Code Connect kuruldu."));
        });
        panel.Children.Add(save);
        panel.Children.Add(new TextBlock { Text = TextCatalog.T("Remote SSH, Windows OpenSSH yapılandırmasını kullanır. Agent desteği OpenSSH üzerinden sağlanır. Uzantı kurulmadan önce onay istenir. Workspace Trust korunur."), TextWrapping = TextWrapping.Wrap, Opacity = .65, Margin = new Thickness(0, 16, 0, 0) });
        window.Content = panel; window.ShowDialog();
    });

    private async void Settings(object s, RoutedEventArgs e) => await Guard(ShowSettings);
    /// <summary>
    /// settingsOpen blocks a second settings dialog, and the finally block resets it even if
    /// loading or building fails.
    /// </summary>
    private async Task ShowSettings()
    {
        if (settingsOpen) return;
        settingsOpen = true;
        // The trust entries are read on the thread pool, cancelled with the window's lifetime
        // token, before the modal dialog is built.
        try { BuildSettings(await Task.Run(() => trust.All, lifetime.Token)).ShowDialog(); }
        finally { settingsOpen = false; }
    }

}
