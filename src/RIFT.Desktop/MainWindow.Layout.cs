/*
 * Builds the explorer window's whole visual tree in code and wires it to handlers for file
 * commands, drag and drop, keyboard shortcuts and the transfer queue. Most async handlers wrap
 * their work in Guard, so failures from remote operations are handled in one place. File commands
 * act on Session and Current, while the transfer pane acts on transferSession, the session whose
 * queue is shown. Closing goes through OnClosing, which either hands the window back to the
 * desktop host, sends it to the tray, or cancels the first close, tears everything down through
 * CloseSessionsAsync and then closes again with closeReady set.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Collections;
using System.Runtime;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using RIFT.Core;
using RIFT.TransferEngine;
using RIFT.WindowsIntegration;
using RIFT.Security;
using RIFT.CodeConnect;
using RIFT.Sync;
using RIFT.RemoteApps;
using System.Net.Sockets;
using RIFT.Sftp;
using RIFT.VirtualDrive;
using System.Threading.Channels;
using RIFT.Terminal;
using Forms = System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;

#pragma warning disable CS8600, CS8601, CS8603, CS8604, CS8618, CS8622, CS8625, CS8632

namespace RIFT.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// These control fields are only assigned in InitializeComponent, so no handler may touch them
    /// before it has run.
    /// </summary>
    internal ListBox Tabs; internal Button ExplorerCloseButton, BackButton, ForwardButton, UpButton; internal ScrollViewer BreadcrumbScroll; internal StackPanel Breadcrumbs; internal TextBox Address, Search; internal TextBlock SearchPlaceholder;
    internal Button TransfersCommand, ConnectButton, CutCommand, CopyCommand, PasteCommand, RenameCommand, DeleteCommand, NewFolderCommand, TerminalCommand, HomeButton; internal ListBox Servers; internal Border RemoteBanner; internal TextBlock RemoteLabel;
    internal ListView Files; internal StackPanel Welcome; internal TextBlock Empty; internal Border NoticeBox; internal TextBlock NoticeText; internal Border TransferPane; internal Button UploadFilesButton, UploadFolderButton; internal ComboBox Mode;
    internal Button ClearTransferButton, PauseTransferButton, ResumeTransferButton, CancelTransferButton; internal TextBlock TransferTitle, TransferStats; internal Canvas Graph; internal Polyline SpeedLine; internal TextBlock SpeedLabel; internal ListBox Transfers; internal TextBlock Status;
    /// <summary>
    /// Command makes a padded button wired to a click handler, and Folder stores a place key in Tag
    /// for LocalFolder to read. Docking order matters: a DockPanel's last child fills the remaining
    /// space, so the address surface, Servers, Transfers and mainArea are added last. Overlays in
    /// fileArea stack in the order they are added, so NoticeBox draws above Files, Welcome and
    /// Empty. Each tab item shows its bound text next to a close button that raises CloseTab.
    /// </summary>
    public void InitializeComponent()
    {
        Button Command(string text,RoutedEventHandler click){var button=new Button{Content=text,Padding=new Thickness(8,2,8,2),Margin=new Thickness(2)};button.Click+=click;return button;}
        Button Folder(string text,string path){var button=Command(text,LocalFolder);button.Tag=path;button.HorizontalContentAlignment=HorizontalAlignment.Left;return button;}
        // Rows is the item template of the server and transfer lists: one text line per bound
        // property, plus a bar on Percent for transfers.
        DataTemplate Rows(bool progress,params string[] properties){var panel=new FrameworkElementFactory(typeof(StackPanel)); foreach(var property in properties){var line=new FrameworkElementFactory(typeof(TextBlock)); line.SetBinding(TextBlock.TextProperty,new Binding(property)); panel.AppendChild(line);} if(progress){var bar=new FrameworkElementFactory(typeof(ProgressBar)); bar.SetBinding(RangeBase.ValueProperty,new Binding("Percent"){Mode=BindingMode.OneWay}); bar.SetValue(FrameworkElement.HeightProperty,4.0); panel.AppendChild(bar);} return new DataTemplate{VisualTree=panel};}
        // Title bar: tabs and window buttons
        var tabTemplate=new FrameworkElementFactory(typeof(StackPanel)); tabTemplate.SetValue(StackPanel.OrientationProperty,Orientation.Horizontal);
        var tabTitle=new FrameworkElementFactory(typeof(TextBlock)); tabTitle.SetBinding(TextBlock.TextProperty,new Binding("Name")); tabTitle.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center); tabTemplate.AppendChild(tabTitle);
        var tabClose=new FrameworkElementFactory(typeof(Button)); tabClose.SetValue(ContentControl.ContentProperty,"✕"); tabClose.SetValue(FrameworkElement.MarginProperty,new Thickness(6,0,0,0)); tabClose.SetBinding(FrameworkElement.TagProperty,new Binding()); tabClose.AddHandler(ButtonBase.ClickEvent,new RoutedEventHandler(CloseTab)); tabTemplate.AppendChild(tabClose);
        var tabPanel=new FrameworkElementFactory(typeof(StackPanel)); tabPanel.SetValue(StackPanel.OrientationProperty,Orientation.Horizontal);
        Tabs=new ListBox{ItemTemplate=new DataTemplate{VisualTree=tabTemplate},ItemsPanel=new ItemsPanelTemplate(tabPanel),BorderThickness=new Thickness(0)}; Tabs.SelectionChanged+=TabChanged;
        var windowButtons=new StackPanel{Orientation=Orientation.Horizontal}; windowButtons.Children.Add(Command("—",Minimize)); windowButtons.Children.Add(Command("□",Maximize)); ExplorerCloseButton=Command("✕",CloseWindow); windowButtons.Children.Add(ExplorerCloseButton);
        var tabStrip=new StackPanel{Orientation=Orientation.Horizontal}; tabStrip.Children.Add(Tabs); tabStrip.Children.Add(Command("+",NewTab));
        var titleBar=new DockPanel(); DockPanel.SetDock(windowButtons,Dock.Right); titleBar.Children.Add(windowButtons); titleBar.Children.Add(tabStrip);
        // Navigation bar: history, address and search
        BackButton=Command("←",Back); ForwardButton=Command("→",Forward); UpButton=Command("↑",Up);
        var history=new StackPanel{Orientation=Orientation.Horizontal}; history.Children.Add(BackButton); history.Children.Add(ForwardButton); history.Children.Add(UpButton); history.Children.Add(Command("⟳",Refresh));
        Breadcrumbs=new StackPanel{Orientation=Orientation.Horizontal}; BreadcrumbScroll=new ScrollViewer{HorizontalScrollBarVisibility=ScrollBarVisibility.Hidden,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=Breadcrumbs};
        Address=new TextBox{Visibility=Visibility.Collapsed,VerticalContentAlignment=VerticalAlignment.Center}; Address.KeyDown+=AddressKey; Address.LostKeyboardFocus+=AddressLostFocus;
        var addressGrid=new Grid(); addressGrid.Children.Add(BreadcrumbScroll); addressGrid.Children.Add(Address);
        var addressSurface=new Border{BorderThickness=new Thickness(1),BorderBrush=Brushes.Gray,Margin=new Thickness(2),Child=addressGrid}; addressSurface.MouseLeftButtonDown+=AddressSurfaceClick;
        Search=new TextBox{Width=220,VerticalContentAlignment=VerticalAlignment.Center}; Search.TextChanged+=SearchChanged;
        SearchPlaceholder=new TextBlock{Text=TextCatalog.T("Ara"),IsHitTestVisible=false,Foreground=Brushes.Gray,Margin=new Thickness(6,0,0,0),VerticalAlignment=VerticalAlignment.Center};
        var searchGrid=new Grid{Margin=new Thickness(2)}; searchGrid.Children.Add(Search); searchGrid.Children.Add(SearchPlaceholder);
        // The placeholder sits over the box and gives way as soon as something is typed.
        Search.TextChanged+=(_,_)=>SearchPlaceholder.Visibility=Search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
        TransfersCommand=Command(TextCatalog.T("Aktarımlar"),ToggleTransfers); ConnectButton=Command(TextCatalog.T("Yeni"),NewMenu);
        var tools=new StackPanel{Orientation=Orientation.Horizontal}; tools.Children.Add(searchGrid); tools.Children.Add(Command(TextCatalog.T("Sırala"),Sort)); tools.Children.Add(Command(TextCatalog.T("Görünüm"),ViewOptions)); tools.Children.Add(TransfersCommand); tools.Children.Add(Command(TextCatalog.T("Ayarlar"),Settings)); tools.Children.Add(ConnectButton);
        var navigationBar=new DockPanel(); DockPanel.SetDock(history,Dock.Left); DockPanel.SetDock(tools,Dock.Right); navigationBar.Children.Add(history); navigationBar.Children.Add(tools); navigationBar.Children.Add(addressSurface);
        // Command bar
        CutCommand=Command(TextCatalog.T("Kes"),Cut); CopyCommand=Command(TextCatalog.T("Kopyala"),Copy); PasteCommand=Command(TextCatalog.T("Yapıştır"),Paste); RenameCommand=Command(TextCatalog.T("Yeniden adlandır"),Rename); DeleteCommand=Command(TextCatalog.T("Sil"),Delete); NewFolderCommand=Command(TextCatalog.T("Yeni klasör"),NewFolder); TerminalCommand=Command(TextCatalog.T("Terminal"),OpenTerminal);
        var commandBar=new StackPanel{Orientation=Orientation.Horizontal}; foreach(var button in new[]{CutCommand,CopyCommand,PasteCommand,RenameCommand,DeleteCommand,NewFolderCommand,TerminalCommand}) commandBar.Children.Add(button);
        commandBar.Children.Add(Command(TextCatalog.T("Kod"),CodeSettings)); commandBar.Children.Add(Command(TextCatalog.T("Akıllı eşitleme"),SmartSync)); commandBar.Children.Add(Command(TextCatalog.T("Sürücü"),Drive));
        // Side bar: local folders and saved servers
        HomeButton=Command(TextCatalog.T("Ana klasör"),Home); HomeButton.HorizontalContentAlignment=HorizontalAlignment.Left;
        var places=new StackPanel(); places.Children.Add(HomeButton);
        places.Children.Add(Folder(TextCatalog.T("Masaüstü"),"Desktop"));
        places.Children.Add(Folder(TextCatalog.T("Belgeler"),"Documents"));
        places.Children.Add(Folder(TextCatalog.T("İndirilenler"),"Downloads"));
        places.Children.Add(Folder(TextCatalog.T("Resimler"),"Pictures"));
        Servers=new ListBox{Margin=new Thickness(2),ItemTemplate=Rows(false,"Name","Host")}; Servers.MouseDoubleClick+=ServerOpen;
        var connectSide=Command(TextCatalog.T("Bağlan"),Connect);
        var sideBar=new DockPanel{Width=220}; DockPanel.SetDock(places,Dock.Top); DockPanel.SetDock(connectSide,Dock.Bottom); sideBar.Children.Add(places); sideBar.Children.Add(connectSide); sideBar.Children.Add(Servers);
        // File list with its overlays
        RemoteLabel=new TextBlock{Margin=new Thickness(8,4,8,4)}; RemoteBanner=new Border{Background=Brushes.AliceBlue,Child=RemoteLabel};
        var columns=new GridView();
        // The name cell shows the entry's shell icon: FileIconConverter turns the row's entry into the
        // image's ShellIcon, whose Image is its source.
        var nameCell=new FrameworkElementFactory(typeof(StackPanel)); nameCell.SetValue(StackPanel.OrientationProperty,Orientation.Horizontal);
        var icon=new FrameworkElementFactory(typeof(Image)); icon.SetBinding(FrameworkElement.DataContextProperty,new Binding{Converter=new FileIconConverter()}); icon.SetBinding(Image.SourceProperty,new Binding("Image")); icon.SetValue(FrameworkElement.WidthProperty,16.0); icon.SetValue(FrameworkElement.MarginProperty,new Thickness(0,0,6,0)); nameCell.AppendChild(icon);
        var nameText=new FrameworkElementFactory(typeof(TextBlock)); nameText.SetBinding(TextBlock.TextProperty,new Binding("Name")); nameCell.AppendChild(nameText);
        columns.Columns.Add(new GridViewColumn{Header=TextCatalog.T("Ad"),CellTemplate=new DataTemplate{VisualTree=nameCell},Width=320});
        columns.Columns.Add(new GridViewColumn{Header=TextCatalog.T("Değiştirilme tarihi"),DisplayMemberBinding=new Binding("DateText"),Width=160});
        columns.Columns.Add(new GridViewColumn{Header=TextCatalog.T("Tür"),DisplayMemberBinding=new Binding("Type"),Width=100});
        columns.Columns.Add(new GridViewColumn{Header=TextCatalog.T("Boyut"),DisplayMemberBinding=new Binding("SizeText"),Width=100});
        Files=new ListView{View=columns,AllowDrop=true,SelectionMode=SelectionMode.Extended,ContextMenu=new ContextMenu()};
        Files.MouseDoubleClick+=OpenEntry; Files.PreviewMouseLeftButtonDown+=DragStart; Files.MouseMove+=DragMove; Files.DragOver+=FilesDragOver; Files.Drop+=FilesDrop; Files.SelectionChanged+=SelectionChanged; Files.ContextMenuOpening+=BuildContext;
        Welcome=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}; Welcome.Children.Add(new TextBlock{Text=TextCatalog.T("Bir sunucuya bağlanın."),Margin=new Thickness(0,0,0,8),HorizontalAlignment=HorizontalAlignment.Center}); Welcome.Children.Add(Command(TextCatalog.T("Bağlan"),Connect));
        Empty=new TextBlock{Text=TextCatalog.T("Gösterilecek öğe yok."),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.Gray,Visibility=Visibility.Collapsed};
        NoticeText=new TextBlock{TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center}; var dismiss=Command("✕",DismissNotice);
        var noticePanel=new DockPanel(); DockPanel.SetDock(dismiss,Dock.Right); noticePanel.Children.Add(dismiss); noticePanel.Children.Add(NoticeText);
        NoticeBox=new Border{Background=Brushes.LightYellow,BorderBrush=Brushes.Goldenrod,BorderThickness=new Thickness(1),Padding=new Thickness(8,4,4,4),Margin=new Thickness(8),VerticalAlignment=VerticalAlignment.Bottom,Visibility=Visibility.Collapsed,Child=noticePanel};
        var fileArea=new Grid(); fileArea.Children.Add(Files); fileArea.Children.Add(Welcome); fileArea.Children.Add(Empty); fileArea.Children.Add(NoticeBox);
        var mainArea=new DockPanel(); DockPanel.SetDock(RemoteBanner,Dock.Top); mainArea.Children.Add(RemoteBanner); mainArea.Children.Add(fileArea);
        // Transfer pane
        UploadFilesButton=Command(TextCatalog.T("Dosya yükle"),UploadFilesCommand); UploadFolderButton=Command(TextCatalog.T("Klasör yükle"),UploadFolderCommand);
        Mode=new ComboBox{ItemsSource=Enum.GetNames(typeof(Core.TransferMode)),Margin=new Thickness(2),MinWidth=110}; Mode.SelectionChanged+=ModeChanged;
        ClearTransferButton=Command(TextCatalog.T("Geçmişi temizle"),ClearTransferHistory); PauseTransferButton=Command(TextCatalog.T("Duraklat"),PauseTransfers); ResumeTransferButton=Command(TextCatalog.T("Sürdür"),ResumeTransfers); CancelTransferButton=Command(TextCatalog.T("İptal"),CancelTransfers);
        var transferTools=new WrapPanel(); foreach(UIElement element in new UIElement[]{UploadFilesButton,UploadFolderButton,Mode,ClearTransferButton,PauseTransferButton,ResumeTransferButton,CancelTransferButton}) transferTools.Children.Add(element);
        TransferTitle=new TextBlock{FontWeight=FontWeights.SemiBold,Margin=new Thickness(4,4,4,0)}; TransferStats=new TextBlock{Margin=new Thickness(4,0,4,4),Foreground=Brushes.Gray};
        SpeedLine=new Polyline{Stroke=Brushes.DodgerBlue,StrokeThickness=1.5}; SpeedLabel=new TextBlock{Foreground=Brushes.Gray};
        Graph=new Canvas{Height=60,Margin=new Thickness(4),ClipToBounds=true}; Graph.Children.Add(SpeedLine); Graph.Children.Add(SpeedLabel);
        Transfers=new ListBox{Margin=new Thickness(2),ItemTemplate=Rows(true,"Name","StateText")};
        var transferPanel=new DockPanel(); foreach(UIElement element in new UIElement[]{transferTools,TransferTitle,TransferStats,Graph}){DockPanel.SetDock(element,Dock.Top);transferPanel.Children.Add(element);} transferPanel.Children.Add(Transfers);
        TransferPane=new Border{Width=380,BorderBrush=Brushes.LightGray,BorderThickness=new Thickness(1,0,0,0),Visibility=Visibility.Collapsed,Child=transferPanel};
        // Window layout
        Status=new TextBlock{Margin=new Thickness(8,2,8,2)};
        var root=new DockPanel();
        foreach(UIElement element in new UIElement[]{titleBar,navigationBar,commandBar}){DockPanel.SetDock(element,Dock.Top);root.Children.Add(element);}
        DockPanel.SetDock(Status,Dock.Bottom); root.Children.Add(Status);
        DockPanel.SetDock(sideBar,Dock.Left); root.Children.Add(sideBar);
        DockPanel.SetDock(TransferPane,Dock.Right); root.Children.Add(TransferPane);
        root.Children.Add(mainArea);
        Content=root;
        PreviewKeyDown+=OnKey; Closing+=OnClosing;
    }
    /// <summary>
    /// The counts go to Status only once the window is loaded and something is selected, so
    /// clearing the selection leaves the previous status text in place.
    /// </summary>
    void SelectionChanged(object s, SelectionChangedEventArgs e) { UpdateFileCommands(); if(IsLoaded && Files.SelectedItems.Count>0) Status.Text=TextCatalog.F("{0:N0} öğe · {1:N0} öğe seçili",all.Count,Files.SelectedItems.Count); }
    void DismissNotice(object s,RoutedEventArgs e)=>NoticeBox.Visibility=Visibility.Collapsed;
    /// <summary>
    /// A visible pane is simply hidden. Otherwise the pane shows the open Session's queue, falling
    /// back to transferSession when no session is open.
    /// </summary>
    async void ToggleTransfers(object s,RoutedEventArgs e)
    {
        if(TransferPane.Visibility==Visibility.Visible){TransferPane.Visibility=Visibility.Collapsed;return;}
        await Guard(()=>SelectTransferView(Session ?? transferSession,true));
    }
    /// <summary>
    /// settingTransferMode blocks re-entry when the code resets the index itself. Custom asks for a
    /// limit: "20" or "abc" restores the previous mode and shows a notice, while a cancelled prompt
    /// returns null and restores it silently. The engine is changed only after a valid limit, with
    /// CustomConcurrency set before Mode.
    /// </summary>
    bool settingTransferMode; void ModeChanged(object s,SelectionChangedEventArgs e) { if(settingTransferMode||Mode.SelectedIndex<0||transferSession is not {} active) return; var previous=active.Engine.Mode; var selected=(Core.TransferMode)Mode.SelectedIndex; if(selected==Core.TransferMode.Custom) { var text=Dialogs.Prompt(DialogOwner,TextCatalog.T("Eş zamanlı aktarım sınırı (1–16)"),active.Engine.CustomConcurrency.ToString()); if(!int.TryParse(text,out var limit)||limit is<1 or>16){settingTransferMode=true;try{Mode.SelectedIndex=(int)previous;}finally{settingTransferMode=false;} if(text!=null)Notice(TextCatalog.T("Eş zamanlı aktarım sınırı 1 ile 16 arasında olmalı."));return;} active.Engine.CustomConcurrency=limit; } active.Engine.Mode=selected; }
    /// <summary>
    /// After Pause, the loop polls every 50 ms. It stops when no job is Running or when 3 seconds
    /// have passed, because the time check sits inside the Any predicate. The log records whether
    /// jobs were still running. selectedTransfer is then re-read by Id from the engine, keeping the
    /// old object if no job matches.
    /// </summary>
    async void PauseTransfers(object s,RoutedEventArgs e){ if(transferSession is {} session){ Log("pause.ui.request",session.Profile.Name,session.Profile.Host); await Guard(async()=>{ var started=DateTimeOffset.UtcNow; session.Engine.Pause(); using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(50)); while(session.Engine.Jobs.Any(x=>x.State==TransferState.Running&&DateTimeOffset.UtcNow-started<TimeSpan.FromSeconds(3))&&await timer.WaitForNextTickAsync()){} Log("pause.ui.complete",new{session.Profile.Name,session.Profile.Host,ElapsedMs=(long)(DateTimeOffset.UtcNow-started).TotalMilliseconds,TimedOut=session.Engine.Jobs.Any(x=>x.State==TransferState.Running)}); selectedTransfer=session.Engine.Jobs.FirstOrDefault(x=>x.Id==selectedTransfer?.Id)??selectedTransfer; await RefreshTransferView(session); }); } }
    async void ResumeTransfers(object s,RoutedEventArgs e){ if(transferSession is {} session) await Guard(()=>RunTransfers(session,true)); }
    /// <summary>
    /// Clears the stored history and the cached per-view lists, then rebuilds the current view from
    /// scratch.
    /// </summary>
    async void ClearTransferHistory(object s,RoutedEventArgs e){ if(transferSession is {} session){ await Guard(async()=>{ await Task.Run(session.Engine.ClearFinished); transferLists.Clear(); await SelectTransferView(session,true); Log("Aktarım geçmişi temizlendi."); }); } }
    /// <summary>
    /// The transfer pane's kept selection, its all-servers switch and its cached per-view rows. Log
    /// writes one timestamped diagnostic line, with any details as JSON, to the trace listeners.
    /// </summary>
    TransferJob? selectedTransfer; bool showAll; readonly Dictionary<ServerSession,IReadOnlyList<TransferJob>> transferLists=new();
    static void Log(string message,params object?[] details)=>System.Diagnostics.Trace.WriteLine(DateTimeOffset.UtcNow.ToString("O")+" "+message+(details.Length==0?"":" "+JsonSerializer.Serialize(details)));
    /// <summary>
    /// The confirmation runs through DialogOwner's dispatcher. With showAll, jobs come from every
    /// session, not just this one, and each engine cancels its own.
    /// </summary>
    async void CancelTransfers(object s,RoutedEventArgs e){ if(transferSession is {} session) await Guard(async()=>{ var message=showAll?TextCatalog.T("Tüm indirme ve yükleme aktarımları iptal edilsin mi?"):TextCatalog.T("Seçili sunucudaki indirme ve yükleme aktarımları iptal edilsin mi?")+Environment.NewLine+session.Profile.Username+" @ "+session.Profile.Host; if(DialogOwner.Dispatcher.Invoke(()=>System.Windows.MessageBox.Show(DialogOwner,message,"RIFT",MessageBoxButton.YesNo,MessageBoxImage.Warning))!=MessageBoxResult.Yes)return; var jobs=showAll?sessions.SelectMany(x=>x.Engine.Jobs).ToArray():session.Engine.Jobs; await CancelTransferBatchAsync(jobs,session); }); }
    /// <summary>
    /// Hands each engine the jobs it owns, off the UI thread; the sessions are copied first, since
    /// the list belongs to the UI thread.
    /// </summary>
    async Task CancelTransferBatchAsync(IReadOnlyList<TransferJob> jobs,ServerSession session){ var owners=sessions.Append(session).Distinct().ToArray(); await Task.Run(()=>{ foreach(var owner in owners){ var owned=owner.Engine.Jobs.Select(j=>j.Id).ToHashSet(); var mine=jobs.Where(j=>owned.Contains(j.Id)).ToArray(); if(mine.Length>0) owner.Engine.CancelMany(mine); } }); await RefreshTransferView(session); }
    /// <summary>
    /// Records the entry under the pointer, the session and folder at press time, and the press
    /// point. A press that is not the left button, or not on an item, leaves no candidate.
    /// </summary>
    void DragStart(object s,MouseButtonEventArgs e) { dragCandidate = e.ChangedButton==MouseButton.Left && (e.OriginalSource as DependencyObject) is {} source && ItemsControl.ContainerFromElement(Files,source) is ListViewItem record ? record.DataContext as RemoteEntry : null; dragLocation=dragCandidate==null?null:new ExplorerLocation(Session,Current?.Path??""); dragOrigin = e.GetPosition(Files); }
    /// <summary>
    /// A drag starts only if the button is still held, the session and folder are the same as at
    /// press time, the pressed entry is still selected, and the pointer has moved at least 10 px on
    /// one axis. For example, a move from (100,50) to (105,62) has a Y difference of 12, so it
    /// starts. Clearing the candidate and setting dragging makes one press start only one export.
    /// </summary>
    async void DragMove(object s,MouseEventArgs e) { if(e.LeftButton!=MouseButtonState.Pressed){dragCandidate=null;dragLocation=null;return;} if(dragging || dragCandidate==null || dragLocation==null || !ReferenceEquals(Session,dragLocation.Session) || Current?.Path!=dragLocation.Path || !Selected().Any(item=>item.FullPath==dragCandidate.FullPath))return; var position = e.GetPosition(Files); if(Math.Abs(position.X-dragOrigin.X)< 10 && Math.Abs(position.Y-dragOrigin.Y)<10)return; dragging=true;dragCandidate=null;dragLocation=null;try{await Guard(() => Export(false,true));}finally{dragging=false;} }
    /// <summary>
    /// Only Explorer file drops are accepted, and always as a copy.
    /// </summary>
    void FilesDragOver(object s,DragEventArgs e){e.Effects=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;e.Handled=true;}
    async void FilesDrop(object s,DragEventArgs e){if(e.Data.GetData(DataFormats.FileDrop) is string[] paths)await Guard(()=>PasteFiles(paths));}
    /// <summary>
    /// Alt combinations arrive as Key.System, so the real key is read from SystemKey. The address
    /// shortcuts work even while a text box has focus, but every later shortcut is skipped there.
    /// Shift+Delete passes true to DeleteSelected. Ctrl+Z pops one undo action and then reloads the
    /// current folder. F5 reloads only when the path is non-empty. Ctrl+A, Ctrl+X and Alt+arrows
    /// run synchronously, and only the mapped action goes through Guard.
    /// </summary>
    async void OnKey(object s,KeyEventArgs e) { var mod=Keyboard.Modifiers; var ctrl=mod.HasFlag(ModifierKeys.Control); var alt=mod.HasFlag(ModifierKeys.Alt); var key=e.Key==Key.System?e.SystemKey:e.Key; if((ctrl&&key==Key.L)||(alt&&key==Key.D)||key==Key.F4){EditAddress();e.Handled=true;return;} if (Keyboard.FocusedElement is TextBox or PasswordBox) return; Func<Task>? action = key switch { Key.Enter when alt => ()=>ShowProperties(null), Key.Enter => ()=>Selected().FirstOrDefault() is {} selectedEntry ? Open(selectedEntry) : Task.CompletedTask, Key.F2 => RenameSelected, Key.C when ctrl => ()=>Export(true,false), Key.V when ctrl => ()=>PasteFiles(null), Key.Delete => ()=>DeleteSelected(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)), Key.Z when ctrl => async()=>{if(undo.TryPop(out var undoAction)){ await undoAction(); await Navigate(Current.Path,false,null,false);}}, Key.F5 => ()=>Current?.Path is {Length:>0} currentPath ? Navigate(currentPath, false, null, false) : Task.CompletedTask, _ => null }; if(ctrl&&key==Key.A) { Files.SelectAll(); e.Handled=true; } if(ctrl&&key==Key.X){Cut(this,e);e.Handled=true;} if(alt&&key==Key.Left){Back(this,e);e.Handled=true;} if(alt&&key==Key.Right){Forward(this,e);e.Handled=true;} if(action!=null){e.Handled=true;await Guard(action);} }
    void Minimize(object s,RoutedEventArgs e)=>WindowState=WindowState.Minimized; void Maximize(object s,RoutedEventArgs e)=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized; void CloseWindow(object s,RoutedEventArgs e)=>Close();
    double totalSize=1,lastBytes; DateTimeOffset speedTime=DateTimeOffset.UtcNow;
    /// <summary>
    /// While the window is in the tray, the notification helper restores it. Otherwise the hidden
    /// window is shown, un-minimized and activated.
    /// </summary>
    internal void RestoreFromTray() { if(notifications?.IsInTray==true) { notifications.Restore(); return; } Show(); WindowState=WindowState.Normal; Activate(); }
    /// <summary>
    /// closeReady lets the final Close pass straight through. With a desktop host and no forceQuit,
    /// the window hides and returns to the host instead. The first real close is cancelled, and
    /// Task.Yield lets this handler return before teardown begins. Failures are reported except
    /// under --ui-test, and the finally block always closes the window.
    /// </summary>
    async void OnClosing(object sender,System.ComponentModel.CancelEventArgs e) { if(closeReady) return; if(DesktopHost!=null&&!forceQuit) { e.Cancel=true; Hide(); DesktopHost.ReturnFromExplorer(this); return; } e.Cancel=true; if(closing)return; if(trayOnClose&&!forceQuit) { notifications?.MinimizeToTray(); return; } closing=true; await Task.Yield(); try { await CloseSessionsAsync(); } catch(Exception exception) { if(!Environment.GetCommandLineArgs().Contains("--ui-test"))System.Windows.MessageBox.Show(DialogOwner,TextCatalog.T("Oturum kapatılırken kayıt veya bağlantı temizliği tamamlanamadı. Eksik hedefler yayınlanmadı; .riftpart dosyaları korunur.\n")+exception.GetType().Name,"RIFT",MessageBoxButton.OK,MessageBoxImage.Warning); } finally { closeReady=true; Close(); } }
    /// <summary>
    /// Try collects failures but ignores cancellation, keeping any non-cancellation errors from a
    /// cancelled aggregate. Steps run in a fixed order and continue after failures: shell files,
    /// editor windows, the other windows, then each session's queue (pausing saves it with its part
    /// files), file system and credentials.
    /// </summary>
    async Task CloseSessionsAsync() { var errors = new List<Exception>(); async Task Try(Func<Task> action) { try { await action(); } catch(AggregateException exception) when (exception.GetBaseException() is OperationCanceledException) { foreach (var item in exception.Flatten().InnerExceptions.Where(item => item is not OperationCanceledException)) errors.Add(item); } catch(OperationCanceledException) { } catch(Exception exception) { errors.Add(exception); } }; await Try(() => {ShellFiles.PrepareForExit();return Task.CompletedTask;}); await Try(ClosePreviewsAsync);
        // Each collection is copied to an array first, because closing windows can change the live
        // collections. Every window is stopped before it is closed.
        SyncWindow[] syncs=syncWindows.ToArray(); foreach(var sync in syncs) await Try(async()=>{await sync.StopAsync();sync.Close();});
        TerminalWindow[] terminals=Application.Current.Windows.OfType<TerminalWindow>().ToArray(); foreach(var terminal in terminals) await Try(async()=>{await terminal.StopAsync();terminal.Close();});
        RemoteAgentsWindow[] agents=agentWindows.Values.ToArray(); foreach(var window in agents) await Try(async()=>{await window.StopAsync();window.Close();});
        RemoteBrowserWindow[] browsers=browserWindows.Values.ToArray(); foreach(var window in browsers) await Try(async()=>{await window.StopAsync();window.Close();});
        // Each session's queue, file system and credentials are released only after every window
        // using them has been stopped.
        foreach(var active in sessions){
            await Try(()=>active.Engine.DisposeAsync().AsTask());
            await Try(()=>active.Fs.DisposeAsync().AsTask());
            await Try(()=>{active.Factory.Dispose();return Task.CompletedTask;});
        }
        // All collected failures are raised together, so OnClosing can report them in one message.
        if(errors.Count>0) throw new AggregateException(errors); }
    /// <summary>Closes the open preview and editor windows; each asks before unsaved text is lost.</summary>
    Task ClosePreviewsAsync(){ foreach(var preview in previews.Values.ToArray()) preview.Close(); return Task.CompletedTask; }
    /// <summary>
    /// Throws InvalidOperationException with the given message when the condition is false. The
    /// three helpers below behave the same way.
    /// </summary>
    internal static void Assert(bool condition,string message){ if(!condition) throw new InvalidOperationException(message); }
    internal static void RequireValue(bool value,string message){ if(!value) throw new InvalidOperationException(message); }
    internal static void EnsureValue(bool value,string message){ if(!value) throw new InvalidOperationException(message); }
    internal static void Check(bool condition,string message){ if(!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Builds MouseDoubleClick event args with the given source and the current tick count, ready
    /// to be raised on an element.
    /// </summary>
    internal static MouseButtonEventArgs MouseButtonArgs(DependencyObject source,MouseButton button)=>new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,button){RoutedEvent=Control.MouseDoubleClickEvent,Source=source};
    internal static void OwnedTest(bool condition,string message){ if(!condition) throw new InvalidOperationException(message); }
}
