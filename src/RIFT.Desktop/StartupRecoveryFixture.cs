/*
 * Drives a UI test of the startup recovery path. Before settings load, it writes known files into
 * an isolated temp data folder and corrupts one of them. When the recovery window loads, it checks
 * that nothing on disk changed, captures dark and light screenshots, repairs the file and presses
 * retry. It then confirms that the main window opened with state intact and writes result.json.
 * The static observed flag links the steps, so PrepareAsync, Observe and VerifyMain must run in
 * that order, and any failed check writes error.txt and exits with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using RIFT.Security;

namespace RIFT.Desktop;

// UI-test-only startup fault fixture, enabled only with --ui-test.
internal static class StartupRecoveryFixture
{
    /// <summary>
    /// Captured once at type initialization, and null when no fixture argument was passed.
    /// </summary>
    private static readonly string? requested = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--startup-recovery-fixture=", StringComparison.Ordinal));
    /// <summary>
    /// An unterminated JSON object, so no parser can read the file; Observe compares against these
    /// bytes to prove startup left them untouched.
    /// </summary>
    private static readonly byte[] invalid = "{\"owned-incomplete-fixture\":"u8.ToArray();
    private static bool observed;
    /// <summary>
    /// Needs both --ui-test and one of exactly two fixture values; any other value leaves the
    /// fixture off.
    /// </summary>
    internal static bool Active => Environment.GetCommandLineArgs().Contains("--ui-test") &&
        (requested == "--startup-recovery-fixture=appearance.json" || requested == "--startup-recovery-fixture=profiles.json");
    /// <summary>
    /// Drops the 27-character prefix, so "--startup-recovery-fixture=profiles.json" gives
    /// "profiles.json"; only meaningful while Active is true, because requested is otherwise null.
    /// </summary>
    private static string FileName => requested![27..];
    private static string Evidence => Path.Combine(AppContext.BaseDirectory, "startup-evidence", FileName);
    internal static async Task PrepareAsync()
    {
        if (!Active) return;
        if (FileName is not ("appearance.json" or "profiles.json")) throw new InvalidOperationException("Unsupported startup fixture");
        string scratch = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "RIFT-UI-fixture")) + Path.DirectorySeparatorChar;
        // The scratch path ends in a separator, so a sibling folder such as RIFT-UI-fixture2 fails
        // the prefix test and nothing is written outside this temp folder.
        if (!Paths.DataRoot.StartsWith(scratch, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Startup fixture is not isolated");
        await Task.Run(async () =>
        {
            Directory.CreateDirectory(Paths.DataRoot);
            // Both files get valid contents first, and then the chosen one is overwritten with the
            // invalid bytes, so exactly one file is corrupt per run.
            await File.WriteAllTextAsync(Path.Combine(Paths.DataRoot, "appearance.json"), "true");
            await File.WriteAllTextAsync(Path.Combine(Paths.DataRoot, "profiles.json"), "[]");
            await File.WriteAllBytesAsync(Path.Combine(Paths.DataRoot, FileName), invalid);
            // Its text is checked after the failure and again after retry, to show that unrelated
            // files were left alone.
            await File.WriteAllTextAsync(Path.Combine(Paths.DataRoot, "credential-sentinel.txt"), "never delete or reset unrelated state");
            Directory.CreateDirectory(Evidence);
        });
    }
    internal static void Observe(StartupRecoveryWindow recovery, Exception error)
    {
        if (!Active) return;
        recovery.Loaded += async (_, _) =>
        {
            try
            {
                if (error is not InvalidDataException) throw new InvalidOperationException("Expected corrupt settings failure", error);
                // The corrupt file must still match the invalid bytes and the sentinel its
                // original text; the sentinel is read only when the corrupt file matched.
                bool changed = !(await File.ReadAllBytesAsync(Path.Combine(Paths.DataRoot, FileName))).AsSpan().SequenceEqual(invalid);
                if (!changed) changed = await File.ReadAllTextAsync(Path.Combine(Paths.DataRoot, "credential-sentinel.txt")) != "never delete or reset unrelated state";
                if (changed) throw new InvalidOperationException("Startup failure changed local state");
                observed = true;
                ThemeService.Apply(true);
                await UiEvidence.CaptureAsync(recovery, Path.Combine(Evidence, "recovery-dark.png"));
                ThemeService.Apply(false);
                await UiEvidence.CaptureAsync(recovery, Path.Combine(Evidence, "recovery-light.png"));
                // Writes back the same valid content PrepareAsync used, so the retry that follows
                // can load settings and reach the main window.
                await File.WriteAllTextAsync(Path.Combine(Paths.DataRoot, FileName), FileName == "appearance.json" ? "true" : "[]");
                recovery.RetryFixture();
            }
            catch (Exception ex)
            {
                await File.WriteAllTextAsync(Path.Combine(Evidence, "error.txt"), ex.ToString());
                Application.Current.Shutdown(1);
            }
        };
    }
    /// <summary>
    /// Declared async void, so every failure is caught here and becomes error.txt plus exit code 1
    /// rather than escaping to the caller.
    /// </summary>
    internal static async void VerifyMain(MainWindow main)
    {
        try
        {
            // Only Observe's handler sets observed, so reaching the main window without the
            // recovery window having loaded fails here.
            if (!observed || await File.ReadAllTextAsync(Path.Combine(Paths.DataRoot, "credential-sentinel.txt")) !=
                "never delete or reset unrelated state") throw new InvalidOperationException("Recovery retry did not preserve state");
            await UiEvidence.CaptureAsync(main, Path.Combine(Evidence, "recovered-main.png"));
            string resultPath = Path.Combine(Evidence, "result.json");
            string json = JsonSerializer.Serialize(new
            {
                RunId = Environment.GetEnvironmentVariable("RIFT_STARTUP_RUN_ID"),
                File = FileName,
                Passed = true,
                RecoveryShown = true,
                CorruptBytesPreservedUntilExplicitTestRepair = true,
                UnrelatedStatePreserved = true,
                RetryOpenedMain = true,
                Timestamp = DateTimeOffset.UtcNow
            }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(resultPath, json);
            main.Close();
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(Path.Combine(Evidence, "error.txt"), ex.ToString());
            Application.Current.Shutdown(1);
        }
    }
}
