/*
 * Lets an explorer tab take over an SSH session that is already open, and runs a guarded UI
 * self-test of how tabs switch between remote and local folders. ReconnectInPlace swaps in a new
 * connection only when the current one cannot be reused, then renames and selects the session's
 * tab and navigates it. The test drives Navigate, TraverseHistory, OpenHome and OpenHost on
 * fixture tabs and checks Session, Current.Path and the listing after each step. Its finally block
 * removes the fixture tabs whether or not a check failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;

namespace RIFT.Desktop;

public partial class MainWindow : Window
{
    private async Task ReconnectInPlace(ServerSession active, ConnectionProfile profile,
        string secret)
    {
        // When a secret is supplied, a file system that the check below will not keep is disposed
        // on a worker thread first.
        if (secret != null && active.Fs is not RemoteConnection { IsConnected: true })
            await Task.Run(DisposeLater(active.Fs));
        // The session takes the profile, and the secret when one is supplied, before connecting.
        active.UpdateProfile(profile, secret);
        // An existing connected RemoteConnection is kept, so its terminals and transfers continue;
        // anything else is replaced.
        if (active.Fs is not RemoteConnection previousRemote || !previousRemote.IsConnected)
        {
            // The connection is opened before the gate is taken, so the gate is never held during
            // the network handshake.
            var remote = await Task.Run(ConnectFor(active));
            // The wait observes lifetime.Token, so closing the window cancels it instead of
            // blocking on a held gate; the new connection is then disposed.
            try { await active.Gate.WaitAsync(lifetime.Token); }
            catch { await Task.Run(DisposeLater(remote)); throw; }
            var previous = active.Fs;
            try
            {
                active.Fs = remote;
            }
            finally { active.Gate.Release(); }
            // The old file system is disposed only after the gate is released, and off the UI
            // thread.
            await Task.Run(DisposeLater(previous));
        }
        active.Profile = profile;
        // Every tab sharing this session takes the new profile name, not only the one being
        // selected.
        foreach (var other in tabs.Where(tab => tab.Session == active))
            other.Name = profile.Name;
        // The first tab bound to the session is the one used; a new tab is created only if none
        // exists.
        var authoritative = tabs.FirstOrDefault(tab => tab.Session == active)
            ?? new ExplorerTab { Session = active, Name = profile.Name };
        if (!tabs.Contains(authoritative)) tabs.Add(authoritative);
        Tabs.SelectedItem = authoritative;
        Tabs.Items.Refresh();
        // Fallback order: the tab's path, then the profile's initial path, then the remote working
        // directory, then "/". For example, an empty tab path and empty InitialPath over a
        // non-remote Fs gives "/".
        var path = authoritative.Path.Length > 0
            ? authoritative.Path
            : (profile.InitialPath.Length > 0 ? profile.InitialPath
                : (active.Fs as RemoteConnection)?.WorkingDirectory ?? "/");
        await Navigate(path);
        Notice(TextCatalog.T("Mevcut SSH oturumu kullanılıyor. Açık terminal ve aktarımlar korundu."));
    }

    /// <summary>
    /// Opens a session for a profile with none on its route. The host key is checked against the
    /// trust store; an unknown key is put to the user, or refused outright under the Reject
    /// policy. A profile with a jump profile connects through a JumpHostRouter, which the factory
    /// disposes with itself. The session is published only once it is connected and its transfer
    /// queue, kept per route and pinned key, is loaded; a home tab, or else a new tab, then lists
    /// the start folder.
    /// </summary>
    private async Task ConnectNewProfile(ConnectionProfile profile, string secret)
    {
        bool Approve(PeerKey key) => profile.Policy != VerificationPolicy.Reject && Dispatcher.Invoke(() => MessageBox.Show(DialogOwner,
            TextCatalog.F("{0}:{1} sunucusunun anahtarı tanınmıyor.\n{2} {3}\n\nParmak izini sunucu yöneticinizle doğruladıysanız bu anahtara güvenilsin mi?", key.Host, key.Port, key.Algorithm, key.Fingerprint),
            TextCatalog.T("RIFT — Sunucu kimliği"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes);
        ConnectionFactory factory;
        if (profile.JumpProfileId is Guid jumpId)
        {
            var jump = profiles.FirstOrDefault(p => p.Id == jumpId) ?? throw new IOException(TextCatalog.T("Jump profili bulunamadı."));
            factory = JumpHostRouter.Factory(jump, await Task.Run(() => CredentialVault.Read(jump)) ?? "", profile, secret, trust, Approve);
        }
        else factory = new ConnectionFactory(profile, secret, trust, Approve);
        RemoteConnection? fs = null;
        ServerSession session;
        try
        {
            fs = await Task.Run(() => factory.ConnectAsync(lifetime.Token));
            var identity = ConnectionIdentity.Token(profile, factory.Security!.Fingerprint);
            var engine = await Task.Run(() => new TransferEngine.TransferEngine(Path.Combine(Paths.DataRoot, "transfers", identity + ".json"),
                async ct => await factory.ConnectAsync(ct), identity));
            session = new ServerSession(profile, factory, fs, engine);
        }
        catch
        {
            // Nothing was published, so the connection and the factory, with its route, go now.
            if (fs is not null) await fs.DisposeAsync();
            factory.Dispose();
            throw;
        }
        sessions.Add(session);
        var tab = Current is { Session: null, Path.Length: 0 } home ? home : new ExplorerTab();
        if (!tabs.Contains(tab)) tabs.Add(tab);
        Tabs.SelectedItem = tab;
        await Navigate(profile.InitialPath.Length > 0 ? profile.InitialPath : fs.WorkingDirectory, false, session, true);
    }

    /// <summary>
    /// Connects a profile with its saved password, if any, without opening the connection dialog.
    /// The current rows are dropped first, and any listing still in flight is made stale, so a
    /// failed connect leaves the tab empty; the failure itself is reported through Guard.
    /// </summary>
    private async Task OpenHost(ConnectionProfile profile)
    {
        navigation++; all = []; Files.ItemsSource = null;
        await Guard(async () => await ConnectProfile(profile, await Task.Run(() => CredentialVault.Read(profile))));
    }

    private async Task RunNavigationOwnershipUiTest(ServerSession session, string root,
        string output)
    {
        // Runs only with --ui-test on the command line and the local fixture account; otherwise it
        // throws.
        if (!Environment.GetCommandLineArgs().Contains("--ui-test") ||
            session.Profile.Host != "127.0.0.1" || session.Profile.Username != "rift-fixture")
            throw new InvalidOperationException();
        // Kept so the user's tab can be reselected in the finally block.
        var oldTab = Current;
        var fixture = new ExplorerTab
        { Session = session, Name = "Owned navigation fixture", Path = root };
        tabs.Add(fixture);
        Tabs.SelectedItem = fixture;
        // A local folder holding one sentinel file, used to tell local listings from the remote
        // ones.
        var local = Path.Combine(Paths.DataRoot, "navigation-local");
        await Task.Run(async () =>
        {
            Directory.CreateDirectory(local);
            await File.WriteAllTextAsync(Path.Combine(local, "local-sentinel.txt"), "local authority");
        });
        ExplorerTab? invalid = null;
        List<ExplorerTab> failures = [];
        try
        {
            await Navigate(root);
            OwnedTest(Session == session && Current?.Path == root, "Remote fixture location did not load");
            await Navigate(local, true, null, true);
            OwnedTest(Session is null && Current?.Path == local &&
                all.Single().Name == "local-sentinel.txt", "Local navigation kept remote authority");
            await TraverseHistory(true);
            OwnedTest(Session == session && Current?.Path == root, "Back lost remote authority");
            await TraverseHistory(false);
            OwnedTest(Session is null && Current?.Path == local, "Forward lost local authority");
            // Returns to the remote root so the failed local navigation starts from a remote view.
            await TraverseHistory(true);
            var backCount = fixture.Back.Count;
            var failed = false;
            // A missing local folder must throw and leave the session, path, back history and
            // remote listing (only ui-test- files) unchanged.
            try { await Navigate(Path.Combine(local, "missing"), true, null, true); }
            catch (DirectoryNotFoundException) { failed = true; }
            OwnedTest(failed && Session == session &&
                Current?.Path == root && fixture.Back.Count == backCount &&
                all.All(entry => !entry.IsDirectory && entry.Name.StartsWith("ui-test-", StringComparison.Ordinal)),
                "Failed local navigation changed the displayed remote authority/history");
            // The delete button is captured from a menu built over the remote listing, then
            // clicked after moving to the local folder.
            Files.SelectedItem = all.First();
            BuildContext(Files, null);
            var remove = (Files.ContextMenu!.Items.OfType<MenuItem>().First().Header as StackPanel)!
                .Children.OfType<Button>().Single(button => AutomationProperties.GetName(button) ==
                    TextCatalog.T("Sil"));
            await Navigate(local, true, null, true);
            Files.SelectedItem = all.Single();
            remove.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Waits for every running operation so the click's work has finished before the
            // checks.
            await Task.WhenAll(activeOperations.ToArray());
            // The stale click must only post a notice; the sentinel file has to survive.
            OwnedTest(NoticeText.Text == TextCatalog.T("Konum değişti. Menüyü yeni konumda tekrar açın.") &&
                await Task.Run(() => File.Exists(Path.Combine(local, "local-sentinel.txt"))),
                "Stale context menu acted on a different location");
            await TraverseHistory(true);
            OpenHome(true);
            OwnedTest(Session is null && Current?.Path == "",
                "Home did not clear remote location");
            await TraverseHistory(true);
            OwnedTest(Session == session && Current?.Path == root,
                "Back from Home lost its server");
            // This tab has no session and a missing path; selecting it must clear rows left by the
            // previous tab.
            invalid = new ExplorerTab { Name = "Owned invalid tab", Path = Path.Combine(local, "missing") };
            tabs.Add(invalid);
            Tabs.SelectedItem = invalid;
            OwnedTest(all.Count == 0 && Files.ItemsSource is null,
                "A switched tab retained another server's selectable rows");
            // Each failed open uses the Reject verification policy and must not bring back another
            // server's listing.
            await OpenOwnedFailure(true);
            OwnedTest(all.Count == 0 && Session is null,
                "Failed tab listing restored another server's data");
            Tabs.SelectedItem = fixture;
            await OpenOwnedFailure(false);
            await Navigate(root);
            await UiEvidence.CaptureAsync(this, Path.Combine(output, "navigation-remote-restored.png"));
            // Set only after every check has passed.
            navigationScopeUiTested = true;
        }
        finally
        {
            // Fixture tabs are removed even when a check threw.
            if (invalid is not null) tabs.Remove(invalid);
            foreach (var failure in failures) tabs.Remove(failure);
            tabs.Remove(fixture);
            if (oldTab is not null && tabs.Contains(oldTab)) Tabs.SelectedItem = oldTab;
            await SelectTransferView(null);
            TransferPane.Visibility = Visibility.Collapsed;
        }

        async Task OpenOwnedFailure(bool useLocal)
        {
            // Drops the current tab so only the failing tab remains selected.
            tabs.Remove(Current);
            var profile = new ConnectionProfile
            {
                Name = "owned navigation failure",
                Host = "127.0.0.1",
                Username = "rift-fixture",
                Policy = VerificationPolicy.Reject,
                InitialPath = useLocal ? Path.Combine(Paths.DataRoot, "navigation-local")
                    : Path.Combine(root, "missing-remote-owner")
            };
            var tab = new ExplorerTab { Name = profile.Name, Path = profile.InitialPath };
            tabs.Add(tab); failures.Add(tab);
            Tabs.SelectedItem = tab;
            await OpenHost(profile);
        }
    }
}
