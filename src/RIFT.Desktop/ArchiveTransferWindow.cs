/*
 * Runs one archive transfer on a thread-pool task and reports it in this window. The worker's
 * progress callback only stores the newest TarProgress with a volatile write. A 250 ms
 * DispatcherTimer on the UI thread reads that value and redraws the speed graph, progress bar,
 * taskbar progress and statistics text. A single CancellationTokenSource serves both the cancel
 * button and window closing. While a run is busy, closing is refused and turned into a cancel
 * request. Result holds the outcome after success, and Failure holds any exception other than
 * cancellation.
 */
namespace RIFT.Desktop;

using RIFT.Core;
using RIFT.TransferEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;

public sealed class ArchiveTransferWindow : Window
{
    readonly TarTransferPlan plan;
    readonly string destination;
    readonly CompressionDecision compression;
    /// <summary>
    /// Takes a progress sink and a token and returns the result; it is either passed in or built
    /// over TarBatchDownload in the constructor.
    /// </summary>
    readonly Func<Action<TarProgress>, CancellationToken, Task<TarResult>> execute;
    readonly bool upload;
    /// <summary>
    /// Cancelled at most once and disposed when the window closes, so each window supports a single
    /// run.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 8) },
        statistics = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
    readonly ProgressBar bar;
    readonly Canvas graph;
    readonly Polyline line;
    readonly Button start = new() { Content = TextCatalog.T("Doğrulanmış toplu aktarımı başlat") },
        cancel = new() { Content = TextCatalog.T("Kapat"), Margin = new(8, 0, 0, 0) };
    readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Holds the last 90 per-tick speed samples, which are the graph's only data.
    /// </summary>
    readonly Queue<double> rates = new();
    /// <summary>
    /// Written from the worker thread and read on the UI thread. Only the latest report survives,
    /// so updates that arrive between ticks are dropped.
    /// </summary>
    TarProgress? latest;
    /// <summary>
    /// The byte count and seconds from the previous render are the baseline for the per-tick speed,
    /// and peak is the highest speed seen so far.
    /// </summary>
    long previousBytes;
    double previousSeconds, peak;
    bool busy;
    public TarResult? Result { get; private set; }
    internal Exception? Failure { get; private set; }
    public ArchiveTransferWindow(Window owner, TarTransferPlan plan, string destination, CompressionDecision compression,
        Func<CancellationToken, Task<IRemoteArchive>> open,
        Func<Action<TarProgress>, CancellationToken, Task<TarResult>>? execute = null,
        bool upload = false)
    {
        Style = (Style)System.Windows.Application.Current.FindResource(typeof(Window)); Owner = owner; Icon = owner.Icon;
        Title = "RIFT Transfer Engine"; Width = 650; Height = 650; MinWidth = 560; MinHeight = 590;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; TaskbarItemInfo = new();
        this.plan = plan; this.destination = destination; this.compression = compression;
        this.upload = upload;
        // The null check on open runs only when the delegate executes inside Task.Run. So a
        // missing open with no execute ends up as Failure and the error taskbar state, not as a
        // constructor exception.
        this.execute = execute ?? ((progress, ct) => TarBatchDownload.ExecuteAsync(plan, destination, compression.Enabled,
            open ?? throw new ArgumentNullException(nameof(open)), progress, ct));
        var panel = new StackPanel { Margin = new(26) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = upload ? TextCatalog.T("Sunucuya toplu yükleme") : TextCatalog.T("Toplu dosya aktarımı"), FontSize = 25, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = TextCatalog.F("Kaynak: {0}\nHedef: {1}", plan.Root, destination),
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 10) });
        panel.Children.Add(new TextBlock { Text = TextCatalog.F("{0:N0} dosya · {1} · SSH / TAR", plan.Members.Count(m => !m.Directory), Units.Bytes(plan.Bytes)) });
        panel.Children.Add(new TextBlock { Text = compression.Reason, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 8) });
        graph = new() { Height = 100, ClipToBounds = true, Margin = new(0, 12, 0, 0) };
        graph.SetResourceReference(Control.BackgroundProperty, "GraphBg");
        line = new() { StrokeThickness = 2 }; line.SetResourceReference(Shape.StrokeProperty, "Success");
        bar = new() { Height = 5, Maximum = 100, Margin = new(0, 8, 0, 8) };
        bar.SetResourceReference(Control.BackgroundProperty, "Raised"); bar.SetResourceReference(Control.ForegroundProperty, "Success");
        bar.BorderThickness = new(0);
        graph.Children.Add(line); panel.Children.Add(graph); panel.Children.Add(state); panel.Children.Add(bar); panel.Children.Add(statistics);
        panel.Children.Add(new TextBlock { Text = TextCatalog.T("Dosyalar SHA-256 ile doğrulanır ve yeni bir hedef klasöre yerleştirilir. İptal edilen TAR işlemi baştan başlar; kaldığı yerden devam için standart SFTP aktarımını kullanın."), TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .75, Margin = new(0, 6, 0, 18) });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        start.Style = (Style)System.Windows.Application.Current.FindResource("AccentButton"); actions.Children.Add(start); actions.Children.Add(cancel);
        panel.Children.Add(actions);
        panel.Children.Add(new TextBlock { Text = "Developed by Example Studio", Opacity = .55, FontSize = 11, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0,12,0,0) });
        state.Text = TextCatalog.T("Hazır · Henüz dosya aktarılmadı.");
        statistics.Text = TextCatalog.F("0 / {0}", Units.Bytes(plan.Bytes));
        start.Click += async (_, _) => await StartAsync();
        // While busy, this button only requests cancellation and disables itself; otherwise it
        // closes the window.
        cancel.Click += (_, _) => { if (busy) { lifetime.Cancel(); cancel.IsEnabled = false; state.Text = TextCatalog.T("İptal ediliyor ve geçici dosyalar temizleniyor…"); } else Close(); };
        ticker.Tick += (_, _) => RenderProgress();
        Closing += OnClosing;
        Closed += (_, _) => { ticker.Stop(); lifetime.Dispose(); };
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!busy) return;
        // Keeps the window open while the worker finishes cleaning up. StartAsync does not close
        // it afterwards, so the user has to close it again.
        e.Cancel = true; lifetime.Cancel(); state.Text = TextCatalog.T("İptal ediliyor ve geçici dosyalar temizleniyor…");
    }

    async Task StartAsync()
    {
        // Ignores re-entry and any attempt after a successful run.
        if (busy || Result != null) return;
        busy = true; start.IsEnabled = false; cancel.Content = TextCatalog.T("İptal et"); TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
        ticker.Start();
        try
        {
            // Task.Run keeps any synchronous part of execute off the UI thread.
            Result = await Task.Run(() => execute(p => Volatile.Write(ref latest, p), lifetime.Token));
            // Draws the final report. Because Result is now set, the last graph point drops to
            // zero speed, and the bar is forced to full.
            RenderProgress(); bar.Value = 100;
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal; TaskbarItemInfo.ProgressValue = 1;
            state.Text = TextCatalog.T("Bütün dosyalar doğrulandı. Aktarım tamamlandı.");
        }
        catch (OperationCanceledException) { state.Text = TextCatalog.T("Aktarım iptal edildi. Kaynak dosyalar korundu."); TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None; }
        catch (Exception ex) { Failure = ex; state.Text = ex.Message; TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error; }
        finally { busy = false; ticker.Stop(); cancel.Content = TextCatalog.T("Kapat"); cancel.IsEnabled = true; }
    }

    void RenderProgress()
    {
        var progress = Volatile.Read(ref latest); if (progress == null) return;
        // Speed is the bytes gained since the last tick divided by the time gained. For example,
        // 10 MB at 2 s followed by 15 MB at 3 s gives 5 MB/s. A repeated report has zero elapsed
        // time and gives 0, and a negative byte change is clamped to 0.
        var elapsed = progress.Seconds - previousSeconds; var rate = elapsed > 0 ? Math.Max(0, (progress.Bytes - previousBytes) / elapsed) : 0;
        previousBytes = progress.Bytes; previousSeconds = progress.Seconds; peak = Math.Max(peak, rate);
        // Peak is updated before this zeroing, so the final render does not lower it.
        if (Result != null) rate = 0;
        if (elapsed > 0)
        {
            rates.Enqueue(rate); while (rates.Count > 90) rates.Dequeue();
            // The floor of 1 avoids dividing by zero when every sample is 0.
            var maximum = Math.Max(1, rates.Max());
            // The x step is width/89, so 90 points span the full width. The y value runs from
            // height-4 at zero speed up to 6 at the maximum; for example, with height 100 and v
            // equal to the maximum, y is 100-4-90 = 6.
            line.Points = new(rates.Select((v, i) => new System.Windows.Point(i * graph.ActualWidth / 89, graph.ActualHeight - 4 - v / maximum * (graph.ActualHeight - 10))));
        }
        // An unknown total of 0 shows 100 only once Result exists. Otherwise the bar shows the
        // clamped percentage, for example 250 of 1000 bytes gives 25.
        bar.Value = progress.Total == 0 ? (Result != null ? 100 : 0) : Math.Clamp(progress.Bytes * 100.0 / progress.Total, 0, 100);
        // The taskbar stays indeterminate only while the total is unknown.
        TaskbarItemInfo.ProgressState = progress.Total == 0 && Result == null ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.Normal;
        TaskbarItemInfo.ProgressValue = bar.Value / 100;
        state.Text = progress.Phase + (progress.Name.Length > 0 ? "\n" + progress.Name : "");
        // The average is taken over the whole run, not over the graph window.
        var averageBytesPerSecond = progress.Seconds > 0 ? progress.Bytes / progress.Seconds : 0;
        // upload selects between the sent and received wording. Speeds are cast to long for
        // Units.Bytes.
        statistics.Text = TextCatalog.F(upload
                ? "{0} / {1} · {2:N0} / {3:N0} dosyanın verisi gönderildi\nAnlık: {4}/s · Ortalama: {5}/s · En yüksek: {6}/s\nGönderilen arşiv: {7}"
                : "{0} / {1} · {2:N0} / {3:N0} dosyanın verisi alındı\nAnlık: {4}/s · Ortalama: {5}/s · En yüksek: {6}/s\nAğdan alınan arşiv: {7}",
            Units.Bytes(progress.Bytes), Units.Bytes(progress.Total), progress.Complete, progress.Files, Units.Bytes((long)rate), Units.Bytes((long)averageBytesPerSecond), Units.Bytes((long)peak), Units.Bytes(progress.WireBytes));
    }

    /// <summary>
    /// Starts a run only when the process was launched with --ui-test and throws otherwise.
    /// </summary>
    internal Task RunFixtureAsync() => Environment.GetCommandLineArgs().Contains("--ui-test")
        ? StartAsync() : throw new InvalidOperationException();
}
