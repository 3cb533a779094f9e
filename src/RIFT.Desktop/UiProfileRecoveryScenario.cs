using System.IO;
using System.Windows;

namespace RIFT.Desktop;

/// <summary>
/// Shows the startup recovery window for a profile recovery conflict in every language and theme
/// pair, four in all. It saves a screenshot of each and fails if the window is shorter than 400
/// pixels.
/// </summary>
internal static class UiProfileRecoveryScenario
{
    internal static async Task<bool> RunAsync(Window owner, string output)
    {
        // Unlike the other scenarios, this one throws instead of returning false when its
        // preconditions are not met.
        if (!PrivateUiDesktop.Verified || !Environment.GetCommandLineArgs().Contains("--ui-test"))
            throw new InvalidOperationException();
        foreach (var language in new[] { "tr", "en" })
        foreach (var dark in new[] { true, false })
        {
            Localization.Apply(language);
            ThemeService.Apply(dark);
            var window = new StartupRecoveryWindow(new Security.ProfileRecoveryConflictException())
            { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            window.Show();
            try
            {
                await UiEvidence.CaptureAsync(window, Path.Combine(output,
                    "profile-recovery-" + language + "-" + (dark ? "dark" : "light") + ".png"));
                if (window.ActualHeight < 400)
                    throw new InvalidOperationException("Profile recovery choice is clipped");
            }
            finally { window.Close(); }
        }
        Localization.Apply("tr");
        ThemeService.Apply(true);
        return true;
    }
}
