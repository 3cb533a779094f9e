/*
 * Starts the app: normal runs hand off to an already-running copy or become the primary one, then
 * apply the theme and show a splash. Appearance, connection profiles, the vscode setting and
 * preferences are read off the UI thread before the main window is built. A startup failure opens
 * a recovery dialog, and the whole load repeats until the user declines.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RIFT.Core;
using RIFT.Security;
using RIFT.WindowsIntegration;

namespace RIFT.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Held until OnExit disposes it; null under --ui-test or when another copy took over.
    /// </summary>
    SingleInstance? singleInstance;
    /// <summary>
    /// Guards against reentry, so an exception raised while the handler awaits or shows its message
    /// box is ignored.
    /// </summary>
    bool handlingException;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Explicit shutdown keeps the app alive while splash and recovery windows open and close
        // before any main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (e.Args.Contains("--ui-test") && !PrivateUiDesktop.Verified)
        {
            // Exit code 2 ends a --ui-test run when PrivateUiDesktop.Verified is false.
            Shutdown(2);
            return;
        }
        if (!e.Args.Contains("--ui-test"))
        {
            // Runs when another copy signals this one, and marshals onto the dispatcher to restore
            // the shell or the main window.
            singleInstance = new SingleInstance(() => Dispatcher.BeginInvoke(() =>
            {
                if (MainWindow is DesktopShellWindow shell) shell.RestoreWorkspace();
                else if (MainWindow is MainWindow window) window.RestoreFromTray();
            }));
            // This copy exits only if the primary was activated; otherwise it keeps starting.
            if (!singleInstance.IsPrimary) { if (await singleInstance.ActivatePrimaryAsync()) { singleInstance.Dispose(); singleInstance = null; Shutdown(); return; } }
        }
        ThemeService.Apply(ThemeService.IsDark);
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => { if (sender is Window w) ThemeService.NativeTitle(w); }));
        base.OnStartup(e);
        DispatcherUnhandledException += async (_, args) =>
        {
            args.Handled = true;
            if (handlingException) return;
            handlingException = true;
            try
            {
                var errorFile = Path.Combine(AppContext.BaseDirectory, "ui-unhandled-error.txt");
                if (e.Args.Contains("--ui-test"))
                {
                    await File.WriteAllTextAsync(errorFile, args.Exception.ToString());
                    Shutdown(1);
                }
                else MessageBox.Show(TextCatalog.T("İşlem tamamlanamadı.\n") + args.Exception.GetType().Name, "RIFT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { handlingException = false; }
        };
        var splash = e.Args.Contains("--ui-test") ? null : new SplashWindow();
        splash?.Show();
        // The splash's minimum time starts now so that it overlaps loading: 850 ms with a splash,
        // 0 without.
        var splashDelay = Task.Delay(splash is null ? 0 : 850);
        try { await StartupRecoveryFixture.PrepareAsync(); }
        catch { Shutdown(1); return; }
        while (true)
        {
            try
            {
                // Runs all reads on a thread-pool thread so the splash keeps painting.
                var loaded = await Task.Run(() => (appearance: JsonStore.Read(Path.Combine(Paths.DataRoot, "appearance.json"), true), profiles: ConnectionProfiles.Load(), vscode: JsonStore.Read<string?>(Path.Combine(Paths.DataRoot, "vscode.json"), null), preferences: JsonStore.Read(Localization.Path, new DesktopPreferences(false, "tr", true, true))));
                ThemeService.Apply(loaded.appearance);
                await RIFT.WindowsIntegration.ShellIcons.PreloadAsync();
                Localization.Apply(loaded.preferences.Language);
                var window = new MainWindow(loaded.profiles, loaded.vscode, loaded.preferences);
                await splashDelay;
                // A UI test without the startup fixture shows the bare MainWindow; every other run
                // wraps it in the shell.
                if (e.Args.Contains("--ui-test") && !DesktopStartupFixture.Active)
                {
                    MainWindow = window; ShutdownMode = ShutdownMode.OnMainWindowClose; window.Show();
                }
                else
                {
                    var shell = new DesktopShellWindow(window);
                    MainWindow = shell; ShutdownMode = ShutdownMode.OnMainWindowClose;
                    DesktopStartupFixture.Attach(shell);
                    shell.Show();
                }
                splash?.Close(); break;
            }
            catch (Exception ex)
            {
                // Explicit shutdown again, so closing the recovery dialog doesn't end the app; a
                // true result loops back and retries.
                splash?.Close(); splash = null; ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var window = new StartupRecoveryWindow(ex); MainWindow = window; StartupRecoveryFixture.Observe(window, ex);
                if (!window.ShowDialog().GetValueOrDefault()) { Shutdown(1); return; }
            }
        }
    }
    protected override void OnExit(ExitEventArgs e) { singleInstance?.Dispose(); base.OnExit(e); }
}
