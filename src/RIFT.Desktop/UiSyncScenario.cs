/*
 * Connects to the local SFTP test server and builds one ServerSession that shares the factory, the
 * open connection and a transfer engine. It uses that session first for the sync window and then
 * for a fixed sequence of main-window and desktop fixtures. For each language it seeds a local
 * folder and a unique remote folder with one conflicting file and one new file. It runs the
 * window's comparison, captures dark and light images, applies the sync and captures the result.
 * Afterwards the main-window fixtures run in order under a shared move folder, and the method ends
 * by restoring Turkish and the dark theme.
 */
using System.IO;
using System.Windows;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;
using RIFT.TransferEngine;

namespace RIFT.Desktop;

internal static class UiSyncScenario
{
    public static async Task<bool> RunAsync(Window owner, string output)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test") || !int.TryParse(
            Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_PORT"), out var port))
            return false;
        var fingerprint = Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_FINGERPRINT") ??
            throw new InvalidOperationException("Owned fixture fingerprint missing");
        var profile = new ConnectionProfile { Host = "127.0.0.1", Port = port, Username = "rift-fixture", Name = "Owned UI fixture" };
        using var factory = new ConnectionFactory(profile, "fixture-only-password", new TrustStore(Paths.DataRoot),
            key => key.Fingerprint == fingerprint);
        await using var fs = await Task.Run(() => factory.ConnectAsync());
        // The engine keeps its queue in a JSON file under the data root, and each time it needs a
        // connection it opens a new one through the same factory.
        await using var engine = new TransferEngine.TransferEngine(Path.Combine(Paths.DataRoot, "ui-transfer-queue.json"),
            async ct => await factory.ConnectAsync(ct));
        var session = new ServerSession(profile, factory, fs, engine);
        foreach (var language in new[] { "tr", "en" })
        {
            Localization.Apply(language);
            var root = "/rift-ui-" + Guid.NewGuid().ToString("N");
            // The local folder is named only by language, so a rerun rewrites the same two files.
            var local = Path.Combine(Paths.DataRoot, "sync-ui-" + language);
            await Task.Run(async () =>
            {
                Directory.CreateDirectory(local);
                // The local "çakışma.txt" differs from the remote copy written below, so it forms
                // the conflict, while "yeni.txt" exists only locally.
                await File.WriteAllTextAsync(Path.Combine(local, "çakışma.txt"), "owned local updated version");
                await File.WriteAllTextAsync(Path.Combine(local, "yeni.txt"), "owned new file");
                await fs.CreateDirectoryAsync(root);
                await using var remote = await fs.OpenWriteAsync(root + "/çakışma.txt", false);
                await remote.WriteAsync("old remote"u8.ToArray());
            });
            ThemeService.Apply(true);
            var window = new SyncWindow(owner, session, local, root);
            window.Show();
            try
            {
                // The comparison runs before any screenshot, so the dark image shows its results,
                // and the sync is applied only after the light image.
                await window.RunFixtureAsync();
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "sync-" + language + "-dark.png"));
                ThemeService.Apply(false);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "sync-" + language + "-light.png"));
                await window.ApplyFixtureAsync();
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "sync-" + language + "-completed.png"));
            }
            finally { await window.StopAsync(); window.Close(); }
        }
        var moveRoot = "/rift-move-" + Guid.NewGuid().ToString("N");
        await Task.Run(() => fs.CreateDirectoryAsync(moveRoot));
        // These fixtures need the owner to be the MainWindow and share one remote move folder, and
        // they run strictly one after another over the same session.
        await ((MainWindow)owner).RunMoveFixtureAsync(session, moveRoot);
        await ((MainWindow)owner).RunTransferViewCheck(output, session, moveRoot);
        await ((MainWindow)owner).RunNavigationFixtureAsync(session, moveRoot, output);
        await ((MainWindow)owner).RunExplorerFixtureAsync(session, moveRoot, output);
        await ((MainWindow)owner).RunOpeningFixtureAsync(session, moveRoot);
        await ((MainWindow)owner).RunConnectionFixtureAsync(profile, moveRoot);
        // The desktop scenario gets its own subfolder, which must exist before it runs.
        var desktopRoot = moveRoot + "/desktop-actions";
        await Task.Run(() => fs.CreateDirectoryAsync(desktopRoot));
        await UiDesktopScenario.RunConnectedAsync(profile, desktopRoot, output);
        Localization.Apply("tr");
        ThemeService.Apply(true);
        return true;
    }
}
