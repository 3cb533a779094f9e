/*
 * When the startup test flags are present, hooks the shell window's Loaded event to run the
 * shell's checks. On success it writes result.json and quits the workspace. On failure it writes
 * the exception text to error.txt and exits the application with code 1.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace RIFT.Desktop;

internal static class DesktopStartupFixture
{
    /// <summary>
    /// Both command-line flags and a verified private desktop are required, and this is
    /// re-evaluated on each read.
    /// </summary>
    internal static bool Active=>Environment.GetCommandLineArgs().Contains("--desktop-startup-fixture")
        && Environment.GetCommandLineArgs().Contains("--ui-test") && PrivateUiDesktop.Verified;
    internal static void Attach(DesktopShellWindow desktop)
    {
        if(!Active)return;
        // Waiting for Loaded ensures the shell window exists and is shown before its checks start.
        desktop.Loaded+=async(_,_)=>{
            var output=Path.Combine(AppContext.BaseDirectory,"desktop-startup-evidence");
            Directory.CreateDirectory(output);
            try
            {
                await desktop.RunFixtureAsync(output);
                // The flags are fixed true values, and this line is reached only when
                // RunFixtureAsync returned without throwing.
                var evidence=new{
                    RunId=Environment.GetEnvironmentVariable("RIFT_DESKTOP_RUN_ID"),
                    Passed=true,PrivateDesktopVerified=PrivateUiDesktop.Verified,DesktopStartup=true,
                    NoAutomaticAppWindows=true,StartSearch=true,ExplorerReuse=true,
                    ShowDesktop=true,ConnectionsReuse=true,Timestamp=DateTimeOffset.UtcNow};
                await File.WriteAllTextAsync(Path.Combine(output,"result.json"),
                    JsonSerializer.Serialize(evidence,new JsonSerializerOptions{WriteIndented=true}));
                desktop.QuitWorkspace();
            }
            catch(Exception ex)
            {
                await File.WriteAllTextAsync(Path.Combine(output,"error.txt"),ex.ToString());
                Application.Current.Shutdown(1);
            }
        };
    }
}
