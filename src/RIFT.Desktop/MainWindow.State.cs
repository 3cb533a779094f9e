/*
 * Main-window logic that keeps the explorer state (tabs, the cached folder listing, saved
 * profiles, open sessions) and turns user actions into async work. Connect requests pass a
 * per-profile gate and a two-slot limit, then reuse a session on the same route or open a new one.
 * Filtering and sorting of the listing run on a worker thread, and a version counter drops results
 * that have gone stale. Transfers are enqueued on a session's engine and then run or resumed.
 * Afterwards the view refreshes, a large single job can record a measured rate, and the open
 * folder reloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using RIFT.Core;
using RIFT.Security;
using RIFT.TransferEngine;

namespace RIFT.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null Session means the selected tab shows the local or home view.
    /// </summary>
    ExplorerTab? Current=>Tabs.SelectedItem as ExplorerTab;
    ServerSession? Session=>Current?.Session;
    string ProfilesFile=>Path.Combine(Paths.DataRoot,"profiles.json");
    readonly Dictionary<ServerSession,RemoteAgentsWindow> agentWindows=new();
    readonly Dictionary<ServerSession,RemoteBrowserWindow> browserWindows=new();
    bool compactView=true;
    bool showHidden=true;
    readonly SemaphoreSlim moveGate=new(1,1);
    readonly Dictionary<(ServerSession,string),PreviewWindow> previews=new();
    readonly HashSet<(ExplorerTab,string)> openingFolders=new();
    readonly Dictionary<(ServerSession,string),TerminalWindow> terminalWindows=new();
    readonly Dictionary<Guid,Task> pendingReconnects=new();
    IReadOnlyList<TransferJob> transferRows=Array.Empty<TransferJob>();
    readonly ObservableCollection<ExplorerTab> tabs=new();
    DesktopPreferences preferences=new(false,"tr",true,true);
    readonly ObservableCollection<ConnectionProfile> profiles=new();
    readonly List<ServerSession> sessions=new();
    readonly List<SyncWindow> syncWindows=new();
    readonly TrustStore trust=new(Paths.DataRoot);
    /// <summary>
    /// Its token is passed to every connect wait, permission call and enqueue, so cancelling it
    /// aborts all of them.
    /// </summary>
    readonly CancellationTokenSource lifetime=new();
    readonly ConcurrentStack<Func<Task>> undo=new();
    readonly Queue<double> speeds=new();
    /// <summary>
    /// Every 500 ms the tick calls UpdateTransfers, which keeps the transfer panel current while
    /// jobs run.
    /// </summary>
    readonly DispatcherTimer ticker=new(){Interval=TimeSpan.FromMilliseconds(500)};
    /// <summary>
    /// Holds the unfiltered listing; Filter takes a snapshot of it and later compares by reference
    /// to detect a replaced listing.
    /// </summary>
    IReadOnlyList<RemoteEntry> all=Array.Empty<RemoteEntry>();
    bool ascending=true;
    /// <summary>
    /// Holds the tasks started through Guard until each one finishes.
    /// </summary>
    readonly HashSet<Task> activeOperations=new();
    /// <summary>
    /// Holds one semaphore per profile Id, created on first use, so a second connect for the same
    /// profile waits for the first.
    /// </summary>
    readonly Dictionary<Guid,SemaphoreSlim> profileConnectionGates=new();
    /// <summary>
    /// Lets at most two connects across all profiles proceed at the same time.
    /// </summary>
    readonly SemaphoreSlim connectionSlots=new(2,2);
    public MainWindow(IReadOnlyList<ConnectionProfile>? savedProfiles=null,string? savedCodePath=null,DesktopPreferences? savedPreferences=null)
    {
        // Falls back to the same defaults as the field initializer when no saved preferences are
        // passed.
        preferences=savedPreferences??new DesktopPreferences(false,"tr",true,true);
        compactView=preferences.Compact;showHidden=preferences.ShowHidden;trayOnClose=preferences.TrayOnClose;
        InitializeComponent();
        ApplyDensity();
        // Catches click events that bubble up from column header buttons inside the list, so
        // header clicks drive sorting.
        Files.AddHandler(ButtonBase.ClickEvent,new RoutedEventHandler(SortColumnClick));
        TaskbarItemInfo=new TaskbarItemInfo();
        Tabs.ItemsSource=tabs;Servers.ItemsSource=profiles;
        Servers.ContextMenu=new ContextMenu();
        Servers.ContextMenuOpening+=ServerContext;
        // A right-click outside any row clears the selection. A click on an unselected row makes
        // it the only selection, and a click on a selected row keeps the multi-selection, so the
        // context menu acts on all of it.
        Files.PreviewMouseRightButtonDown+=(_,e)=>{
            if(ItemsControl.ContainerFromElement(Files,e.OriginalSource as DependencyObject) is not ListViewItem item){Files.SelectedItems.Clear();return;}
            if(!item.IsSelected){Files.SelectedItems.Clear();item.IsSelected=true;}
        };
        foreach(ConnectionProfile profile in savedProfiles??Array.Empty<ConnectionProfile>())profiles.Add(profile);
        codePath=savedCodePath;
        Mode.ItemsSource=new[]{"Eco Mode","Balanced Mode","Performance Mode","RIFT Turbo Mode","Custom Mode"};
        // Index 1 selects "Balanced Mode".
        Mode.SelectedIndex=1;
        tabs.Add(new ExplorerTab());Tabs.SelectedIndex=0;
        // Under --ui-test no notifications object is created, so the later notifications?. calls
        // do nothing.
        if(!Environment.GetCommandLineArgs().Contains("--ui-test")){
            notifications=new DesktopNotifications(this);
            notifications.Quit+=()=>{forceQuit=true;Close();};
        }
        ticker.Tick+=(_,_)=>UpdateTransfers();
        ticker.Start();
        Loaded+=(_,_)=>{
            Search.Text="";
            // The recovery fixture check returns early, so the UI smoke run never follows it.
            if(StartupRecoveryFixture.Active){StartupRecoveryFixture.VerifyMain(this);return;}
            if(Environment.GetCommandLineArgs().Contains("--ui-test") && DesktopHost==null)RunUiSmoke();
        };
    }
    void Notice(string text){NoticeText.Text=text;NoticeBox.Visibility=Visibility.Visible;DesktopHost?.ShowMessage(text);}
    /// <summary>
    /// Shows a failure as a notice under the given title, with the same rules as Guard: silent on
    /// cancellation, the message for IO, security, access and argument errors, else the type name.
    /// </summary>
    void ShowError(string title,Exception error){if(error is not OperationCanceledException)Notice(title+": "+(error is System.Security.SecurityException or IOException or UnauthorizedAccessException or ArgumentException?error.Message:error.GetType().Name));}
    void ApplyMainLanguage(string language)
    {
        Localization.Apply(language);
        // Only unnamed home tabs (no path, no session) are renamed; tabs already showing a folder
        // keep their names.
        foreach(ExplorerTab tab in tabs.Where(t=>t.Path.Length==0 && t.Session==null))tab.Name=TextCatalog.T("Giriş");
        Tabs.Items.Refresh();Files.Items.Refresh();
        foreach(TransferJob row in transferRows)row.RefreshDisplayText();
        if(Current?.Path.Length==0){Address.Text=TextCatalog.T("RIFT > Giriş");Status.Text=TextCatalog.T("Hazır · Yerel görünüm");}
        else Status.Text=TextCatalog.F("{0:N0} öğe  ·  ",all.Count)+(Session==null?TextCatalog.T("Bu bilgisayar"):TextCatalog.T("SFTP bağlı"));
        if(Session is{} active)RemoteLabel.Text=TextCatalog.F("●  UZAK SUNUCU   {0}@{1}:{2}   ·   SSH / SFTP",active.Profile.Username,active.Profile.Host,active.Profile.Port);
        NoticeBox.Visibility=Visibility.Collapsed;RefreshAddressChrome();UpdateTransfers();LocalizeFileColumns();
    }
    /// <summary>
    /// The file-list headers are plain text set in code, so a language switch sets them again.
    /// </summary>
    void LocalizeFileColumns(){foreach(var(column,text)in((GridView)Files.View).Columns.Zip(["Ad","Değiştirilme tarihi","Tür","Boyut"]))column.Header=TextCatalog.T(text);}
    /// <summary>
    /// If the window is closing, the action never starts. Cancellation is silent. IO, security,
    /// access and argument errors show their own message, and any other exception shows only its
    /// type name. If action() throws before returning a task, work stays null and nothing is
    /// tracked.
    /// </summary>
    async Task Guard(Func<Task> action){
        Task? work=null;
        try{
            if(closing)return;
            work=action();activeOperations.Add(work);await work;
        }
        catch(OperationCanceledException){}
        catch(Exception e){Notice(e is System.Security.SecurityException or IOException or UnauthorizedAccessException or ArgumentException ? e.Message : TextCatalog.T("İşlem başarısız: ")+e.GetType().Name);}
        finally{if(work!=null)activeOperations.Remove(work);}
    }
    async Task Filter()
    {
        int version=++filterVersion;
        // These values are captured on the UI thread because the worker lambda must not read
        // controls.
        var query=Search.Text;var snapshot=all;var direction=ascending;var hidden=showHidden;var field=sortField;
        // Selection is kept by FullPath and capped at 200, so it can be restored on the new row
        // objects.
        var selected=Selected().Take(200).Select(x=>x.FullPath).ToHashSet(StringComparer.Ordinal);
        // Dot-named entries are dropped unless hidden files are shown, directories come first,
        // then rows sort by the chosen field. Ties always fall back to name. For example, sorting
        // by size ascending with files b and c both 5 bytes gives b then c.
        var view=await Task.Run(()=>{var ordered=snapshot.Where(x=>(hidden||!x.Name.StartsWith('.')) && x.Name.Contains(query,StringComparison.CurrentCultureIgnoreCase)).OrderByDescending(x=>x.IsDirectory);var sorted=field switch{ExplorerSort.Modified=>direction?ordered.ThenBy(x=>x.ModifiedUtc):ordered.ThenByDescending(x=>x.ModifiedUtc),ExplorerSort.Size=>direction?ordered.ThenBy(x=>x.Size):ordered.ThenByDescending(x=>x.Size),ExplorerSort.Type=>direction?ordered.ThenBy(x=>x.Type,StringComparer.CurrentCultureIgnoreCase):ordered.ThenByDescending(x=>x.Type,StringComparer.CurrentCultureIgnoreCase),_=>direction?ordered.ThenBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase):ordered.ThenByDescending(x=>x.Name,StringComparer.CurrentCultureIgnoreCase)};return sorted.ThenBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();});
        // The result is discarded if a newer Filter started, the listing was replaced, or the
        // search text changed during the await.
        if(version!=filterVersion||!ReferenceEquals(snapshot,all)||Search.Text!=query)return;
        Files.ItemsSource=view;
        foreach(var row in view.Where(x=>selected.Contains(x.FullPath)).Take(200))Files.SelectedItems.Add(row);
        // The empty placeholder appears only when there are no rows and the welcome panel is
        // hidden.
        Empty.Visibility=view.Length==0&&Welcome.Visibility!=Visibility.Visible?Visibility.Visible:Visibility.Collapsed;
    }
    void ApplySavedProfiles(IReadOnlyList<ConnectionProfile> saved)
    {
        profiles.Clear();
        foreach(ConnectionProfile profile in saved)profiles.Add(profile);
        DesktopStateChanged?.Invoke();
    }
    /// <summary>
    /// Save runs off the UI thread, and the list it returns replaces the whole profile collection.
    /// </summary>
    async Task PersistProfileAsync(ConnectionProfile profile,string? secret,bool save)
    {
        IReadOnlyList<ConnectionProfile> updated=await Task.Run(()=>ConnectionProfiles.Save(profile,secret,save));
        ApplySavedProfiles(updated);
    }
    async Task AddConnection(ConnectionProfile? profile=null)
    {
        // This prevents a second connection dialog while one is already open.
        if(editingConnection)return;
        editingConnection=true;
        try{
            // A stored secret is read only when an existing profile is being edited.
            var secret=profile is null?null:await Task.Run(()=>CredentialVault.Read(profile));
            var saved=Dialogs.Connection(DialogOwner,profile,secret,profiles.ToArray());
            // If the dialog is cancelled, nothing is saved or connected.
            if(saved is null)return;
            var (next,nextSecret,persist)=saved.Value;
            await PersistProfileAsync(next,nextSecret,persist);
            await ConnectProfile(next,nextSecret);
        }finally{editingConnection=false;}
    }
    async Task ConnectProfile(ConnectionProfile profile,string? secret)
    {
        if(!profileConnectionGates.TryGetValue(profile.Id,out var gate))profileConnectionGates.Add(profile.Id,gate=new SemaphoreSlim(1,1));
        // The wait sits outside the try, so a cancelled wait never releases a gate it did not
        // take.
        await gate.WaitAsync(lifetime.Token);
        // The button stays disabled while any connect is pending and is re-enabled only when the
        // counter returns to zero.
        pendingConnections++;ConnectButton.IsEnabled=false;
        try
        {
            await connectionSlots.WaitAsync(lifetime.Token);
            try
            {
                // A session whose profile counts as the same route under
                // ConnectionIdentity.SameRoute is reused instead of opening a second connection.
                var existing=sessions.FirstOrDefault(x=>ConnectionIdentity.SameRoute(x.Profile,profile));
        if(existing is not null){await ReuseSession(existing,profile,secret);return;}
        // A missing secret is passed on as an empty string.
        await ConnectNewProfile(profile,secret??"");
            }
            finally{connectionSlots.Release();}
        }
        finally{pendingConnections--;ConnectButton.IsEnabled=pendingConnections==0;gate.Release();}
    }
    RemoteEntry[] Selected()=>Files.SelectedItems.Cast<RemoteEntry>().ToArray();
    async Task ShowProperties(RemoteEntry? entry=null)
    {
        // With no argument, the first selected row is used; with no selection, nothing happens.
        entry??=Selected().FirstOrDefault();if(entry==null)return;
        var session=Session;string permissionLine="";
        if(session!=null){
            // The permission string from the listing is the fallback. It is replaced by a live
            // read only for non-symlinks on a file system that implements IRemotePermissions.
            permissionLine=TextCatalog.F("İzinler: {0}\n",entry.Permissions);
            if(!entry.IsSymlink && session.Fs is IRemotePermissions permissions){
                // The session captured above is used, so switching tabs during the await does not
                // redirect the read.
                var permission=await Task.Run(()=>session.Use(fs=>((IRemotePermissions)fs).ReadPermissionsAsync(entry.FullPath,lifetime.Token)));
                permissionLine=TextCatalog.F("İzinler: {0} ({1})\nSahip UID: {2} · Grup GID: {3}\n",permission.Symbolic,permission.Octal,permission.OwnerId,permission.GroupId);
            }
        }
        Dialogs.Info(DialogOwner,TextCatalog.T("Özellikler — ")+entry.Name,TextCatalog.F("{0}\n\nKonum: {1}\nTür: {2}\nBoyut: {3} ({4:N0} bayt)\nDeğiştirilme: {5:O}\nSembolik bağlantı: {6}\n\n",entry.Name,entry.FullPath,entry.Type,Units.Bytes(entry.Size),entry.Size,entry.ModifiedUtc,entry.IsSymlink)+permissionLine+(session is not null?TextCatalog.T("Uzak Linux dosya sistemi · SFTP\nDosya otomatik çalıştırılmaz."):TextCatalog.T("Yerel Windows dosya sistemi")));
    }
    async Task EditPermissions(RemoteEntry item)
    {
        // Returns silently for the local view, for file systems without permission support, and
        // for symlinks.
        var session=Session;if(session?.Fs is not IRemotePermissions || item.IsSymlink)return;
        var current=Current?.Path;
        var original=await Task.Run(()=>session.Use(fs=>((IRemotePermissions)fs).ReadPermissionsAsync(item.FullPath,lifetime.Token)));
        // The dialog starts from the permissions just read, and its apply callback writes through
        // the same captured session.
        var dialog=new PermissionsWindow(DialogOwner,original,(expected,mode)=>Task.Run(()=>session.Use(fs=>((IRemotePermissions)fs).SetPermissionsAsync(expected,mode,lifetime.Token))));
        dialog.ShowDialog();
        // The folder reloads only if the user is still on the same session and folder.
        if(Session==session && Current?.Path==current && current!=null)await Navigate(current,false,null,false);
    }
    async Task QueueDownloads(ServerSession session,IEnumerable<RemoteEntry> entries,string destination)
    {
        await Task.Run(async()=>
        {
            var selected=entries.ToArray();
            // Each download lands at destination plus the remote file name, with a fresh Guid and
            // the entry's size and modification time. A folder is walked like an upload's: it and
            // each of its folders, empty ones included, are made under destination\<folder name>,
            // and each of its files lands there at its relative path.
            foreach(var item in selected)
            if(!item.IsDirectory)session.Engine.Enqueue(session.Profile.Id,TransferDirection.Download,item.FullPath,Path.Combine(destination,item.Name),true,new FileStamp(item.Size,item.ModifiedUtc));
            else foreach(var node in (await session.Use(fs=>VerifiedMove.CaptureRemoteAsync(fs,[item],lifetime.Token))).Nodes){
                var local=Path.Combine(destination,item.Name,Path.Combine(node.Path[Paths.Remote(item.FullPath).Length..].Split('/',StringSplitOptions.RemoveEmptyEntries)));
                if(node.Directory)Directory.CreateDirectory(local);else session.Engine.Enqueue(session.Profile.Id,TransferDirection.Download,node.Path,local,true,node.Stamp);}
        });
    }
    async Task QueueUploads(ServerSession session,IEnumerable<string> paths,string remoteRoot)
    {
        await Task.Run(async()=>
        {
            foreach(var path in paths){
                var file=new FileInfo(path);
                // A single file is enqueued directly under remoteRoot with its local length and a
                // default modification time.
                if(file.Exists)session.Engine.Enqueue(session.Profile.Id,TransferDirection.Upload,file.FullName,Paths.Remote(remoteRoot+"/"+file.Name),true,new FileStamp(file.Length,default));
                else if(Directory.Exists(path)){var root=Path.GetFullPath(path);string Remote(string local)=>Paths.Remote(remoteRoot+"/"+Path.GetRelativePath(Path.GetDirectoryName(root)!,local).Replace('\\','/'));foreach(var directory in Directory.EnumerateDirectories(root,"*",SearchOption.AllDirectories).Prepend(root))await session.Use(async fs=>{var folder=Remote(directory);if(!await fs.ExistsAsync(folder,lifetime.Token))await fs.CreateDirectoryAsync(folder,lifetime.Token);});
                    // Folder contents keep the folder name. For example, remoteRoot "/srv", root
                    // "C:\data\docs" and file "C:\data\docs\y.txt" give the target
                    // "/srv/docs/y.txt".
                    foreach(var nestedFile in Directory.EnumerateFiles(root,"*",SearchOption.AllDirectories)){var meta=new FileInfo(nestedFile);session.Engine.Enqueue(session.Profile.Id,TransferDirection.Upload,nestedFile,Remote(nestedFile),true,new FileStamp(meta.Length,default));}
                }
            }
        });
    }
    async Task RunTransfers(ServerSession session,bool resume=false)
    {
        var before=await SelectTransferView(session,true);
        // Queued jobs always count as pending. Paused and failed jobs count only when resuming.
        var pendingIds=before.Where(j=>j.State==TransferState.Queued || (resume&&j.State is TransferState.Paused or TransferState.Failed)).Select(j=>j.Id).ToHashSet();
        // For a single job, the bytes already done are subtracted later. For example, a 100 MiB
        // job resumed at 90 MiB counts only 10 MiB, which is below the 16 MiB threshold.
        var baselineOffset=pendingIds.Count==1?before.Single(j=>pendingIds.Contains(j.Id)).CompletedBytes:0;
        if(resume)await Task.Run(()=>session.Engine.ResumeAsync(lifetime.Token));else await Task.Run(()=>session.Engine.RunAsync(lifetime.Token,false,false));
        await RefreshTransferView(session);
        var measured=session.Engine.Sample();
        var after=await Task.Run(()=>session.Engine.Jobs);
        // A rate is stored per direction only when exactly one pending job completed with at least
        // 16 MiB newly moved, and the sample shows one complete, none remaining, a positive
        // average and a known direction.
        if(pendingIds.Count==1
            && after.SingleOrDefault(j=>pendingIds.Contains(j.Id))is{State:TransferState.Completed}job
            && job.Size-baselineOffset>=16L*1024*1024
            && measured.Complete==1
            && measured.Remaining==0
            && measured.AverageBytesPerSecond>0
            && measured.Direction is{} direction)
            session.TransferRates[direction]=(DateTimeOffset.UtcNow,measured.AverageBytesPerSecond);
        // Only jobs that were pending before the run are counted, so older completed rows do not
        // inflate the notice.
        var completedRows=after.Count(j=>pendingIds.Contains(j.Id)&&j.State==TransferState.Completed);
        notifications?.Complete(completedRows,after.Count(j=>pendingIds.Contains(j.Id)&&j.State==TransferState.Failed));
        if(completedRows>0)Notice(TextCatalog.T("Doğrulanan aktarımlar tamamlandı. Başarısız ve duraklatılmış dosyaları Aktarımlar panelinden kontrol edin."));
        // The current folder reloads only when the same session is still active and a folder path
        // is open.
        if(Session==session){var dir=Current?.Path;if(dir?.Length>0)await Navigate(dir,false,null,false);}
    }
}
