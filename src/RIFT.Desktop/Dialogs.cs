/*
 * Builds small modal dialogs in code. All of them are centred on their owner, cannot be resized
 * and reuse the owner's icon. Prompt returns the entered text or null. Info shows scrollable
 * read-only text with a close button. Connection is the server profile form; CopyText puts text on
 * the clipboard.
 */
using Microsoft.Win32;
using RIFT.Core;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using RIFT.Security;

namespace RIFT.Desktop;

public static class Dialogs
{
    /// <summary>
    /// Optional observer that can be handed the connection form's fields, and null when nothing
    /// observes.
    /// </summary>
    internal static Action<ConnectionFields>? ObserveConnectionFixture;

    public static Window Window(Window owner, string title, double width = 520, double height = 500) =>
        new() { Owner = owner, Title = title, Width = width, Height = height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Icon = owner.Icon };

    /// <summary>
    /// Returns the text only when OK sets DialogResult to true, and IsDefault lets Enter do the
    /// same. Closing the window any other way returns null, even when the initial text was left
    /// unchanged.
    /// </summary>
    public static string? Prompt(Window owner, string title, string initial = "")
    {
        Window window = Window(owner, title, 460, 185);
        StackPanel panel = new() { Margin = new Thickness(22) };
        TextBox input = new() { Text = initial };
        panel.Children.Add(input);
        Button ok = new() { Content = TextCatalog.T("Tamam"), Margin = new Thickness(0, 18, 0, 0), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => { window.DialogResult = true; };
        panel.Children.Add(ok);
        window.Content = panel;
        // Focusing and selecting on load means typing replaces the initial value at once.
        window.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return window.ShowDialog() == true ? input.Text : null;
    }

    public static void Info(Window owner, string title, string text)
    {
        Window window = Window(owner, title, 620, 520);
        DockPanel panel = new() { Margin = new Thickness(24) };
        Button close = new() { Content = TextCatalog.T("Kapat"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        close.Click += (_, _) => window.Close();
        // The button is docked and added first, so the scroll viewer, as the last child, fills the
        // remaining space above it.
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 23 } });
        window.Content = panel;
        window.ShowDialog();
    }

