/*
 * Shows one remote item's Linux owner, group and nine permission bits as a grid of check boxes,
 * and applies a change through a delegate the caller supplies. The constructor builds the layout
 * and wires each box to UpdatePreview. UpdatePreview works out the proposed mode from the boxes
 * and the stored snapshot, and decides whether saving is allowed. ApplyAsync locks the form and
 * awaits the delegate. On success it takes the returned permissions as the new snapshot; on
 * failure it marks the form stale for good.
 */
using RIFT.Core;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RIFT.Desktop;

public sealed class PermissionsWindow : Window
{
    /// <summary>
    /// Baseline the preview compares against; it is replaced by the delegate's result after each
    /// successful apply.
    /// </summary>
    private RemotePermissions snapshot;
    /// <summary>
    /// Receives the current snapshot and the new nine ordinary bits, and returns the permissions to
    /// show afterwards.
    /// </summary>
    private readonly Func<RemotePermissions, int, Task<RemotePermissions>> apply;
    /// <summary>
    /// Ordered owner, group, others, each as read, write, execute; index i maps to mode bit 1
    /// &lt;&lt; (8 - i).
    /// </summary>
    private readonly CheckBox[] bits = new CheckBox[9];
    private readonly TextBlock preview = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 16, 0, 8) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    private readonly Button save = new() { Content = TextCatalog.T("Değişikliği uygula"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 16, 0, 0) };
    /// <summary>
    /// busy is true only while an apply is awaited. stale is set by a failed apply and never
    /// cleared here, so editing and saving stay off.
    /// </summary>
    private bool busy, stale;

    public PermissionsWindow(Window owner, RemotePermissions value,
        Func<RemotePermissions, int, Task<RemotePermissions>> apply)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Owner = owner; Icon = owner.Icon;
        Title = TextCatalog.T("İzinler"); Width = 560; Height = 550; MinWidth = 480; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        snapshot = value;
        this.apply = apply;
        var root = new StackPanel { Margin = new(24) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new TextBlock { Text = TextCatalog.T("Linux dosya izinleri"), FontSize = 23, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = value.Path, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 10) });
        root.Children.Add(new TextBlock { Text = TextCatalog.F("Sahip UID: {0} · Grup GID: {1}", value.OwnerId, value.GroupId), Margin = new(0, 0, 0, 14) });
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(135) });
        for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new());
        // Row 0 holds the action headers and rows 1 to 3 the three classes; column 0 holds the
        // class names.
        for (var i = 0; i < 4; i++) grid.RowDefinitions.Add(new() { Height = new(40) });
        var actions = new[] { "Oku", "Yaz", "Çalıştır / gir" };
        var classes = new[] { "Sahip", "Grup", "Diğerleri" };
        for (var i = 0; i < 3; i++) Add(new TextBlock { Text = TextCatalog.T(actions[i]), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, 0, i + 1);
        for (var group = 0; group < 3; group++)
        {
            Add(new TextBlock { Text = TextCatalog.T(classes[group]), VerticalAlignment = VerticalAlignment.Center }, group + 1, 0);
            for (var action = 0; action < 3; action++)
            {
                // Example: group 1 with action 2 (execute) gives index 5, so the box reads 1 << 3
                // = 8, octal 010.
                var bitIndex = group * 3 + action;
                bits[bitIndex] = new()
                {
                    IsChecked = (value.Mode & (1 << (8 - bitIndex))) != 0,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetName(bits[bitIndex], TextCatalog.T(classes[group]) + " · " + TextCatalog.T(actions[action]));
                // The handlers are attached after the initial IsChecked is set, so building the
                // grid raises no previews; the call at the end of the constructor draws the first
                // one.
                bits[bitIndex].Checked += (_, _) => UpdatePreview();
                bits[bitIndex].Unchecked += (_, _) => UpdatePreview();
                Add(bits[bitIndex], group + 1, action + 1);
            }
        }
        root.Children.Add(grid);
        root.Children.Add(preview);
        root.Children.Add(new TextBlock
        {
            Text = TextCatalog.T("Yalnızca bu öğe değiştirilir. Alt öğeler, sahiplik ve özel bitler korunur. Linux izinleri Windows erişim listelerinden farklıdır."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .75
        });
        root.Children.Add(status);
        root.Children.Add(save);
        save.Click += async (_, _) => await ApplyAsync();
        // Closing is cancelled while busy, so the window stays open until the awaited apply
        // finishes.
        Closing += OnClosing;
        UpdatePreview();

        void Add(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row); Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }

    /// <summary>
    /// ORs the bit of every ticked box; for example, owner read and write plus group read gives
    /// 0x100 | 0x80 | 0x20 = 0x1A0, octal 640.
    /// </summary>
    private int OrdinaryBits => bits.Select((b, i) => b.IsChecked == true ? 1 << (8 - i) : 0).Aggregate(0, (a, b) => a | b);
    private void UpdatePreview()
    {
        // Returns while any of the nine boxes is still unset, so the preview only reads a complete
        // array.
        if (bits.Any(b => b is null)) return;
        // The mask 0xE00 keeps bits 9 to 11 of the current mode, the special bits above the nine
        // permission bits, so only the ordinary bits can change.
        var proposed = snapshot with { Mode = (snapshot.Mode & 0xE00) | OrdinaryBits };
        preview.Text = TextCatalog.F("Mevcut: {0} ({1})\nYeni: {2} ({3})", snapshot.Symbolic, snapshot.Octal, proposed.Symbolic, proposed.Octal);
        // Saving is allowed only when idle, not stale and the proposed mode differs, so an
        // unchanged form offers nothing to apply.
        save.IsEnabled = !busy && !stale && proposed.Mode != snapshot.Mode;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (busy) e.Cancel = true;
    }

    private async Task ApplyAsync()
    {
        // Repeats the button's rule, so a second click or a direct call while busy, stale or
        // unchanged returns at once.
        if (!save.IsEnabled) return;
        // Setting busy before UpdatePreview disables the save button for the whole await.
        busy = true; UpdatePreview();
        foreach (var bit in bits) bit.IsEnabled = false;
        status.Text = TextCatalog.T("İzinler doğrulanıp uygulanıyor…");
        try
        {
            // The returned value becomes the baseline, so after success the proposed mode normally
            // equals it and saving turns off again.
            snapshot = await apply(snapshot, OrdinaryBits);
            status.Text = TextCatalog.T("İzinler sunucudan tekrar okunarak doğrulandı.");
        }
        catch (Exception ex)
        {
            stale = true;
            status.Text = ex.Message + "\n" + TextCatalog.T("Güncel izinleri görmek için bu ekranı yeniden açın.");
        }
        finally
        {
            busy = false;
            // After a failure the boxes stay disabled, and the status text asks the user to reopen
            // the window.
            foreach (var bit in bits) bit.IsEnabled = !stale;
            UpdatePreview();
        }
    }

    internal async Task ApplyFixtureAsync(int mode)
    {
        // Runs only when the process was started with --ui-test; otherwise it throws.
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")) throw new InvalidOperationException();
        // Setting IsChecked raises Checked or Unchecked, which refreshes the preview and the save
        // button before ApplyAsync checks them.
        for (var i = 0; i < 9; i++) bits[i].IsChecked = (mode & (1 << (8 - i))) != 0;
        await ApplyAsync();
        // Success means the form is not stale, the snapshot's mode equals the requested mode
        // exactly, and nothing is left to save.
        if (stale || snapshot.Mode != mode || save.IsEnabled)
            throw new InvalidOperationException("Permission UI did not verify its result");
    }
}
