/*
 * Builds small modal dialogs in code. All of them are centred on their owner, cannot be resized
 * and reuse the owner's icon. Prompt returns the entered text or null. Info shows scrollable
 * read-only text with a close button.
 */
using Microsoft.Win32;
using RIFT.Core;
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
        Window w = Window(owner, title, 460, 185);
        StackPanel panel = new() { Margin = new Thickness(22) };
        TextBox input = new() { Text = initial };
        panel.Children.Add(input);
        Button ok = new() { Content = TextCatalog.T("Tamam"), Margin = new Thickness(0, 18, 0, 0), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => { w.DialogResult = true; };
        panel.Children.Add(ok);
        w.Content = panel;
        // Focusing and selecting on load means typing replaces the initial value at once.
        w.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return w.ShowDialog() == true ? input.Text : null;
    }

    public static void Info(Window owner, string title, string text)
    {
        Window w = Window(owner, title, 620, 520);
        DockPanel panel = new() { Margin = new Thickness(24) };
        Button close = new() { Content = TextCatalog.T("Kapat"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        close.Click += (_, _) => w.Close();
        // The button is docked and added first, so the scroll viewer, as the last child, fills the
        // remaining space above it.
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 23 } });
        w.Content = panel;
        w.ShowDialog();
    }

    /// <summary>
    /// Bundles the connection form's window and input controls so they can be passed around as one
    /// value.
    /// </summary>
    internal sealed record ConnectionFields(Window Window, TextBox Name, TextBox Host, TextBox Port,
        TextBox Username, ComboBox Authentication, PasswordBox Password, TextBox Key, ComboBox Jump,
        TextBox InitialPath, TextBlock Hint);
}
