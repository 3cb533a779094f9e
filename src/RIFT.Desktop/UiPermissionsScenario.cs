/*
 * Connects once to a local SFTP test server and, for Turkish and English, creates a uniquely named
 * remote file. It then opens the permissions window on that file's current permissions. It checks
 * dark and light colours, applies mode 0640 through the window, and reads the permissions back
 * from the server to confirm the change. It returns false unless both "--ui-test" and a numeric
 * RIFT_UI_FIXTURE_PORT are present.
 */
using System.IO;
using System.Windows;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;

namespace RIFT.Desktop;

internal static class UiPermissionsScenario
{
    public static async Task<bool> RunAsync(Window owner, string output)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test") || !int.TryParse(
            Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_PORT"), out var port))
            return false;
        // A port without a fingerprint is treated as a broken setup and throws rather than
        // skipping.
        var fingerprint = Environment.GetEnvironmentVariable("RIFT_UI_FIXTURE_FINGERPRINT") ??
            throw new InvalidOperationException("Owned fixture fingerprint missing");
        var profile = new ConnectionProfile { Host = "127.0.0.1", Port = port, Username = "rift-fixture" };
        // The host key is accepted only when its fingerprint equals the one from the environment.
        using var factory = new ConnectionFactory(profile, "fixture-only-password", new TrustStore(Paths.DataRoot),
            key => key.Fingerprint == fingerprint);
        // The connection is reused for both language passes and disposed when the method ends.
        await using var fs = await Task.Run(() => factory.ConnectAsync());
        foreach (var language in new[] { "tr", "en" })
        {
            Localization.Apply(language);
            var remote = "/rift-ui-permissions-" + Guid.NewGuid().ToString("N") + ".txt";
            var permissions = await Task.Run(async () =>
            {
                await using var file = await fs.OpenWriteAsync(remote, false);
                await file.WriteAsync("permission UI fixture"u8.ToArray());
                return await fs.ReadPermissionsAsync(remote);
            });
            var window = new PermissionsWindow(owner, permissions,
                (expected, mode) => Task.Run(() => fs.SetPermissionsAsync(expected, mode)));
            window.Show();
            try
            {
                ThemeService.Apply(true);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "permissions-" + language + "-dark.png"));
                // Dark mode needs a dark background (red at most 50) and light text (red at least
                // 200).
                if (((System.Windows.Media.SolidColorBrush)window.Background).Color.R > 50 ||
                    ((System.Windows.Media.SolidColorBrush)window.Foreground).Color.R < 200)
                    throw new InvalidOperationException("Permission dark theme failed");
                // Octal "640" converts to 416, the mode that should read back as "0640".
                await window.ApplyFixtureAsync(Convert.ToInt32("640", 8));
                ThemeService.Apply(false);
                await UiEvidence.CaptureAsync(window, Path.Combine(output, "permissions-" + language + "-light.png"));
                // Light mode needs the opposite: a background red of at least 220 and text red of
                // at most 60.
                if (((System.Windows.Media.SolidColorBrush)window.Background).Color.R < 220 ||
                    ((System.Windows.Media.SolidColorBrush)window.Foreground).Color.R > 60)
                    throw new InvalidOperationException("Permission light theme failed");
                // The readback happens after the theme switch and goes straight to the server, so
                // it proves the change reached the file and not just the window.
                var changed = await Task.Run(() => fs.ReadPermissionsAsync(remote));
                if (changed.Octal != "0640")
                    throw new InvalidOperationException("Permission readback failed");
            }
            finally { window.Close(); }
        }
        Localization.Apply("tr");
        ThemeService.Apply(true);
        return true;
    }
}
