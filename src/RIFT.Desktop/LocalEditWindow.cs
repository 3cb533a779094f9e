/*
 * Lets the user push edits from a local temporary copy back to one remote file, guarding against
 * overwriting a remote version that changed in the meantime. The constructor builds the form and
 * starts a watcher on the local file. Compare and Upload both run through Safe, so any failure
 * ends up in the status line. Upload checks the remote stamp, asks for confirmation, then uploads
 * to a temporary remote name. It then renames the old file to a backup and moves the new one into
 * place, restoring the old file if that move fails.
 */
using System.Buffers;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RIFT.Core;
using RIFT.Sftp;
namespace RIFT.Desktop;
public sealed class LocalEditWindow:Window
{
 readonly ServerSession session;readonly string remotePath,localPath;
 /// <summary>
 /// expected is the remote stamp this copy was based on, compared with each fresh stat and replaced
 /// after a successful swap.
 /// </summary>
 FileStamp expected; readonly FileSystemWatcher watcher;
 readonly TextBlock status=new(){Text=TextCatalog.T("Kaydettiğiniz değişiklikleri buradan açıkça onaylayarak yükleyin."),TextWrapping=TextWrapping.Wrap};
 /// <summary>
 /// Upload takes this with a zero timeout, so a click during a running upload returns at once
 /// instead of queuing.
 /// </summary>
 readonly SemaphoreSlim uploadGate=new(1,1);
 public LocalEditWindow(Window owner,ServerSession session,string remote,string local,FileStamp stamp)
 { Owner=owner;SetResourceReference(BackgroundProperty,"Bg");SetResourceReference(ForegroundProperty,"Text");FontFamily=new("Segoe UI");Title=TextCatalog.T("RIFT — Yerel kopyayı düzenle");Width=620;Height=360;WindowStartupLocation=WindowStartupLocation.CenterOwner;this.session=session;remotePath=remote;localPath=local;expected=stamp;
   var panel=new StackPanel{Margin=new(26)};panel.Children.Add(new TextBlock{Text=Path.GetFileName(remote),FontSize=24});panel.Children.Add(new TextBlock{Text=TextCatalog.F("Yerel geçici kopya → {0}:{1}",session.Profile.Host,remote),TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,18)});panel.Children.Add(status);
   var compare=new Button{Content=TextCatalog.T("Yerel ve uzak içeriği karşılaştır"),Margin=new(0,14,0,0)};compare.Click+=async(_,__)=>await Safe(Compare);panel.Children.Add(compare);
   var upload=new Button{Content=TextCatalog.T("Değişiklikleri kontrol et ve yükle"),Margin=new(0,8,0,0)};upload.Click+=async(_,__)=>await Safe(Upload);panel.Children.Add(upload);
   panel.Children.Add(new TextBlock{Text=TextCatalog.T("Uzak eski sürüm, aynı dizinde .rift-backup-* adıyla korunur. Çakışmalar otomatik çözülmez. Otomatik yükleme bu sürümde sunulmaz."),TextWrapping=TextWrapping.Wrap,FontSize=11,Opacity=.65,Margin=new(0,18,0,0)});Content=panel;
   // Watcher events arrive off the UI thread, hence the Dispatcher hop. They only change the
   // status text; the real guard is the stat check in Upload.
   watcher=new(Path.GetDirectoryName(local)!,Path.GetFileName(local)){NotifyFilter=NotifyFilters.LastWrite|NotifyFilters.Size,EnableRaisingEvents=true};watcher.Changed+=(_,__)=>Dispatcher.BeginInvoke(()=>status.Text=TextCatalog.T("Yerel dosya değişti. Yüklemeden önce uzak sürüm yeniden kontrol edilecek."));Closed+=(_,__)=>watcher.Dispose();
 }
 /// <summary>
 /// IOException messages are shown as they are, while other exceptions show only their type name.
 /// </summary>
 async Task Safe(Func<Task> action){try{await action();}catch(Exception exception){status.Text=TextCatalog.T("İşlem durduruldu: ")+(exception is IOException?exception.Message:exception.GetType().Name);}}
 async Task Compare()
 {
   // The limit is 512*1024 = 524288 bytes; an oversized local file is rejected before it is
   // opened.
   if(new FileInfo(localPath).Length>512*1024) throw new IOException(TextCatalog.T("Metin karşılaştırması 512 KB ile sınırlı."));
   await using var localStream=File.OpenRead(localPath);var local=await ReadText(localStream);
   // The remote size is checked by stat before download, and ReadText enforces the same cap while
   // reading.
   var remote=await Task.Run(()=>session.Use(async fs=>{ if((await fs.StatAsync(remotePath)).Size>512*1024) throw new IOException(TextCatalog.T("Uzak metin 512 KB sınırını aşıyor.")); await using var s=await fs.OpenReadAsync(remotePath);return await ReadText(s);}));
   var compareWindow=Dialogs.Window(this,TextCatalog.T("RIFT — Çakışma karşılaştırması"),1000,650);compareWindow.ResizeMode=ResizeMode.CanResize;var grid=new Grid{Margin=new(16)};grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new());grid.Children.Add(new TextBox{Text=TextCatalog.T("YEREL KOPYA\n\n")+local,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto});var right=new TextBox{Text=TextCatalog.T("UZAK SUNUCU\n\n")+remote,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(right,1);grid.Children.Add(right);compareWindow.Content=grid;compareWindow.ShowDialog();
 }
 /// <summary>
 /// A stamp mismatch first opens the comparison, then throws, so nothing is overwritten.
 /// </summary>
 async Task Upload(){ if(!await uploadGate.WaitAsync(0))return; try{ if(await Task.Run(()=>session.Use(fs=>fs.StatAsync(remotePath)))!=expected){await Compare();throw new IOException(TextCatalog.T("Uzak dosya değişti. Üzerine yazılmadı. Yeni bir yerel düzenleme oturumu açın."));}
     // The default button is No, so pressing Enter cancels.
     if(MessageBox.Show(this,TextCatalog.T("Yerel değişiklikler uzak dosyanın yerine yüklensin mi? Eski uzak dosya yedek olarak korunacak."),TextCatalog.T("Yüklemeyi onayla"),MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
     // The job's state is polled every 100 ms until it settles. The stamp is checked again right
     // before the swap. On a mismatch the uploaded copy stays under its riftedit name.
     string incoming=remotePath+".riftedit-"+Guid.NewGuid().ToString("N"); var job=session.Engine.Enqueue(session.Profile.Id,TransferDirection.Upload,localPath,incoming,true); await session.Engine.RunAsync();while(job.State is TransferState.Queued or TransferState.Running)await Task.Delay(100); if(job.State!=TransferState.Completed)throw new IOException(TextCatalog.T("Yeni sürüm doğrulanamadı.")); await Task.Run(()=>session.Use(async fs=>{if(await fs.StatAsync(remotePath)!=expected)throw new IOException(TextCatalog.T("Yükleme sırasında uzak dosya değişti; yeni dosya ayrı tutuldu.")); var backup=remotePath+".rift-backup-"+Guid.NewGuid().ToString("N"); await fs.RenameAsync(remotePath,backup);try{await fs.RenameAsync(incoming,remotePath);}catch{await fs.RenameAsync(backup,remotePath);throw;} expected=await fs.StatAsync(remotePath);})); status.Text=TextCatalog.T("Yükleme doğrulandı. Eski uzak sürüm .rift-backup-* olarak korundu.");
 } finally{uploadGate.Release();}
 }
 internal static async Task<string> ReadText(Stream stream)
 {
   using var memory=new MemoryStream();
   var buffer=new byte[8192];
   int read;
   while((read=await stream.ReadAsync(buffer))>0)
   {
     // The check runs before writing, so the buffer never exceeds the cap: at 520000 bytes,
     // another 8192 makes 528192, which throws.
     if(memory.Length+read>512*1024)throw new IOException(TextCatalog.T("Metin 512 KB sınırını aşıyor."));
     await memory.WriteAsync(buffer.AsMemory(0,read));
   }
   // Bytes are decoded as UTF-8 without checking the encoding.
   return Encoding.UTF8.GetString(memory.ToArray());
 }
}
