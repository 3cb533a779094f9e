/*
 * Builds a server-list window entirely in code. A DockPanel holds the title at the top, the
 * buttons at the bottom and a ListBox filling the rest. The ListBox is bound to
 * controller.DesktopProfiles and shows each profile's Name and Host through a template made with
 * FrameworkElementFactory. The connect button and a left double-click on an item both go through
 * UseSelectedAsync. The add and edit buttons delegate to controller.DesktopAddProfile, passing
 * null for a new profile or the selected one for editing.
 */
namespace RIFT.Desktop;

using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RIFT.Core;

public sealed class ConnectionsWindow : Window
{
    public ConnectionsWindow(MainWindow controller, DesktopShellWindow owner)
    {
        Owner = owner; Title = "RIFT Connection Manager"; Width = 650; Height = 490;
        MinWidth = 520; MinHeight = 380; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = owner.Icon; Style = (Style)Application.Current.FindResource(typeof(Window));
        var root = new DockPanel { Margin = new(24) }; Content = root;
        var title = new TextBlock { Text = TextCatalog.T("Sunucularım"), FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 16) };
        DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 16, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        var add = new Button { Content = TextCatalog.T("Yeni bağlantı"), Margin = new(0, 0, 8, 0) };
        var edit = new Button { Content = TextCatalog.T("Düzenle"), Margin = new(0, 0, 8, 0) };
        var connect = new Button { Content = TextCatalog.T("Bağlan"), Style = (Style)Application.Current.FindResource("AccentButton") };
        actions.Children.Add(add); actions.Children.Add(edit); actions.Children.Add(connect); root.Children.Add(actions);
        // ItemsSource references the controller's collection itself, so the list reads from that
        // same object.
        var servers = new ListBox { ItemsSource = controller.DesktopProfiles };
        var template = new DataTemplate(typeof(ConnectionProfile));
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var name = new FrameworkElementFactory(typeof(TextBlock)); name.SetBinding(TextBlock.TextProperty, new Binding("Name")); name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var host = new FrameworkElementFactory(typeof(TextBlock)); host.SetBinding(TextBlock.TextProperty, new Binding("Host")); host.SetValue(TextBlock.OpacityProperty, .65); host.SetValue(TextBlock.FontSizeProperty, 12.0);
        panel.AppendChild(name); panel.AppendChild(host); template.VisualTree = panel; servers.ItemTemplate = template; root.Children.Add(servers);
        // Does nothing when no profile is selected or a connect is still running. All three
        // buttons stay disabled while DesktopConnect runs, so a second connect (a double-click
        // included) or edit cannot start meanwhile. They are
        // re-enabled even if DesktopConnect throws, while owner.RefreshState runs only after a
        // successful connect.
        async Task UseSelectedAsync()
        {
            if (!connect.IsEnabled || servers.SelectedItem is not ConnectionProfile profile) return;
            connect.IsEnabled = edit.IsEnabled = add.IsEnabled = false;
            try { await controller.DesktopConnect(profile); owner.RefreshState(); }
            finally { connect.IsEnabled = edit.IsEnabled = add.IsEnabled = true; }
        }
        connect.Click += async (_, _) => await UseSelectedAsync();
        servers.MouseDoubleClick += async (_, e) =>
        {
            // Accepts only left double-clicks that land inside a ListBoxItem. A double-click on
            // empty list space or the scrollbar therefore does not connect the previously selected
            // profile.
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left || e.OriginalSource is not System.Windows.DependencyObject source || ItemsControl.ContainerFromElement(servers, source) is not ListBoxItem) return;
            await UseSelectedAsync();
        };
        add.Click += async (_, _) => await controller.DesktopAddProfile(null);
        // When nothing is selected, edit does nothing.
        edit.Click += async (_, _) => { if (servers.SelectedItem is ConnectionProfile profile) await controller.DesktopAddProfile(profile); };
    }
}