    /// <summary>
    /// The connection form for a new profile (null) or a saved one. Returns the profile, the
    /// password or key passphrase (null when empty) and whether to keep it in the vault, or null
    /// when cancelled. Changing the host, port, user, authentication or key file clears the password
    /// and says so in the hint, so a secret never follows a different endpoint. Only profiles that
    /// connect directly may be chosen as the jump host.
    /// </summary>
    public static (ConnectionProfile Profile, string? Secret, bool Persist)? Connection(Window owner, ConnectionProfile? profile, string? secret, ConnectionProfile[] jumpCandidates)
    {
        var current = profile ?? new ConnectionProfile();
        Window window = Window(owner, profile is null ? TextCatalog.T("Yeni bağlantı") : TextCatalog.T("Bağlantıyı düzenle"), 580, 580);
        Grid grid = new() { Margin = new Thickness(22) };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(160) });
        grid.ColumnDefinitions.Add(new());
        T Row<T>(string label, T control) where T : FrameworkElement
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            TextBlock text = new() { Text = label, VerticalAlignment = VerticalAlignment.Center };
            control.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(text, grid.RowDefinitions.Count - 1); Grid.SetRow(control, grid.RowDefinitions.Count - 1); Grid.SetColumn(control, 1);
            grid.Children.Add(text); grid.Children.Add(control);
            return control;
        }
        var name = Row(TextCatalog.T("Ad"), new TextBox { Text = current.Name });
        var host = Row(TextCatalog.T("Sunucu"), new TextBox { Text = current.Host });
        var port = Row("Port", new TextBox { Text = current.Port.ToString(CultureInfo.InvariantCulture) });
        var username = Row(TextCatalog.T("Kullanıcı adı"), new TextBox { Text = current.Username });
        // The items follow AuthenticationKind's order, so the index is the kind.
        var authentication = Row(TextCatalog.T("Kimlik doğrulama"), new ComboBox { ItemsSource = new[] { TextCatalog.T("Parola"), TextCatalog.T("Private key dosyası"), TextCatalog.T("SSH agent") }, SelectedIndex = (int)current.Authentication });
        var password = Row(TextCatalog.T("Parola / anahtar parolası"), new PasswordBox { Password = secret ?? "" });
        TextBox key = new() { Text = current.PrivateKeyPath ?? "" };
        Button browse = new() { Content = TextCatalog.T("Gözat…"), Margin = new Thickness(8, 0, 0, 0) };
        browse.Click += (_, _) => { OpenFileDialog dialog = new() { CheckFileExists = true }; if (dialog.ShowDialog(window) == true) key.Text = dialog.FileName; };
        DockPanel keyRow = new();
        DockPanel.SetDock(browse, Dock.Right); keyRow.Children.Add(browse); keyRow.Children.Add(key);
        Row("Private key", keyRow);
        var initialPath = Row(TextCatalog.T("Başlangıç klasörü"), new TextBox { Text = current.InitialPath });
        var jumps = jumpCandidates.Where(p => p.Id != current.Id && p.JumpProfileId is null).ToArray();
        var jump = Row("Jump Host", new ComboBox { ItemsSource = jumps.Select(p => p.Name + " · " + p.Username + "@" + p.Host).Prepend(TextCatalog.T("Yok (doğrudan bağlan)")).ToArray(), SelectedIndex = Array.FindIndex(jumps, p => p.Id == current.JumpProfileId) + 1 });
        var save = Row("", new CheckBox { Content = TextCatalog.T("Parolayı Windows kimlik kasasında sakla"), IsChecked = secret is not null });
        var hint = Row("", new TextBlock { TextWrapping = TextWrapping.Wrap });
        void RouteChanged()
        {
            if (password.Password.Length == 0) return;
            password.Clear();
            hint.Text = TextCatalog.T("Bağlantı bilgileri değişti; parola temizlendi. Yeni sunucu için parolayı yeniden girin.");
        }
        foreach (var field in new[] { host, port, username, key }) field.TextChanged += (_, _) => RouteChanged();
        authentication.SelectionChanged += (_, _) => RouteChanged();
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button ok = new() { Content = TextCatalog.T("Kaydet ve bağlan"), IsDefault = true, Style = (Style)Application.Current.FindResource("AccentButton") };
        Button cancel = new() { Content = TextCatalog.T("İptal"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        Row("", buttons);
        ConnectionProfile? result = null;
        // The dialog stays open on a field the profile rules refuse, with the reason in the hint.
        ok.Click += (_, _) =>
        {
            if (!int.TryParse(port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)) { hint.Text = TextCatalog.T("Geçersiz kullanıcı veya port."); return; }
            var next = current with { Name = name.Text.Trim(), Host = host.Text.Trim(), Port = number, Username = username.Text.Trim(), Authentication = (AuthenticationKind)authentication.SelectedIndex,
                PrivateKeyPath = key.Text.Trim().Length == 0 ? null : key.Text.Trim(), InitialPath = initialPath.Text.Trim(), JumpProfileId = jump.SelectedIndex > 0 ? jumps[jump.SelectedIndex - 1].Id : null };
            try { Paths.Profile(next); }
            catch (SecurityException exception) { hint.Text = exception.Message; return; }
            result = next; window.DialogResult = true;
        };
        window.Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Loaded += (_, _) => ObserveConnectionFixture?.Invoke(new(window, name, host, port, username, authentication, password, key, jump, initialPath, hint));
        if (window.ShowDialog() != true || result is null) return null;
        var typed = password.Password.Length == 0 ? null : password.Password;
        return (result, typed, save.IsChecked == true && typed is not null);
    }

    /// <summary>
    /// Puts the text on the clipboard. When another program holds the clipboard, the text is shown
    /// instead so that it can be copied by hand.
    /// </summary>
    public static void CopyText(Window owner, string text)
    {
        try { Clipboard.SetText(text); }
        catch (ExternalException) { Info(owner, TextCatalog.T("Kopyala"), text); }
    }

    /// <summary>
    /// Bundles the connection form's window and input controls so they can be passed around as one
    /// value.
    /// </summary>
    internal sealed record ConnectionFields(Window Window, TextBox Name, TextBox Host, TextBox Port,
        TextBox Username, ComboBox Authentication, PasswordBox Password, TextBox Key, ComboBox Jump,
        TextBox InitialPath, TextBlock Hint);
}
