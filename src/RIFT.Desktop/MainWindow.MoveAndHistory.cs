/*
 * Drives the explorer window's move, history and UI self-test logic. A cut records the selection
 * in an internal clipboard. A paste is serialized through a single move gate, then either moves
 * entries inside one session or copies them with verified transfer jobs before VerifiedMove
 * removes the sources and records undo steps. Back and forward history are two stacks per tab that
 * swap entries only after a navigation succeeds. The two fixture methods run only under the
 * UI-test flag against a loopback fixture account; they exercise menus, themes, transfers and
 * moves and write screenshots and JSON evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RIFT.Core;
using RIFT.Security;
using RIFT.TransferEngine;
using RIFT.WindowsIntegration;
using static RIFT.Core.TextCatalog;

namespace RIFT.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Builds a temporary tab on the fixture server, checks the themed context menus and the
    /// menu-driven transfers against real SFTP jobs, and always removes the tab and restores the
    /// Turkish dark theme.
    /// </summary>
    internal async Task RunExplorerFixtureAsync(ServerSession session, string root, string output)
    {
        // Refuses to run unless the process was started with the UI-test flag and the session
        // points at the loopback fixture account.
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")
            || session.Profile.Host != "127.0.0.1" || session.Profile.Username != "rift-fixture") throw new InvalidOperationException();

        var original = Current;
        var tab = new ExplorerTab { Session = session, Name = session.Profile.Name, Path = root };
        tabs.Add(tab);
        Tabs.SelectedItem = tab;
        try
        {
            // Seeds a folder holding one small JSON file so that the listing has a known entry to
            // right-click.
            await Task.Run(() => session.Use(async fs =>
            {
                await fs.CreateDirectoryAsync(root + "/explorer-project");
                await using var file = await fs.OpenWriteAsync(root + "/explorer-project/package.json", false);
                await file.WriteAsync("{\"owned\":true}"u8.ToArray());
            }));
            await Navigate(root, false, null, false);
            TransferPane.Visibility = Visibility.Collapsed;

            // Four passes in the order tr-dark, tr-light, en-dark, en-light; each produces its own
            // screenshot suffix.
            foreach (var language in new[] { "tr", "en" })
            foreach (var dark in new[] { true, false })
            {
                ApplyMainLanguage(language);
                ThemeService.Apply(dark);
                // Re-filtering after the language and theme switch rebuilds the listing, so the
                // entry is looked up again on every pass.
                await Filter();
                Files.SelectedItem = all.Single(e => e.Name == "explorer-project");
                BuildContext(Files, null);
                var menu = Files.ContextMenu!;
                menu.PlacementTarget = Files;
                menu.Placement = PlacementMode.RelativePoint;
                menu.HorizontalOffset = 190;
                menu.VerticalOffset = 90;
                // The menu is opened at a fixed offset from the file list so that the captured
                // images line up between passes.
                menu.IsOpen = true;
                try
                {
                    var suffix = language + "-" + (dark ? "dark" : "light");
                    var menuImage = await UiEvidence.CaptureElementAsync(menu, Path.Combine(output, "explorer-context-" + suffix + ".png"));
                    var pixel = new byte[4];
                    // Samples one pixel at x=3, halfway down the captured menu, where the left
                    // gutter sits. Dark themes need all three channels below 110; light themes
                    // need the first channel above 150.
                    menuImage.CopyPixels(new System.Windows.Int32Rect(3, menuImage.PixelHeight / 2, 1, 1), pixel, 4, 0);
                    Check(dark ? pixel[0] < 110 && pixel[1] < 110 && pixel[2] < 110 : pixel[0] > 150,
                        "Context menu retained an unthemed native gutter");
                    Check(menu.Template.FindName("PopupShell", menu) is Border
                        && ((StackPanel)((MenuItem)menu.Items[0]).Header).Children.OfType<Button>().Count() == 5,
                        "Explorer action strip/template is missing");
                    var code = menu.Items.OfType<MenuItem>().Single(m => m.Header?.ToString() == "RIFT Code Connect");
                    code.IsSubmenuOpen = true;
                    // Waiting for ApplicationIdle lets the submenu popup open and lay out before
                    // its template part is looked up.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                    if (code.Template.FindName("PART_Popup", code) is not Popup { Child: FrameworkElement submenu })
                        throw new InvalidOperationException("Code submenu did not open");
                    await UiEvidence.CaptureElementAsync(submenu, Path.Combine(output, "explorer-submenu-" + suffix + ".png"));
                    code.IsSubmenuOpen = false;
                    await UiEvidence.CaptureAsync(this, Path.Combine(output, "explorer-main-" + suffix + ".png"));
                }
                finally { menu.IsOpen = false; }
            }

            // Toggles the breadcrumb bar into the editable address box and back, and checks each
            // state.
            EditAddress();
            Check(Address.IsVisible && Address.Text == root, "Editable breadcrumb path is unavailable");
            FinishAddress();
            Check(Breadcrumbs.Children.OfType<Button>().Any() && !Address.IsVisible, "Breadcrumb view did not return");

            // Switches the sort to Modified and back so both orderings get rendered; the original
            // field is restored before the final filter.
            var previousSort = sortField;
            sortField = ExplorerSort.Modified;
            await Filter();
            sortField = previousSort;
            await Filter();
            explorerThemeUiTested = true;

            ApplyMainLanguage("tr");
            ThemeService.Apply(true);
            Files.SelectedItems.Clear();
            BuildContext(Files, null);
            // With the selection cleared, the menu is built for the folder background, where the
            // upload item is looked up by its translated header.
            var upload = Files.ContextMenu!.Items.OfType<MenuItem>()
                .Single(m => m.Header?.ToString() == T("Dosya yükle…"));
            var local = Path.Combine(Paths.DataRoot, "menu-source.dat");
            var destination = Path.Combine(Paths.DataRoot, "menu-downloads");
            // Uses one MiB of random bytes so that the download check can compare the round trip
            // byte for byte.
            var data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(1_048_576);
            await Task.Run(async () =>
            {
                Directory.CreateDirectory(destination);
                await File.WriteAllBytesAsync(local, data);
            });
            // The upload selection is set before the Click is raised and is cleared again in
            // finally.
            fixtureUploadSelection = [local];
            upload.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Waits for every operation the menu click started, so the job list below is complete.
            await Task.WhenAll(activeOperations.ToArray());
            Check(session.Engine.Jobs.Last(j => j.Source == local).State == TransferState.Completed, "Upload menu did not finish its real SFTP job");

            await Navigate(root, false, null, false);
            Files.SelectedItem = all.Single(e => e.Name == "menu-source.dat");
            BuildContext(Files, null);
            // The download directory is likewise set before the download item's Click is raised.
            fixtureDownloadDirectory = destination;
            Files.ContextMenu!.Items.OfType<MenuItem>()
                .Single(m => m.Header?.ToString() == T("Bilgisayara indir…"))
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Task.WhenAll(activeOperations.ToArray());

            var downloaded = Path.Combine(destination, "menu-source.dat");
            // The download must match the uploaded bytes and carry zone value 3 in its zone mark.
            Check((await Task.Run(() => File.ReadAllBytes(downloaded))).SequenceEqual(data)
                && ZonePolicy.ReadZone(downloaded) == 3u,
                "Download menu did not deliver verified data with the Windows security zone");

            // The pane is hidden first so that the first click has to open it and the second has
            // to close it.
            TransferPane.Visibility = Visibility.Collapsed;
            TransfersCommand.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.WhenAll(activeOperations.ToArray());
            Check(TransferPane.IsVisible && transferSession == session && UploadFilesButton.IsEnabled,
                "Transfers command did not open the current server queue");
            TransfersCommand.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(!TransferPane.IsVisible, "Transfers command did not close its pane");
            transferMenuUiTested = true;
        }
        finally
        {
            fixtureUploadSelection = null;
            fixtureDownloadDirectory = null;
            tabs.Remove(tab);
            // Goes back to the tab that was selected before, unless that tab has been closed in
            // the meantime.
            if (original != null && tabs.Contains(original)) Tabs.SelectedItem = original;
            await SelectTransferView(null, false);
            TransferPane.Visibility = Visibility.Collapsed;
            ApplyMainLanguage("tr");
            ThemeService.Apply(true);
        }
    }
    /// <summary>
    /// Starts a cut. Nothing changes while a move holds the gate or when the selection is empty.
    /// </summary>
    void BeginCut()
    {
        // A count of zero means that PasteMove holds the gate's only slot.
        if (moveGate.CurrentCount == 0)
        {
            Notice(T("Önce devam eden taşıma işleminin bitmesini bekleyin."));
            return;
        }
        var selection = Selected();
        if (selection.Length == 0) return;
        // A fresh token per cut is passed both to the shell and to the clipboard tuple, together
        // with the session and the selection.
        var token = Guid.NewGuid().ToString("N");
        ShellFiles.SetCutToken(token);
        internalClipboard = (Session, selection, true, token);
        Notice(T("Kesilen öğeleri RIFT içindeki hedef klasöre yapıştırın. Kaynak, doğrulanan teslimattan sonra geri alınabilir biçimde taşınır."));
    }
    /// <summary>
    /// Gate that must pass before any source is removed. Each job must be Completed, have hash
    /// verification on and carry a PublicationHash of exactly 64 characters. One failing job throws
    /// for the whole batch.
    /// </summary>
    static void EnsureDelivered(IReadOnlyList<TransferJob> jobs)
    {
        if (jobs.Any(j => j.State != TransferState.Completed || !j.VerifyHash
            || j.PublicationHash is not { Length: 64 }))
            throw new IOException(T("Hedef teslimatı doğrulanmadı; kesilen kaynak silinmedi."));
    }
    /// <summary>
    /// Allows only one move at a time. WaitAsync(0) returns at once, so a second paste fails with a
    /// notice instead of queueing. The slot is released even when the move throws.
    /// </summary>
    async Task PasteMove(ServerSession? sourceSession, IReadOnlyList<RemoteEntry> selection,
        ServerSession? targetSession, string target)
    {
        if (!await moveGate.WaitAsync(0, lifetime.Token))
            throw new IOException(T("Önce devam eden taşıma işleminin bitmesini bekleyin."));
        try { await PasteMoveCore(sourceSession, selection, targetSession, target); }
        finally { moveGate.Release(); }
    }

    /// <summary>
    /// Same-session pastes become server-side renames. Every other case copies first, checks each
    /// delivery, and only then lets VerifiedMove's Finish act on the sources, pushing one undo
    /// action per receipt.
    /// </summary>
    async Task PasteMoveCore(ServerSession? sourceSession, IReadOnlyList<RemoteEntry> selection,
        ServerSession? targetSession, string target)
    {
        if (selection.Count == 0) return;
        // A matching non-null session means both ends are on one server, so no data is copied.
        if (sourceSession != null && sourceSession == targetSession)
        {
            await Task.Run(() => sourceSession.Use(async fs =>
            {
                foreach (var entry in selection)
                {
                    var destination = Paths.Remote(target + "/" + entry.Name);
                    // Rejects moving a folder into its own subtree. For entry /a and target /a/b
                    // the destination is /a/b/a, which starts with /a/ and throws. Entries moved
                    // earlier in the loop stay moved.
                    if (entry.IsDirectory && destination.StartsWith(entry.FullPath + "/", StringComparison.Ordinal))
                        throw new InvalidOperationException(T("Bir klasör kendi içine taşınamaz."));
                    await fs.RenameAsync(entry.FullPath, destination);
                }
            }));
            internalClipboard = null;
            if (Session == targetSession && Current?.Path == target) await Navigate(target, false, null, false);
            return;
        }

        // The source inventory is captured before any copy starts and is later handed to the finish
        // along with the journal.
        var inventory = sourceSession == null ? await Task.Run(() => VerifiedMove.CaptureLocal(selection.Select(e => e.FullPath), lifetime.Token))
            : await Task.Run(() => sourceSession.Use(fs => VerifiedMove.CaptureRemoteAsync(fs, selection, lifetime.Token)));
        IReadOnlyList<TransferJob> sourceDelivery;
        if (sourceSession == null && targetSession == null)
        {
            sourceDelivery = await Task.Run(() => LocalVerifiedCopy.CopyAsync(inventory, target, lifetime.Token));
        }
        else if (sourceSession == null)
        {
            // Records the existing job ids so that the jobs added by QueueUploads can be found as
            // the set difference.
            var prior = targetSession!.Engine.Jobs.Select(j => j.Id).ToHashSet();
            await QueueUploads(targetSession!, selection.Select(e => e.FullPath), target);
            sourceDelivery = targetSession.Engine.Jobs.Where(j => !prior.Contains(j.Id)).ToArray();
            await RunTransfers(targetSession, false);
            EnsureDelivered(sourceDelivery);
        }
        else
        {
            // A remote-to-remote move first downloads into a new local cache folder; a
            // remote-to-local move downloads straight into the target.
            var destination = targetSession == null ? target : await Task.Run(ShellFiles.NewCache);
            var prior = sourceSession.Engine.Jobs.Select(j => j.Id).ToHashSet();
            await QueueDownloads(sourceSession, selection, destination);
            sourceDelivery = sourceSession.Engine.Jobs.Where(j => !prior.Contains(j.Id)).ToArray();
            await RunTransfers(sourceSession, false);
            // The download jobs must pass EnsureDelivered before any staging upload or source change
            // happens.
            EnsureDelivered(sourceDelivery);
            if (targetSession != null)
            {
                // Takes an inventory of the staging folder, which serves as the reference for
                // checking the uploaded copies.
                var staging = await Task.Run(() => VerifiedMove.CaptureLocal([destination], lifetime.Token));
                var targetPrior = targetSession.Engine.Jobs.Select(j => j.Id).ToHashSet();
                // Uploads each staged item by name from the cache folder to the target server.
                await QueueUploads(targetSession, selection.Select(e => Path.Combine(destination, e.Name)), target);
                var targetDelivery = targetSession.Engine.Jobs.Where(j => !targetPrior.Contains(j.Id)).ToArray();
                await RunTransfers(targetSession, false);
                EnsureDelivered(targetDelivery);
                // Checks the target jobs against the staging inventory as well as against the
                // per-job rule in EnsureDelivered.
                VerifiedMove.VerifyDeliveries(staging, targetDelivery);
            }
        }
        // Keeps one journal folder per source: "local" for the machine itself, otherwise a token
        // built from the profile and its host fingerprint.
        var journal = Path.Combine(Paths.DataRoot, "moves", sourceSession == null ? "local"
            : ConnectionIdentity.Token(sourceSession.Profile, sourceSession.Factory.Security.Fingerprint));
        if (Environment.GetCommandLineArgs().Contains("--ui-test"))
        {
            // Under the UI-test flag, writes the inventory and the source jobs as indented JSON
            // evidence named after the inventory's locality.
            var evidence = Path.Combine(AppContext.BaseDirectory, "ui-evidence", "move-"
                + (inventory.Remote ? "remote" : "local") + ".json");
            await File.WriteAllTextAsync(evidence, JsonSerializer.Serialize(new { Inventory = inventory, Jobs = sourceDelivery },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        var result = sourceSession == null ? await Task.Run(() => VerifiedMove.FinishLocalAsync(inventory, sourceDelivery, journal, lifetime.Token))
            : await Task.Run(() => sourceSession.Use(fs => VerifiedMove.FinishRemoteAsync(fs, inventory, sourceDelivery, journal, lifetime.Token)));
        foreach (var receipt in result.Receipts)
            undo.Push(() => sourceSession == null
                ? Task.Run(() => VerifiedMove.Reverse(receipt, journal))
                : sourceSession.Use(fs => VerifiedMove.Reverse(receipt,
                    journal, fs)));
        internalClipboard = null;
        // Refreshes before any partial failure is reported, so that the listing already shows the
        // sources that were kept and the ones that moved.
        if (Session == targetSession && Current?.Path == target) await Navigate(target, false, null, false);
        if (result.Errors.Count > 0)
            throw new IOException(T("Bazı kaynaklar korunarak bırakıldı: ") + string.Join("; ", result.Errors));
        Notice(F("{0} öğe doğrulanarak taşındı. Ctrl+Z kaynağı geri getirir; hedef kopyası korunur.", result.Receipts.Count));
    }

    /// <summary>
    /// Runs a round trip on the fixture: a local file goes to the server, comes back to a local
    /// folder, and both moves are then undone.
    /// </summary>
    internal async Task RunMoveFixtureAsync(ServerSession session, string root)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")
            || session.Profile.Host != "127.0.0.1" || session.Profile.Username != "rift-fixture")
            throw new InvalidOperationException();
        var local = Path.Combine(Paths.DataRoot, "move-fixture");
        var source = Path.Combine(local, "taşı.txt");
        await Task.Run(async () =>
        {
            Directory.CreateDirectory(local);
            await File.WriteAllTextAsync(source, "owned move fixture");
            // Adds a Zone.Identifier alternate stream so that the file carries a zone mark through
            // the move.
            await File.WriteAllTextAsync(source + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
        });
        var selected = new[] { new RemoteEntry("taşı.txt", source, false, false, 0, DateTime.UnixEpoch, "") };
        // Local to remote: the local source file must be gone afterwards.
        await PasteMove(null, selected, session, root);
        if (await Task.Run(() => File.Exists(source)))
            throw new InvalidOperationException("Local move source remained");
        var remote = await Task.Run(() => session.Use(fs => fs.ListAsync(root)));
        var download = Path.Combine(local, "download");
        await Task.Run(() => Directory.CreateDirectory(download));
        // Remote to local, into a download subfolder; the content must come back unchanged.
        await PasteMove(session, [remote.Single(e => e.Name == "taşı.txt")], null, download);
        if (await Task.Run(() => File.ReadAllText(Path.Combine(download, "taşı.txt"))) != "owned move fixture")
            throw new InvalidOperationException("Remote move destination differs");
        // Undo is last in, first out, so the remote-to-local move is reversed first and the local
        // upload second. Only then can the original file exist again.
        if (!undo.TryPop(out var latest)) throw new InvalidOperationException();
        await latest();
        if (!undo.TryPop(out var earlier)) throw new InvalidOperationException();
        await earlier();
        if (!await Task.Run(() => File.Exists(source)))
            throw new InvalidOperationException("Move source restore failed");
    }
    /// <summary>
    /// Caps a history stack at 128 entries by dropping the oldest. At 128, the 127 newest are taken
    /// from the top, reversed and pushed back oldest-first, and then the new location is pushed,
    /// giving 128 again.
    /// </summary>
    static void PushHistory(Stack<ExplorerLocation> stack, ExplorerLocation location)
    {
        if (stack.Count >= 128)
        {
            var retained = stack.Take(127).Reverse().ToArray();
            stack.Clear();
            foreach (var value in retained) stack.Push(value);
        }
        stack.Push(location);
    }
    void UpdateNavigationControls()
    {
        // Both history buttons stay disabled while a traversal runs, which blocks re-entrant
        // clicks. A null tab leaves the comparison null, which reads as false.
        BackButton.IsEnabled = !traversingHistory && Current?.Back.Count > 0;
        ForwardButton.IsEnabled = !traversingHistory && Current?.Forward.Count > 0;
        // Home has an empty path, so Up is disabled there.
        UpButton.IsEnabled = Current?.Path.Length > 0;
        RefreshAddressChrome();
        UpdateFileCommands();
    }
    void OpenHome(bool history)
    {
        if (Current is not { } tab) return;
        // The home page is recorded only when leaving a real location; a tab already at home with
        // no session adds no duplicate entry. A new navigation also clears the forward stack.
        if (history && (tab.Path.Length > 0 || tab.Session != null))
        {
            PushHistory(tab.Back, new ExplorerLocation(tab.Session, tab.Path));
            tab.Forward.Clear();
        }
        tab.Session = null;
        tab.Path = "";
        tab.Name = T("Giriş");
        Tabs.Items.Refresh();
        ShowHome();
        UpdateNavigationControls();
    }
    /// <summary>
    /// Moves one step back or forward. The target is peeked, not popped, so a failed navigation
    /// leaves both stacks untouched.
    /// </summary>
    async Task TraverseHistory(bool backwards)
    {
        if (traversingHistory || Current is not { } tab) return;
        var source = backwards ? tab.Back : tab.Forward;
        var destination = backwards ? tab.Forward : tab.Back;
        if (!source.TryPeek(out var target)) return;
        var previous = new ExplorerLocation(tab.Session, tab.Path);
        traversingHistory = true;
        UpdateNavigationControls();
        try
        {
            bool traversed;
            if (target.Path.Length == 0)
            {
                // An empty target path stands for home. It is opened without history so that only
                // this method changes the stacks.
                OpenHome(false);
                traversed = true;
            }
            else traversed = await Navigate(target.Path, false, target.Session, true);
            // Pops only if the navigation succeeded, the same tab is still current and the stack
            // top is still the target. The location left behind then goes onto the opposite stack.
            if (traversed && Current == tab && source.TryPeek(out var actual) && actual == target)
            {
                source.Pop();
                PushHistory(destination, previous);
            }
        }
        finally
        {
            traversingHistory = false;
            UpdateNavigationControls();
        }
    }
    void SetEnvironmentHeader(ServerSession? session)
    {
        // The banner and its user@host:port label appear only for a remote session; with no
        // session the label is emptied.
        RemoteBanner.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
        RemoteLabel.Text = session is null ? "" : F("●  UZAK SUNUCU   {0}@{1}:{2}   ·   SSH / SFTP",
            session.Profile.Username, session.Profile.Host, session.Profile.Port);
    }
}
