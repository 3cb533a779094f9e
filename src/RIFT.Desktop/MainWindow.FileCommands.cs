/*
 * Implements the main window's file commands and the UI event handlers that start them. Each
 * command reads Session once into a local and branches on it: null means the local file system,
 * otherwise a remote session that provides a file-system factory, a transfer engine and a profile.
 * Later awaits keep using that captured session even if Session changes meanwhile. Remote
 * transfers follow one pattern: QueueDownloads or QueueUploads, then RunTransfers, then the
 * engine's Jobs are inspected for the outcome. Handlers run every async command through Guard, and
 * commands that change files finish by calling Navigate on the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Renci.SshNet;
using RIFT.Core;
using RIFT.RemoteApps;
using RIFT.Security;
using RIFT.Sftp;
using RIFT.Sync;
using RIFT.Terminal;
using RIFT.TransferEngine;
using RIFT.VirtualDrive;
using RIFT.WindowsIntegration;

namespace RIFT.Desktop;

public partial class MainWindow
{

        /// <summary>
        /// Hands the selection to the Windows shell as a clipboard copy or a drag. Local items go
        /// out by their own paths. Remote items are first downloaded into a new cache folder, and
        /// the cached copies are handed over instead.
        /// </summary>
        async Task Export(bool clipboard, bool drag = false)
        {
            var selection = Selected();
            if (selection.Length == 0) return;
            var session = Session;
            if (session is null)
            {
                // PasteFiles checks internalClipboard before the shell clipboard, so a pending
                // in-app cut is cleared here; otherwise it would win over what was just copied.
                if (clipboard) internalClipboard = null;
                if (drag) await ShellFiles.DragAsync(selection.Select(x => x.FullPath), lifetime.Token);
                else await ShellFiles.CopyAsync(selection.Select(x => x.FullPath), lifetime.Token);
                return;
            }
            // The identity joins the connection token with each entry's path, size and modified
            // ticks, for example "a;10;638…|b;5;638…". A changed file or another connection gives
            // a different key, so an older prepared download is not reused.
            var provenance = ConnectionIdentity.Token(session.Profile,session.Factory.Security.Fingerprint);
            string exportIdentity = provenance + string.Join("|",selection.Select(e=>e.FullPath+";"+e.Size+";"+e.ModifiedUtc.Ticks));
            // A repeated drag reuses the previous download only when the identity matches and
            // every prepared path still exists on disk. The existence check runs off the UI
            // thread.
            if (drag && preparedExport is (var key, var prepared) && key == exportIdentity &&
                await Task.Run(()=>prepared.All(p=>File.Exists(p) || Directory.Exists(p))))
            {
                if (!await ShellFiles.DragAsync(prepared, lifetime.Token)) Notice(TextCatalog.T("Dosyalar hazır. Aktarmak için yeniden sürükleyin."));
                return;
            }
            // Every non-reused export downloads into its own fresh cache folder.
            string cache = await Task.Run(ShellFiles.NewCache);
            await QueueDownloads(session, selection, cache);
            await RunTransfers(session, false);
            // The shell receives cache plus each entry's name, one path per selected item.
            string[] paths = selection.Select(x => Paths.Child(cache,x.Name)).ToArray();
            // Only jobs whose destination lies inside this cache folder are checked. The appended
            // separator keeps a sibling folder with the same prefix from matching. If any job is
            // not Complete, the export throws before anything reaches the clipboard.
            if (session.Engine.Jobs.Where(j => j.Destination.StartsWith(cache+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
                .ToArray().Any(j => j.State != TransferState.Completed))
                throw new IOException(TextCatalog.T("Dış aktarım tamamlanamadı; panoya eksik veri konmadı."));
            // Recorded before the hand-off, so a later drag of the same unchanged selection skips
            // the download.
            preparedExport = (exportIdentity,paths);
            // When neither drag nor clipboard is requested, the files are only downloaded into the
            // cache and nothing is handed to the shell.
            if (drag)
            {
                if (!await ShellFiles.DragAsync(paths, lifetime.Token)) Notice(TextCatalog.T("Dosyalar hazır. Aktarmak için yeniden sürükleyin."));
            }
            else if (clipboard)
            {
                await ShellFiles.CopyAsync(paths, lifetime.Token);
                internalClipboard = null;
                Notice(TextCatalog.T("Dosyalar indirildi. Windows Dosya Gezgini veya masaüstünde Ctrl+V ile yapıştırabilirsiniz. Önbellek yedi gün korunur."));
            }
        }

        /// <summary>
        /// Order of sources: a live in-app cut comes first, then dropped paths, then the shell
        /// clipboard. Cuts become moves; everything else becomes a copy or an upload into the
        /// current folder.
        /// </summary>
        async Task PasteFiles(IReadOnlyList<string>? dropped = null)
        {
            var session = Session;
            string root = Current?.Path ?? "";
            if (root == "") return;
            // Applies only when nothing was dropped and the internal clipboard holds a cut (third
            // element true) whose token ShellFiles still reports as the current cut.
            if (dropped is null && internalClipboard is (var sourceSession, var entries, true, var token)
                && ShellFiles.HasCutToken(token))
            {
                await PasteMove(sourceSession, entries, session, root);
                return;
            }
            // Dropped paths are always treated as a copy, never a cut.
            var (paths, isCut) = dropped is null ? ShellFiles.ReadSelection() : (dropped, false);
            if (paths.Count == 0) { Notice(TextCatalog.T("Panoda aktarılabilir yerel dosya yok.")); return; }
            if (isCut)
            {
                // Local paths cut in the shell are wrapped as entries with size 0 and an epoch
                // timestamp. They are passed with a null source session, which marks a local
                // origin.
                var local = await Task.Run(() => paths.Select(path => new RemoteEntry(
                    Path.GetFileName(path), path, Directory.Exists(path), false, 0,
                    DateTime.UnixEpoch, "local clipboard")).ToArray());
                await PasteMove(null, local, session, root);
                return;
            }
            if (session is null)
            {
                // Verified local copy; the directory walk runs on a background task.
                await Task.Run(async () =>
                    await LocalVerifiedCopy.CopyAsync(VerifiedMove.CaptureLocal(paths, lifetime.Token), root,
                        lifetime.Token));
                // Refreshes only if the session and folder are still the ones the paste started
                // in, so a navigation made during the copy is not overwritten.
                if (ReferenceEquals(Session, session) && Current?.Path == root) await Navigate(root, false);
                return;
            }
            await QueueUploads(session, paths, root);
            await RunTransfers(session, false);
        }

        /// <summary>
        /// Renames the single selected item through a protected rename, then pushes an undo that
        /// renames it back using the same captured session.
        /// </summary>
        async Task RenameSelected()
        {
            var item = Selected().SingleOrDefault();
            if (item is null) return;
            var newName = Dialogs.Prompt(DialogOwner, TextCatalog.T("Yeniden adlandır"), item.Name);
            if (newName is null || newName == item.Name) return;
            // Runs on the new name before any destination is built; its return value is not used.
            Paths.Leaf(newName);
            var session = Session;
            // The remote destination keeps everything up to and including the last '/'. For
            // example, "/srv/app/a.txt" renamed to "b.txt" gives "/srv/app/b.txt", then passes
            // through Paths.Remote.
            string dest = session is null ? Paths.Child(Path.GetDirectoryName(item.FullPath)!,newName) : Paths.Remote(item.FullPath[..(item.FullPath.LastIndexOf('/')+1)] + newName);
            async Task Move() => await Task.Run(async () =>
            {
                if (session is null)
                    await LocalVerifiedCopy.RenameProtectedAsync(item.FullPath, dest, lifetime.Token);
                else await using (var fs = await session.Factory.ConnectAsync(lifetime.Token))
                        await fs.RenameAsync(item.FullPath, dest, lifetime.Token);
            });
            await Move();
            // The undo opens its own file-system handle, because the one used for the rename is
            // disposed by then.
            undo.Push(() => Task.Run(async () =>
            {
                if (session is null)
                    await LocalVerifiedCopy.RenameProtectedAsync(dest, item.FullPath, lifetime.Token);
                else await using (var fs = await session.Factory.ConnectAsync(lifetime.Token))
                        await fs.RenameAsync(dest, item.FullPath, lifetime.Token);
            }));
            await Navigate(Current!.Path, false);
        }

        /// <summary>
        /// Asks for confirmation with No as the default. Then, on a background task, it moves items
        /// to a recovery bin and pushes an undo for the move.
        /// </summary>
        async Task DeleteSelected(bool permanent)
        {
            var selected = Selected();
            if (selected.Length == 0) return;
            var session = Session;
            if (MessageBox.Show(DialogOwner, TextCatalog.F("{0} öğe ",selected.Length) +
                    (permanent ? TextCatalog.T("KALICI silinsin mi?") : TextCatalog.T("RIFT çöp klasörüne taşınsın mı?")), TextCatalog.T("RIFT — Silme onayı"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            await Task.Run(async () =>
            {
                if (session is null)
                {
                    // localBin is the deletion id returned by the move. The undo restores each
                    // original path from it, and a permanent delete leaves the undo empty.
                    string[] locals = selected.Select(x=>x.FullPath).ToArray(); string localBin=await LocalRecovery.MoveToBinAsync(locals, permanent, lifetime.Token);
                    undo.Push(() => Task.Run(()=>{if(permanent) return; for(int i=0;i<locals.Length;i++) LocalRecovery.RestoreFromBin(localBin,locals[i],lifetime.Token);},lifetime.Token));
                    return;
                }
                await using var fs = await session.Factory.ConnectAsync(lifetime.Token);
                // Items are moved only when the server bin reports a folder.
                // Otherwise remote stays empty.
                var bin = new ServerBin(fs);
                string remote=(await bin.PrepareAsync(lifetime.Token)).Folder==null?"":
                    await RemoteRecovery.MoveToBinAsync(fs, selected.Select(x=>x.FullPath), permanent, lifetime.Token);
                undo.Push(() => Task.Run(async () =>
                {
                    if (permanent) return;
                    await using var undoFs = await session.Factory.ConnectAsync(lifetime.Token);
                    var undoBin = new ServerBin(undoFs);
                    // Before restoring, the undo prepares the bin again. If its folder no longer
                    // equals the recorded value, it refuses to start.
                    var current=await undoBin.PrepareAsync();
                    if (current.Folder!=remote) throw new IOException(TextCatalog.T("Sunucu çöpü değişti; geri alma başlatılmadı."));
                    await RemoteRecovery.RestoreFromBinAsync(undoFs, selected.Select(x=>x.FullPath), remote, lifetime.Token);
                }));
                // Runs after the undo is pushed, so the restore stays available even when this
                // step throws.
                if (!permanent && !await bin.GarbageCollectAsync(lifetime.Token))
                    throw new InvalidOperationException(TextCatalog.T("Çöp claim bölmesi kapanamadı; manager taramasında uzlaştırılacak."));
            });
            await Navigate(Current!.Path, false);
        }

        /// <summary>
        /// Uses the cached codePath or else the first detected install. When none is found, it
        /// offers to open the download page through the shell and returns null.
        /// </summary>
        async Task<string?> FindCodeExecutable()
        {
            string? exe = codePath ?? await Task.Run(() => RIFT.CodeConnect.CodeConnect.Detect().FirstOrDefault());
            if (exe == null && MessageBox.Show(DialogOwner, TextCatalog.T("VS Code bulunamadı. Microsoft indirme sayfası açılsın mı?"),
                "RIFT Code Connect", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo("https://code.visualstudio.com/download") { UseShellExecute = true });
            // Runs on the found path before it is returned; its return value is not used.
            if (exe != null) await Task.Run(() => SignedExecutable.MicrosoftCode(exe));
            return exe;
        }

        /// <summary>
        /// Local items open directly in VS Code. Remote items need the Remote - SSH extension,
        /// which is installed only after the user agrees, and an SSH config host is prepared before
        /// the open.
        /// </summary>
        async Task OpenCode(bool newWindow)
        {
            var entry = Selected().FirstOrDefault();
            var session = Session;
            if (entry == null) return;
            string? code = await FindCodeExecutable();
            if (code == null) return;
            if (session == null)
            {
                await Task.Run(() => RIFT.CodeConnect.CodeConnect.OpenLocal(code, entry.FullPath));
                return;
            }
            bool hasRemote = await Task.Run(() => RIFT.CodeConnect.CodeConnect.HasRemoteAsync(code, lifetime.Token));
            if (!hasRemote)
            {
                if (MessageBox.Show(DialogOwner, TextCatalog.T("Microsoft Remote - SSH uzantısı yüklü değil. Şimdi yüklensin mi?"), "RIFT Code Connect", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                await Task.Run(() => RIFT.CodeConnect.CodeConnect.InstallRemoteAsync(code, true, lifetime.Token));
            }
            // `with { }` makes record copies, so setting JumpHost below never changes the stored
            // profiles.
            var activeProfile = session.Profile with { };
            ConnectionProfile? jumpProfile = null;
            if (activeProfile.JumpProfileId is Guid id)
            {
                jumpProfile = (profiles.FirstOrDefault(x => x.Id == id)
                    ?? throw new IOException(TextCatalog.T("Jump profili bulunamadı."))) with { };
            }
            await Task.Run(() =>
            {
                var keys = trust.All;
                // Single requires exactly one trusted key per host (case-insensitive) and port.
                // With none or several it throws, and VS Code is not opened.
                var remote = keys.Single(x => x.Host.Equals(activeProfile.Host,StringComparison.OrdinalIgnoreCase) && x.Port==activeProfile.Port);
                if (jumpProfile is not null)
                {
                    var jumpPeer = keys.Single(x => x.Host.Equals(jumpProfile.Host,StringComparison.OrdinalIgnoreCase) && x.Port==jumpProfile.Port);
                    // The jump profile's prepared config is placed in JumpHost before the active
                    // profile is prepared, so the active host's config includes it.
                    activeProfile = activeProfile with { JumpHost = RIFT.CodeConnect.CodeConnect.PrepareConfig(jumpProfile, jumpPeer) };
                }
                var configHost = RIFT.CodeConnect.CodeConnect.PrepareConfig(activeProfile, remote);
                RIFT.CodeConnect.CodeConnect.OpenRemote(code, configHost, entry.FullPath, entry.IsDirectory, newWindow);
            });
            Notice(TextCatalog.T("VS Code’a uzak konum açma isteği gönderildi. Bağlantı durumunu VS Code gösterir; yeniden parola veya passphrase isteyebilir. İşlemler uzak sunucuda çalışır."));
        }

        /// <summary>
        /// Remote files only. Downloads a fresh copy, checks that the server file still matches the
        /// downloaded size and time, opens the copy in VS Code, and gives that stamp to
        /// LocalEditWindow.
        /// </summary>
        async Task LocalEdit()
        {
            var entry = Selected().FirstOrDefault();
            var session = Session;
            if (entry == null || entry.IsDirectory || session == null) return;
            string? code = await FindCodeExecutable();
            if (code == null) return;
            string cache = await Task.Run(ShellFiles.NewCache);
            string dest = Paths.Child(cache, entry.Name);
            await QueueDownloads(session, [entry], cache);
            await RunTransfers(session, false);
            // Checked before Last below, which would throw if no completed job for dest existed.
            if (!await Task.Run(()=>File.Exists(dest)))throw new IOException(TextCatalog.T("Dosya indirilemedi."));
            var job=session.Engine.Jobs.Last(j=>j.Destination==dest&&j.State==TransferState.Completed);
            // The stamp comes from the newest completed job for this destination. A different
            // StatAsync result means the file changed after the download.
            var stamp=new FileStamp(job.Size,job.SourceModifiedUtc);
            if(await Task.Run(()=>session.Use(fs=>fs.StatAsync(entry.FullPath)))!=stamp)
                throw new IOException(TextCatalog.T("Dosya indirmeden sonra değişti. Güncel kopyayı yeniden açın."));
            await Task.Run(() => RIFT.CodeConnect.CodeConnect.OpenLocal(code, dest));
            new LocalEditWindow(DialogOwner, session, entry.FullPath, dest, stamp).Show();
        }

        async Task CreateFolder()
        {
            // Needs an open folder; the home view has an empty path and returns here.
            if (Current?.Path is not { Length: > 0 } path) return;
            var name = Dialogs.Prompt(DialogOwner, TextCatalog.T("Yeni klasör"), TextCatalog.T("Yeni klasör"));
            if (name == null) return;
            Paths.Leaf(name);
            var session = Session;
            // Paths.Child joins a local path and Paths.Remote joins a remote one; the whole step
            // runs off the UI thread.
            await Task.Run(async () => { if (session is null) Directory.CreateDirectory(Paths.Child(path,name)); else await session.Use(fs => fs.CreateDirectoryAsync(Paths.Remote(path+"/"+name))); });
            await Navigate(path, false);
        }

        /// <summary>
        /// Shows statistics for transferSession, which can differ from the session of the current
        /// tab.
        /// </summary>
        void UpdateTransfers()
        {
            UpdateDesktopProgress();
            UpdateTransferControls();
            var engine = transferSession?.Engine;
            if (engine is null || transferRows.Count == 0)
            {
                TransferStats.Text = TextCatalog.T("Henüz aktarım yok · SFTP"); SpeedLabel.Text = "0 B/s";
                SpeedLine.Points.Clear(); TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                return;
            }
            TransferTitle.Text="RIFT Transfer Center · "+transferSession!.Profile.Name;
            var sample = engine.Sample();
            // When nothing is active and the pane is hidden, the text, graph and taskbar are left
            // unchanged.
            if (sample.Active == 0 && TransferPane.Visibility != Visibility.Visible) return;
            TransferStats.Text = TextCatalog.F("{0} tamamlandı · {1} kalan · {2} aktif · {3} / {4} · Ort. {5}/s · En yüksek {6}/s · Kalan {7} · SFTP", sample.Complete, sample.Remaining, sample.Active, Units.Bytes(sample.Bytes), Units.Bytes(sample.Total), Units.Bytes((long)sample.AverageBytesPerSecond), Units.Bytes((long)sample.PeakBytesPerSecond), sample.RemainingTime?.ToString(@"hh\:mm\:ss")??"—");
            SpeedLabel.Text = Units.Bytes((long)sample.CurrentBytesPerSecond) + "/s";
            if (sample.Active > 0)
            {
                // Keeps the last 90 speed samples. Points are spaced by width/89, so sample 0 sits
                // at the left edge and sample 89 at the right. Heights use a 4 px bottom margin
                // over a span of height−12. For example, height 100 with v equal to max gives y =
                // 100−4−88 = 8. Max is at least 1, which avoids division by zero.
                speeds.Enqueue(sample.CurrentBytesPerSecond);
                while (speeds.Count > 90) speeds.Dequeue();
                double max = Math.Max(1, speeds.Max());
                SpeedLine.Points = new PointCollection(speeds.Select((v, i) => new Point(i * Graph.ActualWidth / 89, Graph.ActualHeight - 4 - v / max * (Graph.ActualHeight - 12))));
            }
            // Priority order is failures, then paused, then active.
            TaskbarItemInfo.ProgressState = sample.HasFailures ? TaskbarItemProgressState.Error :
                sample.IsPaused ? TaskbarItemProgressState.Paused :
                sample.Active > 0 ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.None;
            // Total 0 gives 0; otherwise the byte ratio is clamped to 0..1.
            TaskbarItemInfo.ProgressValue = sample.Total > 0 ? Math.Clamp((double)sample.Bytes / sample.Total, 0, 1) : 0;
        }

    private async void Connect(object s, RoutedEventArgs e) => await Guard(() => AddConnection());
    /// <summary>
    /// Finds the ListBoxItem under a left click and reconnects its profile. The event is marked
    /// handled even when the click hit no profile.
    /// </summary>
    private async void ServerOpen(object s, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left ||
            e.OriginalSource is not DependencyObject source) return;
        var container = ItemsControl.ContainerFromElement(Servers, source) as ListBoxItem;
        var profile = container?.DataContext as ConnectionProfile;
        e.Handled = true;
        if (profile != null) await Guard(() => Reconnect(profile));
    }
    /// <summary>
    /// Clears the list before loading the new tab's folder, or the home view for an empty path. The
    /// transfer view switch is started without awaiting it.
    /// </summary>
    private async void TabChanged(object s, SelectionChangedEventArgs e)
    {
        DesktopStateChanged?.Invoke();
        if (Current is { } tab)
        {
            navigation++; Files.SelectedItems.Clear();
            Files.ItemsSource = null; all = []; Address.Text = tab.Path;
            SetEnvironmentHeader(tab.Session);
            UpdateNavigationControls();
            if (tab.Session is not null) _ = Guard(()=>SelectTransferView(tab.Session));
            if (tab.Path != "") await Guard(() => Navigate(tab.Path, false));
            else ShowHome();
        }
    }
    private void ShowHome()
    {
        navigation++; all = [];
        Files.ItemsSource = null;
        Welcome.Visibility = Visibility.Visible;
        Empty.Visibility = RemoteBanner.Visibility = Visibility.Collapsed;
        Address.Text = TextCatalog.T("RIFT > Giriş"); Status.Text = TextCatalog.T("Hazır · Yerel görünüm"); UpdateNavigationControls(); LocalizeFileColumns();
    }
    private void NewTab(object s, RoutedEventArgs e) { tabs.Add(new()); Tabs.SelectedIndex = tabs.Count - 1; }
    private void CloseTab(object s, RoutedEventArgs e)
    {
        // Always leaves at least one tab, and the reselected index is clamped to 0 or above.
        if ((s as Button)?.Tag is ExplorerTab tab) { tabs.Remove(tab); if (tabs.Count == 0) tabs.Add(new()); Tabs.SelectedIndex = Math.Max(0, Tabs.SelectedIndex); }
    }
    private void Home(object s, RoutedEventArgs e) => OpenHome(true);
    private async void LocalFolder(object s, RoutedEventArgs e)
    {
        if (Current == null) return;
        string path = (string)((Button)s).Tag;
        // Any unknown tag falls back to Downloads under the user profile folder.
        string folder = path switch { "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pictures" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), _ => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
        await Guard(() => Navigate(folder, true, null, true));
    }
    private async void AddressKey(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { FinishAddress(); e.Handled = true; }
        else if (e.Key == Key.Enter) { string address = Address.Text; await Guard(async () => { await Navigate(address, true, null, Path.IsPathFullyQualified(address) && !address.StartsWith('/')); FinishAddress(); }); e.Handled = true; }
    }
    /// <summary>
    /// IsLoaded keeps text changes made before the window loads from running Filter.
    /// </summary>
    private async void SearchChanged(object s, TextChangedEventArgs e) { if (IsLoaded) await Guard(Filter); }
    private void Sort(object s, RoutedEventArgs e) => SortMenu((Button)s);
    private async void Refresh(object s, RoutedEventArgs e) { if (Current?.Path is { Length: > 0 } path) await Guard(() => Navigate(path, false)); }
    private async void Up(object s, RoutedEventArgs e)
    {
        if (Current?.Path is not { Length: > 0 } path) return;
        // For a local path, GetDirectoryName returns null at a root, so the path stays as it is.
        // For a remote path, trailing '/' is trimmed and the path is cut at the last '/':
        // "/srv/app/" gives "/srv", and "/srv" gives "/".
        string parent = Session is null ? Path.GetDirectoryName(path) ?? path : path.TrimEnd('/') is var p && p.LastIndexOf('/') is var i && i > 0 ? path[..i] : "/";
        await Guard(() => Navigate(parent, true));
    }
    private async void Back(object s, RoutedEventArgs e) => await Guard(() => TraverseHistory(true));
    private async void Forward(object s, RoutedEventArgs e) => await Guard(() => TraverseHistory(false));
    private async void OpenEntry(object s, MouseButtonEventArgs e)
    {
        var entry = DoubleClickedEntry(Files, e); e.Handled = true;
        if (entry != null) await Guard(() => Open(entry));
    }
    private async void Copy(object s, RoutedEventArgs e) => await Guard(() => Export(true));
    private void Cut(object s, RoutedEventArgs e) => BeginCut();
    private async void Paste(object s, RoutedEventArgs e) => await Guard(() => PasteFiles());
    private async void Rename(object s, RoutedEventArgs e) => await Guard(RenameSelected);
    private async void Delete(object s, RoutedEventArgs e) => await Guard(() => DeleteSelected(false));
    private async void NewFolder(object s, RoutedEventArgs e) => await Guard(CreateFolder);
    private async void OpenTerminal(object s, RoutedEventArgs e) => await Guard(()=>StartTerminal());
}
