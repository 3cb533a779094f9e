/*
 * Shows a modal dialog when startup cannot load local settings. It displays the error, a button
 * that opens the settings folder in Explorer, a cancel button and a default retry button, and
 * retry yields a true dialog result. For a ProfileRecoveryConflictException the window is larger
 * and adds a button that, after confirmation, runs the profile restore off the UI thread and also
 * yields true. RetryFixture lets the test fixture press retry in code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.Desktop;

public sealed class StartupRecoveryWindow : Window
{
    /// <summary>
    /// Kept as a field so RetryFixture can raise its Click; IsDefault makes Enter trigger it.
    /// </summary>
    private readonly Button retry = new() { Content = TextCatalog.T("Yeniden dene"), IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };

    public StartupRecoveryWindow(Exception error)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = "RIFT";
        // The conflict case gets a larger window to fit the extra recovery button.
        Width = error is ProfileRecoveryConflictException ? 760 : 620;
        Height = error is ProfileRecoveryConflictException ? 450 : 380;
        MinWidth = 540;
        MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/RIFT.ico"));

        var root = new StackPanel { Margin = new Thickness(28) };
        Content = root;
        root.Children.Add(new TextBlock { Text = TextCatalog.T("RIFT ayarları açılamadı"), FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 18) });
        root.Children.Add(new TextBlock
        {
            Text = TextCatalog.T("Yerel ayar dosyası bozuk veya erişilemiyor. Kayıtlı VDS profilleriniz ve kimlik bilgileriniz otomatik silinmedi. Ayar klasörünü açıp sorunu düzelttikten sonra yeniden deneyin."),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 23
        });
        // Only file and access errors show their message; any other exception shows just its type
        // name.
        root.Children.Add(new TextBlock
        {
            Text = error is InvalidDataException or IOException or UnauthorizedAccessException or SecurityException ? error.Message : error.GetType().Name,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(0, 14, 0, 16)
        });
        if (error is ProfileRecoveryConflictException)
        {
            var recover = new Button
            {
                Content = TextCatalog.T("Şifreli yedekle ve önceki profilleri kurtar"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 16)
            };
            recover.Click += async (_, _) =>
            {
                // The prompt defaults to No, and any answer but Yes returns before anything
                // changes.
                if (MessageBox.Show(this, TextCatalog.T("Mevcut profil dosyası ve kimlik bilgilerinin şifreli bir yedeği oluşturulup önceki tutarlı kayda dönülsün mü?"),
                    "RIFT", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Disabled during the restore so a second click cannot start a parallel run; it is
                // re-enabled only on failure, because success closes the dialog.
                recover.IsEnabled = false;
                try
                {
                    await Task.Run(() => ConnectionProfiles.RestorePreviousAfterConflict(true));
                    // Gives the same true result as retry, so the caller cannot tell the two apart
                    // by the dialog result alone.
                    DialogResult = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "RIFT", MessageBoxButton.OK, MessageBoxImage.Warning);
                    recover.IsEnabled = true;
                }
            };
            root.Children.Add(recover);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var folder = new Button { Content = TextCatalog.T("Ayar klasörünü aç") };
        folder.Click += async (_, _) =>
        {
            folder.IsEnabled = false;
            try
            {
                string dataRoot = Paths.DataRoot;
                // NoReparse and the existence check run off the UI thread, and an exception from
                // either, or from starting Explorer, ends in the generic failure message.
                if (await Task.Run(() => { Paths.NoReparse(dataRoot); return Directory.Exists(dataRoot); }))
                    Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { dataRoot } });
                else MessageBox.Show(this, TextCatalog.T("Ayar klasörü henüz oluşturulmamış."), "RIFT");
            }
            catch (Exception)
            {
                MessageBox.Show(this, TextCatalog.T("Ayar klasörü açılamadı."), "RIFT");
            }
            finally { folder.IsEnabled = true; }
        };
        // IsCancel makes Escape or this button close the dialog with a false result.
        var close = new Button { Content = TextCatalog.T("Kapat"), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        retry.Style = (Style)Application.Current.FindResource("AccentButton");
        retry.Click += (_, _) => DialogResult = true;
        actions.Children.Add(folder);
        actions.Children.Add(close);
        actions.Children.Add(retry);
        root.Children.Add(actions);
        root.Children.Add(new TextBlock { Text = "Developed by Jallevex", Opacity = 0.55, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) });
    }
    internal void RetryFixture()
    {
        if (!StartupRecoveryFixture.Active) throw new InvalidOperationException();
        // Raising Click runs the same handler as a user click, which sets DialogResult to true.
        retry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
