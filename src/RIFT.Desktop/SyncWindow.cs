/*
 * Builds a window that scans a local folder and a remote folder through the server session, shows
 * a planned action for each file, lets the user settle conflicts, and applies the approved rows.
 * Scan turns the controls into a ScanConfiguration and runs BuildPlan on a worker thread inside
 * session.Use. It then fills the shared items collection and stores that configuration in preview,
 * and Apply works only against that preview, passing a snapshot of the rows to SyncExecutor. Every
 * button action goes through Run, whose busy flag keeps a single operation running at a time. The
 * suppress flag lets code change controls without their handlers resetting the preview or starting
 * the monitor. Closing the window cancels the shared lifetime token, stops the monitor and waits
 * for the running operation.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sync;
using RIFT.TransferEngine;

namespace RIFT.Desktop;

public sealed class SyncWindow : Window
{
    private readonly ServerSession session;
    private readonly string localRoot;
    private readonly string remoteRoot;
    /// <summary>
    /// Server identity built from the profile and the verified host key fingerprint; it goes into
    /// the manifest store's scope and into every SyncExecutor.
    /// </summary>
    private readonly string identity;
    /// <summary>
    /// Journal directory for this manifest scope, handed to SyncExecutor; BuildPlan calls
    /// RecoverAsync on it before every scan.
    /// </summary>
    private readonly string journalRoot;
    private readonly SyncManifestStore store;
    /// <summary>
    /// Cancelled only by StopCore; its token flows into scans, applies and comparisons, so closing
    /// the window ends them.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Rows bound to the list view; Resolve replaces elements with record copies, and Apply sends a
    /// snapshot of it.
    /// </summary>
    private readonly ObservableCollection<SyncItem> items = [];
    private readonly ComboBox direction;
    private readonly CheckBox hash, mirror, sensitive, automatic;
    private readonly TextBox exclusions;
    private readonly ListView list;
    private readonly TextBlock status;
    private readonly Button scan, apply;
    private readonly System.Windows.Threading.DispatcherTimer ticker = new()
    { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Configuration of the last successful scan; null means the rows are stale or already applied,
    /// which blocks Resolve, Apply and StartMonitor.
    /// </summary>
    private ScanConfiguration? preview;
    private SyncMonitor? monitor;
    /// <summary>
    /// Task of the action running inside Run, kept so StopCore can wait for it after cancelling.
    /// </summary>
    private Task? operation;
    /// <summary>
    /// Holds the StopCore task so repeated StopAsync calls share one shutdown.
    /// </summary>
    private Task? stopping;
    /// <summary>
    /// LoadOptions task started by the constructor; Scan awaits it so the controls hold the saved
    /// settings before they are read.
    /// </summary>
    private Task initialization = Task.CompletedTask;
    /// <summary>
    /// True while Run executes an action; Run and Resolve return early, and the ticker only reports
    /// progress, while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set around programmatic control changes so that OptionChanged and StartMonitor ignore them.
    /// </summary>
    private bool suppress;
    private SyncResult? lastResult;
    /// <summary>
    /// One settings file per scope, so each local/remote pairing keeps its own direction, hash flag
    /// and exclusions.
    /// </summary>
    private string OptionsPath =>
        Path.Combine(RIFT.Security.Paths.DataRoot, "sync-settings", Scope + ".json");
    public string Scope => store.ScopeToken;
    /// <summary>
    /// Builds a SyncManifestStore with the same root, profile id and identity rules as the
    /// constructor and returns its scope token without opening a window; it throws when the session
    /// has no verified host fingerprint.
    /// </summary>
    public static string GetScope(ServerSession session, string local, string remote)
    {
        var root = Path.Combine(
            RIFT.Security.Paths.DataRoot,
            "sync-manifests");
        return new SyncManifestStore(
            root,
            session.Profile.Id,
            local,
            remote,
            SyncManifestStore.Identity(
                session.Profile,
                session.Factory.Security?.Fingerprint
                ?? throw new InvalidOperationException(
                    TextCatalog.T("Sunucu kimliği doğrulanmadı.")))).ScopeToken;
    }
    /// <summary>
    /// Resolves the roots and identity, builds the whole layout in code, wires the handlers and
    /// starts loading saved options; an unverified host key throws before any control is created.
    /// </summary>
    public SyncWindow(Window owner, ServerSession session, string localRoot, string remoteRoot)
    {
        Owner = owner;
        this.session = session;
        // Made absolute so the header, the manifest scope and the prefix check in RequireFixture
        // all see the same form.
        this.localRoot = Path.GetFullPath(localRoot);
        this.remoteRoot = Paths.Remote(remoteRoot);
        identity = SyncManifestStore.Identity(
            session.Profile,
            session.Factory.Security?.Fingerprint
            ?? throw new InvalidOperationException(
                TextCatalog.T("Sunucu kimliği doğrulanmadı.")));
        store = new SyncManifestStore(
            Path.Combine(Paths.DataRoot, "sync-manifests"),
            session.Profile.Id,
            this.localRoot,
            this.remoteRoot,
            identity);
        journalRoot = Path.Combine(Paths.DataRoot, "sync-mutations", store.ScopeToken);
        Title = "RIFT Smart Sync"; Width = 1040; Height = 770; MinWidth = 850; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(Control.BackgroundProperty, "Bg");
        SetResourceReference(Control.ForegroundProperty, "Text");
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        var grid = new Grid { Margin = new Thickness(24) };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new());
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "RIFT Smart Sync", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = $"{this.localRoot}\n⇄  {session.Profile.Host}:{this.remoteRoot}",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 10, 0, 16)
        });
        // Entry order matters: Configuration casts the selected index straight to SyncDirection,
        // and LoadOptions restores the index from that value.
        direction = new()
        {
            ItemsSource = new[]{
                TextCatalog.T("Yerelden sunucuya"),
                TextCatalog.T("Sunucudan yerele"),
                TextCatalog.T("Çift yönlü")},
            SelectedIndex = 0,
            MinWidth = 210
        };
        hash = new() { Content = TextCatalog.T("SHA-256 karşılaştır"), Margin = new(14, 0, 0, 0) };
        automatic = new() { Content = TextCatalog.T("Bu pencere açıkken otomatik izle"), Margin = new(14, 0, 0, 0) };
        mirror = new()
        {
            Content = TextCatalog.T(
                "Mirror (fazla hedef dosyaları çöp klasörüne taşı)"),
            Margin = new(0, 10, 0, 0)
        };
        sensitive = new() { Content = TextCatalog.T("Hassas dosyaları bu işlem için dahil et"), Margin = new(0, 8, 0, 0) };
        // Semicolon-separated patterns; Configuration drops empty entries and trims whitespace.
        exclusions = new()
        { Text = ".git;node_modules;__pycache__;.env;.ssh;id_rsa;id_ed25519", Margin = new(0, 10, 0, 0) };
        var options = new StackPanel { Orientation = Orientation.Horizontal };
        options.Children.Add(direction);
        options.Children.Add(hash);
        options.Children.Add(automatic);
        header.Children.Add(options);
        header.Children.Add(mirror);
        header.Children.Add(sensitive);
        header.Children.Add(exclusions);
        grid.Children.Add(header);
        var view = new GridView();
        view.Columns.Add(new() { Header = TextCatalog.T("Dosya"), Width = 430, DisplayMemberBinding = new System.Windows.Data.Binding("RelativePath") });
        view.Columns.Add(new() { Header = TextCatalog.T("İşlem"), Width = 230, DisplayMemberBinding = new System.Windows.Data.Binding("Action") });
        view.Columns.Add(new() { Header = TextCatalog.T("Açıklama"), Width = 270, DisplayMemberBinding = new System.Windows.Data.Binding("Reason") });
        // Extended selection lets Resolve apply one choice to several rows at once.
        list = new() { View = view, ItemsSource = items, SelectionMode = SelectionMode.Extended, Margin = new(0, 12, 0, 8) };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        Grid.SetRow(list, 1);
        grid.Children.Add(list);
        var resolution = new StackPanel { Orientation = Orientation.Horizontal };
        AddButton(resolution, TextCatalog.T("Yereli kullan"), () => Resolve(SyncAction.Upload));
        AddButton(resolution, TextCatalog.T("Uzağı kullan"), () => Resolve(SyncAction.Download));
        AddButton(resolution, TextCatalog.T("Atla"), () => Resolve(SyncAction.Keep));
        // Goes through Run, so a comparison counts as the single running operation.
        var compare = new Button { Content = TextCatalog.T("Yerel ve uzak içeriği karşılaştır") }; compare.Click += async (_, _) => await Run(Compare);
        resolution.Children.Add(compare);
        Grid.SetRow(resolution, 2);
        grid.Children.Add(resolution);
        status = new TextBlock
        {
            Text = TextCatalog.T("Önce değişiklikleri tarayın. Hiçbir dosya henüz aktarılmadı."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 9, 0, 9)
        };
        scan = new Button { Content = TextCatalog.T("Değişiklikleri tara") };
        // Stays disabled until a scan yields at least one row that is neither a conflict nor a
        // skip; Run's finally block and Resolve recompute this.
        apply = new Button { Content = TextCatalog.T("Önizlemeyi onayla ve uygula"), IsEnabled = false };
        var footer = new StackPanel();
        footer.Children.Add(status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(scan); actions.Children.Add(apply);
        var close = new Button { Content = TextCatalog.T("Kapat") }; close.Click += (_, _) => Close();
        actions.Children.Add(close); footer.Children.Add(actions);
        Grid.SetRow(footer, 3); grid.Children.Add(footer);
        Content = grid;
        scan.Click += async (_, _) => await Run(Scan);
        apply.Click += async (_, _) => await Run(Apply);
        // A change to direction, hashing, mirror or exclusions invalidates the preview, because
        // the rows were planned with the old options.
        direction.SelectionChanged += OptionChanged;
        hash.Checked += OptionChanged; hash.Unchecked += OptionChanged;
        mirror.Checked += OptionChanged; mirror.Unchecked += OptionChanged;
        exclusions.TextChanged += OptionChanged;
        // Unchecking takes effect at once; checking first asks for confirmation below.
        sensitive.Unchecked += OptionChanged;
        sensitive.Checked += (_, _) =>
        {
            // The default button is No. Declining unchecks the box, which fires Unchecked and so
            // OptionChanged; accepting calls OptionChanged directly with a null sender.
            if (MessageBox.Show(this, TextCatalog.T(
                "Parola, token veya private key içerebilen dosyalar farklı bir konuma kopyalanabilir. Bu eşleştirme için hassas dosyaları dahil etmek istiyor musunuz?"),
                TextCatalog.T("Hassas dosya onayı"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                sensitive.IsChecked = false;
            else OptionChanged(null, null!);
        };
        // Checking starts the monitor through Run, so it is refused while another action runs;
        // unchecking stops the monitor without going through Run.
        automatic.Checked += async (_, _) => await Run(StartMonitor);
        automatic.Unchecked += async (_, _) => await StopMonitor();
        ticker.Tick += (_, _) =>
        {
            // Every 500 ms during an action, the status is replaced by the transfer engine's
            // sample, but only while at least one transfer is active; otherwise the status set by
            // the action stays.
            if (busy)
            {
                var sample = session.Engine.Sample();
                if (sample.Active > 0)
                    status.Text = TextCatalog.F(
                        "{0} tamamlandı · {1} kalan · {2} aktif · {3} / {4} · Ort. {5}/s · En yüksek {6}/s · Kalan {7} · SFTP",
                        sample.Complete, sample.Remaining, sample.Active,
                        Units.Bytes(sample.Bytes), Units.Bytes(sample.Total),
                        Units.Bytes((long)sample.AverageBytesPerSecond),
                        Units.Bytes((long)sample.PeakBytesPerSecond),
                        sample.RemainingTime?.ToString(@"hh\:mm\:ss") ?? "—");
            }
        };
        ticker.Start();
        // Closing starts the shared shutdown.
        Closed += async (_, _) => await StopAsync();
        // Not awaited here; the scan button stays disabled until it finishes, and Scan awaits it.
        initialization = LoadOptions();
    }
    /// <summary>
    /// Drops the preview and disables apply, because the rows no longer match the options. If a
    /// monitor exists, unchecking automatic fires Unchecked, which stops the monitor, and the
    /// status says so.
    /// </summary>
    private void OptionChanged(object? sender, RoutedEventArgs e)
    {
        if (suppress)
            return;
        preview = null;
        apply.IsEnabled = false;
        status.Text = TextCatalog.T("Seçenekler değişti; önizlemeyi yeniden tarayın.");
        if (monitor is not null)
        {
            automatic.IsChecked = false;
            status.Text = TextCatalog.T(
                "Seçenekler değişti; otomatik izleme kapatıldı. Yeniden tarayın.");
        }
    }
    /// <summary>
    /// Reads this scope's saved settings on a worker thread and copies them into the controls. A
    /// file with an undefined direction or more than 8192 characters of exclusions is rejected, and
    /// any error only shows the exception type in the status. Mirror, sensitive and automatic are
    /// not stored, so they start unchecked.
    /// </summary>
    private async Task LoadOptions()
    {
        scan.IsEnabled = false;
        try
        {
            var saved = await Task.Run(() =>
                JsonStore.Read<SavedOptions?>(OptionsPath, null));
            if (saved is not null)
            {
                if (!Enum.IsDefined(saved.Direction) || saved.Exclusions.Length > 8192)
                    throw new InvalidDataException(TextCatalog.T(
                        "Geçersiz senkronizasyon ayarları."));
                // Suppressed so that restoring the values does not report changed options.
                suppress = true;
                direction.SelectedIndex = (int)saved.Direction;
                hash.IsChecked = saved.Hash;
                exclusions.Text = saved.Exclusions;
                suppress = false;
            }
        }
        catch (Exception ex)
        {
            status.Text = TextCatalog.T(
                "Kayıtlı eşitleme ayarları okunamadı: ") + ex.GetType().Name;
        }
        finally
        {
            scan.IsEnabled = true;
        }
    }
    private static void AddButton(Panel panel, string label, Action action)
    { var button = new Button { Content = label }; button.Click += (_, _) => action(); panel.Children.Add(button); }
    /// <summary>
    /// Reads the controls at call time; IsChecked is compared with true, so a null state counts as
    /// off. Example: " .git ; ;node_modules" gives [".git", "node_modules"].
    /// </summary>
    private ScanConfiguration Configuration() => new(
        (SyncDirection)direction.SelectedIndex,
        hash.IsChecked == true, mirror.IsChecked == true,
        sensitive.IsChecked == true,
        exclusions.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    /// <summary>
    /// Rejects more than 256 patterns or more than 8192 characters in total. It then clears the new
    /// planner's Exclusions and adds exactly the configured patterns, so an empty box means no
    /// exclusions.
    /// </summary>
    private static SyncPlanner Planner(ScanConfiguration config)
    {
        if (config.Exclusions.Length > 256 ||
            config.Exclusions.Sum(x => x.Length) > 8192)
            throw new InvalidDataException(TextCatalog.T("Hariç tutma filtresi sınırı aşıldı."));
        var planner = new SyncPlanner { IncludeSensitiveFiles = config.Sensitive };
        planner.Exclusions.Clear();
        foreach (var item in config.Exclusions) planner.Exclusions.Add(item);
        return planner;
    }
    /// <summary>
    /// Single gate for UI actions: it returns at once if another action runs and disables the
    /// option controls while its own action runs. Cancellation ends silently and other errors
    /// become a status message. Afterwards every control is enabled again, and apply only when a
    /// preview exists with at least one actionable row.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy) return;
        busy = true; var controls = new Control[] { scan, apply, direction, hash, mirror, sensitive, exclusions, automatic };
        try
        {
            foreach (var control in controls) control.IsEnabled = false;
            // Stored before awaiting so that StopCore can wait for this exact task.
            operation = action();
            await operation;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            status.Text = TextCatalog.T("İşlem durduruldu: ") + ex.Message;
        }
        finally
        {
            operation = null;
            busy = false;
            foreach (var control in controls) control.IsEnabled = true;
            apply.IsEnabled =
                preview is not null &&
                items.Any(x => !x.Conflict && x.Kind != SyncAction.Keep);
        }
    }
    /// <summary>
    /// Runs on a worker thread inside session.Use. It first recovers journalled work so the
    /// inventories see a settled state, then lists both sides, hashes them when asked, updates and
    /// saves the stored baseline, and has the planner derive the actions.
    /// </summary>
    private async Task<IReadOnlyList<SyncItem>> BuildPlan(
        ScanConfiguration config,
        CancellationToken ct)
    {
        var planner = Planner(config);
        return await Task.Run(() => session.Use(async fs =>
        {
            await new SyncExecutor(
                session.Engine, fs, session.Profile.Id, journalRoot, identity)
                .RecoverAsync(ct);
            var local = planner.LocalInventory(localRoot, ct);
            var remote = await planner.RemoteInventoryAsync(fs, remoteRoot, ct);
            Dictionary<string, string>? localHashes = null, remoteHashes = null;
            if (config.Hash)
            {
                localHashes = await planner.LocalHashesAsync(
                    localRoot, local, ct);
                remoteHashes = await planner.RemoteHashesAsync(
                    fs, remoteRoot, remote, ct);
            }
            // Baseline entries from the manifest store; they are updated below and saved before
            // planning.
            var baseline = store.Read().Entries;
            foreach (var item in local)
            {
                // Only paths present on both sides can gain a baseline entry.
                if (!remote.TryGetValue(item.Key, out var remoteStamp))
                    continue;
                var sameHashes =
                    localHashes is not null
                    && remoteHashes is not null
                    && localHashes.TryGetValue(
                        item.Key, out var localContent)
                    && remoteHashes.TryGetValue(
                        item.Key, out var remoteContent)
                    && localContent == remoteContent;
                // A pair becomes baseline when its hashes match, or, without hashing, when it has
                // no entry yet and both stamps are equal; matching hashes overwrite an existing
                // entry, but matching stamps never do. Example: with hashing off, a new path with
                // equal stamps gets an entry with a null hash; with hashing on, equal hashes store
                // the local hash.
                if (sameHashes
                    || (!baseline.ContainsKey(item.Key) && !config.Hash
                        && item.Value == remoteStamp))
                    baseline[item.Key] = new(
                        item.Value,
                        remoteStamp,
                        sameHashes ? localHashes![item.Key] : null);
            }
            // Drops entries for paths gone from both sides; ToArray copies the keys first so
            // removal does not disturb the enumeration.
            foreach (var key in baseline.Keys
                .Where(k => !local.ContainsKey(k)
                    && !remote.ContainsKey(k)).ToArray())
                baseline.Remove(key);
            // Saved before the plan is returned, even if the user never applies it.
            store.Save(baseline);
            return planner.Plan(
                local, remote, config.Direction, baseline, config.Mirror,
                localHashes, remoteHashes);
        }), ct);
    }
    /// <summary>
    /// Waits for the saved options, stops any monitor, reads the controls and plans. It then saves
    /// the options for this scope, replaces the rows and records the configuration as the preview.
    /// </summary>
    private async Task Scan()
    {
        await initialization;
        await StopMonitor();
        suppress = true;
        // Unchecking fires Unchecked, whose StopMonitor finds no monitor left.
        automatic.IsChecked = false;
        suppress = false;
        var config = Configuration();
        status.Text = TextCatalog.T("Yerel ve uzak dosyalar karşılaştırılıyor…");
        var plan = await BuildPlan(config, lifetime.Token);
        // Options are written only after planning succeeds, so an exclusion list that Planner
        // rejects is never saved.
        await Task.Run(() => JsonStore.Write(OptionsPath,
            new SavedOptions(
                config.Direction, config.Hash,
                string.Join(';', config.Exclusions))));
        items.Clear();
        foreach (var item in plan) items.Add(item);
        preview = config;
        status.Text = TextCatalog.F(
            "{0} fark · {1} çakışma. Değişiklikleri inceleyip onaylayın.",
            items.Count, items.Count(x => x.Conflict));
    }
    /// <summary>
    /// Gives each selected row the chosen action and clears its conflict flag. Records are
    /// immutable, so each row is replaced by a copy at its index, and the observable collection
    /// reports that to the list.
    /// </summary>
    private void Resolve(SyncAction action)
    {
        if (busy || preview is null) return;
        foreach (var selected in list.SelectedItems.Cast<SyncItem>().ToArray())
        {
            // A side cannot be chosen when its file is null there; such rows keep their current
            // state.
            if (action == SyncAction.Upload && selected.Local is null) continue;
            if (action == SyncAction.Download && selected.Remote is null) continue;
            var index = items.IndexOf(selected);
            items[index] = selected with { Kind = action, Conflict = false,
                Reason = action == SyncAction.Keep
                    ? TextCatalog.T("Kullanıcı atladı.")
                    : TextCatalog.T(
                        "Kullanıcı seçti; eski hedef sürümü yedeklenecek.") };
        }
        // Apply becomes available once at least one row is neither a conflict nor a skip.
        apply.IsEnabled = items.Any(x => !x.Conflict && x.Kind != SyncAction.Keep);
    }
    /// <summary>
    /// Uses the stored preview, not the current controls. It counts delete rows and asks for
    /// confirmation, then hands a frozen copy of the rows to SyncExecutor.ApplyAsync on a worker
    /// thread and shows the result. After a successful apply the preview is cleared, so the next
    /// apply needs a new scan.
    /// </summary>
    private async Task Apply()
    {
        if (preview is null) return;
        var config = preview;
        var deletes = items.Count(x => x.Kind is SyncAction.DeleteLocal or SyncAction.DeleteRemote);
        if (deletes > 0 && MessageBox.Show(this, TextCatalog.F(
            "{0} hedef dosya Mirror işlemiyle çöp klasörüne taşınacak. Kaynak dosyalar silinmeyecek. Onaylıyor musunuz?",
            deletes),
            TextCatalog.T("Mirror onayı"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Copied so later edits to items cannot change the rows being applied.
        var snapshot = items.ToArray();
        // The first option flag is true exactly when delete rows exist and the user confirmed them
        // above; the sensitive flag comes from the preview.
        ShowResult(await Task.Run(() => session.Use(fs =>
            new SyncExecutor(session.Engine, fs, session.Profile.Id, journalRoot, identity)
                .ApplyAsync(snapshot, localRoot, remoteRoot,
                    new SyncExecutionOptions(deletes > 0, config.Sensitive, false, 100, 1073741824L), store, lifetime.Token)),
            lifetime.Token));
        preview = null;
    }
    /// <summary>
    /// Kept for the check in ApplyFixtureAsync; shows the counts plus at most the first four
    /// errors.
    /// </summary>
    private void ShowResult(SyncResult result)
    {
        lastResult = result;
        status.Text = TextCatalog.F(
            "{0} tamamlandı · {1} çakışma korundu · {2} başarısız · {3} duraklatıldı",
            result.Completed, result.Conflicts, result.Failed, result.Paused)
            + (result.Errors.Count > 0
                ? "\n" + string.Join("\n", result.Errors.Take(4))
                : "");
    }
    /// <summary>
    /// Throws unless the process was started with --ui-test, the profile is the loopback fixture
    /// user, the local root lies under the data root and the remote root starts with the fixture
    /// prefix.
    /// </summary>
    private void RequireFixture()
    {
        if (!(Environment.GetCommandLineArgs().Contains("--ui-test") &&
            session.Profile.Host == "127.0.0.1" &&
            session.Profile.Username == "rift-fixture" &&
            localRoot.StartsWith(
                Paths.DataRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) &&
            remoteRoot.StartsWith("/rift-ui-", StringComparison.Ordinal)))
            throw new InvalidOperationException("Owned UI fixture required");
    }
    /// <summary>
    /// Scans through Run and expects exactly two rows, one of them a conflict.
    /// </summary>
    internal async Task RunFixtureAsync()
    {
        RequireFixture();
        await Run(Scan);
        if (preview is null || items.Count != 2 || items.Count(x => x.Conflict) != 1)
            throw new InvalidOperationException("Sync preview fixture failed");
    }
    /// <summary>
    /// Resolves the single conflict in favour of the local copy and applies, requiring two
    /// completed items with no failures or conflicts. It then reads the remote file back and
    /// compares it with the expected text.
    /// </summary>
    internal async Task ApplyFixtureAsync()
    {
        RequireFixture(); list.SelectedItem = items.Single(x => x.Conflict); Resolve(SyncAction.Upload);
        await Run(Apply);
        if (lastResult is not { Completed: 2, Failed: 0, Conflicts: 0 })
            throw new InvalidOperationException(
                "Sync UI application failed: " + status.Text);
        if (await session.Use(async fs =>
        {
            await using var stream = await fs.OpenReadAsync(
                remoteRoot + "/çakışma.txt", default);
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }) != "owned local updated version")
            throw new InvalidOperationException(
                "Sync UI remote content mismatch");
    }
    /// <summary>
    /// Refuses unless a current preview has only non-conflict skip rows, meaning both sides were in
    /// sync at the last scan, and mirror and sensitive are off; a refusal quietly unchecks
    /// automatic. Otherwise it replaces any monitor with one whose callback replans from the
    /// preview and applies without deletes or sensitive files, using the monitor's token.
    /// </summary>
    private async Task StartMonitor()
    {
        if (suppress)
            return;
        if (preview is null
            || items.Any(x => x.Conflict || x.Kind != SyncAction.Keep)
            || mirror.IsChecked == true
            || sensitive.IsChecked == true)
        {
            suppress = true;
            automatic.IsChecked = false;
            suppress = false;
            status.Text = TextCatalog.T(
                "Otomatik izleme için önce tarayın ve çakışmaları çözün. Mirror ve hassas dosyalar otomatik işlenmez.");
            return;
        }
        // Copy of the preview with mirror and sensitive forced off; the monitor keeps planning
        // with these options.
        var config = preview with { Mirror = false, Sensitive = false };
        await StopMonitor();
        monitor = new SyncMonitor(localRoot, async ct =>
        {
            var plan = await BuildPlan(config, ct);
            return await Task.Run(() => session.Use(fs =>
                new SyncExecutor(session.Engine, fs, session.Profile.Id, journalRoot, identity)
                    .ApplyAsync(plan, localRoot, remoteRoot,
                        new SyncExecutionOptions(false, false, true, 100, 1073741824L), store, ct)),
                ct);
        }, null);
        // Results are posted through the dispatcher so the status changes on the UI thread.
        monitor.Completed += result => Dispatcher.BeginInvoke(new Action(() =>
            ShowResult(result)));
        // When the monitor stops itself, its message is shown and the box is quietly unchecked;
        // the Unchecked handler still runs StopMonitor and disposes it.
        monitor.Stopped += message => Dispatcher.BeginInvoke(new Action(() =>
        {
            status.Text = message;
            suppress = true;
            automatic.IsChecked = false;
            suppress = false;
        }));
        status.Text = TextCatalog.T(
            "Otomatik izleme açık. Yerel değişiklikler ve 30 saniyelik uzak tarama izleniyor. Toplu değişikliklerde durur.");
    }
    /// <summary>
    /// Clears the field before disposing, so a second call or a new StartMonitor never sees the old
    /// monitor; disposal runs on a worker thread.
    /// </summary>
    private async Task StopMonitor()
    {
        var current = monitor;
        monitor = null;
        if (current is not null)
            await Task.Run(async () => await current.DisposeAsync());
    }
    public Task StopAsync() => stopping ??= StopCore();
    /// <summary>
    /// Order matters: stop the ticker, cancel the shared token so running work ends, and stop the
    /// monitor. Then wait for the current operation, ignoring its errors, and only then dispose the
    /// token source that this work still holds.
    /// </summary>
    private async Task StopCore()
    {
        ticker.Stop();
        // Cancel runs registered callbacks synchronously, so it is moved off the UI thread.
        await Task.Run(lifetime.Cancel);
        await StopMonitor();
        if (operation is not null) try { await operation; } catch { }
        lifetime.Dispose();
    }
    /// <summary>
    /// Acts only on a selected row with both a local and a remote file. It reads both files as
    /// UTF-8, each capped at 512 KB, in one session call and shows them side by side in a modal
    /// window.
    /// </summary>
    private async Task Compare()
    {
        if (list.SelectedItem is not SyncItem item ||
            item.Local is null || item.Remote is null) return;
        var texts = await Task.Run(() => session.Use(async fs =>
        {
            // Relative paths use '/'; they are converted to the local separator here.
            var localPath = Path.Combine(localRoot, item.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            Paths.NoReparse(localPath);
            await using var local = new FileStream(localPath, FileMode.Open,
                FileAccess.Read, FileShare.Read, 16384, FileOptions.Asynchronous);
            await using var remote = await fs.OpenReadAsync(
                Paths.Remote(remoteRoot.TrimEnd('/') + "/" + item.RelativePath), lifetime.Token);
            var leftText = await ReadTextPreview(local, lifetime.Token);
            var rightText = await ReadTextPreview(remote, lifetime.Token);
            return (leftText, rightText);
        }), lifetime.Token);
        var left = new TextBox { Text = TextCatalog.T("YEREL KOPYA\n\n") + texts.leftText,
            IsReadOnly = true, AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        var right = new TextBox { Text = TextCatalog.T("UZAK SUNUCU\n\n") + texts.rightText,
            IsReadOnly = true, AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(right, 1);
        var grid = new Grid { Margin = new(16) };
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new());
        grid.Children.Add(left); grid.Children.Add(right);
        var window = Dialogs.Window(this, TextCatalog.T("RIFT — Çakışma karşılaştırması"), 1000, 650);
        window.ResizeMode = ResizeMode.CanResize; window.Content = grid; window.ShowDialog();
    }
    /// <summary>
    /// Copies the stream into memory in 16 KB chunks and throws as soon as the total would pass 512
    /// KB, so a large file is never read in full; the bytes are then decoded as UTF-8. A file of
    /// exactly 524288 bytes passes and one byte more fails; an empty stream returns an empty
    /// string.
    /// </summary>
    internal static async Task<string> ReadTextPreview(
        Stream stream, CancellationToken ct)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (memory.Length + read > 512 * 1024)
                throw new IOException(TextCatalog.T(
                    "Metin karşılaştırması 512 KB ile sınırlı."));
            await memory.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        return System.Text.Encoding.UTF8.GetString(memory.ToArray());
    }
    /// <summary>
    /// Options a plan was built with; as a record it lets StartMonitor make a copy with changed
    /// flags.
    /// </summary>
    private sealed record ScanConfiguration(
        SyncDirection Direction, bool Hash, bool Mirror,
        bool Sensitive, string[] Exclusions);
    /// <summary>
    /// Persisted per scope; the exclusions are stored joined by ';'.
    /// </summary>
    private sealed record SavedOptions(
        SyncDirection Direction, bool Hash, string Exclusions);

}
